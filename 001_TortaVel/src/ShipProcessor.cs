/*
 * Attaches extension behaviour to ship and shipyard prefabs. Each add*Extensions method first
 * calls setPosition to parent the extensions object under the ship. It then fills
 * ShipExtensionManager fields from named children, hides them when resetBaseState is true, and
 * calls SetupSharedInteractions to attach the shield painter, name plate, anchor and lamp
 * components. Only after that does it call manager.Configure with the ship type and its Launch
 * list. Karve, Knarr, Snekke, Holk and AshlandsDrakkar share setupShipExtensions; Drakkar has its
 * own path that also works on the Customize visual and can clone prow heads onto the hull
 * variants. The guard_stone and CargoCrate scene prefabs are found by name to borrow their effects
 * and loot.
 */
using System.Collections.Generic;
using UnityEngine;
namespace TortaVel;
public sealed class ShipProcessor
{
    public GameObject shipyard;
    public List<Texture> texturesDrakkar = new List<Texture>();
    public List<ShipExtension> list = new List<ShipExtension>();

    /// <summary>
    /// Reuses an existing ShipyardStation or adds one, then maps the named children to its fields.
    /// A missing child leaves its field null, and if the switch or container is missing a warning
    /// is logged instead of failing.
    /// </summary>
    public void setupShipyard(ZNetScene scene, GameObject prefab)
    {
        if (scene == null || prefab == null) return;
        var station = prefab.GetComponent<ShipyardStation>();
        if (station == null) station = prefab.AddComponent<ShipyardStation>();
        var switchTransform = prefab.transform.Find("switch");
        var container = prefab.transform.Find("container");
        var leverAnim = prefab.transform.Find("Lever");
        var areaMarker = prefab.transform.Find("AreaMarker");
        var inRange = prefab.transform.Find("InRangeIndicator");
        station.m_switch = switchTransform != null ? switchTransform.GetComponent<Switch>() : null;
        station.m_container = container != null ? container.GetComponent<Container>() : null;
        station.m_leverAnim = leverAnim != null ? leverAnim.GetComponent<Animator>() : null;
        station.m_areaMarker = areaMarker != null ? areaMarker.GetComponent<CircleProjector>() : null;
        station.m_inRangeEffect = inRange != null ? inRange.gameObject : null;
        station.m_effectDelayMin = 3f;
        station.m_effectDelayMax = 3f;
        // The station gets the same list instance, not a copy, so later additions to list are
        // visible to it.
        station.m_conversions = list ?? new List<ShipExtension>();
        if (station.m_switch != null) { station.m_switch.m_name = "Upgrade Ship"; station.m_switch.m_hoverText = "Upgrade Ship"; }
        // The connect effect is copied from the guard_stone PrivateArea; if that prefab is not
        // found, the station's existing value is kept.
        var privateArea = GetPrivateArea(scene);
        if (privateArea != null) station.m_connectEffect = privateArea.m_connectEffect;
        if (station.m_switch == null || station.m_container == null)
            Debug.LogWarning("[TortaVel] ShipyardStation prefab is missing switch/container references.");
    }

    /// <summary>
    /// Raft gets no ShipExtensionManager; only its chest is wired up.
    /// </summary>
    public void addRaftExtensions(GameObject extensions, GameObject ship, ZNetScene scene)
    {
        if (extensions == null || ship == null) return;
        setPosition(extensions, ship);
        extensions.SetActive(true);
        var chestTransform = extensions.transform.Find("piece_chest");
        var chest = chestTransform != null ? chestTransform.GetComponent<Container>() : null;
        if (chest != null)
        {
            // Points the chest at the ship's ZNetView as its root object.
            chest.m_rootObjectOverride = ship.GetComponent<ZNetView>();
            var cargoPrefab = FindPrefab(scene, "CargoCrate");
            if (cargoPrefab != null)
                chest.m_destroyedLootPrefab = cargoPrefab;
        }
    }

    public void addKarveExtensions(GameObject extensions, GameObject ship, ZNetScene scene, bool resetBaseState = true)
    {
        // Returns null when extensions or ship is null or the ship has no Ship component; nothing
        // else is set up then.
        var manager = setupShipExtensions(extensions, ship, scene, Launch.listKarve, ShipExtension.ShipType.Karve, resetBaseState);
        if (manager == null) return;
        // bag and other type-specific parts are assigned after setupShipExtensions, so its
        // SetInactive call never hides them; they keep whatever active state the prefab has.
        manager.bag = ChildObject(extensions, "simplebackpack");
        // shieldStyles is the style count handed to ShieldPainter.Configure: 4 here, 6 for Holk
        // and 5 for Drakkar.
        SetupSharedInteractions(manager, scene, shieldStyles: 4, resetBaseState);
        manager.Configure(ShipExtension.ShipType.Karve, Launch.listKarve);
    }

    public void addKnarrExtensions(GameObject extensions, GameObject ship, ZNetScene scene, bool resetBaseState = true)
    {
        var manager = setupShipExtensions(extensions, ship, scene, Launch.listKnarr, ShipExtension.ShipType.Knarr, resetBaseState);
        if (manager == null) return;
        manager.bag = ChildObject(extensions, "simplebackpack");
        manager.tent = ChildObject(extensions, "tentfull");
        SetupSharedInteractions(manager, scene, shieldStyles: 4, resetBaseState);
        manager.Configure(ShipExtension.ShipType.Knarr, Launch.listKnarr);
    }

    public void addSnekkeExtensions(GameObject extensions, GameObject ship, ZNetScene scene, bool resetBaseState = true)
    {
        var manager = setupShipExtensions(extensions, ship, scene, Launch.listSnekke, ShipExtension.ShipType.Snekke, resetBaseState);
        if (manager == null) return;
        manager.bag = ChildObject(extensions, "simplebackpack");
        manager.tent = ChildObject(extensions, "tentfull");
        SetupSharedInteractions(manager, scene, shieldStyles: 4, resetBaseState);
        manager.Configure(ShipExtension.ShipType.Snekke, Launch.listSnekke);
    }

    public void addHolkExtensions(GameObject extensions, GameObject ship, ZNetScene scene, bool resetBaseState = true)
    {
        var manager = setupShipExtensions(extensions, ship, scene, Launch.listHolk, ShipExtension.ShipType.Holk, resetBaseState);
        if (manager == null) return;
        manager.bag = ChildObject(extensions, "storage");
        manager.ropes = ChildObject(extensions, "siderope");
        manager.tent = ChildObject(extensions, "maintent");
        SetupSharedInteractions(manager, scene, shieldStyles: 6, resetBaseState);
        manager.Configure(ShipExtension.ShipType.Holk, Launch.listHolk);
    }

    public void addAshlandsDrakkarExtensions(GameObject extensions, GameObject ship, ZNetScene scene, bool resetBaseState = true)
    {
        var manager = setupShipExtensions(extensions, ship, scene, Launch.listAshlandsDrakkar, ShipExtension.ShipType.AshlandsDrakkar, resetBaseState);
        if (manager == null) return;
        manager.bag = ChildObject(extensions, "storage");
        manager.ropes = ChildObject(extensions, "siderope");
        manager.tent = ChildObject(extensions, "maintent");
        SetupSharedInteractions(manager, scene, shieldStyles: 4, resetBaseState);
        manager.Configure(ShipExtension.ShipType.AshlandsDrakkar, Launch.listAshlandsDrakkar);
    }

    /// <summary>
    /// Mirrors setupShipExtensions but also fills customize, roof, lampheat and ram, and sets
    /// m_type and shipExtensions only through Configure.
    /// </summary>
    public void addDrakkarExtensions(GameObject extensions, GameObject ship, ZNetScene scene, bool resetBaseState = true)
    {
        if (extensions == null || ship == null) return;
        setPosition(extensions, ship);
        var shipComponent = ship.GetComponent<Ship>();
        if (shipComponent == null) return;
        var manager = ship.GetComponent<ShipExtensionManager>();
        if (manager == null) manager = ship.AddComponent<ShipExtensionManager>();
        var visual = ship.transform.Find("ship/visual");
        var customizeTransform = visual != null ? visual.Find("Customize") : null;
        manager.customize = customizeTransform != null ? customizeTransform.gameObject : null;
        // The Customize object under ship/visual is forced active so its children can be toggled
        // individually below.
        if (manager.customize != null) manager.customize.SetActive(true);
        manager.lights = ChildObject(extensions, "Lamps");
        manager.anchor = ChildObject(extensions, "Anchor");
        manager.oars = ChildObject(extensions, "Oars");
        manager.shields = ChildObject(extensions, "shieldset");
        manager.roof = ChildObject(extensions, "Roof");
        manager.lampheat = ChildObject(extensions, "LampWarm");
        manager.ram = ChildObject(extensions, "BatteringRam");
        manager.armor = ChildObject(extensions, "carapacehull");
        manager.nameplate = ChildObject(extensions, "shipplate");
        manager.sail = FindSail(shipComponent, visual);
        manager.textures = texturesDrakkar ?? new List<Texture>();
        // roof is not in this list, so it keeps the prefab's active state.
        if (resetBaseState)
            SetInactive(manager.lights, manager.oars, manager.shields, manager.lampheat, manager.ram, manager.armor, manager.nameplate, manager.anchor);
        // Prow heads are cloned onto the hull variants only when the base state is not being
        // reset.
        if (!resetBaseState)
            EnsureShipHeads(ship);
        SetupSharedInteractions(manager, scene, shieldStyles: 5, resetBaseState);
        // These three steps hide parts of Customize, so they run only when resetting to the base
        // state.
        if (resetBaseState)
        {
            setupShipLamps(manager.customize);
            setupShipShieldsAndCrates(manager.customize);
            setupShipTent(manager.customize);
        }
        manager.Configure(ShipExtension.ShipType.Drakkar, Launch.listDrakkar);
    }

    /// <summary>
    /// Shared setup for the non-Drakkar ships. An existing manager on the ship is reused and its
    /// fields are overwritten, so repeated calls do not stack components. Callers must still run
    /// SetupSharedInteractions and Configure on the returned manager.
    /// </summary>
    public ShipExtensionManager setupShipExtensions(GameObject extensions, GameObject ship, ZNetScene scene,
        List<ShipExtension> extensionsList, ShipExtension.ShipType type, bool resetBaseState = true)
    {
        if (extensions == null || ship == null) return null;
        setPosition(extensions, ship);
        var shipComponent = ship.GetComponent<Ship>();
        if (shipComponent == null) return null;
        var manager = ship.GetComponent<ShipExtensionManager>();
        if (manager == null) manager = ship.AddComponent<ShipExtensionManager>();
        manager.lights = ChildObject(extensions, "Lamps");
        manager.anchor = ChildObject(extensions, "Anchor");
        manager.oars = ChildObject(extensions, "Oars");
        manager.shields = ChildObject(extensions, "shieldset");
        manager.armor = ChildObject(extensions, "carapacehull");
        manager.nameplate = ChildObject(extensions, "shipplate");
        // The sail is resolved from the ship's root object, not from the extensions object.
        manager.sail = FindSail(shipComponent, ship.transform.Find("ship/visual"));
        manager.textures = texturesDrakkar ?? new List<Texture>();
        if (resetBaseState)
            SetInactive(manager.lights, manager.anchor, manager.oars, manager.shields, manager.armor, manager.nameplate);
        // m_type and shipExtensions are set here so the manager already holds them before the
        // caller's Configure call.
        manager.m_type = type;
        manager.shipExtensions = extensionsList ?? new List<ShipExtension>();
        return manager;
    }

    /// <summary>
    /// Fills m_ship from the same GameObject if it is unset; without a Ship nothing is wired.
    /// privateArea may be null and is passed on as it is.
    /// </summary>
    private void SetupSharedInteractions(ShipExtensionManager manager, ZNetScene scene, int shieldStyles, bool resetBaseState)
    {
        if (manager == null) return;
        if (manager.m_ship == null) manager.m_ship = manager.GetComponent<Ship>();
        var ship = manager.m_ship;
        if (ship == null) return;
        var privateArea = GetPrivateArea(scene);
        setupShieldPainter(manager.shields, ship, shieldStyles);
        setupNamePlate(manager.nameplate, ship);
        setupAnchor(manager.anchor, privateArea, ship, resetBaseState);
        setupLamp(manager.lights, privateArea, ship.GetComponent<ZNetView>());
    }

    /// <summary>
    /// Reuses an existing ShieldPainter, so a second call only reconfigures it with the new style
    /// count.
    /// </summary>
    public void setupShieldPainter(GameObject shieldSet, Ship ship, int stylesAmount = 3)
    {
        if (shieldSet == null || ship == null) return;
        var painter = shieldSet.GetComponent<ShieldPainter>();
        if (painter == null) painter = shieldSet.AddComponent<ShieldPainter>();
        painter.Configure(ship, stylesAmount);
    }

    public void setupNamePlate(GameObject namePlate, Ship ship)
    {
        if (namePlate == null || ship == null) return;
        var owner = namePlate.GetComponent<ShipOwnerName>();
        if (owner == null) owner = namePlate.AddComponent<ShipOwnerName>();
        // If Canvas/Text or its Text component is absent, null is passed to
        // ShipOwnerName.Configure.
        var textTransform = namePlate.transform.Find("Canvas/Text");
        var text = textTransform != null ? textTransform.GetComponent<UnityEngine.UI.Text>() : null;
        owner.Configure(ship, text);
    }

    public void setupAnchor(GameObject anchorObject, PrivateArea privateArea, Ship ship, bool resetBaseState = true)
    {
        if (anchorObject == null || ship == null) return;
        var anchorSwitch = anchorObject.GetComponent<AnchorSwitch>();
        if (anchorSwitch == null) anchorSwitch = anchorObject.AddComponent<AnchorSwitch>();
        // The _enabled and _disabled children are the two visual states the switch toggles; either
        // may be null if absent.
        var enabled = ChildObject(anchorObject, "_enabled");
        var disabled = ChildObject(anchorObject, "_disabled");
        anchorSwitch.Configure(ship, enabled, disabled, privateArea);
        // The anchor is hidden after it is configured, so its switch is already set up for when it
        // is shown later.
        if (resetBaseState)
            anchorObject.SetActive(false);
    }

    /// <summary>
    /// Requires the ship's ZNetView; without it the lamp gets no ShipSwitch.
    /// </summary>
    public void setupLamp(GameObject lamp, PrivateArea privateArea, ZNetView zNetView)
    {
        if (lamp == null || zNetView == null) return;
        var shipSwitch = lamp.GetComponent<ShipSwitch>();
        if (shipSwitch == null) shipSwitch = lamp.AddComponent<ShipSwitch>();
        var enabled = ChildObject(lamp, "_enabled");
        shipSwitch.Configure(zNetView, enabled, privateArea);
    }

    public void setupShipLamps(GameObject customize)
    {
        if (customize == null) return;
        var lamp = customize.transform.Find("TraderLamp");
        if (lamp == null) return;
        // The whole lamp is hidden, while its insects child is turned on so it shows as soon as
        // the lamp is enabled.
        lamp.gameObject.SetActive(false);
        var insects = lamp.Find("insects");
        if (insects != null) insects.gameObject.SetActive(true);
        var pointLight = lamp.Find("Point light");
        var light = pointLight != null ? pointLight.GetComponent<Light>() : null;
        if (light != null)
        {
            // Range 6 and intensity 3 are fixed values applied to the lamp's point light.
            light.range = 6f;
            light.intensity = 3f;
        }
    }

    public void setupShipShieldsAndCrates(GameObject customize)
    {
        if (customize == null) return;
        var storage = customize.transform.Find("storage");
        if (storage == null) return;
        storage.gameObject.SetActive(true);
        // includeInactive is true, so children that are already hidden are also reached.
        foreach (var item in storage.GetComponentsInChildren<Transform>(true))
            if (item != null) item.gameObject.SetActive(false);
    }

    public void setupShipTent(GameObject customize)
    {
        if (customize == null) return;
        // Names missing from Customize are skipped.
        var names = new[] { "ShipTen2 (1)", "ShipTen2_beam", "ShipTentHolders", "ShipTentHolders (1)" };
        foreach (var name in names)
        {
            var item = customize.transform.Find(name);
            if (item != null) item.gameObject.SetActive(false);
        }
    }

    public void setupShipHeads(GameObject ship)
    {
        EnsureShipHeads(ship);
    }

    /// <summary>
    /// Requires ship/visual with an unused holder and hull_new, hull_worn and hull_broken, each
    /// containing a skull_head. If any of these is missing it returns false before changing
    /// anything. Each of the three heads under unused is hidden and cloned into every hull at the
    /// skull_head pose. It returns true only when all three heads exist and all nine clones are
    /// present.
    /// </summary>
    public bool EnsureShipHeads(GameObject ship)
    {
        if (ship == null) return false;
        var visual = ship.transform.Find("ship/visual");
        var original = visual != null ? visual.Find("unused") : null;
        var newHull = visual != null ? visual.Find("hull_new") : null;
        var wornHull = visual != null ? visual.Find("hull_worn") : null;
        var brokenHull = visual != null ? visual.Find("hull_broken") : null;
        if (original == null || newHull == null || wornHull == null || brokenHull == null) return false;
        if (newHull.Find("skull_head") == null || wornHull.Find("skull_head") == null || brokenHull.Find("skull_head") == null) return false;

        string[] names = { "dragon_head", "carnyx_head", "oseberg_head" };
        bool complete = true;
        foreach (var name in names)
        {
            var head = original.Find(name);
            // A missing head marks the result incomplete, but the remaining heads are still
            // processed.
            if (head == null) { complete = false; continue; }
            head.gameObject.SetActive(false);
            complete &= EnsureHeadClone(head.gameObject, newHull, "skull_head");
            complete &= EnsureHeadClone(head.gameObject, wornHull, "skull_head");
            complete &= EnsureHeadClone(head.gameObject, brokenHull, "skull_head");
        }
        return complete;
    }

    /// <summary>
    /// Looks up a child with the source's name first, so repeated calls reuse the clone instead of
    /// duplicating it. The clone takes the reference's local position and rotation but keeps the
    /// source's scale. It returns false if the hull or its reference child is missing.
    /// </summary>
    private static bool EnsureHeadClone(GameObject source, Transform targetHull, string referenceName)
    {
        if (source == null || targetHull == null) return false;
        var reference = targetHull.Find(referenceName);
        if (reference == null) return false;
        var cloneTransform = targetHull.Find(source.name);
        GameObject clone;
        bool created = false;
        if (cloneTransform != null)
        {
            clone = cloneTransform.gameObject;
        }
        else
        {
            clone = UnityEngine.Object.Instantiate(source, targetHull, false);
            clone.name = source.name;
            created = true;
        }
        clone.transform.localPosition = reference.localPosition;
        clone.transform.localRotation = reference.localRotation;
        clone.transform.localScale = source.transform.localScale;

        // Materials come from the reference's own Renderer, or from the first one among its
        // children if it has none.
        var referenceRenderer = reference.GetComponent<Renderer>();
        if (referenceRenderer == null) referenceRenderer = reference.GetComponentInChildren<Renderer>(true);
        if (referenceRenderer != null)
        {
            var materials = referenceRenderer.sharedMaterials;
            var renderers = clone.GetComponentsInChildren<Renderer>(true);
            if (renderers != null && materials != null && materials.Length > 0)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    var renderer = renderers[i];
                    if (renderer == null) continue;
                    var current = renderer.sharedMaterials;
                    // Each clone renderer keeps its own slot count and fills it from the reference
                    // materials, repeating the last one. With 3 slots and 2 reference materials,
                    // slots get materials 0, 1, 1; a renderer with no materials takes the
                    // reference count.
                    int count = current != null && current.Length > 0 ? current.Length : materials.Length;
                    var replacement = new Material[count];
                    for (int slot = 0; slot < count; slot++)
                        replacement[slot] = materials[Mathf.Min(slot, materials.Length - 1)];
                    renderer.sharedMaterials = replacement;
                }
            }
        }
        // Only newly created clones are hidden; a reused clone keeps its current active state.
        if (created) clone.SetActive(false);
        return targetHull.Find(source.name) != null;
    }

    public void setPosition(GameObject extensions, GameObject ship)
    {
        if (extensions == null || ship == null) return;
        // worldPositionStays is false, so the local transform is kept, and position and rotation
        // are then reset to the ship's origin; local scale is left as it is.
        extensions.transform.SetParent(ship.transform, false);
        extensions.transform.localPosition = Vector3.zero;
        extensions.transform.localRotation = Quaternion.identity;
        if (!extensions.activeSelf) extensions.SetActive(true);
    }

    private static GameObject FindSail(Ship ship, Transform visual)
    {
        // If ship is null, the root of the visual transform is used instead.
        var root = ship != null ? ship.gameObject : visual != null ? visual.root.gameObject : null;
        return ShipSailResolver.ResolveObject(root, ship, null);
    }

    private static GameObject ChildObject(GameObject root, string path)
    {
        if (root == null) return null;
        var child = root.transform.Find(path);
        return child != null ? child.gameObject : null;
    }

    private static void SetInactive(params GameObject[] objects)
    {
        if (objects == null) return;
        foreach (var obj in objects) if (obj != null) obj.SetActive(false);
    }

    private static PrivateArea GetPrivateArea(ZNetScene scene)
    {
        var guardStone = FindPrefab(scene, "guard_stone");
        return guardStone != null ? guardStone.GetComponent<PrivateArea>() : null;
    }

    private static GameObject FindPrefab(ZNetScene scene, string name)
    {
        // Linear search returning the first prefab whose name matches exactly; a null scene or
        // prefab list yields null.
        return scene != null && scene.m_prefabs != null
            ? scene.m_prefabs.Find(x => x != null && x.name == name)
            : null;
    }
}
