/*
 * Loads one asset bundle embedded in the plugin assembly when the plugin wakes: ship prefabs,
 * extension roots, sail textures, build pieces, schematics and items. Harmony patches are
 * installed only after the bundle has been found. The static prefab fields and lists act as shared
 * state: LoadPrefabs fills them, and every patch reads them afterwards. The ZNetScene.Awake prefix
 * registers those prefabs with the scene, builds recipes, adds pieces to the Hammer's piece table
 * and attaches extension roots to vanilla and custom ships through shipProcessor. The ObjectDB
 * postfixes register items, a waterproof status effect and recipes. Ship postfixes recompute the
 * backward paddle force from passenger or seated-player counts.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using System.IO;
using System.Linq; 
using System.Reflection;
using UnityEngine;
using System.Linq.Expressions;
using HarmonyLib;
using Object = UnityEngine.Object;
using System.Reflection.Emit;

namespace TortaVel
{
    /// <summary>
    /// The class-level [HarmonyPatch] lets PatchAll pick up ShipUpdateOwner, which is declared
    /// directly on this class, alongside the nested patch classes.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [HarmonyPatch]
    public sealed class Launch : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the Harmony instance below, so UnpatchSelf in OnDestroy removes only
        /// the patches made under this id.
        /// </summary>
        public const string PluginGUID = "brivovel.beldevio.TortaVel";
        public const string PluginName = "TortaVel";
        public const string PluginVersion = "1.6.7";

        private readonly Harmony harmony = new Harmony(PluginGUID);
        /// <summary>
        /// Matched against the end of the embedded resource names, not against a full resource
        /// name.
        /// </summary>
        private const string AssetBundleName = "shipyardnew";
        /// <summary>
        /// Prefixed to every relative path passed to LoadAsset. For example, "prefabs/Holk.prefab"
        /// is looked up as "Assets/Custom/TortaVel/prefabs/Holk.prefab".
        /// </summary>
        private const string AssetBasePath = "Assets/Custom/TortaVel/";
        /// <summary>
        /// Serves both as the name given to the created status effect and as the key
        /// ConfigureObjectDB searches for, so the effect is added to an ObjectDB only once.
        /// </summary>
        private const string WaterproofStatusName = "Waterproof";

        public static readonly ShipExtensionFactory shipExtensionFactory = new ShipExtensionFactory();
        /// <summary>
        /// These empty lists stand only until ConfigureZNetScene runs; it replaces each with the
        /// matching list reference from shipExtensionFactory, so both sides share the same List
        /// instances from then on.
        /// </summary>
        public static List<ShipExtension> list = new List<ShipExtension>();
        public static List<ShipExtension> listSnekke = new List<ShipExtension>();
        public static List<ShipExtension> listKarve = new List<ShipExtension>();
        public static List<ShipExtension> listKnarr = new List<ShipExtension>();
        public static List<ShipExtension> listDrakkar = new List<ShipExtension>();
        public static List<ShipExtension> listAshlandsDrakkar = new List<ShipExtension>();
        public static List<ShipExtension> listHolk = new List<ShipExtension>();

        /// <summary>
        /// LoadPrefabs fills only texturesDrakkar from sailNames; all three lists are emptied on
        /// every load. Awake hands texturesDrakkar to shipProcessor by reference after loading.
        /// </summary>
        public static List<Texture> texturesKarve = new List<Texture>();
        public static List<Texture> texturesDrakkar = new List<Texture>();
        public static List<Texture> texturesRaft = new List<Texture>();

        /// <summary>
        /// Filled in scrollNames order, skipping schematics the bundle lacks. ConfigureZNetScene
        /// and ConfigureObjectDB both read it.
        /// </summary>
        public static List<GameObject> scrolls = new List<GameObject>();
        /// <summary>
        /// Replaced wholesale by the RecipeBuilder output each time ConfigureObjectDB runs, not
        /// appended to.
        /// </summary>
        public static List<Recipe> recipes = new List<Recipe>();

        public static readonly ShipProcessor shipProcessor = new ShipProcessor();
        public static readonly ObjectRecipes objectRecipes = new ObjectRecipes();
        public static List<FishnetTrap.ItemConversion> fishConversions = new List<FishnetTrap.ItemConversion>();
        public static readonly RecipeBuilder recipeBuilder = new RecipeBuilder();

        /// <summary>
        /// Kept for the plugin's lifetime so LoadAsset can read from it. While it is null,
        /// LoadAsset returns null for every path.
        /// </summary>
        private static AssetBundle assetBundle;

        /// <summary>
        /// Extension templates. The snekke, knarr and holk ones are children found inside their
        /// ship prefabs; the raft, karve and both drakkar ones are separate bundle assets.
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

        /// <summary>
        /// Loaded without a missing-asset warning. It becomes the icon of every waterproof status
        /// effect created later.
        /// </summary>
        public static Sprite waterProofIco;

        public static List<GameObject> items = new List<GameObject>();
        /// <summary>
        /// Each name is loaded from prefabs/items/&lt;name&gt;.prefab. Missing ones are skipped
        /// with a warning, so items can be shorter than this array and its indices need not line up
        /// with it.
        /// </summary>
        public static string[] itemNames =
        {
            "SailInk",
            "CoalPaste",
            "HelmetPirateBandana",
            "HelmetPirateHat",
            "SledgeAnchor",
            "CapeSailor",
            "ShieldSteering",
            "SwordSaber"
        };

        /// <summary>
        /// Each name is loaded from prefabs/schematics/&lt;name&gt;.prefab into scrolls, in this
        /// order, skipping any the bundle lacks.
        /// </summary>
        public static string[] scrollNames =
        {
            "SchematicDrakkarAnchor",
            "SchematicDrakkarArmor",
            "SchematicDrakkarBarrels",
            "SchematicDrakkarCrates",
            "SchematicDrakkarLights",
            "SchematicDrakkarOar",
            "SchematicDrakkarShields",
            "SchematicDrakkarTent",
            "SchematicDrakkarHeadCernyx",
            "SchematicDrakkarHeadDragon",
            "SchematicDrakkarHeadOsberg",
            "SchematicDrakkarHeadSkull",
            "SchematicDrakkarSailBlack",
            "SchematicDrakkarSailBlue",
            "SchematicDrakkarSailGreen",
            "SchematicDrakkarSailDefault",
            "SchematicDrakkarSailTransparent",
            "SchematicDrakkarSailWhite",
            "SchematicDrakkarSailHound",
            "SchematicDrakkarSailDruid",
            "SchematicDrakkarSailWolf",
            "SchematicDrakkarSailRaven",
            "SchematicKarveAnchor",
            "SchematicKarveArmor",
            "SchematicKarveBag",
            "SchematicKarveLights",
            "SchematicKarveOars",
            "SchematicKarveShields",
            "SchematicKarveSailBlack",
            "SchematicKarveSailBlue",
            "SchematicKarveSailDefault",
            "SchematicKarveSailGreen",
            "SchematicKarveSailTransparent",
            "SchematicKarveSailWhite",
            "SchematicKarveSailHound",
            "SchematicKarveSailDruid",
            "SchematicKarveSailWolf",
            "SchematicKarveSailRaven",
            "SchematicKnarrAnchor",
            "SchematicKnarrArmor",
            "SchematicKnarrBag",
            "SchematicKnarrLights",
            "SchematicKnarrOars",
            "SchematicKnarrShields",
            "SchematicKnarrTent",
            "SchematicKnarrSailBlack",
            "SchematicKnarrSailBlue",
            "SchematicKnarrSailDefault",
            "SchematicKnarrSailDruid",
            "SchematicKnarrSailGreen",
            "SchematicKnarrSailHound",
            "SchematicKnarrSailRaven",
            "SchematicKnarrSailTransparent",
            "SchematicKnarrSailWhite",
            "SchematicKnarrSailWolf",
            "SchematicHolkAnchor",
            "SchematicHolkArmor",
            "SchematicHolkLights",
            "SchematicHolkOars",
            "SchematicHolkShields",
            "SchematicHolkTent",
            "SchematicHolkBag",
            "SchematicHolkRopes",
            "SchematicHolkSailBlack",
            "SchematicHolkSailBlue",
            "SchematicHolkSailGreen",
            "SchematicHolkSailDefault",
            "SchematicHolkSailTransparent",
            "SchematicHolkSailWhite",
            "SchematicHolkSailHound",
            "SchematicHolkSailDruid",
            "SchematicHolkSailWolf",
            "SchematicHolkSailRaven",
            "SchematicAshlandsDrakkarAnchor",
            "SchematicAshlandsDrakkarCrates",
            "SchematicAshlandsDrakkarLights",
            "SchematicAshlandsDrakkarOar",
            "SchematicAshlandsDrakkarShields",
            "SchematicAshlandsDrakkarTent",
            "SchematicAshlandsDrakkarRopes",
            "SchematicAshlandsDrakkarSailBlack",
            "SchematicAshlandsDrakkarSailBlue",
            "SchematicAshlandsDrakkarSailGreen",
            "SchematicAshlandsDrakkarSailDefault",
            "SchematicAshlandsDrakkarSailTransparent",
            "SchematicAshlandsDrakkarSailWhite",
            "SchematicAshlandsDrakkarSailHound",
            "SchematicAshlandsDrakkarSailDruid",
            "SchematicAshlandsDrakkarSailWolf",
            "SchematicAshlandsDrakkarSailRaven",
            "SchematicKnarrNamePlate",
            "SchematicKarveNamePlate",
            "SchematicHolkNamePlate",
            "SchematicAshlandsDrakkarNamePlate",
            "SchematicDrakkarNamePlate",
            "SchematicSnekkeAnchor",
            "SchematicSnekkeArmor",
            "SchematicSnekkeLights",
            "SchematicSnekkeOars",
            "SchematicSnekkeShields",
            "SchematicSnekkeTent",
            "SchematicSnekkeBag",
            "SchematicSnekkeNamePlate",
            "SchematicSnekkeSailBlack",
            "SchematicSnekkeSailBlue",
            "SchematicSnekkeSailGreen",
            "SchematicSnekkeSailDefault",
            "SchematicSnekkeSailTransparent",
            "SchematicSnekkeSailWhite",
            "SchematicSnekkeSailHound",
            "SchematicSnekkeSailDruid",
            "SchematicSnekkeSailWolf",
            "SchematicSnekkeSailRaven"
        };

        public static List<GameObject> pieces = new List<GameObject>();
        /// <summary>
        /// Loaded from prefabs/pieces/&lt;name&gt;.prefab. The FishnetTrap entry gets its Smelter
        /// component stripped before it is kept.
        /// </summary>
        public static string[] piecesNames =
        {
            "tar_wood_wall_log4",
            "tar_wood_wall_log2",
            "tar_wood_pole_log4",
            "tar_wood_pole_log2",
            "tar_wood_floor",
            "tar_ladder",
            "tar_wood_log_26",
            "tar_wood_log_45",
            "tar_wood_pole_log1",
            "tar_wood_ramp",
            "piece_chest_tarred",
            "piece_chest_cargo",
            "piece_iron_wall_torch",
            "decor_dragon",
            "bridge_rope",
            "bridge_rope_support",
            "bridge_rope_support_side",
            "cloth_roof",
            "cloth_roof_corner",
            "cloth_roof_corner2",
            "cloth_roof_triangle_sloope",
            "fishnet_wall",
            "piece_banner_sail1",
            "piece_banner_sail2",
            "piece_ropewall",
            "piece_ropewall_big",
            "piece_wisplampceiling",
            "FishnetTrap"
        };

        /// <summary>
        /// Each name is loaded as sails/&lt;name&gt;.png into texturesDrakkar. A missing texture
        /// shifts the later ones down: if the second is absent, the third lands at index 1.
        /// </summary>
        public static string[] sailNames =
        {
            "default_drakkar",
            "blue_drakkar",
            "torn_drakkar",
            "green_drakkar",
            "transparent_drakkar",
            "white_drakkar",
            "sailCross",
            "yellow_drakkar",
            "sailDark",
            "sailVegvisir"
        };

        /// <summary>
        /// Holds the prefab loaded from prefabs/Holk.prefab. Its extension root is its child
        /// "DvergerExtension".
        /// </summary>
        public static GameObject dvergercarve;
        /// <summary>
        /// Renamed to "Knarr" after loading. That name is what the name-based de-duplication and
        /// the runtime type lookup compare against.
        /// </summary>
        public static GameObject karr;
        public static GameObject snekke;
        public static GameObject projectileAnchor;
        /// <summary>
        /// Read by reflection in ShipUpdateOwner. If the field cannot be found this is null, and
        /// that patch then leaves the force untouched.
        /// </summary>
        private static readonly FieldInfo AttachAnimField = AccessTools.Field(typeof(Player), "m_attachAnimation");

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetSceneAwakePatch
        {
            /// <summary>
            /// A prefix, so the additions are already in m_prefabs by the time the original Awake
            /// body runs.
            /// </summary>
            private static void Prefix(ZNetScene __instance)
            {
                ConfigureZNetScene(__instance);
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDBAwakePatch
        {
            /// <summary>
            /// ConfigureObjectDB can run on the same database twice (Awake, then CopyOtherDB)
            /// without duplicating anything. Status effects, items and recipes are each matched by
            /// name before being added.
            /// </summary>
            private static void Postfix(ObjectDB __instance)
            {
                ConfigureObjectDB(__instance);
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class ObjectDBCopyOtherDBPatch
        {
            private static void Postfix(ObjectDB __instance)
            {
                ConfigureObjectDB(__instance);
            }
        }

        [HarmonyPatch(typeof(AudioMan), "Awake")]
        private static class AudioManAwakePatch
        {
            /// <summary>
            /// Points every AudioSource under the loaded prefabs, inactive children included, at
            /// the first mixer group matching "Master". Without a mixer the postfix does nothing.
            /// </summary>
            private static void Postfix(AudioMan __instance)
            {
                if (__instance == null || __instance.m_masterMixer == null)
                {
                    return;
                }

                foreach (GameObject prefab in EnumerateAudioPrefabs())
                {
                    if (prefab == null)
                    {
                        continue;
                    }

                    foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
                    {
                        if (source != null)
                        {
                            source.outputAudioMixerGroup = __instance.m_masterMixer.FindMatchingGroups("Master")[0];
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Ship), "OnTriggerEnter")]
        private static class ShipTriggerEnterPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Collider collider, Ship __instance, List<Player> ___m_players)
            {
                UpdatePaddleForceFromPassengers(collider, __instance, ___m_players);
            }
        }

        [HarmonyPatch(typeof(Ship), "OnTriggerExit")]
        private static class ShipTriggerExitPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Collider collider, Ship __instance, List<Player> ___m_players)
            {
                UpdatePaddleForceFromPassengers(collider, __instance, ___m_players);
            }
        }

        /// <summary>
        /// The order matters. Loading must succeed before shipProcessor receives the shipyard and
        /// sail list, and before PatchAll installs the hooks that read the loaded state. On failure
        /// nothing is patched and the game runs unmodified.
        /// </summary>
        private void Awake()
        {
            if (!LoadAllAssetBundles())
            {
                Debug.LogError("[TortaVel] Asset bundle initialization failed. Harmony patches will not be installed.");
                return;
            }

            shipProcessor.shipyard = shipyard;
            shipProcessor.texturesDrakkar = texturesDrakkar;
            harmony.PatchAll();
            Debug.Log("[TortaVel] Loaded " + PluginVersion + ".");
        }

        private void OnDestroy()
        {
            // Removes only the patches registered under PluginGUID.
            harmony.UnpatchSelf();
        }

        /// <summary>
        /// Returns false only when the bundle itself is missing. LoadPrefabs reports true even when
        /// individual prefabs are absent.
        /// </summary>
        public static bool LoadAllAssetBundles()
        {
            assetBundle = GetAssetBundleFromResources(AssetBundleName);
            if (assetBundle == null)
            {
                return false;
            }

            return LoadPrefabs();
        }

        /// <summary>
        /// Takes the first manifest resource whose name ends with the filename, ignoring case.
        /// "X.shipyardnew" and "X.SHIPYARDNEW" both match, and an earlier resource with the same
        /// suffix would win.
        /// </summary>
        public static AssetBundle GetAssetBundleFromResources(string filename)
        {
            Assembly thisExe = Assembly.GetExecutingAssembly();
            string resource = thisExe.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(filename, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(resource))
            {
                Debug.LogError("[TortaVel] Embedded asset bundle not found: " + filename);
                return null;
            }

            Stream stream = thisExe.GetManifestResourceStream(resource);
            if (stream == null)
            {
                Debug.LogError("[TortaVel] Could not open embedded asset bundle stream: " + resource);
                return null;
            }

            // The stream stays open: the bundle reads its assets from it for as long as it is
            // loaded.
            return AssetBundle.LoadFromStream(stream);
        }

        /// <summary>
        /// Clears the collections first so a repeated load does not duplicate entries. It then
        /// loads the prefabs, names them, locates the child extension roots and swaps shaders
        /// before filling the lists. Absent assets are logged and skipped rather than failing the
        /// load.
        /// </summary>
        private static bool LoadPrefabs()
        {
            ClearLoadedCollections();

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

            // The rename happens before FindChildObject and before any registration, so every
            // later name comparison sees "Knarr" and "Snekke".
            if (karr != null)
            {
                karr.name = "Knarr";
            }

            if (snekke != null)
            {
                snekke.name = "Snekke";
            }

            // These three roots exist only as children of their ship prefabs. Each stays null when
            // its parent prefab failed to load.
            knarrExtension = FindChildObject(karr, "knarrExtension");
            snekkeExtension = FindChildObject(snekke, "snekkeExtension");
            holkExtensions = FindChildObject(dvergercarve, "DvergerExtension");

            // Null entries are skipped, so a missing prefab does not stop shader replacement for
            // the rest.
            ReplaceShaders(
                dvergercarve,
                karr,
                snekke,
                raftExtension,
                karveExtension,
                knarrExtension,
                snekkeExtension,
                holkExtensions,
                shipyard,
                drakkarExtensions,
                ashlandsDrakkarExtensions,
                scribeTable);

            foreach (string sailName in sailNames)
            {
                Texture sail = LoadAsset<Texture>("sails/" + sailName + ".png", false);
                if (sail != null)
                {
                    texturesDrakkar.Add(sail);
                }
                else
                {
                    Debug.LogWarning("[TortaVel] Sail texture not found: " + sailName);
                }
            }

            foreach (string pieceName in piecesNames)
            {
                GameObject piece = LoadAsset<GameObject>("prefabs/pieces/" + pieceName + ".prefab", false);
                if (piece == null)
                {
                    Debug.LogWarning("[TortaVel] Build prefab not found: " + pieceName);
                    continue;
                }

                if (pieceName == "FishnetTrap")
                {
                    // DestroyImmediate with allowDestroyingAssets set to true is needed here.
                    // Without that flag Unity refuses to destroy a component on an asset that
                    // belongs to the bundle.
                    Smelter smelter = piece.GetComponent<Smelter>();
                    if (smelter != null)
                    {
                        // The trap prefab arrives with a Smelter component, which is removed
                        // before use. It is still a bundle asset, so asset destruction is allowed.
                        Object.DestroyImmediate(smelter, true);
                    }
                }

                ShaderReplacment.Replace(piece);
                pieces.Add(piece);
            }

            foreach (string scrollName in scrollNames)
            {
                GameObject scroll = LoadAsset<GameObject>("prefabs/schematics/" + scrollName + ".prefab", false);
                if (scroll == null)
                {
                    Debug.LogWarning("[TortaVel] Schematic prefab not found: " + scrollName);
                    continue;
                }

                ShaderReplacment.Replace(scroll);
                scrolls.Add(scroll);
            }

            foreach (string itemName in itemNames)
            {
                GameObject item = LoadAsset<GameObject>("prefabs/items/" + itemName + ".prefab", false);
                if (item == null)
                {
                    Debug.LogWarning("[TortaVel] Item prefab not found: " + itemName);
                    continue;
                }

                ShaderReplacment.Replace(item);
                items.Add(item);
            }

            // Applies the ashlands ship settings to the Holk and Knarr prefabs only; snekke is not
            // passed.
            ashlandsUpdateFix();

            // This check only decides whether to log an error. The method returns true either way,
            // so Awake still installs the patches, and each user of a null prefab has to skip it
            // itself.
            bool loaded = shipyard != null && scribeTable != null && dvergercarve != null && karr != null && snekke != null;
            if (!loaded)
            {
                Debug.LogError("[TortaVel] One or more essential prefabs failed to load. The mod will keep running with unavailable features skipped.");
            }

            return true;
        }

        /// <summary>
        /// Returns null when the bundle is not loaded or the asset is absent. warn defaults to
        /// true; the list loops pass false and log their own name-specific warnings instead.
        /// </summary>
        private static T LoadAsset<T>(string relativePath, bool warn = true) where T : Object
        {
            if (assetBundle == null)
            {
                return null;
            }

            T asset = assetBundle.LoadAsset<T>(AssetBasePath + relativePath);
            if (asset == null && warn)
            {
                Debug.LogWarning("[TortaVel] Missing asset: " + relativePath);
            }

            return asset;
        }

        /// <summary>
        /// The single prefab fields and the per-ship extension lists are not cleared here. The
        /// fields are overwritten by LoadPrefabs, and the lists are replaced in ConfigureZNetScene.
        /// </summary>
        private static void ClearLoadedCollections()
        {
            scrolls.Clear();
            items.Clear();
            pieces.Clear();

            texturesKarve.Clear();
            texturesDrakkar.Clear();
            texturesRaft.Clear();

            recipes.Clear();
            fishConversions.Clear();
        }

        /// <summary>
        /// Transform.Find accepts a slash-separated path below root. A null root or an unmatched
        /// path both give null.
        /// </summary>
        private static GameObject FindChildObject(GameObject root, string path)
        {
            if (root == null)
            {
                return null;
            }

            Transform child = root.transform.Find(path);
            return child != null ? child.gameObject : null;
        }

        private static void ReplaceShaders(params GameObject[] prefabs)
        {
            foreach (GameObject prefab in prefabs)
            {
                if (prefab != null)
                {
                    ShaderReplacment.Replace(prefab);
                }
            }
        }

        /// <summary>
        /// Copies the raven prefab from the GuidePoint child of the scene's "piece_workbench" onto
        /// the target's GuidePoint. Both GuidePoint components and the workbench's raven prefab
        /// must exist; otherwise only a warning is logged and the target is left unchanged.
        /// </summary>
        public static void setupRavenGuide(GameObject target, List<GameObject> gameObjects)
        {
            if (target == null || gameObjects == null)
            {
                return;
            }

            Transform targetGuidePoint = target.transform.Find("GuidePoint");
            GameObject workbench = gameObjects.Find(x => x != null && x.name == "piece_workbench");
            Transform templateGuidePoint = workbench != null ? workbench.transform.Find("GuidePoint") : null;

            GuidePoint targetGuide = targetGuidePoint != null ? targetGuidePoint.GetComponent<GuidePoint>() : null;
            GuidePoint templateGuide = templateGuidePoint != null ? templateGuidePoint.GetComponent<GuidePoint>() : null;
            if (targetGuide == null || templateGuide == null || templateGuide.m_ravenPrefab == null)
            {
                Debug.LogWarning("[TortaVel] Raven guide could not be configured for " + target.name + ".");
                return;
            }

            targetGuide.m_ravenPrefab = templateGuide.m_ravenPrefab;
        }

        public static void ashlandsUpdateFix()
        {
            ConfigureShipForAshlands(dvergercarve);
            ConfigureShipForAshlands(karr);
        }

        /// <summary>
        /// Edits the prefab asset itself, so every ship spawned from it afterwards shares these
        /// settings. It sets a Boat hit type, makes the ship burnable, uses automatic center of
        /// mass and inertia with gravity, and sets a 10 second ash-damage message time. The
        /// "ashlandeffects" child becomes the damage effect only if it exists.
        /// </summary>
        private static void ConfigureShipForAshlands(GameObject prefab)
        {
            if (prefab == null)
            {
                return;
            }

            ImpactEffect impact = prefab.GetComponent<ImpactEffect>();
            if (impact != null)
            {
                impact.m_hitType = HitData.HitType.Boat;
            }

            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.m_burnable = true;
            }

            Rigidbody body = prefab.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.automaticCenterOfMass = true;
                body.automaticInertiaTensor = true;
                body.useGravity = true;
            }

            Ship ship = prefab.GetComponent<Ship>();
            if (ship != null)
            {
                ship.m_ashDamageMsgTime = 10f;
                Transform effects = prefab.transform.Find("ashlandeffects");
                if (effects != null)
                {
                    ship.m_ashdamageEffects = effects.gameObject;
                }
            }
        }

        /// <summary>
        /// Each call creates a new ScriptableObject instance. ConfigureObjectDB calls it only when
        /// no effect named "Waterproof" is already registered.
        /// </summary>
        public static SE_WetImmunity createWateproofStatusEffect()
        {
            SE_WetImmunity waterproof = ScriptableObject.CreateInstance<SE_WetImmunity>();
            waterproof.name = WaterproofStatusName;
            waterproof.m_icon = waterProofIco;
            return waterproof;
        }

        /// <summary>
        /// An ObjectDB with no items yet is treated as not ready, and configuration is skipped for
        /// it.
        /// </summary>
        private static bool IsObjectDBValid(ObjectDB db)
        {
            return db != null && db.m_items != null && db.m_recipes != null && db.m_items.Count > 0;
        }

        /// <summary>
        /// Runs once per ZNetScene before its Awake. The steps follow in order: register prefabs,
        /// let objectRecipes index the scene prefabs, build the extension lists, create recipes,
        /// add pieces to the Hammer, then attach extensions to each ship and finish with the
        /// material fix. shipProcessor.list is assigned before any add*Extensions call below.
        /// </summary>
        private static void ConfigureZNetScene(ZNetScene scene)
        {
            if (scene == null || scene.m_prefabs == null)
            {
                return;
            }

            // AddPrefab skips any name already present, so a scene prefab with the same name stays
            // and the bundle's version is not added.
            AddPrefabs(scene.m_prefabs, scrolls);
            AddPrefabs(scene.m_prefabs, items);
            AddPrefabs(scene.m_prefabs, pieces);
            AddPrefab(scene.m_prefabs, projectileAnchor);
            AddPrefab(scene.m_prefabs, shipyard);
            AddPrefab(scene.m_prefabs, scribeTable);
            AddPrefab(scene.m_prefabs, dvergercarve);
            AddPrefab(scene.m_prefabs, karr);
            AddPrefab(scene.m_prefabs, snekke);

            objectRecipes.initPieces(scene.m_prefabs);

            // The factory receives the scene and the loaded scrolls, and its lists are then shared
            // by reference with the static fields and with shipProcessor.
            shipExtensionFactory.init(scene, scrolls);
            list = shipExtensionFactory.list;
            listKarve = shipExtensionFactory.listKarve;
            listSnekke = shipExtensionFactory.listSnekke;
            listKnarr = shipExtensionFactory.listKnarr;
            listDrakkar = shipExtensionFactory.listDrakkar;
            listAshlandsDrakkar = shipExtensionFactory.listAshlandsDrakkar;
            listHolk = shipExtensionFactory.listHolk;

            shipProcessor.list = list;


            objectRecipes.createHolkRecipe(dvergercarve);
            objectRecipes.createKnarrRecipe(karr);
            objectRecipes.createSnekkeRecipe(snekke);
            objectRecipes.createShipyardRecipe(shipyard);
            objectRecipes.createScribeTableRecipe(scribeTable);
            objectRecipes.editBuildPieceRecipes(pieces);
            shipProcessor.setupShipyard(scene, shipyard);

            // Each step of the Hammer lookup can be null. If any is, no pieces are added and only
            // a warning is logged.
            GameObject hammer = scene.m_prefabs.Find(x => x != null && x.name == "Hammer");
            ItemDrop hammerDrop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            PieceTable buildPieces = hammerDrop != null ? hammerDrop.m_itemData.m_shared.m_buildPieces : null;
            if (buildPieces != null)
            {
                AddPiece(buildPieces, shipyard);
                AddPiece(buildPieces, scribeTable);
                AddPiece(buildPieces, dvergercarve);
                AddPiece(buildPieces, karr);
                AddPiece(buildPieces, snekke);
                foreach (GameObject piece in pieces)
                {
                    AddPiece(buildPieces, piece);
                }
            }
            else
            {
                Debug.LogWarning("[TortaVel] Hammer PieceTable was not available during ZNetScene initialization.");
            }

            setupRavenGuide(shipyard, scene.m_prefabs);
            setupRavenGuide(scribeTable, scene.m_prefabs);

            // The vanilla ships are found by their prefab names. Any that are absent are skipped
            // by the null checks below.
            GameObject raft = scene.m_prefabs.Find(x => x != null && x.name == "Raft");
            GameObject karve = scene.m_prefabs.Find(x => x != null && x.name == "Karve");
            GameObject drakkar = scene.m_prefabs.Find(x => x != null && x.name == "VikingShip");
            GameObject ashlands = scene.m_prefabs.Find(x => x != null && x.name == "VikingShip_Ashlands");

            if (raft != null)
            {
                Piece raftPiece = raft.GetComponent<Piece>();
                if (raftPiece != null)
                {
                    // Makes the vanilla raft removable before its extensions are attached.
                    raftPiece.m_canBeRemoved = true;
                }

                shipProcessor.addRaftExtensions(raftExtension, raft, scene);
            }

            if (karve != null)
            {
                objectRecipes.createKarveRecipe(karve);
                // Sets the chest grid to 3 columns by 2 rows, which gives 6 slots. Drakkar below
                // gets 6x4 = 24 slots and the ashlands drakkar 8x5 = 40.
                SetContainerSize(karve, 3, 2);
                // The final true marks prefab-time setup. TryRebindShipInstance passes false when
                // it rebinds a live ship.
                shipProcessor.addKarveExtensions(karveExtension, karve, scene, true);
            }

            if (drakkar != null)
            {
                objectRecipes.createDrakkarRecipe(drakkar);
                SetContainerSize(drakkar, 6, 4);
                shipProcessor.addDrakkarExtensions(drakkarExtensions, drakkar, scene, true);
            }

            if (ashlands != null)
            {
                objectRecipes.createAshlandsDrakkarRecipe(ashlands);
                SetContainerSize(ashlands, 8, 5);
                shipProcessor.addAshlandsDrakkarExtensions(ashlandsDrakkarExtensions, ashlands, scene, true);
            }

            if (karr != null)
            {
                shipProcessor.addKnarrExtensions(knarrExtension, karr, scene, true);
            }

            if (snekke != null)
            {
                shipProcessor.addSnekkeExtensions(snekkeExtension, snekke, scene, true);
            }

            if (dvergercarve != null)
            {
                shipProcessor.addHolkExtensions(holkExtensions, dvergercarve, scene, true);
            }

            GameObject cargoCrate = scene.m_prefabs.Find(x => x != null && x.name == "CargoCrate");
            // When a ship is destroyed, its chest uses the vanilla CargoCrate as the drop prefab.
            // Nothing changes if either object is missing.
            SetDestroyedLootPrefab(dvergercarve, cargoCrate);
            SetDestroyedLootPrefab(karr, cargoCrate);
            SetDestroyedLootPrefab(snekke, cargoCrate);

            // Runs last, after every extension root has been attached to its ship.
            ShaderReplacment.runMaterialFix();
        }

        /// <summary>
        /// Rebinds the extensions of a live ship. It resolves the ship type, reuses a matching
        /// child root or instantiates the template when none exists, and runs the same
        /// add*Extensions call as prefab setup with false. It returns true only if the manager ends
        /// up holding at least one extension. Unknown types and a missing scene return false.
        /// </summary>
        public static bool TryRebindShipInstance(ShipExtensionManager manager)
        {
            if (manager == null || manager.gameObject == null || ZNetScene.instance == null)
            {
                return false;
            }

            GameObject ship = manager.gameObject;
            ShipExtension.ShipType shipType = ResolveRuntimeShipType(manager, ship.name);
            GameObject template;
            string fallbackName;

            switch (shipType)
            {
                case ShipExtension.ShipType.Karve:
                    template = karveExtension;
                    fallbackName = "karveExtension";
                    break;
                case ShipExtension.ShipType.Snekke:
                    template = snekkeExtension;
                    fallbackName = "snekkeExtension";
                    break;
                case ShipExtension.ShipType.Knarr:
                    template = knarrExtension;
                    fallbackName = "knarrExtension";
                    break;
                case ShipExtension.ShipType.Drakkar:
                    template = drakkarExtensions;
                    fallbackName = "DrakkarExtensions";
                    break;
                case ShipExtension.ShipType.Holk:
                    template = holkExtensions;
                    fallbackName = "DvergerExtension";
                    break;
                case ShipExtension.ShipType.AshlandsDrakkar:
                    template = ashlandsDrakkarExtensions;
                    fallbackName = "AshlandsDrakkarExtensions";
                    break;
                default:
                    return false;
            }

            GameObject extensions = FindRuntimeExtensionRoot(ship, template, fallbackName);
            if (extensions == null && template != null)
            {
                extensions = Object.Instantiate(template);
                // Instantiate names the copy "<name>(Clone)". Resetting it to the template name
                // lets FindRuntimeExtensionRoot match it exactly on a later rebind.
                extensions.name = !string.IsNullOrEmpty(template.name) ? template.name : fallbackName;
                shipProcessor.setPosition(extensions, ship);
                Debug.Log("[TortaVel] Recreated missing runtime extension root '" + extensions.name + "' on " + ship.name + ".");
            }

            if (extensions == null)
            {
                Debug.LogWarning("[TortaVel] Runtime extension root missing for " + ship.name + " (" + shipType + ").");
                return false;
            }

            switch (shipType)
            {
                case ShipExtension.ShipType.Karve:
                    shipProcessor.addKarveExtensions(extensions, ship, ZNetScene.instance, false);
                    break;
                case ShipExtension.ShipType.Snekke:
                    shipProcessor.addSnekkeExtensions(extensions, ship, ZNetScene.instance, false);
                    break;
                case ShipExtension.ShipType.Knarr:
                    shipProcessor.addKnarrExtensions(extensions, ship, ZNetScene.instance, false);
                    break;
                case ShipExtension.ShipType.Drakkar:
                    shipProcessor.addDrakkarExtensions(extensions, ship, ZNetScene.instance, false);
                    break;
                case ShipExtension.ShipType.Holk:
                    shipProcessor.addHolkExtensions(extensions, ship, ZNetScene.instance, false);
                    break;
                case ShipExtension.ShipType.AshlandsDrakkar:
                    shipProcessor.addAshlandsDrakkarExtensions(extensions, ship, ZNetScene.instance, false);
                    break;
            }

            // Success is judged by the manager's list after the add call, not by whether a root
            // was found or created.
            return manager.shipExtensions != null && manager.shipExtensions.Count > 0;
        }

        /// <summary>
        /// A manager that already holds extensions keeps its recorded type. Otherwise the type
        /// comes from the object name with "(Clone)" removed: "VikingShip(Clone)" becomes
        /// "VikingShip" and maps to Drakkar. "Holk" or any name containing "Dverger", ignoring
        /// case, maps to Holk. An unknown name falls back to manager.m_type, or None without a
        /// manager.
        /// </summary>
        private static ShipExtension.ShipType ResolveRuntimeShipType(ShipExtensionManager manager, string objectName)
        {
            if (manager != null && manager.shipExtensions != null && manager.shipExtensions.Count > 0)
            {
                return manager.m_type;
            }

            string cleanName = (objectName ?? string.Empty).Replace("(Clone)", string.Empty).Trim();
            if (cleanName == "Karve")
            {
                return ShipExtension.ShipType.Karve;
            }

            if (cleanName == "Snekke")
            {
                return ShipExtension.ShipType.Snekke;
            }

            if (cleanName == "Knarr")
            {
                return ShipExtension.ShipType.Knarr;
            }

            if (cleanName == "VikingShip")
            {
                return ShipExtension.ShipType.Drakkar;
            }

            if (cleanName == "VikingShip_Ashlands")
            {
                return ShipExtension.ShipType.AshlandsDrakkar;
            }

            if (cleanName == "Holk" || cleanName.IndexOf("Dverger", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ShipExtension.ShipType.Holk;
            }

            return manager != null ? manager.m_type : ShipExtension.ShipType.None;
        }

        /// <summary>
        /// Looks only at direct children, and the first child in sibling order wins. A child
        /// matches on the template name or the fallback name, each with or without a "(Clone)"
        /// suffix.
        /// </summary>
        private static GameObject FindRuntimeExtensionRoot(GameObject ship, GameObject template, string fallbackName)
        {
            if (ship == null)
            {
                return null;
            }

            string templateName = template != null ? template.name : string.Empty;
            foreach (Transform child in ship.transform)
            {
                if (child == null)
                {
                    continue;
                }

                string childName = child.name ?? string.Empty;
                if ((!string.IsNullOrEmpty(templateName) && (childName == templateName || childName == templateName + "(Clone)")) ||
                    (!string.IsNullOrEmpty(fallbackName) && (childName == fallbackName || childName == fallbackName + "(Clone)")))
                {
                    return child.gameObject;
                }
            }

            return null;
        }

        private static void AddPrefabs(List<GameObject> target, IEnumerable<GameObject> source)
        {
            if (source == null)
            {
                return;
            }

            foreach (GameObject prefab in source)
            {
                AddPrefab(target, prefab);
            }
        }

        /// <summary>
        /// Null targets or prefabs are ignored. An existing entry with the same name blocks the
        /// add, which keeps repeated configuration from adding duplicates.
        /// </summary>
        private static void AddPrefab(List<GameObject> target, GameObject prefab)
        {
            if (target == null || prefab == null)
            {
                return;
            }

            if (target.Any(existing => existing != null && existing.name == prefab.name))
            {
                return;
            }

            target.Add(prefab);
        }

        /// <summary>
        /// Only prefabs carrying a Piece component enter the table, and names already in the table
        /// are skipped.
        /// </summary>
        private static void AddPiece(PieceTable table, GameObject prefab)
        {
            if (table == null || table.m_pieces == null || prefab == null || prefab.GetComponent<Piece>() == null)
            {
                return;
            }

            if (table.m_pieces.Any(existing => existing != null && existing.name == prefab.name))
            {
                return;
            }

            table.m_pieces.Add(prefab);
        }

        /// <summary>
        /// Looks for the chest at the direct child path "piece_chest". A ship without that child,
        /// or without a Container on it, is left unchanged.
        /// </summary>
        private static void SetContainerSize(GameObject shipPrefab, int width, int height)
        {
            Transform crateTransform = shipPrefab != null ? shipPrefab.transform.Find("piece_chest") : null;
            Container container = crateTransform != null ? crateTransform.GetComponent<Container>() : null;
            if (container == null)
            {
                return;
            }

            container.m_width = width;
            container.m_height = height;
        }

        private static void SetDestroyedLootPrefab(GameObject shipPrefab, GameObject cargoCrate)
        {
            if (shipPrefab == null || cargoCrate == null)
            {
                return;
            }

            Transform crateTransform = shipPrefab.transform.Find("piece_chest");
            Container container = crateTransform != null ? crateTransform.GetComponent<Container>() : null;
            if (container != null)
            {
                container.m_destroyedLootPrefab = cargoCrate;
            }
        }

        /// <summary>
        /// The waterproof effect is resolved first so the CapeSailor item can be given it. The
        /// order then continues: objectRecipes indexes the items, scrolls and items are registered,
        /// and recipes are rebuilt from the updated item list and re-added.
        /// </summary>
        private static void ConfigureObjectDB(ObjectDB db)
        {
            if (!IsObjectDBValid(db))
            {
                return;
            }

            // Looked up by name so a second run on the same database reuses the effect it added
            // earlier.
            StatusEffect waterproof = db.m_StatusEffects != null ? db.m_StatusEffects.Find(effect => effect != null && effect.name == WaterproofStatusName) : null;
            if (waterproof == null && db.m_StatusEffects != null)
            {
                waterproof = createWateproofStatusEffect();
                db.m_StatusEffects.Add(waterproof);
            }

            objectRecipes.initItems(db.m_items);

            foreach (GameObject scroll in scrolls)
            {
                AddNewPrefab(db, scroll, waterproof);
            }

            foreach (GameObject item in items)
            {
                AddNewPrefab(db, item, waterproof);
            }

            // The builder receives db.m_items after the new items were added, so recipes can refer
            // to them.
            recipes = recipeBuilder.createRecipes(db.m_items, scrolls, scribeTable, items);
            objectRecipes.recipes = recipes;

            foreach (Recipe recipe in recipes)
            {
                AddRecipeToObjectDB(db, recipe);
            }
        }

        /// <summary>
        /// Removing every recipe of the same name before adding keeps exactly one copy, even when
        /// Awake and CopyOtherDB both configure the same database. Recipes with empty names are
        /// ignored.
        /// </summary>
        private static void AddRecipeToObjectDB(ObjectDB db, Recipe recipe)
        {
            if (db == null || db.m_recipes == null || recipe == null || string.IsNullOrEmpty(recipe.name))
            {
                return;
            }

            db.m_recipes.RemoveAll(existing => existing != null && existing.name == recipe.name);
            db.m_recipes.Add(recipe);
        }

        /// <summary>
        /// Prefabs without an ItemDrop are logged and skipped. The item list grows only when no
        /// prefab of that name exists, but the hash entry is refreshed either way.
        /// </summary>
        private static void AddNewPrefab(ObjectDB db, GameObject prefab, StatusEffect waterproof)
        {
            if (db == null || prefab == null)
            {
                return;
            }

            ItemDrop item = prefab.GetComponent<ItemDrop>();
            if (item == null)
            {
                Debug.LogWarning("[TortaVel] ObjectDB item has no ItemDrop: " + prefab.name);
                return;
            }

            // Only the item named "CapeSailor" is given the waterproof equip effect.
            if (prefab.name == "CapeSailor" && item.m_itemData != null && item.m_itemData.m_shared != null)
            {
                item.m_itemData.m_shared.m_equipStatusEffect = waterproof;
            }

            if (db.GetItemPrefab(prefab.name) == null)
            {
                db.m_items.Add(prefab);
            }

            TryUpdateItemHash(db, prefab);
        }

        /// <summary>
        /// Writes the prefab into ObjectDB's private hash map, keyed by
        /// BrivovelHashCompat.StableHash of its name, which overwrites any entry under that key. A
        /// missing field or a map of another type is skipped. Reflection errors are caught and
        /// logged, so a failure here does not stop configuration.
        /// </summary>
        private static void TryUpdateItemHash(ObjectDB db, GameObject prefab)
        {
            try
            {
                FieldInfo itemHashField = typeof(ObjectDB).GetField("m_itemByHash", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                Dictionary<int, GameObject> hash = itemHashField != null ? itemHashField.GetValue(db) as Dictionary<int, GameObject> : null;
                if (hash != null)
                {
                    hash[BrivovelHashCompat.StableHash(prefab.name)] = prefab;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[TortaVel] Could not update ObjectDB item hash for " + prefab.name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// A lazy iterator. It yields the ship and station roots first, then items, then scrolls,
        /// and leaves out nulls. The AudioMan postfix consumes it when the audio manager wakes.
        /// </summary>
        private static IEnumerable<GameObject> EnumerateAudioPrefabs()
        {
            GameObject[] roots =
            {
                snekkeExtension,
                karveExtension,
                knarrExtension,
                raftExtension,
                drakkarExtensions,
                ashlandsDrakkarExtensions,
                holkExtensions,
                shipyard,
                scribeTable,
                dvergercarve,
                karr,
                snekke
            };

            foreach (GameObject root in roots)
            {
                if (root != null)
                {
                    yield return root;
                }
            }

            foreach (GameObject item in items)
            {
                if (item != null)
                {
                    yield return item;
                }
            }

            foreach (GameObject scroll in scrolls)
            {
                if (scroll != null)
                {
                    yield return scroll;
                }
            }
        }

        /// <summary>
        /// Reacts only when the collider belongs to a Player. The force then comes from the full
        /// passenger count, whether or not anyone is seated: for example, 3 passengers give 0.5 +
        /// 0.25 * 2 = 1.0.
        /// </summary>
        private static void UpdatePaddleForceFromPassengers(Collider collider, Ship ship, List<Player> players)
        {
            if (collider == null || ship == null || players == null)
            {
                return;
            }

            Player player = collider.GetComponent<Player>();
            if (player == null)
            {
                return;
            }

            ship.m_backwardForce = CalculateForce(players.Count);
        }
        /// <summary>
        /// Applies only while the ship's extension manager reports active oars. It counts attached
        /// players whose attach animation is "attach_chair" and overwrites whatever force the
        /// trigger patches set. For example, two seated players give 0.75, and oars with nobody
        /// seated give 0.5.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ship), "UpdateOwner")]
        private static void ShipUpdateOwner(Ship __instance, List<Player> ___m_players)
        {
            if (__instance == null || ___m_players == null)
            {
                return;
            }

            if (AttachAnimField == null)
            {
                return;
            }

            ShipExtensionManager extVehicle = __instance.GetComponent<ShipExtensionManager>();
            if (extVehicle == null || !extVehicle.isOarActive())
            {
                return;
            }

            int paddleCount = 0;
            foreach (Player p in ___m_players)
            {
                if (p == null)
                {
                    continue;
                }

                if (!p.IsAttached())
                {
                    continue;
                }

                string att = AttachAnimField.GetValue(p) as string;
                if (att == "attach_chair")
                {
                    paddleCount++;
                }

            }
            __instance.m_backwardForce = CalculateForce(paddleCount);
        }

        /// <summary>
        /// Zero, negative and one player all give 0.5. Two give 0.75 and eleven reach 3.0. Twelve
        /// would give 3.25, so every count from eleven up returns 3.
        /// </summary>
        public static float CalculateForce(int playerCount)
        {
            if (playerCount <= 0)
                return 0.5f; // default force when no one is paddling

            // add +0.25 for each paddling player after the first
            float bonus = 0.25f * (playerCount - 1);

            return Mathf.Min(0.5f + bonus, 3f); // cap at 3
        }
    }
}
