/*
 * Loads this plugin's ship, extension, build-piece, schematic and item prefabs from an asset
 * bundle embedded in its own assembly and keeps them in static fields and lists. Harmony patches
 * then feed that state into the game at fixed points. The title screen's Start runs a one-time
 * material fix. A prefix on ZNetScene.Awake adds the prefabs, hammer pieces, recipes, ship
 * extensions, base stats and container sizes, and ObjectDB.Awake and CopyOtherDB add items, a
 * waterproof status effect and recipes. A debounced configuration refresh later rebuilds recipes,
 * container sizes and base stats from the current config, and a status-effect prefix blocks Wet
 * while Waterproof is active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Brivovel.Shared;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace TortaVel
{
    /// <summary>
    /// Nearly all state is static so that the nested Harmony patch classes can reach it without an
    /// instance; the one instance reference is kept only so that Invoke can be scheduled.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public sealed class Launch : BaseUnityPlugin
    {
        public const string PluginGUID = "brivovel.beldevio.TortaVel";
        public const string PluginName = "TortaVel";
        public const string PluginVersion = "1.8.4";
        /// <summary>
        /// Matched case-insensitively against the end of the assembly's manifest resource names,
        /// not against a full resource name.
        /// </summary>
        private const string AssetBundleName = "shipyardnew";
        /// <summary>
        /// Prefixed to every relative path in LoadAsset, so each lookup resolves inside this folder
        /// of the bundle.
        /// </summary>
        private const string AssetBasePath = "Assets/custom/tortavel/";
        /// <summary>
        /// Serves both as the status effect's object name and as the source of the hash checked in
        /// the SEMan patch, so both uses must stay equal.
        /// </summary>
        private const string WaterproofStatusName = "Waterproof";

        /// <summary>
        /// The same id is passed to UnpatchAll in OnDestroy, so only the patches applied under this
        /// id are removed.
        /// </summary>
        private readonly Harmony harmony = new Harmony("brivovel.beldevio.TortaVel");
        /// <summary>
        /// Filled in ConfigureZNetScene; its lists then replace the static ship-extension lists
        /// below by reference.
        /// </summary>
        public static readonly ShipExtensionFactory shipExtensionFactory = new ShipExtensionFactory();
        /// <summary>
        /// These lists stay empty until ConfigureZNetScene repoints them to the factory's lists;
        /// after that they are the same objects the factory holds.
        /// </summary>
        public static List<ShipExtension> list = new List<ShipExtension>();
        public static List<ShipExtension> listSnekke = new List<ShipExtension>();
        public static List<ShipExtension> listKarve = new List<ShipExtension>();
        public static List<ShipExtension> listKnarr = new List<ShipExtension>();
        public static List<ShipExtension> listDrakkar = new List<ShipExtension>();
        public static List<ShipExtension> listAshlandsDrakkar = new List<ShipExtension>();
        public static List<ShipExtension> listHolk = new List<ShipExtension>();
        public static List<Texture> texturesKarve = new List<Texture>();
        /// <summary>
        /// Filled from sailNames in that order, with textures that fail to load left out. The same
        /// list object is handed to shipProcessor in Awake.
        /// </summary>
        public static List<Texture> texturesDrakkar = new List<Texture>();
        public static List<Texture> texturesRaft = new List<Texture>();
        /// <summary>
        /// Schematic prefabs loaded in LoadPrefabs; they are added to ZNetScene prefabs, to
        /// ObjectDB items and to recipe building.
        /// </summary>
        public static List<GameObject> scrolls = new List<GameObject>();
        /// <summary>
        /// Replaced as a whole on each ConfigureRecipes call and shared by reference with
        /// objectRecipes.
        /// </summary>
        public static List<Recipe> recipes = new List<Recipe>();
        public static readonly ShipProcessor shipProcessor = new ShipProcessor();
        public static readonly ObjectRecipes objectRecipes = new ObjectRecipes();
        public static List<FishnetTrap.ItemConversion> fishConversions = new List<FishnetTrap.ItemConversion>();
        public static readonly RecipeBuilder recipeBuilder = new RecipeBuilder();
        public static List<GameObject> items = new List<GameObject>();
        /// <summary>
        /// Each name is loaded from prefabs/items/&lt;name&gt;.prefab; the CapeSailor item also
        /// gets the waterproof status as its equip effect in AddNewPrefab.
        /// </summary>
        public static string[] itemNames = new[] { "SailInk", "CoalPaste", "HelmetPirateBandana", "HelmetPirateHat", "SledgeAnchor", "CapeSailor", "ShieldSteering", "SwordSaber" };
        /// <summary>
        /// Each id is loaded from prefabs/schematics/&lt;id&gt;.prefab; an id with no prefab is
        /// logged and skipped rather than failing the load.
        /// </summary>
        public static string[] scrollNames = new[]
        {
            "SchematicDrakkarAnchor", "SchematicDrakkarArmor", "SchematicDrakkarBarrels", "SchematicDrakkarCrates", "SchematicDrakkarLights", "SchematicDrakkarOar", "SchematicDrakkarShields", "SchematicDrakkarTent",
            "SchematicDrakkarHeadCernyx", "SchematicDrakkarHeadDragon", "SchematicDrakkarHeadOsberg", "SchematicDrakkarHeadSkull",
            "SchematicDrakkarSailBlack", "SchematicDrakkarSailBlue", "SchematicDrakkarSailGreen", "SchematicDrakkarSailDefault", "SchematicDrakkarSailTransparent", "SchematicDrakkarSailWhite",
            "SchematicDrakkarSailHound", "SchematicDrakkarSailDruid", "SchematicDrakkarSailWolf", "SchematicDrakkarSailRaven",
            "SchematicKarveAnchor", "SchematicKarveArmor", "SchematicKarveBag", "SchematicKarveLights", "SchematicKarveOars", "SchematicKarveShields",
            "SchematicKarveSailBlack", "SchematicKarveSailBlue", "SchematicKarveSailDefault", "SchematicKarveSailGreen", "SchematicKarveSailTransparent", "SchematicKarveSailWhite",
            "SchematicKarveSailHound", "SchematicKarveSailDruid", "SchematicKarveSailWolf", "SchematicKarveSailRaven",
            "SchematicKnarrAnchor", "SchematicKnarrArmor", "SchematicKnarrBag", "SchematicKnarrLights", "SchematicKnarrOars", "SchematicKnarrShields", "SchematicKnarrTent",
            "SchematicKnarrSailBlack", "SchematicKnarrSailBlue", "SchematicKnarrSailDefault", "SchematicKnarrSailDruid", "SchematicKnarrSailGreen", "SchematicKnarrSailHound", "SchematicKnarrSailRaven", "SchematicKnarrSailTransparent", "SchematicKnarrSailWhite", "SchematicKnarrSailWolf",
            "SchematicHolkAnchor", "SchematicHolkArmor", "SchematicHolkLights", "SchematicHolkOars", "SchematicHolkShields", "SchematicHolkTent", "SchematicHolkBag", "SchematicHolkRopes",
            "SchematicHolkSailBlack", "SchematicHolkSailBlue", "SchematicHolkSailGreen", "SchematicHolkSailDefault", "SchematicHolkSailTransparent", "SchematicHolkSailWhite",
            "SchematicHolkSailHound", "SchematicHolkSailDruid", "SchematicHolkSailWolf", "SchematicHolkSailRaven",
            "SchematicAshlandsDrakkarAnchor", "SchematicAshlandsDrakkarCrates", "SchematicAshlandsDrakkarLights", "SchematicAshlandsDrakkarOar", "SchematicAshlandsDrakkarShields", "SchematicAshlandsDrakkarTent", "SchematicAshlandsDrakkarRopes",
            "SchematicAshlandsDrakkarSailBlack", "SchematicAshlandsDrakkarSailBlue", "SchematicAshlandsDrakkarSailGreen", "SchematicAshlandsDrakkarSailDefault", "SchematicAshlandsDrakkarSailTransparent", "SchematicAshlandsDrakkarSailWhite",
            "SchematicAshlandsDrakkarSailHound", "SchematicAshlandsDrakkarSailDruid", "SchematicAshlandsDrakkarSailWolf", "SchematicAshlandsDrakkarSailRaven",
            "SchematicKnarrNamePlate", "SchematicKarveNamePlate", "SchematicHolkNamePlate", "SchematicAshlandsDrakkarNamePlate", "SchematicDrakkarNamePlate",
            "SchematicSnekkeAnchor", "SchematicSnekkeArmor", "SchematicSnekkeLights", "SchematicSnekkeOars", "SchematicSnekkeShields", "SchematicSnekkeTent", "SchematicSnekkeBag", "SchematicSnekkeNamePlate",
            "SchematicSnekkeSailBlack", "SchematicSnekkeSailBlue", "SchematicSnekkeSailGreen", "SchematicSnekkeSailDefault", "SchematicSnekkeSailTransparent", "SchematicSnekkeSailWhite",
            "SchematicSnekkeSailHound", "SchematicSnekkeSailDruid", "SchematicSnekkeSailWolf", "SchematicSnekkeSailRaven"
        };
        /// <summary>
        /// Build pieces loaded from piecesNames; they go into ZNetScene prefabs and the hammer
        /// piece table, and recipe edits are made through editBuildPieceRecipes.
        /// </summary>
        public static List<GameObject> pieces = new List<GameObject>();
        /// <summary>
        /// Each name is loaded from prefabs/pieces/&lt;name&gt;.prefab; FishnetTrap is the one
        /// entry whose prefab is altered during loading.
        /// </summary>
        public static string[] piecesNames = new[] { "tar_wood_wall_log4","tar_wood_wall_log2","tar_wood_pole_log4","tar_wood_pole_log2","tar_wood_floor","tar_ladder","tar_wood_log_26","tar_wood_log_45","tar_wood_pole_log1","tar_wood_ramp","piece_chest_tarred","piece_chest_cargo","piece_iron_wall_torch","decor_dragon","bridge_rope","bridge_rope_support","bridge_rope_support_side","cloth_roof","cloth_roof_corner","cloth_roof_corner2","cloth_roof_triangle_sloope","fishnet_wall","piece_banner_sail1","piece_banner_sail2","piece_ropewall","piece_ropewall_big","piece_wisplampceiling", "FishnetTrap" };
        /// <summary>
        /// Each name is loaded from sails/&lt;name&gt;.png into texturesDrakkar.
        /// </summary>
        public static string[] sailNames = new[]
        {
            "default_drakkar", "blue_drakkar", "torn_drakkar", "green_drakkar", "transparent_drakkar", "white_drakkar",
            "sailCross", "yellow_drakkar", "sailDark", "sailVegvisir"
        };
        /// <summary>
        /// Ordinal set of shader names. For each one, RegisterTrustedVanillaShipMaterials registers
        /// at most one material taken from the vanilla ship prefabs.
        /// </summary>
        private static readonly HashSet<string> TrustedShipShaderNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "Custom/Vegetation", "Custom/WaterMask", "Custom/ShadowBlob"
        };
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points to this plugin, so a
        /// queued refresh does nothing once the plugin is gone.
        /// </summary>
        private static Launch instance;
        /// <summary>
        /// Keeps the title-screen material fix to a single run; OnDestroy resets it.
        /// </summary>
        private static bool earlyShaderMaterialFixDone;
        /// <summary>
        /// The last scene passed to MagicaClothCompatibilityService.Prepare; a repeat call for the
        /// same instance is skipped.
        /// </summary>
        private static ZNetScene finalizedVisualScene;
        /// <summary>
        /// Held for the plugin's lifetime; LoadAsset returns null for every path while it is null.
        /// </summary>
        private static AssetBundle assetBundle;
        /// <summary>
        /// Extension templates cloned onto ships. The Knarr, Snekke and Holk templates are children
        /// of their ship prefabs, while the others are loaded as separate prefabs.
        /// </summary>
        public static GameObject snekkeExtension;
        public static GameObject karveExtension;
        public static GameObject knarrExtension;
        public static GameObject raftExtension;
        public static GameObject drakkarExtensions;
        public static GameObject ashlandsDrakkarExtensions;
        public static GameObject holkExtensions;
        public static GameObject shipyard;
        public static GameObject scribeTable;
        public static Sprite waterProofIco;
        /// <summary>
        /// dvergercarve holds the Holk prefab, karr holds KnarrBal renamed to "Knarr", and snekke
        /// holds SnekkeShip_bal renamed to "Snekke".
        /// </summary>
        public static GameObject dvergercarve;
        public static GameObject karr;
        public static GameObject snekke;
        public static GameObject projectileAnchor;

        /// <summary>
        /// The order matters: config, then bundle and prefabs, then shipProcessor references, then
        /// audio routing over the loaded prefabs, and finally the patches that use all of them.
        /// </summary>
        private void Awake()
        {
            instance = this;
            // Config is set up before any later step or patch reads ModConfig.
            ModConfig.Initialize(Config);
            // Without the bundle nothing else can be set up, so the method returns before PatchAll
            // and no game hooks are installed. OnDestroy still unpatches this plugin's id, which is
            // harmless when nothing was patched.
            if (!LoadAllAssetBundles()) { Debug.LogError("[TortaVel] Asset bundle initialization failed. Harmony patches will not be installed."); return; }
            // shipProcessor receives references to the loaded shipyard and to the shared sail
            // texture list.
            shipProcessor.shipyard = shipyard;
            shipProcessor.texturesDrakkar = texturesDrakkar;
            Brivovel.Shared.AudioRoutingService.ConfigureLogging(message => Logger.LogInfo("[Audio] " + message), message => Logger.LogWarning("[Audio] " + message), message => Logger.LogError("[Audio] " + message));
            Brivovel.Shared.AudioRoutingService.DebugLogging = false;
            // EnumerateOwnedPrefabs is a lazy iterator, so it reads the prefabs and lists that
            // LoadPrefabs has just filled only when Process enumerates it.
            Brivovel.Shared.AudioRoutingService.Process(EnumerateOwnedPrefabs());
            harmony.PatchAll();
            Debug.Log("[TortaVel] Loaded " + PluginVersion + ".");
        }

        /// <summary>
        /// Resets the static guards and the stat service so a later load starts fresh. The static
        /// prefab lists are not cleared here; ClearLoadedCollections does that on the next load.
        /// </summary>
        private void OnDestroy()
        {
            if (instance == this) instance = null;
            earlyShaderMaterialFixDone = false;
            finalizedVisualScene = null;
            ShipStatService.Reset();
            harmony.UnpatchAll(harmony.Id);
        }

        /// <summary>
        /// Returns false only when the bundle cannot be found or opened. LoadPrefabs always returns
        /// true, so missing individual assets never block patching.
        /// </summary>
        public static bool LoadAllAssetBundles()
        {
            assetBundle = GetAssetBundleFromResources(AssetBundleName);
            if (assetBundle == null) return false;
            return LoadPrefabs();
        }

        /// <summary>
        /// Takes the first manifest resource whose name ends with filename. Returns null when no
        /// resource matches or its stream cannot be opened, and otherwise returns whatever
        /// LoadFromStream gives, which the caller checks for null.
        /// </summary>
        public static AssetBundle GetAssetBundleFromResources(string filename)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resourceName = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(filename, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(resourceName)) { Debug.LogError("[TortaVel] Embedded asset bundle not found: " + filename); return null; }
            // The stream stays open: the bundle reads its assets from it for as long as it is loaded.
            Stream stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null) { Debug.LogError("[TortaVel] Could not open embedded asset bundle stream: " + resourceName); return null; }
            return AssetBundle.LoadFromStream(stream);
        }

        /// <summary>
        /// Clears the lists, loads single prefabs, renames two of them, extracts the child
        /// extension templates, replaces shaders, then loads the named lists and applies ship
        /// tweaks. It logs rather than fails when essential prefabs are missing.
        /// </summary>
        private static bool LoadPrefabs()
        {
            // Clearing first keeps a repeated load from adding duplicate entries to the lists.
            ClearLoadedCollections();
            // The false argument suppresses LoadAsset's warning for this optional asset.
            waterProofIco = LoadAsset<Sprite>("wateproof_ico.png", false);
            dvergercarve = LoadAsset<GameObject>("prefabs/Holk.prefab");
            karr = LoadAsset<GameObject>("prefabs/KnarrBal.prefab");
            snekke = LoadAsset<GameObject>("prefabs/SnekkeShip_bal.prefab");
            raftExtension = LoadAsset<GameObject>("prefabs/RaftExtension/RaftExtension.prefab");
            projectileAnchor = LoadAsset<GameObject>("prefabs/projectile_anchor.prefab", false);
            karveExtension = LoadAsset<GameObject>("prefabs/KarveExtensions/karveExtension.prefab");
            shipyard = LoadAsset<GameObject>("prefabs/pieces/ShipyardStation.prefab");
            drakkarExtensions = LoadAsset<GameObject>("prefabs/DrakkarExtensions/DrakkarExtensions.prefab");
            ashlandsDrakkarExtensions = LoadAsset<GameObject>("prefabs/AshlandsDrakkarExtensions.prefab");
            scribeTable = LoadAsset<GameObject>("prefabs/pieces/piece_scribetable.prefab");

            // The renamed prefab names are what ResolveRuntimeShipType and the name-based
            // de-duplication in AddPrefab and AddPiece match. For example, a spawned Knarr is
            // named "Knarr(Clone)", which normalizes to "Knarr".
            if (karr != null) karr.name = "Knarr";
            if (snekke != null) snekke.name = "Snekke";
            // These templates are looked up inside the already loaded ship prefabs;
            // FindChildObject returns null when the parent prefab is missing.
            knarrExtension = FindChildObject(karr, "knarrExtension");
            snekkeExtension = FindChildObject(snekke, "snekkeExtension");
            holkExtensions = FindChildObject(dvergercarve, "DvergerExtension");
            // ReplaceShaders skips null entries, so any prefab that failed to load above is simply
            // passed over.
            ReplaceShaders(dvergercarve, karr, snekke, raftExtension, karveExtension, knarrExtension, snekkeExtension, holkExtensions, shipyard, drakkarExtensions, ashlandsDrakkarExtensions, scribeTable);

            foreach (string name in sailNames)
            {
                Texture texture = LoadAsset<Texture>("sails/" + name + ".png", false);
                if (texture != null) texturesDrakkar.Add(texture); else Debug.LogWarning("[TortaVel] Sail texture not found: " + name);
            }
            foreach (string name in piecesNames)
            {
                GameObject prefab = LoadAsset<GameObject>("prefabs/pieces/" + name + ".prefab", false);
                if (prefab == null) { Debug.LogWarning("[TortaVel] Build prefab not found: " + name); continue; }
                // The Smelter component is removed from the FishnetTrap prefab asset itself;
                // DestroyImmediate needs its allowDestroyingAssets argument set to true for that.
                if (name == "FishnetTrap") { Smelter smelter = prefab.GetComponent<Smelter>(); if (smelter != null) DestroyImmediate(smelter, true); }
                ShaderReplacment.Replace(prefab);
                pieces.Add(prefab);
            }
            // Runs after the pieces list is complete so the defaults can cover every loaded piece.
            PieceUsageTags.ApplyShipyardDefaults(shipyard, scribeTable, dvergercarve, karr, snekke, pieces);
            foreach (string id in scrollNames)
            {
                GameObject scroll = LoadAsset<GameObject>("prefabs/schematics/" + id + ".prefab", false);
                if (scroll == null) { Debug.LogWarning("[TortaVel] Schematic prefab not found: " + id); continue; }
                ShaderReplacment.Replace(scroll);
                scrolls.Add(scroll);
            }
            foreach (string name in itemNames)
            {
                GameObject item = LoadAsset<GameObject>("prefabs/items/" + name + ".prefab", false);
                if (item == null) { Debug.LogWarning("[TortaVel] Item prefab not found: " + name); continue; }
                ShaderReplacment.Replace(item);
                items.Add(item);
            }

            // Applies the Ashlands-related settings to the Holk and Knarr prefabs only.
            ashlandsUpdateFix();

            // Even when this is false the method returns true, and later steps skip null prefabs
            // through their own guards.
            bool essentialPrefabsLoaded = shipyard != null && scribeTable != null && dvergercarve != null && karr != null && snekke != null;
            if (!essentialPrefabsLoaded) Debug.LogError("[TortaVel] One or more essential prefabs failed to load. The mod will keep running with unavailable features skipped.");
            return true;
        }

        /// <summary>
        /// Builds the path by prefixing AssetBasePath: "prefabs/Holk.prefab" becomes
        /// "Assets/custom/tortavel/prefabs/Holk.prefab". A warning is logged only when warn is true
        /// and the asset is missing.
        /// </summary>
        private static T LoadAsset<T>(string relativePath, bool warn = true) where T : UnityEngine.Object
        {
            if (assetBundle == null) return null;
            string path = AssetBasePath + relativePath;
            T asset = assetBundle.LoadAsset<T>(path);
            if (asset == null && warn) Debug.LogWarning("[TortaVel] Missing asset: " + relativePath);
            return asset;
        }
        private static void ClearLoadedCollections()
        {
            scrolls.Clear(); items.Clear(); pieces.Clear(); texturesKarve.Clear(); texturesDrakkar.Clear(); texturesRaft.Clear(); recipes.Clear(); fishConversions.Clear();
        }

        /// <summary>
        /// Uses Transform.Find, so the path is relative to root and only matches along that path.
        /// Returns null when root or the child is missing.
        /// </summary>
        private static GameObject FindChildObject(GameObject root, string path)
        {
            if (root == null) return null;
            var transform = root.transform.Find(path);
            return transform != null ? transform.gameObject : null;
        }
        private static void ReplaceShaders(params GameObject[] prefabs)
        {
            foreach (GameObject prefab in prefabs) if (prefab != null) ShaderReplacment.Replace(prefab);
        }
        /// <summary>
        /// Scans the renderers, including inactive ones, of four vanilla ship prefabs in a fixed
        /// order and registers the first material found for each listed shader name. Because
        /// registered spans all four prefabs, a shader used by both Karve and VikingShip is taken
        /// from Karve.
        /// </summary>
        private static void RegisterTrustedVanillaShipMaterials(ZNetScene scene)
        {
            if (scene == null || scene.m_prefabs == null) return;
            string[] anchorPrefabs = { "Karve", "VikingShip", "VikingShip_Ashlands", "Raft" };
            HashSet<string> registered = new HashSet<string>(StringComparer.Ordinal);
            for (int a = 0; a < anchorPrefabs.Length; a++)
            {
                string prefabName = anchorPrefabs[a];
                GameObject prefab = scene.m_prefabs.Find(x => x != null && string.Equals(x.name, prefabName, StringComparison.Ordinal));
                if (prefab == null) continue;
                Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
                if (renderers == null) continue;
                for (int r = 0; r < renderers.Length; r++)
                {
                    Renderer renderer = renderers[r]; if (renderer == null) continue;
                    Material[] materials = renderer.sharedMaterials; if (materials == null) continue;
                    for (int i = 0; i < materials.Length; i++)
                    {
                        Material material = materials[i]; Shader shader = material != null ? material.shader : null; string shaderName = shader != null ? shader.name : null;
                        if (string.IsNullOrEmpty(shaderName) || !TrustedShipShaderNames.Contains(shaderName) || registered.Contains(shaderName)) continue;
                        ShaderReplacment.RegisterTrustedMaterial(material); registered.Add(shaderName);
                        Debug.Log("[TortaVel][ShaderFix] Trusted vanilla material anchor: " + shaderName + " from " + prefabName + "/" + renderer.name + ", shaderInstanceID=" + shader.GetInstanceID() + ".");
                    }
                }
            }
            // Logs one warning for each listed shader that no vanilla ship used.
            foreach (string shaderName in TrustedShipShaderNames) if (!registered.Contains(shaderName)) Debug.LogWarning("[TortaVel][ShaderFix] No vanilla ship material anchor found for '" + shaderName + "'. Generic evidence resolution will be used as fallback.");
        }

        /// <summary>
        /// Copies the raven prefab from the vanilla workbench's GuidePoint child onto target's
        /// GuidePoint child. Every link in that chain must exist, otherwise nothing is changed and
        /// a warning is logged.
        /// </summary>
        public static void setupRavenGuide(GameObject target, List<GameObject> gameObjects)
        {
            if (target == null || gameObjects == null) return;
            var targetGuideTransform = target.transform.Find("GuidePoint");
            GameObject workbench = gameObjects.Find(x => x != null && x.name == "piece_workbench");
            var workbenchGuideTransform = workbench != null ? workbench.transform.Find("GuidePoint") : null;
            GuidePoint guide = targetGuideTransform != null ? targetGuideTransform.GetComponent<GuidePoint>() : null;
            GuidePoint source = workbenchGuideTransform != null ? workbenchGuideTransform.GetComponent<GuidePoint>() : null;
            if (guide == null || source == null || source.m_ravenPrefab == null) { Debug.LogWarning("[TortaVel] Raven guide could not be configured for " + target.name + "."); return; }
            guide.m_ravenPrefab = source.m_ravenPrefab;
        }
        public static void ashlandsUpdateFix() { ConfigureShipForAshlands(dvergercarve); ConfigureShipForAshlands(karr); }
        /// <summary>
        /// Sets the boat hit type, makes the prefab burnable, turns on automatic center of mass,
        /// inertia and gravity, and sets a 10-second ash damage message interval. It also takes the
        /// ash effects object from the "ashlandeffects" child when that child exists.
        /// </summary>
        private static void ConfigureShipForAshlands(GameObject prefab)
        {
            if (prefab == null) return;
            ImpactEffect impact = prefab.GetComponent<ImpactEffect>();
            if (impact != null) impact.m_hitType = HitData.HitType.Boat;
            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear != null) wear.m_burnable = true;
            Rigidbody rb = prefab.GetComponent<Rigidbody>();
            if (rb != null) { rb.automaticCenterOfMass = true; rb.automaticInertiaTensor = true; rb.useGravity = true; }
            Ship ship = prefab.GetComponent<Ship>();
            if (ship != null) { ship.m_ashDamageMsgTime = 10f; var transform = prefab.transform.Find("ashlandeffects"); if (transform != null) ship.m_ashdamageEffects = transform.gameObject; }
        }
        /// <summary>
        /// Creates a new instance on every call; ConfigureObjectDB only calls it when no effect
        /// with this name exists yet, so repeated configuration adds just one.
        /// </summary>
        public static SE_WetImmunity createWateproofStatusEffect()
        {
            SE_WetImmunity status = ScriptableObject.CreateInstance<SE_WetImmunity>();
            status.name = WaterproofStatusName; status.m_name = "Raincoat"; status.m_tooltip = "Protects against Wet Effect"; status.m_icon = waterProofIco;
            return status;
        }

        /// <summary>
        /// An ObjectDB with an empty item list is treated as not ready and skipped.
        /// </summary>
        private static bool IsObjectDBValid(ObjectDB db)
        {
            return db != null && db.m_items != null && db.m_recipes != null && db.m_items.Count > 0;
        }

        /// <summary>
        /// Runs as a prefix, so the added prefabs are already in m_prefabs when the original
        /// ZNetScene.Awake runs. Material anchors come before the material fix, prefabs before the
        /// factory and recipes that look them up, and base stats before extensions are attached.
        /// </summary>
        private static void ConfigureZNetScene(ZNetScene scene)
        {
            if (scene == null || scene.m_prefabs == null) return;
            RegisterTrustedVanillaShipMaterials(scene);
            ShaderReplacment.ForceRefreshAndRunMaterialFix();
            // AddPrefab skips any name already present, so an entry already in m_prefabs keeps its
            // place.
            AddPrefabs(scene.m_prefabs, scrolls); AddPrefabs(scene.m_prefabs, items); AddPrefabs(scene.m_prefabs, pieces); AddPrefab(scene.m_prefabs, projectileAnchor); AddPrefab(scene.m_prefabs, shipyard); AddPrefab(scene.m_prefabs, scribeTable); AddPrefab(scene.m_prefabs, dvergercarve); AddPrefab(scene.m_prefabs, karr); AddPrefab(scene.m_prefabs, snekke);
            // The static lists and shipProcessor.list are repointed to the factory's own list
            // objects after init fills them.
            objectRecipes.initPieces(scene.m_prefabs); shipExtensionFactory.init(scene, scrolls); list = shipExtensionFactory.list; listKarve = shipExtensionFactory.listKarve; listSnekke = shipExtensionFactory.listSnekke; listKnarr = shipExtensionFactory.listKnarr; listDrakkar = shipExtensionFactory.listDrakkar; listAshlandsDrakkar = shipExtensionFactory.listAshlandsDrakkar; listHolk = shipExtensionFactory.listHolk; shipProcessor.list = list;
            objectRecipes.createHolkRecipe(dvergercarve); objectRecipes.createKnarrRecipe(karr); objectRecipes.createSnekkeRecipe(snekke); objectRecipes.createShipyardRecipe(shipyard); objectRecipes.createScribeTableRecipe(scribeTable); objectRecipes.editBuildPieceRecipes(pieces);
            shipProcessor.setupShipyard(scene, shipyard);
            GameObject hammer = scene.m_prefabs.Find(x => x != null && x.name == "Hammer"); ItemDrop hammerDrop = hammer != null ? hammer.GetComponent<ItemDrop>() : null; PieceTable hammerPieces = hammerDrop != null ? hammerDrop.m_itemData.m_shared.m_buildPieces : null;
            // AddPiece skips prefabs without a Piece component and names already in the table.
            if (hammerPieces != null) { AddPiece(hammerPieces, shipyard); AddPiece(hammerPieces, scribeTable); AddPiece(hammerPieces, dvergercarve); AddPiece(hammerPieces, karr); AddPiece(hammerPieces, snekke); foreach (GameObject piece in pieces) AddPiece(hammerPieces, piece); }
            else Debug.LogWarning("[TortaVel] Hammer PieceTable was not available during ZNetScene initialization.");
            setupRavenGuide(shipyard, scene.m_prefabs); setupRavenGuide(scribeTable, scene.m_prefabs);
            GameObject raft = scene.m_prefabs.Find(x => x != null && x.name == "Raft"); GameObject karve = scene.m_prefabs.Find(x => x != null && x.name == "Karve"); GameObject vikingShip = scene.m_prefabs.Find(x => x != null && x.name == "VikingShip"); GameObject ashlandsShip = scene.m_prefabs.Find(x => x != null && x.name == "VikingShip_Ashlands");
            // Captures and applies configured base stats for the vanilla ships and this plugin's
            // ships before their extensions are attached below.
            ApplyConfiguredShipBaseStats(raft, "Raft"); ApplyConfiguredShipBaseStats(karve, "Karve"); ApplyConfiguredShipBaseStats(karr, "Knarr"); ApplyConfiguredShipBaseStats(snekke, "Snekke"); ApplyConfiguredShipBaseStats(vikingShip, "Drakkar"); ApplyConfiguredShipBaseStats(dvergercarve, "Holk"); ApplyConfiguredShipBaseStats(ashlandsShip, "AshlandsDrakkar");
            // Whether the raft can be removed with the hammer follows the config. The raft
            // extension call takes no boolean, unlike the other ships, which pass true here while
            // TryRebindShipInstance passes false.
            if (raft != null) { Piece raftPiece = raft.GetComponent<Piece>(); if (raftPiece != null) raftPiece.m_canBeRemoved = ModConfig.IsHammerShipRemovalAllowed(); objectRecipes.createRaftRecipe(raft); shipProcessor.addRaftExtensions(raftExtension, raft, scene); SetConfiguredContainerSize(raft, "Raft"); }
            if (karve != null) { objectRecipes.createKarveRecipe(karve); shipProcessor.addKarveExtensions(karveExtension, karve, scene, true); SetConfiguredContainerSize(karve, "Karve"); }
            if (vikingShip != null) { objectRecipes.createDrakkarRecipe(vikingShip); shipProcessor.addDrakkarExtensions(drakkarExtensions, vikingShip, scene, true); SetConfiguredContainerSize(vikingShip, "Drakkar"); }
            if (ashlandsShip != null) { objectRecipes.createAshlandsDrakkarRecipe(ashlandsShip); shipProcessor.addAshlandsDrakkarExtensions(ashlandsDrakkarExtensions, ashlandsShip, scene, true); SetConfiguredContainerSize(ashlandsShip, "AshlandsDrakkar"); }
            if (karr != null) { shipProcessor.addKnarrExtensions(knarrExtension, karr, scene, true); SetConfiguredContainerSize(karr, "Knarr"); }
            if (snekke != null) { shipProcessor.addSnekkeExtensions(snekkeExtension, snekke, scene, true); SetConfiguredContainerSize(snekke, "Snekke"); }
            if (dvergercarve != null) { shipProcessor.addHolkExtensions(holkExtensions, dvergercarve, scene, true); SetConfiguredContainerSize(dvergercarve, "Holk"); }
            // The three ships loaded by this plugin drop the vanilla CargoCrate from their primary
            // container when destroyed; this is skipped if CargoCrate is absent.
            GameObject cargoCrate = scene.m_prefabs.Find(x => x != null && x.name == "CargoCrate"); SetDestroyedLootPrefab(dvergercarve, cargoCrate); SetDestroyedLootPrefab(karr, cargoCrate); SetDestroyedLootPrefab(snekke, cargoCrate);
            // When ObjectDB already exists it is configured now with the hammer table found in the
            // scene; otherwise the ObjectDB patches handle it later.
            if (ObjectDB.instance != null && hammerPieces != null) ConfigureObjectDB(ObjectDB.instance, hammerPieces);
        }
        private static void RunEarlyShaderMaterialFixOnce()
        {
            if (earlyShaderMaterialFixDone) return;
            earlyShaderMaterialFixDone = true; ShaderReplacment.RunMaterialFix();
        }

        /// <summary>
        /// Runs once for each distinct ZNetScene instance, compared by reference.
        /// </summary>
        private static void FinalizeVisualCompatibility(ZNetScene scene)
        {
            if (scene == null || ReferenceEquals(finalizedVisualScene, scene)) return;
            MagicaClothCompatibilityService.Prepare(scene);
            finalizedVisualScene = scene;
        }
        /// <summary>
        /// Resolves the ship type from the object name, picks the matching template, reuses an
        /// existing extension child or instantiates a new one, then attaches extensions with false.
        /// Returns true only if the manager ends up with at least one extension. A raft, or any
        /// type without a case, returns false.
        /// </summary>
        public static bool TryRebindShipInstance(ShipExtensionManager manager)
        {
            if (manager == null || manager.gameObject == null || ZNetScene.instance == null) return false;
            GameObject ship = manager.gameObject; ShipExtension.ShipType resolvedType = ResolveRuntimeShipType(manager, ship.name); GameObject template; string fallbackName;
            switch (resolvedType)
            {
                case ShipExtension.ShipType.Karve: template = karveExtension; fallbackName = "karveExtension"; break;
                case ShipExtension.ShipType.Snekke: template = snekkeExtension; fallbackName = "snekkeExtension"; break;
                case ShipExtension.ShipType.Knarr: template = knarrExtension; fallbackName = "knarrExtension"; break;
                case ShipExtension.ShipType.Drakkar: template = drakkarExtensions; fallbackName = "DrakkarExtensions"; break;
                case ShipExtension.ShipType.Holk: template = holkExtensions; fallbackName = "DvergerExtension"; break;
                case ShipExtension.ShipType.AshlandsDrakkar: template = ashlandsDrakkarExtensions; fallbackName = "AshlandsDrakkarExtensions"; break;
                default: return false;
            }
            // Writes the name-derived type back to the manager when the two disagree, so later
            // code sees the corrected type.
            if (manager.m_type != resolvedType) { Debug.Log("[TortaVel] Corrected runtime ship type for " + ship.name + " from " + manager.m_type + " to " + resolvedType + "."); manager.m_type = resolvedType; }
            GameObject root = FindRuntimeExtensionRoot(ship, template, fallbackName);
            // The clone is renamed to the template name without "(Clone)", so the next
            // FindRuntimeExtensionRoot call matches it directly instead of creating another one.
            if (root == null && template != null) { root = UnityEngine.Object.Instantiate(template); root.name = string.IsNullOrEmpty(template.name) ? fallbackName : template.name; shipProcessor.setPosition(root, ship); Debug.Log("[TortaVel] Recreated missing runtime extension root '" + root.name + "' on " + ship.name + "."); }
            if (root == null) { Debug.LogWarning("[TortaVel] Runtime extension root missing for " + ship.name + " (" + resolvedType + ")."); return false; }
            switch (resolvedType)
            {
                case ShipExtension.ShipType.Karve: shipProcessor.addKarveExtensions(root, ship, ZNetScene.instance, false); break;
                case ShipExtension.ShipType.Snekke: shipProcessor.addSnekkeExtensions(root, ship, ZNetScene.instance, false); break;
                case ShipExtension.ShipType.Knarr: shipProcessor.addKnarrExtensions(root, ship, ZNetScene.instance, false); break;
                case ShipExtension.ShipType.Drakkar: shipProcessor.addDrakkarExtensions(root, ship, ZNetScene.instance, false); break;
                case ShipExtension.ShipType.Holk: shipProcessor.addHolkExtensions(root, ship, ZNetScene.instance, false); break;
                case ShipExtension.ShipType.AshlandsDrakkar: shipProcessor.addAshlandsDrakkarExtensions(root, ship, ZNetScene.instance, false); break;
            }
            return manager.shipExtensions != null && manager.shipExtensions.Count > 0;
        }
        /// <summary>
        /// Strips "(Clone)" and whitespace, then matches exact names. For example,
        /// "SnekkeShip_bal(Clone)" gives Snekke. Any name containing "Dverger", in any case, gives
        /// Holk. Unmatched names such as "Raft(Clone)" keep the manager's stored type, or Raft when
        /// there is no manager.
        /// </summary>
        private static ShipExtension.ShipType ResolveRuntimeShipType(ShipExtensionManager manager, string objectName)
        {
            string normalized = (objectName ?? string.Empty).Replace("(Clone)", string.Empty).Trim();
            if (normalized == "Karve") return ShipExtension.ShipType.Karve;
            if (normalized == "Snekke" || normalized == "SnekkeShip_bal") return ShipExtension.ShipType.Snekke;
            if (normalized == "Knarr" || normalized == "KnarrBal") return ShipExtension.ShipType.Knarr;
            if (normalized == "VikingShip") return ShipExtension.ShipType.Drakkar;
            if (normalized == "VikingShip_Ashlands") return ShipExtension.ShipType.AshlandsDrakkar;
            if (normalized == "Holk" || normalized.IndexOf("Dverger", StringComparison.OrdinalIgnoreCase) >= 0) return ShipExtension.ShipType.Holk;
            return manager != null ? manager.m_type : ShipExtension.ShipType.Raft;
        }
        /// <summary>
        /// Looks only at direct children, in child order. The first child matching either the
        /// template name or the fallback name, with or without "(Clone)", is returned.
        /// </summary>
        private static GameObject FindRuntimeExtensionRoot(GameObject ship, GameObject template, string fallbackName)
        {
            if (ship == null) return null;
            string templateName = template != null ? template.name : string.Empty;
            foreach (Transform child in ship.transform)
            {
                if (child == null) continue;
                string childName = child.name ?? string.Empty;
                if (!string.IsNullOrEmpty(templateName) && (childName == templateName || childName == templateName + "(Clone)")) return child.gameObject;
                if (!string.IsNullOrEmpty(fallbackName) && (childName == fallbackName || childName == fallbackName + "(Clone)")) return child.gameObject;
            }
            return null;
        }
        private static void AddPrefabs(List<GameObject> target, IEnumerable<GameObject> source)
        {
            if (source == null) return;
            foreach (GameObject prefab in source) AddPrefab(target, prefab);
        }
        /// <summary>
        /// De-duplicates by name, so when a prefab with the same name is already in the list, the
        /// existing entry is kept and the new one is dropped.
        /// </summary>
        private static void AddPrefab(List<GameObject> target, GameObject prefab)
        {
            if (target == null || prefab == null) return;
            if (target.Any(existing => existing != null && existing.name == prefab.name)) return;
            target.Add(prefab);
        }
        private static void AddPiece(PieceTable table, GameObject prefab)
        {
            if (table == null || table.m_pieces == null || prefab == null || prefab.GetComponent<Piece>() == null) return;
            if (table.m_pieces.Any(existing => existing != null && existing.name == prefab.name)) return;
            table.m_pieces.Add(prefab);
        }

        /// <summary>Schedules a synchronized runtime configuration refresh.</summary>
        internal static void QueueSynchronizedConfigurationRefresh()
        {
            if (instance == null) return;
            // Cancelling first collapses a burst of requests into a single apply 0.1 seconds after
            // the last one. Invoke finds the method by its string name, so renaming
            // ApplyQueuedSynchronizedConfiguration would make this call do nothing.
            instance.CancelInvoke("ApplyQueuedSynchronizedConfiguration");
            instance.Invoke("ApplyQueuedSynchronizedConfiguration", 0.1f);
        }

        /// <summary>
        /// An instance method is needed because MonoBehaviour.Invoke can only schedule methods on
        /// this object.
        /// </summary>
        private void ApplyQueuedSynchronizedConfiguration()
        {
            ApplySynchronizedConfiguration();
        }

        /// <summary>Rebuilds recipes, ship stats, and container sizes from the current configuration.</summary>
        internal static void ApplySynchronizedConfiguration()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null) return;

            // Re-reads the scene prefabs before the recipe builders below use them.
            objectRecipes.initPieces(scene.m_prefabs);

            GameObject raft = scene.m_prefabs.Find(x => x != null && x.name == "Raft");
            GameObject karve = scene.m_prefabs.Find(x => x != null && x.name == "Karve");
            GameObject vikingShip = scene.m_prefabs.Find(x => x != null && x.name == "VikingShip");
            GameObject ashlandsShip = scene.m_prefabs.Find(x => x != null && x.name == "VikingShip_Ashlands");

            if (raft != null) objectRecipes.createRaftRecipe(raft);
            if (karve != null) objectRecipes.createKarveRecipe(karve);
            if (vikingShip != null) objectRecipes.createDrakkarRecipe(vikingShip);
            if (ashlandsShip != null) objectRecipes.createAshlandsDrakkarRecipe(ashlandsShip);
            if (karr != null) objectRecipes.createKnarrRecipe(karr);
            if (snekke != null) objectRecipes.createSnekkeRecipe(snekke);
            if (dvergercarve != null) objectRecipes.createHolkRecipe(dvergercarve);
            if (shipyard != null) objectRecipes.createShipyardRecipe(shipyard);
            if (scribeTable != null) objectRecipes.createScribeTableRecipe(scribeTable);

            SetConfiguredContainerSize(raft, "Raft");
            SetConfiguredContainerSize(karve, "Karve");
            SetConfiguredContainerSize(karr, "Knarr");
            SetConfiguredContainerSize(snekke, "Snekke");
            SetConfiguredContainerSize(vikingShip, "Drakkar");
            SetConfiguredContainerSize(dvergercarve, "Holk");
            SetConfiguredContainerSize(ashlandsShip, "AshlandsDrakkar");

            ApplyConfiguredShipBaseStats(raft, "Raft");
            ApplyConfiguredShipBaseStats(karve, "Karve");
            ApplyConfiguredShipBaseStats(karr, "Knarr");
            ApplyConfiguredShipBaseStats(snekke, "Snekke");
            ApplyConfiguredShipBaseStats(vikingShip, "Drakkar");
            ApplyConfiguredShipBaseStats(dvergercarve, "Holk");
            ApplyConfiguredShipBaseStats(ashlandsShip, "AshlandsDrakkar");
            // Updates the prefab stats first, then asks live ship managers to refresh from the new
            // base values.
            ShipExtensionManager.RefreshAllConfiguredBaseStats();

            if (ObjectDB.instance != null)
            {
                // Here the hammer table comes from ObjectDB items, since no scene lookup is done
                // on this path.
                PieceTable pieceTable = ResolveHammerPieceTable(ObjectDB.instance.m_items);
                if (pieceTable != null) ConfigureRecipes(ObjectDB.instance, pieceTable);
            }
        }

        private static void ApplyConfiguredShipBaseStats(GameObject shipPrefab, string configName)
        {
            if (shipPrefab == null) return;
            // The prefab and its config name are handed to ShipStatService; a false result is only
            // logged.
            if (!ShipStatService.CaptureAndApplyPrefab(shipPrefab, configName))
                Debug.LogWarning("[TortaVel] Could not capture/apply base ship stats for " + configName + " (" + shipPrefab.name + ").");
        }

        private static void SetConfiguredContainerSize(GameObject shipPrefab, string configName)
        {
            Container container = FindPrimaryShipContainer(shipPrefab); if (container == null) return;
            // The current width and height are passed in; when TryGetInventorySize returns false,
            // the container keeps its size.
            if (!ModConfig.TryGetInventorySize(configName, container.m_width, container.m_height, out int width, out int height)) return;
            container.m_width = width; container.m_height = height;
        }

        /// <summary>
        /// Checks a direct child named "piece_chest" first, then any descendant of that name in any
        /// case, then the only Container if there is exactly one. With zero or several unnamed
        /// containers it returns null, and callers leave size and loot unchanged.
        /// </summary>
        private static Container FindPrimaryShipContainer(GameObject shipPrefab)
        {
            if (shipPrefab == null) return null;
            Transform chestTransform = shipPrefab.transform.Find("piece_chest"); Container chest = chestTransform != null ? chestTransform.GetComponent<Container>() : null;
            if (chest != null) return chest; Container[] components = shipPrefab.GetComponentsInChildren<Container>(true);
            for (int i = 0; i < components.Length; i++) { Container candidate = components[i]; if (candidate != null && string.Equals(candidate.gameObject.name, "piece_chest", StringComparison.OrdinalIgnoreCase)) return candidate; }
            return components.Length == 1 ? components[0] : null;
        }

        private static void SetDestroyedLootPrefab(GameObject shipPrefab, GameObject cargoCrate)
        {
            if (shipPrefab == null || cargoCrate == null) return; Container container = FindPrimaryShipContainer(shipPrefab); if (container != null) container.m_destroyedLootPrefab = cargoCrate;
        }

        /// <summary>
        /// Safe to run more than once: the status effect is looked up by name before creating one,
        /// items are added only when GetItemPrefab misses, and recipes are replaced by name.
        /// </summary>
        private static void ConfigureObjectDB(ObjectDB db, PieceTable recipePieceTableOverride = null)
        {
            if (!IsObjectDBValid(db)) return;
            StatusEffect waterproof = db.m_StatusEffects != null ? db.m_StatusEffects.Find(effect => effect != null && effect.name == WaterproofStatusName) : null;
            if (waterproof == null && db.m_StatusEffects != null) { waterproof = createWateproofStatusEffect(); db.m_StatusEffects.Add(waterproof); }
            objectRecipes.initItems(db.m_items);
            // If m_StatusEffects is null, waterproof stays null and CapeSailor is given a null
            // equip effect.
            foreach (GameObject prefab in scrolls) AddNewPrefab(db, prefab, waterproof);
            foreach (GameObject prefab in items) AddNewPrefab(db, prefab, waterproof);
            // The ZNetScene path passes the hammer table it already found; the ObjectDB patches
            // pass nothing, so the table is resolved from the database's own items.
            PieceTable recipePieceTable = recipePieceTableOverride ?? ResolveHammerPieceTable(db.m_items);
            if (recipePieceTable != null) ConfigureRecipes(db, recipePieceTable);
        }
        private static void ConfigureRecipes(ObjectDB db, PieceTable recipePieceTable)
        {
            if (!IsObjectDBValid(db) || recipePieceTable == null || recipePieceTable.m_pieces == null) return;
            // The recipe list is rebuilt on every call and shared with objectRecipes before each
            // entry is put into the database.
            recipes = recipeBuilder.createRecipes(db.m_items, scrolls, scribeTable, items, recipePieceTable); objectRecipes.recipes = recipes;
            foreach (Recipe recipe in recipes) AddRecipeToObjectDB(db, recipe);
        }

        private static PieceTable ResolveHammerPieceTable(List<GameObject> objectDbItems)
        {
            if (objectDbItems == null) return null;
            GameObject hammer = objectDbItems.Find(x => x != null && x.name == "Hammer");
            ItemDrop itemDrop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            return itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null ? itemDrop.m_itemData.m_shared.m_buildPieces : null;
        }
        private static void AddRecipeToObjectDB(ObjectDB db, Recipe recipe)
        {
            if (db == null || db.m_recipes == null || recipe == null || string.IsNullOrEmpty(recipe.name)) return;
            // Removing by name before adding means a repeated run replaces a recipe instead of
            // duplicating it.
            db.m_recipes.RemoveAll(existing => existing != null && existing.name == recipe.name); db.m_recipes.Add(recipe);
        }
        private static void AddNewPrefab(ObjectDB db, GameObject prefab, StatusEffect waterproof)
        {
            if (db == null || prefab == null) return;
            ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
            if (itemDrop == null) { Debug.LogWarning("[TortaVel] ObjectDB item has no ItemDrop: " + prefab.name); return; }
            if (prefab.name == "CapeSailor" && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null) itemDrop.m_itemData.m_shared.m_equipStatusEffect = waterproof;
            // The prefab is appended only when no item of that name exists, but the hash entry is
            // written on every call.
            if (db.GetItemPrefab(prefab.name) == null) db.m_items.Add(prefab); TryUpdateItemHash(db, prefab);
        }
        private static void TryUpdateItemHash(ObjectDB db, GameObject prefab)
        {
            if (db == null || prefab == null || db.m_itemByHash == null) return;
            // The key is the stable hash of the prefab name, the same scheme the status-effect
            // patch uses.
            db.m_itemByHash[BrivovelHashCompat.StableHash(prefab.name)] = prefab;
        }

        /// <summary>Enumerates the prefab roots owned by this mod for audio routing.</summary>
        internal static IEnumerable<GameObject> EnumerateOwnedPrefabs()
        {
            // Yields the root prefabs, then items, scrolls and pieces, skipping nulls. The Knarr,
            // Snekke and Holk extension templates are children of ship prefabs that are also
            // yielded, so they are reached both on their own and through their parent.
            GameObject[] roots = { snekkeExtension, karveExtension, knarrExtension, raftExtension, drakkarExtensions, ashlandsDrakkarExtensions, holkExtensions, shipyard, scribeTable, dvergercarve, karr, snekke, projectileAnchor };
            foreach (GameObject root in roots) if (root != null) yield return root;
            foreach (GameObject item in items) if (item != null) yield return item;
            foreach (GameObject scroll in scrolls) if (scroll != null) yield return scroll;
            foreach (GameObject piece in pieces) if (piece != null) yield return piece;
        }

        internal static void ApplyLocalHammerRemovalSettingToLoadedShips()
        {
            // Walks backwards so that RemoveAt on a null entry does not shift unvisited entries
            // and cause them to be skipped.
            for (int i = ShipyardStation.m_ships.Count - 1; i >= 0; --i)
            {
                ShipExtensionManager manager = ShipyardStation.m_ships[i]; if (manager == null) { ShipyardStation.m_ships.RemoveAt(i); continue; } manager.ApplyLocalHammerRemovalSetting();
            }
        }

        /// <summary>
        /// Runs the material fix as soon as the title screen starts; the guard keeps it to one run.
        /// </summary>
        [HarmonyPatch(typeof(FejdStartup), "Start")]
        private static class FejdStartupShaderMaterialFixPatch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                RunEarlyShaderMaterialFixOnce();
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetSceneAwakePatch
        {
            /// <summary>
            /// First priority places this prefix ahead of other prefixes on ZNetScene.Awake, so
            /// they already see the added prefabs.
            /// </summary>
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void Prefix(ZNetScene __instance)
            {
                ConfigureZNetScene(__instance);
            }

            /// <summary>
            /// Last priority places this postfix after the other postfixes on ZNetScene.Awake.
            /// </summary>
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void Postfix(ZNetScene __instance)
            {
                FinalizeVisualCompatibility(__instance);
            }
        }
        /// <summary>
        /// Both Awake and CopyOtherDB lead to the same configuration, which tolerates being run
        /// more than once.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDBAwakePatch { private static void Postfix(ObjectDB __instance) { ConfigureObjectDB(__instance); } }
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class ObjectDBCopyOtherDBPatch { private static void Postfix(ObjectDB __instance) { ConfigureObjectDB(__instance); } }
        /// <summary>
        /// The parameter type list picks the overload that takes a name hash.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), "AddStatusEffect", new[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        private static class SEManAddStatusEffectWaterproofPatch
        {
            // Both hashes are computed once, when the patch class is first initialized.
            private static readonly int WaterproofHash = BrivovelHashCompat.StableHash(WaterproofStatusName);
            private static readonly int WetHash = BrivovelHashCompat.StableHash("Wet");
            [HarmonyPrefix]
            private static bool Prefix(SEMan __instance, int nameHash)
            {
                if (__instance == null || nameHash != WetHash) return true;
                return !__instance.HaveStatusEffect(WaterproofHash);
            }
        }
        [HarmonyPatch(typeof(AudioMan), "Awake")]
        private static class AudioManAwakePatch
        {
            /// <summary>
            /// Passes the AudioMan instance to the audio routing service once the original Awake
            /// has run.
            /// </summary>
            private static void Postfix(AudioMan __instance)
            {
                Brivovel.Shared.AudioRoutingService.OnAudioManAwake(__instance);
            }
        }
    }
}
