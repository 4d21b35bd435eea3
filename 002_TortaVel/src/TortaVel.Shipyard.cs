/*
 * Attaches extension objects and interaction components to ship prefabs, and builds a shipyard
 * station from a prefab's named children. For each ship type, ShipProcessor parents an extensions
 * object under the ship and resolves named children onto a ShipExtensionManager. It hides those
 * children when a base-state reset is requested, adds shield painter, name plate and anchor
 * components, and calls Configure last with that type's extension list. The station and the anchor
 * both borrow effects from the guard_stone prefab found in the ZNetScene. ShipSwitch is a
 * networked toggle: an interaction sends a request RPC, only the owner turns it into a ZDO write
 * and a broadcast, and each instance mirrors the state onto an _enabled child by polling.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TortaVel
{
    public sealed class ShipProcessor
    {
        /// <summary>
        /// Every manager configured here gets this same list object as its textures, so all ships
        /// share one list. If the field is null, each ship gets its own new empty list instead.
        /// </summary>
        public List<Texture> texturesDrakkar = new List<Texture>();
        /// <summary>
        /// Given to the station by reference, not copied, so entries added after setupShipyard runs
        /// are still seen by the station.
        /// </summary>
        public List<ShipExtension> list = new List<ShipExtension>();
        public GameObject shipyard;

        /// <summary>
        /// Reuses or adds the ShipyardStation and fills its references from direct children named
        /// switch, container, Lever, AreaMarker and InRangeIndicator. A missing child leaves the
        /// matching field null. Only a missing switch or container is reported, and only as a
        /// warning, so the method always runs to the end once scene and prefab are non-null.
        /// </summary>
        public void setupShipyard(ZNetScene scene, GameObject prefab)
        {
            if (scene == null || prefab == null)
                return;

            ShipyardStation station = prefab.GetComponent<ShipyardStation>();
            if (station == null)
                station = prefab.AddComponent<ShipyardStation>();

            Transform switchTransform = prefab.transform.Find("switch");
            Transform containerTransform = prefab.transform.Find("container");
            Transform leverTransform = prefab.transform.Find("Lever");
            Transform areaMarkerTransform = prefab.transform.Find("AreaMarker");
            Transform inRangeTransform = prefab.transform.Find("InRangeIndicator");

            station.m_switch = switchTransform != null ? switchTransform.GetComponent<Switch>() : null;
            station.m_container = containerTransform != null ? containerTransform.GetComponent<Container>() : null;
            station.m_leverAnim = leverTransform != null ? leverTransform.GetComponent<Animator>() : null;
            station.m_areaMarker = areaMarkerTransform != null ? areaMarkerTransform.GetComponent<CircleProjector>() : null;
            station.m_inRangeEffect = inRangeTransform != null ? inRangeTransform.gameObject : null;
            // Min and max are equal, so the effect delay is always 3 seconds and never a random
            // range.
            station.m_effectDelayMin = 3f;
            station.m_effectDelayMax = 3f;
            // A null list gives the station a fresh empty list that is not shared with this
            // processor.
            station.m_conversions = list ?? new List<ShipExtension>();

            if (station.m_switch != null)
            {
                station.m_switch.m_name = "Upgrade Ship";
                station.m_switch.m_hoverText = "Upgrade Ship";
            }

            // The guard stone's connect effect is copied only when that prefab exists in the
            // scene; otherwise the station keeps its own value.
            PrivateArea guardStone = GetPrivateArea(scene);
            if (guardStone != null)
                station.m_connectEffect = guardStone.m_connectEffect;

            if (station.m_switch == null || station.m_container == null)
                Debug.LogWarning("[TortaVel] ShipyardStation prefab is missing switch/container references.");
        }

        /// <summary>
        /// The raft gets no ShipExtensionManager. It is only positioned and activated, and its
        /// piece_chest container takes the ship's ZNetView as its root object override. When a
        /// CargoCrate prefab is registered, it becomes the chest's destroyed-loot prefab; when it
        /// is absent, the chest keeps its existing loot prefab.
        /// </summary>
        public void addRaftExtensions(GameObject extensions, GameObject ship, ZNetScene scene)
        {
            if (extensions == null || ship == null)
                return;

            setPosition(extensions, ship);
            extensions.SetActive(true);

            Transform chestTransform = extensions.transform.Find("piece_chest");
            Container chest = chestTransform != null ? chestTransform.GetComponent<Container>() : null;
            if (chest != null)
            {
                chest.m_rootObjectOverride = ship.GetComponent<ZNetView>();

                GameObject lootPrefab = FindPrefab(scene, "CargoCrate");
                if (lootPrefab != null)
                    chest.m_destroyedLootPrefab = lootPrefab;
            }
        }

        /// <summary>
        /// The Karve, Knarr, Snekke, Holk and Ashlands Drakkar variants follow one order.
        /// setupShipExtensions resolves the common children and stores the type and list. The
        /// type-specific bag, tent or rope children come next, then SetupSharedInteractions, and
        /// Configure runs last once every field is set. A null manager means extensions or ship was
        /// null, or the ship has no Ship component.
        /// </summary>
        public void addKarveExtensions(GameObject extensions, GameObject ship, ZNetScene scene, bool resetBaseState = true)
        {
            ShipExtensionManager manager = setupShipExtensions(extensions, ship, scene, Launch.listKarve, ShipExtension.ShipType.Karve, resetBaseState);
            if (manager == null)
                return;

            manager.bag = ChildObject(extensions, "simplebackpack");
            // The count is passed to the ShieldPainter as its number of styles: 4 here, 6 for the
            // Holk, 5 for the Drakkar.
            SetupSharedInteractions(manager, scene, 4, resetBaseState);
            manager.Configure(ShipExtension.ShipType.Karve, Launch.listKarve);
        }

        public void addKnarrExtensions(GameObject extensions, GameObject ship, ZNetScene scene, bool resetBaseState = true)
        {
            ShipExtensionManager manager = setupShipExtensions(extensions, ship, scene, Launch.listKnarr, ShipExtension.ShipType.Knarr, resetBaseState);
            if (manager == null)
                return;

            manager.bag = ChildObject(extensions, "simplebackpack");
            manager.tent = ChildObject(extensions, "tentfull");
            SetupSharedInteractions(manager, scene, 4, resetBaseState);
            manager.Configure(ShipExtension.ShipType.Knarr, Launch.listKnarr);
        }

        public void addSnekkeExtensions(GameObject extensions, GameObject ship, ZNetScene scene, bool resetBaseState = true)
        {
            ShipExtensionManager manager = setupShipExtensions(extensions, ship, scene, Launch.listSnekke, ShipExtension.ShipType.Snekke, resetBaseState);
            if (manager == null)
                return;

            manager.bag = ChildObject(extensions, "simplebackpack");
            manager.tent = ChildObject(extensions, "tentfull");
            SetupSharedInteractions(manager, scene, 4, resetBaseState);
            manager.Configure(ShipExtension.ShipType.Snekke, Launch.listSnekke);
        }

        public void addHolkExtensions(GameObject extensions, GameObject ship, ZNetScene scene, bool resetBaseState = true)
        {
            ShipExtensionManager manager = setupShipExtensions(extensions, ship, scene, Launch.listHolk, ShipExtension.ShipType.Holk, resetBaseState);
            if (manager == null)
                return;

            // The Holk's bag lives under "storage" instead of "simplebackpack", and it also
            // resolves side ropes and a "maintent" tent.
            manager.bag = ChildObject(extensions, "storage");
            manager.ropes = ChildObject(extensions, "siderope");
            manager.tent = ChildObject(extensions, "maintent");
            SetupSharedInteractions(manager, scene, 6, resetBaseState);
            manager.Configure(ShipExtension.ShipType.Holk, Launch.listHolk);
        }

        public void addAshlandsDrakkarExtensions(GameObject extensions, GameObject ship, ZNetScene scene, bool resetBaseState = true)
        {
            ShipExtensionManager manager = setupShipExtensions(extensions, ship, scene, Launch.listAshlandsDrakkar, ShipExtension.ShipType.AshlandsDrakkar, resetBaseState);
            if (manager == null)
                return;

            manager.bag = ChildObject(extensions, "storage");
            manager.ropes = ChildObject(extensions, "siderope");
            manager.tent = ChildObject(extensions, "maintent");
            SetupSharedInteractions(manager, scene, 4, resetBaseState);
            manager.Configure(ShipExtension.ShipType.AshlandsDrakkar, Launch.listAshlandsDrakkar);
        }

        /// <summary>
        /// The Drakkar repeats the setupShipExtensions steps inline because it also needs the
        /// ship's visual/Customize subtree, the roof, warm lamp and battering ram children, and
        /// extra reset work on the hull. Unlike setupShipExtensions, it assigns neither m_type nor
        /// shipExtensions before calling Configure.
        /// </summary>
        public void addDrakkarExtensions(GameObject extensions, GameObject ship, ZNetScene scene, bool resetBaseState = true)
        {
            if (extensions == null || ship == null)
                return;

            // Placement comes first so the extensions are parented and active before lookups.
            // ChildObject paths are relative to the extensions object, not to the ship.
            setPosition(extensions, ship);
            Ship shipComponent = ship.GetComponent<Ship>();
            if (shipComponent == null)
                return;

            ShipExtensionManager manager = ship.GetComponent<ShipExtensionManager>();
            if (manager == null)
                manager = ship.AddComponent<ShipExtensionManager>();

            // If any step of the ship/visual/Customize chain is missing, customize stays null and
            // the three Customize setup calls below return at once.
            Transform visual = ship.transform.Find("ship/visual");
            Transform customize = visual != null ? visual.Find("Customize") : null;
            manager.customize = customize != null ? customize.gameObject : null;
            if (manager.customize != null)
                manager.customize.SetActive(true);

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

            // The roof is resolved but is not in this list, so it keeps whatever active state the
            // extensions object already had.
            if (resetBaseState)
            {
                SetInactive(manager.lights, manager.oars, manager.shields, manager.lampheat, manager.ram, manager.armor, manager.nameplate, manager.anchor);
            }

            // Runs after the reset and before Configure, so the painter, name plate and anchor
            // components exist by the time the manager is configured.
            SetupSharedInteractions(manager, scene, 5, resetBaseState);

            if (resetBaseState)
            {
                // These steps change the ship's own visual hierarchy, not the extensions. Passing
                // resetBaseState false skips them entirely.
                setupShipHeads(ship);
                setupShipLamps(manager.customize);
                setupShipShieldsAndCrates(manager.customize);
                setupShipTent(manager.customize);
            }

            manager.Configure(ShipExtension.ShipType.Drakkar, Launch.listDrakkar);
        }

        /// <summary>
        /// Shared core for the managed ship types. It places the extensions, reuses or adds the
        /// manager on the ship, resolves the six common children and the sail, and hides the
        /// children when resetBaseState is true. Returns null without touching a manager when
        /// extensions or ship is null or the ship lacks a Ship component.
        /// </summary>
        public ShipExtensionManager setupShipExtensions(GameObject extensions, GameObject ship, ZNetScene scene, List<ShipExtension> extensionsList, ShipExtension.ShipType type, bool resetBaseState = true)
        {
            if (extensions == null || ship == null)
                return null;

            setPosition(extensions, ship);
            Ship shipComponent = ship.GetComponent<Ship>();
            if (shipComponent == null)
                return null;

            ShipExtensionManager manager = ship.GetComponent<ShipExtensionManager>();
            if (manager == null)
                manager = ship.AddComponent<ShipExtensionManager>();

            manager.lights = ChildObject(extensions, "Lamps");
            manager.anchor = ChildObject(extensions, "Anchor");
            manager.oars = ChildObject(extensions, "Oars");
            manager.shields = ChildObject(extensions, "shieldset");
            manager.armor = ChildObject(extensions, "carapacehull");
            manager.nameplate = ChildObject(extensions, "shipplate");
            // The ship/visual lookup may yield null; FindSail then relies only on the Ship's own
            // sail object.
            manager.sail = FindSail(shipComponent, ship.transform.Find("ship/visual"));
            manager.textures = texturesDrakkar ?? new List<Texture>();

            if (resetBaseState)
            {
                SetInactive(manager.lights, manager.anchor, manager.oars, manager.shields, manager.armor, manager.nameplate);
            }

            manager.m_type = type;
            // A null list is replaced by an empty one, so the manager's shipExtensions is never
            // null after this call.
            manager.shipExtensions = extensionsList ?? new List<ShipExtension>();
            return manager;
        }

        /// <summary>
        /// Fills manager.m_ship lazily from the Ship on the manager's own GameObject; with no Ship,
        /// nothing is attached. The guard stone is looked up again on every call and goes only to
        /// the anchor, so a missing prefab just gives the anchor a null area.
        /// </summary>
        private void SetupSharedInteractions(ShipExtensionManager manager, ZNetScene scene, int shieldStyles, bool resetBaseState)
        {
            if (manager == null)
                return;

            if (manager.m_ship == null)
                manager.m_ship = manager.GetComponent<Ship>();

            Ship ship = manager.m_ship;
            if (ship == null)
                return;

            PrivateArea guardStone = GetPrivateArea(scene);
            setupShieldPainter(manager.shields, ship, shieldStyles);
            setupNamePlate(manager.nameplate, ship);
            setupAnchor(manager.anchor, guardStone, ship, resetBaseState);
        }

        /// <summary>
        /// Reuses an existing ShieldPainter, so calling this again reconfigures the same component
        /// instead of stacking a second one. The default of 3 styles applies only when the caller
        /// omits the count.
        /// </summary>
        public void setupShieldPainter(GameObject shieldSet, Ship ship, int stylesAmount = 3)
        {
            if (shieldSet == null || ship == null)
                return;

            ShieldPainter painter = shieldSet.GetComponent<ShieldPainter>();
            if (painter == null)
                painter = shieldSet.AddComponent<ShieldPainter>();

            painter.Configure(ship, stylesAmount);
        }

        /// <summary>
        /// The text is taken from the Canvas/Text child path. If that child or its Text component
        /// is missing, Configure still runs with a null text.
        /// </summary>
        public void setupNamePlate(GameObject namePlate, Ship ship)
        {
            if (namePlate == null || ship == null)
                return;

            ShipOwnerName nameScript = namePlate.GetComponent<ShipOwnerName>();
            if (nameScript == null)
                nameScript = namePlate.AddComponent<ShipOwnerName>();

            Transform textTransform = namePlate.transform.Find("Canvas/Text");
            Text text = textTransform != null ? textTransform.GetComponent<Text>() : null;
            nameScript.Configure(ship, text);
        }

        /// <summary>
        /// The anchor's _enabled and _disabled children are handed to the AnchorSwitch; either may
        /// be null. When resetBaseState is true, the anchor is hidden only after configuring, so
        /// the component is set up even though the object starts hidden.
        /// </summary>
        public void setupAnchor(GameObject anchorObject, PrivateArea privateArea, Ship ship, bool resetBaseState = true)
        {
            if (anchorObject == null || ship == null)
                return;

            AnchorSwitch script = anchorObject.GetComponent<AnchorSwitch>();
            if (script == null)
                script = anchorObject.AddComponent<AnchorSwitch>();

            GameObject enabled = ChildObject(anchorObject, "_enabled");
            GameObject disabled = ChildObject(anchorObject, "_disabled");
            script.Configure(ship, enabled, disabled, privateArea);

            if (resetBaseState)
                anchorObject.SetActive(false);
        }

        /// <summary>
        /// Only the _enabled child is passed. When privateArea is non-null, ShipSwitch.Configure
        /// copies its activate and deactivate effects. A missing zNetView skips the lamp entirely.
        /// </summary>
        public void setupLamp(GameObject lamp, PrivateArea privateArea, ZNetView zNetView)
        {
            if (lamp == null || zNetView == null)
                return;

            ShipSwitch script = lamp.GetComponent<ShipSwitch>();
            if (script == null)
                script = lamp.AddComponent<ShipSwitch>();

            GameObject on = ChildObject(lamp, "_enabled");
            script.Configure(zNetView, on, privateArea);
        }

        /// <summary>
        /// The TraderLamp is hidden as a whole, while its insects child and light are prepared
        /// underneath it: range 6 and intensity 3. These values take effect whenever the lamp is
        /// shown again.
        /// </summary>
        public void setupShipLamps(GameObject customize)
        {
            if (customize == null)
                return;

            Transform traderLamp = customize.transform.Find("TraderLamp");
            if (traderLamp == null)
                return;

            traderLamp.gameObject.SetActive(false);

            Transform insects = traderLamp.Find("insects");
            if (insects != null)
                insects.gameObject.SetActive(true);

            Transform pointLight = traderLamp.Find("Point light");
            Light lightComponent = pointLight != null ? pointLight.GetComponent<Light>() : null;
            if (lightComponent != null)
            {
                lightComponent.range = 6f;
                lightComponent.intensity = 3f;
            }
        }

        public void setupShipShieldsAndCrates(GameObject customize)
        {
            if (customize == null)
                return;

            Transform storage = customize.transform.Find("storage");
            if (storage == null)
                return;

            storage.gameObject.SetActive(true);
            // The true argument makes the search include inactive descendants, so each Transform
            // returned is deactivated, even ones already hidden.
            Transform[] children = storage.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < children.Length; i++)
            {
                if (children[i] != null)
                    children[i].gameObject.SetActive(false);
            }
        }

        public void setupShipTent(GameObject customize)
        {
            if (customize == null)
                return;

            // Exact direct-child names under Customize; any name that is not found is skipped
            // silently.
            string[] parts = { "ShipTen2 (1)", "ShipTen2_beam", "ShipTentHolders", "ShipTentHolders (1)" };
            foreach (string part in parts)
            {
                Transform transform = customize.transform.Find(part);
                if (transform != null)
                    transform.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Needs visual plus all four of unused, hull_new, hull_worn and hull_broken; if any is
        /// missing, nothing changes. Each head found under unused is hidden and copied into every
        /// hull at its skull_head. Three heads times three hulls gives up to nine clones, all
        /// inactive.
        /// </summary>
        public void setupShipHeads(GameObject ship)
        {
            if (ship == null)
                return;

            Transform visual = ship.transform.Find("ship/visual");
            Transform unused = visual != null ? visual.Find("unused") : null;
            Transform hullNew = visual != null ? visual.Find("hull_new") : null;
            Transform hullWorn = visual != null ? visual.Find("hull_worn") : null;
            Transform hullBroken = visual != null ? visual.Find("hull_broken") : null;
            if (unused == null || hullNew == null || hullWorn == null || hullBroken == null)
                return;

            string[] heads = { "dragon_head", "carnyx_head", "oseberg_head" };
            foreach (string headName in heads)
            {
                Transform head = unused.Find(headName);
                if (head == null)
                    continue;

                head.gameObject.SetActive(false);
                CloneHeadInto(head.gameObject, hullNew, "skull_head");
                CloneHeadInto(head.gameObject, hullWorn, "skull_head");
                CloneHeadInto(head.gameObject, hullBroken, "skull_head");
            }
        }

        private static void CloneHeadInto(GameObject source, Transform targetHull, string referenceName)
        {
            // A hull that already has a child with the source's name is skipped, so a second
            // setupShipHeads call adds no duplicates. For example, the second call finds
            // "dragon_head" under hull_new and returns.
            if (source == null || targetHull == null || targetHull.Find(source.name) != null)
                return;

            Transform reference = targetHull.Find(referenceName);
            if (reference == null)
                return;

            // The clone takes the reference's world position and rotation while parented to the
            // hull. Its local scale is then copied from the source, and it is kept under the
            // source's name so the duplicate check above can find it.
            GameObject clone = UnityEngine.Object.Instantiate(source, reference.position, reference.rotation, targetHull);
            clone.name = source.name;
            clone.transform.localScale = source.transform.localScale;
            clone.SetActive(false);

            Renderer cloneRenderer = clone.GetComponent<Renderer>();
            Renderer referenceRenderer = reference.GetComponent<Renderer>();
            // The material is copied only when both objects have a Renderer; otherwise the clone
            // keeps the source's material.
            if (cloneRenderer != null && referenceRenderer != null)
                cloneRenderer.material = referenceRenderer.material;
        }

        /// <summary>
        /// Passing false to SetParent keeps the local values. Zeroing position and rotation then
        /// puts the extensions' origin on the ship's origin, facing the same way, while their local
        /// scale is left as it was.
        /// </summary>
        public void setPosition(GameObject extensions, GameObject ship)
        {
            if (extensions == null || ship == null)
                return;

            extensions.transform.SetParent(ship.transform, false);
            extensions.transform.localPosition = Vector3.zero;
            extensions.transform.localRotation = Quaternion.identity;

            if (!extensions.activeSelf)
                extensions.SetActive(true);
        }

        /// <summary>
        /// Sail fallback order: sail_full under the ship's sail object, then the sail object itself
        /// if it has a Renderer, then its first child Renderer, including inactive ones. After that
        /// it tries visual's Mast/Sail/sail_full, then the first Renderer under Mast/Sail. If none
        /// of these exist, it returns null.
        /// </summary>
        private static GameObject FindSail(Ship ship, Transform visual)
        {
            if (ship != null && ship.m_sailObject != null)
            {
                Transform sailFull = ship.m_sailObject.transform.Find("sail_full");
                if (sailFull != null)
                    return sailFull.gameObject;

                if (ship.m_sailObject.GetComponent<Renderer>() != null)
                    return ship.m_sailObject;

                Renderer renderer = ship.m_sailObject.GetComponentInChildren<Renderer>(true);
                if (renderer != null)
                    return renderer.gameObject;
            }

            Transform visualSail = visual != null ? visual.Find("Mast/Sail/sail_full") : null;
            if (visualSail != null)
                return visualSail.gameObject;

            Transform sail = visual != null ? visual.Find("Mast/Sail") : null;
            if (sail != null)
            {
                Renderer renderer = sail.GetComponentInChildren<Renderer>(true);
                if (renderer != null)
                    return renderer.gameObject;
            }

            return null;
        }

        /// <summary>
        /// Transform.Find only resolves direct children or slash-separated paths and does no deep
        /// search. A null root or a missing child returns null, which simply leaves the caller's
        /// field null.
        /// </summary>
        private static GameObject ChildObject(GameObject root, string path)
        {
            if (root == null)
                return null;

            Transform transform = root.transform.Find(path);
            return transform != null ? transform.gameObject : null;
        }

        /// <summary>
        /// Null entries are skipped, so callers can pass unresolved children without checking them
        /// first.
        /// </summary>
        private static void SetInactive(params GameObject[] objects)
        {
            if (objects == null)
                return;

            foreach (GameObject item in objects)
                if (item != null)
                    item.SetActive(false);
        }

        private static PrivateArea GetPrivateArea(ZNetScene scene)
        {
            GameObject guardStone = FindPrefab(scene, "guard_stone");
            return guardStone != null ? guardStone.GetComponent<PrivateArea>() : null;
        }

        private static GameObject FindPrefab(ZNetScene scene, string name)
        {
            // Linear search of the scene's prefab list for the first exact, case-sensitive name
            // match. A null scene or prefab list returns null.
            return scene != null && scene.m_prefabs != null
                ? scene.m_prefabs.Find(x => x != null && x.name == name)
                : null;
        }
    }

    /// <summary>
    /// Networked on/off switch whose visible state is the _enabled child. The ZDO holds the shared
    /// value, and a short-lived pending value covers the gap between an RPC and the replicated ZDO
    /// update.
    /// </summary>
    public sealed class ShipSwitch : MonoBehaviour, Hoverable, Interactable
    {
        public string m_name = "Ship Light";
        public EffectList m_activateEffect = new EffectList();
        public EffectList m_deactivateEffect = new EffectList();
        public ZNetView m_nview;
        public GameObject m_enabledObject;

        /// <summary>
        /// ZDO bool that holds the shared state; it reads as false when unset or when no ZDO is
        /// available.
        /// </summary>
        private const string ZdoKey = "lightOn";
        private const string RpcRequest = "ShipyardLight_Request";
        private const string RpcApply = "ShipyardLight_Apply";
        /// <summary>
        /// Seconds during which a value received by RPC_Apply is preferred over a ZDO that does not
        /// yet match it.
        /// </summary>
        private const float PendingTimeout = 10f;

        private bool m_initialized;
        /// <summary>
        /// m_last and m_hasLast cache the last applied state, so activation effects play only on a
        /// real change.
        /// </summary>
        private bool m_last;
        private bool m_hasLast;
        private bool m_pendingState;
        private bool m_hasPending;
        private float m_pendingUntil;
        private float m_nextPoll;

        /// <summary>
        /// Binding and RPC registration are retried in Awake, Start, OnEnable, Configure and
        /// Update, because the ZNetView may not be valid yet. m_initialized keeps the registration
        /// to one time.
        /// </summary>
        private void Awake() { RebindRuntimeReferences(); TryInitialize(); }
        private void Start() { RebindRuntimeReferences(); TryInitialize(); ForceApplyCurrentState(); }

        private void OnEnable()
        {
            RebindRuntimeReferences();
            TryInitialize();
            ForceApplyCurrentState();
            // The first poll runs 0.1 seconds after enabling, and Update then polls every 0.5
            // seconds.
            m_nextPoll = Time.time + 0.1f;
        }

        private void Update()
        {
            if (Time.time < m_nextPoll)
                return;

            m_nextPoll = Time.time + 0.5f;
            RebindRuntimeReferences();
            TryInitialize();
            if (m_initialized)
                ApplyState(ReadEffectiveState(), false);
        }

        /// <summary>
        /// Sets references and borrows the private area's activate and deactivate effects when
        /// given one. It then forces the current state onto _enabled at once, rather than waiting
        /// for the next poll.
        /// </summary>
        public void Configure(ZNetView nview, GameObject enabledObject, PrivateArea effectsSource)
        {
            m_nview = nview;
            m_enabledObject = enabledObject;
            if (effectsSource != null)
            {
                m_activateEffect = effectsSource.m_activateEffect;
                m_deactivateEffect = effectsSource.m_deactivateEffect;
            }

            RebindRuntimeReferences();
            TryInitialize();
            ForceApplyCurrentState();
        }

        /// <summary>
        /// Only empty references are filled: the ZNetView of the nearest parent Ship, and a direct
        /// _enabled child. Values set by Configure are kept.
        /// </summary>
        private void RebindRuntimeReferences()
        {
            if (m_nview == null)
            {
                Ship ship = GetComponentInParent<Ship>();
                if (ship != null)
                    m_nview = ship.GetComponent<ZNetView>();
            }

            if (m_enabledObject == null)
            {
                Transform t = transform.Find("_enabled");
                if (t != null)
                    m_enabledObject = t.gameObject;
            }
        }

        private void TryInitialize()
        {
            if (m_initialized)
                return;

            RebindRuntimeReferences();
            // Stays uninitialized until the view is valid and has a ZDO; Interact and polling do
            // nothing until then.
            if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO() == null)
                return;

            m_nview.Register<bool>(RpcRequest, RPC_Request);
            m_nview.Register<bool>(RpcApply, RPC_Apply);
            m_initialized = true;
        }

        public string GetHoverName() => m_name;
        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            bool enabled = ReadEffectiveState();
            // The $KEY_Use token is left in the string for Localize to resolve. The action label
            // shows the opposite of the current effective state.
            return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (enabled ? "Disable" : "Enable"));
        }

        public bool Interact(Humanoid character, bool repeat, bool alt)
        {
            // Held-key repeats, a null character, and positions where the access check fails are
            // all refused.
            if (repeat || character == null || !PrivateArea.CheckAccess(transform.position, 0f, true, false))
                return false;

            TryInitialize();
            if (!m_initialized)
                return false;

            // Requests the inverse of the effective state, not of the ZDO. So a second click made
            // while a pending value is still unconfirmed flips that pending value.
            m_nview.InvokeRPC(RpcRequest, new object[] { !ReadEffectiveState() });
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        public bool IsEnabled() => ReadEffectiveState();

        /// <summary>
        /// Registered on every instance, but only the owner acts. It writes the ZDO, applies the
        /// state locally with effects, and broadcasts the value. If the owner also receives its own
        /// Apply, m_last already matches and no second effect plays.
        /// </summary>
        private void RPC_Request(long sender, bool enabled)
        {
            if (!m_nview.IsOwner())
                return;

            m_nview.GetZDO().Set(ZdoKey, enabled);
            ApplyState(enabled, true);
            m_nview.InvokeRPC(ZNetView.Everybody, RpcApply, new object[] { enabled });
        }

        /// <summary>
        /// Records the value as pending for PendingTimeout seconds and applies it with effects, so
        /// receivers update before the ZDO change arrives.
        /// </summary>
        private void RPC_Apply(long sender, bool enabled)
        {
            m_pendingState = enabled;
            m_hasPending = true;
            m_pendingUntil = Time.time + PendingTimeout;
            ApplyState(enabled, true);
        }

        private bool ReadReplicatedState()
        {
            return m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null && m_nview.GetZDO().GetBool(ZdoKey, false);
        }

        /// <summary>
        /// Example: the ZDO reads false and RPC_Apply(true) arrives at t=100, so m_pendingUntil is
        /// 110. At t=105 the ZDO still reads false, so true is returned. If the ZDO turns true at
        /// t=106, the pending value is cleared. If it never does, from t=110 on the ZDO's false is
        /// returned.
        /// </summary>
        private bool ReadEffectiveState()
        {
            bool replicated = ReadReplicatedState();
            if (!m_hasPending)
                return replicated;

            if (replicated == m_pendingState)
            {
                m_hasPending = false;
                return replicated;
            }

            if (Time.time < m_pendingUntil)
                return m_pendingState;

            m_hasPending = false;
            return replicated;
        }

        private void ForceApplyCurrentState()
        {
            if (!m_initialized)
                return;

            // Clearing the cache makes the next ApplyState count as a change. It runs without
            // effects, so no sound or visual plays on enable or configure.
            m_hasLast = false;
            ApplyState(ReadEffectiveState(), false);
        }

        private void ApplyState(bool enabled, bool effects)
        {
            // Change is computed against the cache before the cache is overwritten. The object's
            // active flag is then set only when it differs, whether or not effects are requested.
            bool changed = !m_hasLast || m_last != enabled;
            m_hasLast = true;
            m_last = enabled;

            if (m_enabledObject != null && m_enabledObject.activeSelf != enabled)
                m_enabledObject.SetActive(enabled);

            if (changed && effects)
            {
                if (enabled)
                    m_activateEffect.Create(transform.position, transform.rotation);
                else
                    m_deactivateEffect.Create(transform.position, transform.rotation);
            }
        }

        /// <summary>
        /// Stores the name only on the owner with a valid ZDO; a null name is stored as an empty
        /// string.
        /// </summary>
        public void Setup(string name)
        {
            if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO() != null)
                m_nview.GetZDO().Set("creatorLampName", name ?? string.Empty);
        }
    }
}
