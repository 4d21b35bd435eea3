/*
 * Sets build costs, ship and table recipes, and a fishnet trap on prefabs, finding every object by
 * its exact name in the list passed to initPieces. initPieces must run before the other public
 * methods, because GetRequirement, FindPrefab, GetItemDrop and GetCraftingStation all search
 * zNetItems. initItems separately collects the hammer's crafting-station pieces from a second
 * list. The recipe methods build Piece.Requirement entries, drop any that came back null because a
 * prefab was missing, and write the array and a crafting station straight onto the prefab's Piece.
 * The fishnet trap path also builds bait-to-fish conversions and stores that list in
 * Launch.fishConversions, which is shared state that each later trap setup overwrites.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static TortaVel.FishnetTrap;

namespace TortaVel
{
    /// <summary>
    /// The lists are stored by reference and the prefabs in them are changed in place, so every
    /// user of the same GameObject sees the new costs and stations.
    /// </summary>
    public class ObjectRecipes
    {
        /// <summary>
        /// Prefab list searched by every name lookup in this class (FindPrefab, and GetRequirement
        /// by default). While it is null, lookups yield null and the recipe methods log warnings
        /// instead of throwing.
        /// </summary>
        public List<GameObject> zNetItems;
        /// <summary>
        /// Item list searched only by initItems, for the prefab named "Hammer".
        /// </summary>
        public List<GameObject> ObjectDbItems;
        public List<Recipe> recipes;

        /// <summary>
        /// Pieces from the hammer's build table that carry a CraftingStation component. After
        /// initItems this is an empty list rather than null when anything along the lookup chain is
        /// missing.
        /// </summary>
        public List<GameObject> hammerTables;
        /// <summary>
        /// Keeps the caller's list itself, so entries the caller adds later are found by every
        /// lookup here.
        /// </summary>
        public void initPieces(List<GameObject> items)
        {
            this.zNetItems = items;
        }

        public void initItems(List<GameObject> items)
        {
            this.ObjectDbItems = items;
            // Each link of the chain Hammer, ItemDrop, item data, shared data and build table is
            // null-checked, so a missing link gives an empty hammerTables instead of an exception.
            GameObject hammerObj = this.ObjectDbItems != null ? this.ObjectDbItems.Find(x => x != null && x.name == "Hammer") : null;
            ItemDrop hammerstats = hammerObj != null ? hammerObj.GetComponent<ItemDrop>() : null;
            PieceTable hammertable = hammerstats != null && hammerstats.m_itemData != null && hammerstats.m_itemData.m_shared != null ? hammerstats.m_itemData.m_shared.m_buildPieces : null;
            // FindAll returns a new list, so later edits to hammerTables do not change the
            // hammer's own build table. Null entries and pieces without a CraftingStation are left
            // out.
            this.hammerTables = hammertable != null ? hammertable.m_pieces.FindAll(x => x != null && x.GetComponent<CraftingStation>() != null) : new List<GameObject>();
        }

        /// <summary>
        /// Rewrites the cost and crafting station of each prefab in place, choosing the recipe by
        /// exact prefab name. Names containing "tar_" take the first branch. All other names start
        /// from the forge, and most of their cases switch to the workbench. Null entries and
        /// prefabs without a Piece are logged and skipped, so one bad entry does not stop the rest.
        /// </summary>
        public void editBuildPieceRecipes(List<GameObject> buildables)
        {
            foreach (GameObject piece in buildables)
            {
                if (piece == null) { Debug.LogWarning("BUILD PIECE IS NULL SOMETHING DID NOT LOAD"); continue; }
                // Created fresh for each piece so requirements never carry over from one prefab to
                // the next.
                List<Piece.Requirement> reqs = new List<Piece.Requirement>();
                Piece cs_piece = piece.GetComponent<Piece>();
                if (cs_piece == null) { Debug.LogWarning("[TortaVel] Build prefab has no Piece component: " + piece.name); continue; }

                // Contains, not StartsWith, so "tar_" anywhere in the name counts. A "tar_" name
                // missing from the switch below still gets the workbench and an empty resource
                // array, because reqs stays empty.
                if (piece.name.Contains("tar_"))
                {
                    cs_piece.m_craftingStation = GetCraftingStation("piece_workbench");
                    switch (piece.name)
                    {
                        case "tar_wood_wall_log4":
                            reqs.Add(GetRequirement("CoalPaste", 2, 0, zNetItems));
                            reqs.Add(GetRequirement("RoundLog", 4, 0, zNetItems));
                            break;
                        case "tar_wood_wall_log2":
                            reqs.Add(GetRequirement("CoalPaste", 1, 0, zNetItems));
                            reqs.Add(GetRequirement("RoundLog", 2, 0, zNetItems));
                            break;
                        case "tar_wood_pole_log4":
                            reqs.Add(GetRequirement("CoalPaste", 2, 0, zNetItems));
                            reqs.Add(GetRequirement("RoundLog", 4, 0, zNetItems));
                            break;
                        case "tar_wood_pole_log2":
                            reqs.Add(GetRequirement("CoalPaste", 1, 0, zNetItems));
                            reqs.Add(GetRequirement("RoundLog", 2, 0, zNetItems));
                            break;
                        case "tar_wood_floor":
                            reqs.Add(GetRequirement("CoalPaste", 1, 0, zNetItems));
                            reqs.Add(GetRequirement("RoundLog", 2, 0, zNetItems));
                            break;
                        case "tar_ladder":
                            reqs.Add(GetRequirement("CoalPaste", 2, 0, zNetItems));
                            reqs.Add(GetRequirement("RoundLog", 3, 0, zNetItems));
                            break;
                        case "tar_wood_log_26":
                            reqs.Add(GetRequirement("CoalPaste", 1, 0, zNetItems));
                            reqs.Add(GetRequirement("RoundLog", 2, 0, zNetItems));
                            break;
                        case "tar_wood_log_45":
                            reqs.Add(GetRequirement("CoalPaste", 1, 0, zNetItems));
                            reqs.Add(GetRequirement("RoundLog", 2, 0, zNetItems));
                            break;
                        case "tar_wood_pole_log1":
                            reqs.Add(GetRequirement("CoalPaste", 1, 0, zNetItems));
                            reqs.Add(GetRequirement("RoundLog", 1, 0, zNetItems));
                            break;
                        case "tar_wood_ramp":
                            reqs.Add(GetRequirement("CoalPaste", 1, 0, zNetItems));
                            reqs.Add(GetRequirement("RoundLog", 2, 0, zNetItems));
                            break;
                    }
                    // Missing ingredients come back null from GetRequirement and are filtered out
                    // here. For example, if CoalPaste is absent, tar_wood_wall_log4 ends up
                    // costing only 4 RoundLog.
                    cs_piece.m_resources = reqs.Where(r => r != null).ToArray();
                    // Skips the forge branch below so a tar piece never has its workbench station
                    // overwritten.
                    continue;
                }

                // Starting station for the non-tar pieces. Only decor_dragon and
                // piece_iron_wall_torch keep it, along with unknown names. If the forge prefab is
                // missing, this assigns null.
                cs_piece.m_craftingStation = GetCraftingStation("forge");
                switch (piece.name)
                {
                    case "decor_dragon":
                        reqs.Add(GetRequirement("Coal", 1, 0, zNetItems));
                        reqs.Add(GetRequirement("Iron", 1, 0, zNetItems));
                        reqs.Add(GetRequirement("RoundLog", 2, 0, zNetItems));
                        cs_piece.m_resources = reqs.Where(r => r != null).ToArray();
                        break;
                    case "piece_chest_cargo":
                        // Overrides the forge set above. The same pattern repeats in every case
                        // that uses the workbench.
                        cs_piece.m_craftingStation = GetCraftingStation("piece_workbench");
                        reqs.Add(GetRequirement("CoalPaste", 2, 0, zNetItems));
                        reqs.Add(GetRequirement("IronNails", 24, 0, zNetItems));
                        reqs.Add(GetRequirement("RoundLog", 2, 0, zNetItems));
                        cs_piece.m_resources = reqs.Where(r => r != null).ToArray();
                        break;
                    case "piece_chest_tarred":
                        cs_piece.m_craftingStation = GetCraftingStation("piece_workbench");
                        reqs.Add(GetRequirement("Tar", 5, 0, zNetItems));
                        reqs.Add(GetRequirement("IronNails", 64, 0, zNetItems));
                        reqs.Add(GetRequirement("FineWood", 20, 0, zNetItems));
                        reqs.Add(GetRequirement("LeatherScraps", 10, 0, zNetItems));
                        cs_piece.m_resources = reqs.Where(r => r != null).ToArray();
                        break;
                    case "piece_iron_wall_torch":
                        reqs.Add(GetRequirement("CoalPaste", 1, 0, zNetItems));
                        reqs.Add(GetRequirement("Iron", 1, 0, zNetItems));
                        reqs.Add(GetRequirement("RoundLog", 2, 0, zNetItems));
                        reqs.Add(GetRequirement("Tar", 2, 0, zNetItems));
                        cs_piece.m_resources = reqs.Where(r => r != null).ToArray();
                        // Looks for the Fireplace on the Piece's own GameObject. Fuel is switched
                        // to Tar only when both the Fireplace and the Tar prefab are found;
                        // otherwise the prefab keeps its current fuel item.
                        Fireplace fireplace = cs_piece.gameObject.GetComponent<Fireplace>();
                        ItemDrop fuel = GetItemDrop("Tar");
                        if (fireplace != null && fuel != null) fireplace.m_fuelItem = fuel;
                        break;
                    case "bridge_rope":
                        cs_piece.m_craftingStation = GetCraftingStation("piece_workbench");
                        reqs.Add(GetRequirement("FineWood", 3, 0, zNetItems));
                        reqs.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                        cs_piece.m_resources = reqs.Where(r => r != null).ToArray();
                        break;
                    case "bridge_rope_support":
                        cs_piece.m_craftingStation = GetCraftingStation("piece_workbench");
                        reqs.Add(GetRequirement("FineWood", 3, 0, zNetItems));
                        reqs.Add(GetRequirement("BronzeNails", 6, 0, zNetItems));
                        reqs.Add(GetRequirement("RoundLog", 2, 0, zNetItems));
                        reqs.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                        cs_piece.m_resources = reqs.Where(r => r != null).ToArray();
                        break;
                    case "bridge_rope_support_side":
                        cs_piece.m_craftingStation = GetCraftingStation("piece_workbench");
                        reqs.Add(GetRequirement("FineWood", 3, 0, zNetItems));
                        reqs.Add(GetRequirement("BronzeNails", 3, 0, zNetItems));
                        reqs.Add(GetRequirement("RoundLog", 1, 0, zNetItems));
                        reqs.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                        cs_piece.m_resources = reqs.Where(r => r != null).ToArray();
                        break;
                    case "cloth_roof":
                        cs_piece.m_craftingStation = GetCraftingStation("piece_workbench");
                        reqs.Add(GetRequirement("FineWood", 1, 0, zNetItems));
                        reqs.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                        reqs.Add(GetRequirement("BronzeNails", 6, 0, zNetItems));
                        cs_piece.m_resources = reqs.Where(r => r != null).ToArray();
                        break;
                    case "cloth_roof_corner":
                        cs_piece.m_craftingStation = GetCraftingStation("piece_workbench");
                        reqs.Add(GetRequirement("FineWood", 1, 0, zNetItems));
                        reqs.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                        reqs.Add(GetRequirement("BronzeNails", 6, 0, zNetItems));
                        cs_piece.m_resources = reqs.Where(r => r != null).ToArray();
                        break;
                    case "cloth_roof_corner2":
                        cs_piece.m_craftingStation = GetCraftingStation("piece_workbench");
                        reqs.Add(GetRequirement("FineWood", 1, 0, zNetItems));
                        reqs.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                        reqs.Add(GetRequirement("BronzeNails", 6, 0, zNetItems));
                        cs_piece.m_resources = reqs.Where(r => r != null).ToArray();
                        break;
                    case "cloth_roof_triangle_sloope":
                        cs_piece.m_craftingStation = GetCraftingStation("piece_workbench");
                        reqs.Add(GetRequirement("FineWood", 1, 0, zNetItems));
                        reqs.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                        reqs.Add(GetRequirement("BronzeNails", 6, 0, zNetItems));
                        cs_piece.m_resources = reqs.Where(r => r != null).ToArray();
                        break;
                    case "fishnet_wall":
                        cs_piece.m_craftingStation = GetCraftingStation("piece_workbench");
                        reqs.Add(GetRequirement("FineWood", 1, 0, zNetItems));
                        reqs.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                        reqs.Add(GetRequirement("BronzeNails", 6, 0, zNetItems));
                        cs_piece.m_resources = reqs.Where(r => r != null).ToArray();
                        break;
                    case "piece_banner_sail1":
                        cs_piece.m_craftingStation = GetCraftingStation("piece_workbench");
                        reqs.Add(GetRequirement("FineWood", 2, 0, zNetItems));
                        reqs.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                        reqs.Add(GetRequirement("BronzeNails", 2, 0, zNetItems));
                        cs_piece.m_resources = reqs.Where(r => r != null).ToArray();
                        break;
                    case "piece_banner_sail2":
                        cs_piece.m_craftingStation = GetCraftingStation("piece_workbench");
                        reqs.Add(GetRequirement("FineWood", 2, 0, zNetItems));
                        reqs.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                        reqs.Add(GetRequirement("BronzeNails", 2, 0, zNetItems));
                        cs_piece.m_resources = reqs.Where(r => r != null).ToArray();
                        break;
                    case "piece_ropewall":
                        cs_piece.m_craftingStation = GetCraftingStation("piece_workbench");
                        reqs.Add(GetRequirement("FineWood", 2, 0, zNetItems));
                        reqs.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                        reqs.Add(GetRequirement("BronzeNails", 2, 0, zNetItems));
                        cs_piece.m_resources = reqs.Where(r => r != null).ToArray();
                        break;
                    case "piece_ropewall_big":
                        cs_piece.m_craftingStation = GetCraftingStation("piece_workbench");
                        reqs.Add(GetRequirement("FineWood", 2, 0, zNetItems));
                        reqs.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                        reqs.Add(GetRequirement("BronzeNails", 2, 0, zNetItems));
                        cs_piece.m_resources = reqs.Where(r => r != null).ToArray();
                        break;
                    case "piece_wisplampceiling":
                        cs_piece.m_craftingStation = GetCraftingStation("piece_workbench");
                        reqs.Add(GetRequirement("Wisp", 3, 0, zNetItems));
                        reqs.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                        reqs.Add(GetRequirement("BronzeNails", 8, 0, zNetItems));
                        reqs.Add(GetRequirement("Iron", 1, 0, zNetItems));
                        cs_piece.m_resources = reqs.Where(r => r != null).ToArray();
                        break;
                    case "FishnetTrap":
                        // Re-enabled first because setupFishtrap disables the Piece when the
                        // prefab lacks its required children or components. Resources are assigned
                        // before that call, so they stay set either way.
                        cs_piece.enabled = true;
                        cs_piece.m_craftingStation = GetCraftingStation("piece_workbench");
                        reqs.Add(GetRequirement("FineWood", 4, 0, zNetItems));
                        reqs.Add(GetRequirement("LeatherScraps", 8, 0, zNetItems));
                        reqs.Add(GetRequirement("IronNails", 14, 0, zNetItems));
                        reqs.Add(GetRequirement("CoalPaste", 4, 0, zNetItems));
                        reqs.Add(GetRequirement("FishingBait", 10, 0, zNetItems));
                        cs_piece.m_resources = reqs.Where(r => r != null).ToArray();
                        setupFishtrap(cs_piece);
                        break;
                    default:
                        // Unknown names keep the forge station assigned above and their existing
                        // resources.
                        Debug.LogWarning("Unknown piece: " + piece.name);
                        break;
                }
            }
        }
        /// <summary>
        /// Turns a Piece prefab into a working trap. It needs direct children "piece_chest" with a
        /// Container and "add_ore" with a Switch, and disables the Piece and returns if any of
        /// these is missing. Otherwise it reuses or adds a FishnetTrap, rebuilds the shared
        /// conversion list, passes all parts to Configure, then calls Launch.setupRavenGuide and
        /// sets the container's destroyed-loot prefab.
        /// </summary>
        private void setupFishtrap(Piece piece)
        {
            if (piece == null) return;
            // Transform.Find with a plain name searches only direct children, not deeper
            // descendants.
            Transform chestTransform = piece.transform.Find("piece_chest");
            Transform oreTransform = piece.transform.Find("add_ore");
            if (chestTransform == null || oreTransform == null)
            {
                Debug.LogWarning("[TortaVel] FishnetTrap prefab is missing piece_chest or add_ore; trap disabled.");
                piece.enabled = false;
                return;
            }

            Container cs_Container = chestTransform.GetComponent<Container>();
            Switch cs_switch = oreTransform.GetComponent<Switch>();
            if (cs_Container == null || cs_switch == null)
            {
                Debug.LogWarning("[TortaVel] FishnetTrap prefab has invalid Container/Switch components; trap disabled.");
                piece.enabled = false;
                return;
            }

            // Reusing an existing component keeps a second call from stacking two FishnetTrap
            // components on the prefab.
            FishnetTrap cs_FishnetTrap = piece.gameObject.GetComponent<FishnetTrap>();
            if (cs_FishnetTrap == null) cs_FishnetTrap = piece.gameObject.AddComponent<FishnetTrap>();

            // Must run before Configure, because it assigns Launch.fishConversions, the list
            // passed in below.
            setupFishtrapConversions(cs_FishnetTrap);

            // These three children are optional; each one that is missing is passed to Configure
            // as null.
            Transform haveOreTransform = piece.transform.Find("have_ore");
            Transform enabledTransform = piece.transform.Find("_enabled");
            Transform fullTransform = piece.transform.Find("full");
            cs_FishnetTrap.Configure(
                cs_Container,
                cs_switch,
                haveOreTransform != null ? haveOreTransform.gameObject : null,
                enabledTransform != null ? enabledTransform.gameObject : null,
                fullTransform != null ? fullTransform.gameObject : null,
                Launch.fishConversions);
            Launch.setupRavenGuide(cs_FishnetTrap.gameObject, zNetItems);

            // CargoCrate is looked up in zNetItems. If it is absent, the container keeps its
            // current destroyed-loot prefab.
            GameObject crate = FindPrefab("CargoCrate");
            if (crate != null) cs_Container.m_destroyedLootPrefab = crate;
        }
        /// <summary>
        /// Builds one conversion per bait name, in fishBaitNames order, and skips baits whose
        /// prefabs are missing. The same list instance goes to Launch.fishConversions and
        /// trap.m_conversion, so a change made through either is seen by both. Each call replaces
        /// whatever Launch held before.
        /// </summary>
        private void setupFishtrapConversions(FishnetTrap trap)
        {
            List<FishnetTrap.ItemConversion> conversions = new List<FishnetTrap.ItemConversion>();
            foreach (string baitName in fishBaitNames)
            {
                ItemConversion conversion = singleConversion(baitName);
                if (conversion != null)
                {
                    conversions.Add(conversion);
                }
            }
            Launch.fishConversions = conversions;
            trap.m_conversion = conversions;
        }
        /// <summary>
        /// Each entry has a matching case in singleConversion. The order here becomes the order of
        /// the conversion list.
        /// </summary>
        private string[] fishBaitNames = new string[] {   // bait names
                "FishingBait",
                "FishingBaitSwamp",
                "FishingBaitPlains",
                "FishingBaitOcean",
                "FishingBaitMistlands",
                "FishingBaitForest",
                "FishingBaitDeepNorth",
                "FishingBaitCave",
                "FishingBaitAshlands"
        };
        /// <summary>
        /// Maps a bait name to its primary fish and biome, and gives every bait the same option
        /// fish: Fish1, Fish2 and Fish3. For example, "FishingBaitSwamp" gives FishingBaitSwamp to
        /// Fish6 in Swamp. Unlisted names return null, which the caller skips.
        /// </summary>
        private ItemConversion singleConversion(string name)
        {
            // A new array on each call; setupFishConversion only reads it.
            string[] otherFishnames = new string[] { "Fish1", "Fish2", "Fish3" };
            switch (name)
            {
                case "FishingBait":
                    // For the plain bait, the primary fish Fish2 also appears in the options list.
                    return setupFishConversion(name, "Fish2", otherFishnames, Heightmap.Biome.Meadows);
                case "FishingBaitSwamp":
                    return setupFishConversion(name, "Fish6", otherFishnames, Heightmap.Biome.Swamp);
                case "FishingBaitPlains":
                    return setupFishConversion(name, "Fish7", otherFishnames, Heightmap.Biome.Plains);
                case "FishingBaitOcean":
                    return setupFishConversion(name, "Fish8", otherFishnames, Heightmap.Biome.Ocean);
                case "FishingBaitMistlands":
                    return setupFishConversion(name, "Fish12", otherFishnames, Heightmap.Biome.Mistlands);
                case "FishingBaitForest":
                    return setupFishConversion(name, "Fish5", otherFishnames, Heightmap.Biome.BlackForest);
                case "FishingBaitDeepNorth":
                    return setupFishConversion(name, "Fish10", otherFishnames, Heightmap.Biome.DeepNorth);
                case "FishingBaitCave":
                    return setupFishConversion(name, "Fish4_cave", otherFishnames, Heightmap.Biome.Mountain);
                case "FishingBaitAshlands":
                    return setupFishConversion(name, "Fish11", otherFishnames, Heightmap.Biome.AshLands);
                default:
                    return null;
            }
        }
        /// <summary>
        /// Builds one conversion from bait to fish. It returns null with a warning when either the
        /// bait or the primary fish prefab is missing. Options hold only the alternates that are
        /// found, so with none found the list is empty rather than null.
        /// </summary>
        private ItemConversion setupFishConversion(string from, string to, string[] othernames, Heightmap.Biome biome)
        {
            ItemDrop bait = GetItemDrop(from);
            ItemDrop fish = GetItemDrop(to);
            if (bait == null || fish == null)
            {
                Debug.LogWarning("[TortaVel] Fishnet conversion skipped: " + from + " -> " + to + " (missing prefab).");
                return null;
            }
            ItemConversion newconversion = new ItemConversion
            {
                m_seconds = 0,
                m_biome = biome,
                m_from = bait,
                m_to = fish,
                m_options = new List<ItemDrop>()
            };
            // Alternates that are missing are skipped silently, without a warning.
            foreach (string fishname in othernames)
            {
                ItemDrop fishitem = GetItemDrop(fishname);
                if (fishitem != null) newconversion.m_options.Add(fishitem);
            }
            return newconversion;
        }



        /// <summary>
        /// Sets the cost, the workbench and a chair comfort of 5 on the given ship prefab. Each of
        /// the five requirements is dropped if its prefab is missing; for example, without
        /// CeramicPlate the ship costs only four kinds of item. A null ship or one without a Piece
        /// is logged and left unchanged.
        /// </summary>
        public void createAshlandsDrakkarRecipe(GameObject ship)
        {
            Piece cs_ship = ship != null ? ship.GetComponent<Piece>() : null;
            if (cs_ship == null) { Debug.LogWarning("[TortaVel] Cannot configure ship/build recipe because Piece is missing."); return; }

            List<Piece.Requirement> shipReqs = new List<Piece.Requirement>();

            // The named amount leaves amountPerLevel at 0 and the item list at zNetItems.
            shipReqs.Add(GetRequirement("FineWood", amount: 50));
            shipReqs.Add(GetRequirement("IronNails", amount: 350));
            shipReqs.Add(GetRequirement("Tar", amount: 25));
            shipReqs.Add(GetRequirement("YggdrasilWood", amount: 40));
            shipReqs.Add(GetRequirement("CeramicPlate", amount: 40));

            cs_ship.m_resources = shipReqs.Where(r => r != null).ToArray();
            cs_ship.m_craftingStation = GetCraftingStation("piece_workbench");
            cs_ship.m_comfort = 5;
            cs_ship.m_comfortGroup = Piece.ComfortGroup.Chair;
        }

        /// <summary>
        /// Same pattern as the other ship methods, with comfort 4. The requirements are built in a
        /// collection initializer, and any nulls are filtered out afterwards.
        /// </summary>
        public void createDrakkarRecipe(GameObject ship)
        {
            Piece cs_ship = ship != null ? ship.GetComponent<Piece>() : null;
            if (cs_ship == null) { Debug.LogWarning("[TortaVel] Cannot configure ship/build recipe because Piece is missing."); return; }

            List<Piece.Requirement> shipReqs = new List<Piece.Requirement>
            {
                GetRequirement("FineWood", amount: 45),
                GetRequirement("IronNails", amount: 200),
                GetRequirement("CoalPaste", amount: 40),
                GetRequirement("WolfPelt", amount: 12),
                GetRequirement("JuteRed", amount: 4)
            };

            cs_ship.m_resources = shipReqs.Where(r => r != null).ToArray();
            cs_ship.m_craftingStation = GetCraftingStation("piece_workbench");
            cs_ship.m_comfort = 4;
            cs_ship.m_comfortGroup = Piece.ComfortGroup.Chair;
        }

        /// <summary>
        /// Same pattern with comfort 3; if ElderBark is missing, the recipe keeps the other four
        /// items.
        /// </summary>
        public void createSnekkeRecipe(GameObject ship)
        {
            Piece cs_ship = ship != null ? ship.GetComponent<Piece>() : null;
            if (cs_ship == null) { Debug.LogWarning("[TortaVel] Cannot configure ship/build recipe because Piece is missing."); return; }

            List<Piece.Requirement> shipReqs = new List<Piece.Requirement>
            {
                GetRequirement("FineWood", amount: 40),
                GetRequirement("IronNails", amount: 100),
                GetRequirement("CoalPaste", amount: 30),
                GetRequirement("TrollHide", amount: 16),
                GetRequirement("ElderBark", amount: 30)
            };

            cs_ship.m_resources = shipReqs.Where(r => r != null).ToArray();
            cs_ship.m_craftingStation = GetCraftingStation("piece_workbench");
            cs_ship.m_comfort = 3;
            cs_ship.m_comfortGroup = Piece.ComfortGroup.Chair;
        }

        /// <summary>
        /// Same pattern with comfort 2, using bronze nails instead of iron.
        /// </summary>
        public void createKarveRecipe(GameObject ship)
        {
            Piece cs_ship = ship != null ? ship.GetComponent<Piece>() : null;
            if (cs_ship == null) { Debug.LogWarning("[TortaVel] Cannot configure ship/build recipe because Piece is missing."); return; }

            List<Piece.Requirement> shipReqs = new List<Piece.Requirement>
            {
                GetRequirement("FineWood", amount: 30),
                GetRequirement("BronzeNails", amount: 90),
                GetRequirement("LeatherScraps", amount: 16),
                GetRequirement("DeerHide", amount: 10),
                GetRequirement("CoalPaste", amount: 20)
            };

            cs_ship.m_resources = shipReqs.Where(r => r != null).ToArray();
            cs_ship.m_craftingStation = GetCraftingStation("piece_workbench");
            cs_ship.m_comfort = 2;
            cs_ship.m_comfortGroup = Piece.ComfortGroup.Chair;
        }

        /// <summary>
        /// Same pattern with comfort 2, the same value as the Karve.
        /// </summary>
        public void createKnarrRecipe(GameObject ship)
        {
            Piece cs_ship = ship != null ? ship.GetComponent<Piece>() : null;
            if (cs_ship == null) { Debug.LogWarning("[TortaVel] Cannot configure ship/build recipe because Piece is missing."); return; }

            List<Piece.Requirement> shipReqs = new List<Piece.Requirement>
            {
                GetRequirement("FineWood", amount: 35),
                GetRequirement("BronzeNails", amount: 120),
                GetRequirement("LeatherScraps", amount: 14),
                GetRequirement("TrollHide", amount: 12),
                GetRequirement("CoalPaste", amount: 25)
            };

            cs_ship.m_resources = shipReqs.Where(r => r != null).ToArray();
            cs_ship.m_craftingStation = GetCraftingStation("piece_workbench");
            cs_ship.m_comfort = 2;
            cs_ship.m_comfortGroup = Piece.ComfortGroup.Chair;
        }

        /// <summary>
        /// Same pattern with comfort 5, the same value as the Ashlands drakkar.
        /// </summary>
        public void createHolkRecipe(GameObject ship)
        {
            Piece cs_ship = ship != null ? ship.GetComponent<Piece>() : null;
            if (cs_ship == null) { Debug.LogWarning("[TortaVel] Cannot configure ship/build recipe because Piece is missing."); return; }

            List<Piece.Requirement> shipReqs = new List<Piece.Requirement>
            {
                GetRequirement("YggdrasilWood", amount: 50),
                GetRequirement("IronNails", amount: 400),
                GetRequirement("ElderBark", amount: 50),
                GetRequirement("LoxPelt", amount: 12),
                GetRequirement("Tar", amount: 20)
            };

            cs_ship.m_resources = shipReqs.Where(r => r != null).ToArray();
            cs_ship.m_craftingStation = GetCraftingStation("piece_workbench");
            cs_ship.m_comfort = 5;
            cs_ship.m_comfortGroup = Piece.ComfortGroup.Chair;
        }

        /// <summary>
        /// Uses the forge instead of the workbench and does not touch comfort. A missing Piece gets
        /// the same warning text as the ship methods.
        /// </summary>
        public void createShipyardRecipe(GameObject shipyard)
        {
            Piece cs_shipyard = shipyard != null ? shipyard.GetComponent<Piece>() : null;
            if (cs_shipyard == null) { Debug.LogWarning("[TortaVel] Cannot configure ship/build recipe because Piece is missing."); return; }

            List<Piece.Requirement> shipyardReqs = new List<Piece.Requirement>();

            shipyardReqs.Add(GetRequirement("FineWood", amount: 30));
            shipyardReqs.Add(GetRequirement("BronzeNails", amount: 200));
            shipyardReqs.Add(GetRequirement("Coal", amount: 25));
            shipyardReqs.Add(GetRequirement("DeerHide", amount: 10));
            shipyardReqs.Add(GetRequirement("Resin", amount: 25));

            cs_shipyard.m_resources = shipyardReqs.Where(r => r != null).ToArray();
            cs_shipyard.m_craftingStation = GetCraftingStation("forge");
        }
        /// <summary>
        /// Sets the cost and workbench station of the given table prefab, with null requirements
        /// filtered out as in the other methods.
        /// </summary>
        public void createScribeTableRecipe(GameObject table)
        {
            Piece cs_table = table != null ? table.GetComponent<Piece>() : null;
            if (cs_table == null) { Debug.LogWarning("[TortaVel] Cannot configure Scribe Table recipe because Piece is missing."); return; }

            List<Piece.Requirement> tableReqs = new List<Piece.Requirement>
            {
                GetRequirement("FineWood", amount: 15),
                GetRequirement("Wood", amount: 15),
                GetRequirement("BronzeNails", amount: 55),
                GetRequirement("LeatherScraps", amount: 15),
                GetRequirement("Feathers", amount: 10)
            };

            cs_table.m_resources = tableReqs.Where(r => r != null).ToArray();
            cs_table.m_craftingStation = GetCraftingStation("piece_workbench");
        }
        /// <summary>
        /// Finds the first prefab whose name matches exactly in itemlist, or in zNetItems when
        /// itemlist is null, and wraps its ItemDrop in a Requirement with m_recover true. For
        /// example, ("RoundLog", 4) gives m_amount 4 and m_amountPerLevel 0. It returns null with a
        /// warning when the list, the prefab or its ItemDrop is missing, so callers must filter
        /// those nulls out.
        /// </summary>
        private Piece.Requirement GetRequirement(string name, int amount, int amountPerLevel = 0, List<GameObject> itemlist = null)
        {
            List<GameObject> list = itemlist != null ? itemlist : zNetItems;
            GameObject go = list != null ? list.Find(x => x != null && x.name == name) : null;
            ItemDrop cs_item = go != null ? go.GetComponent<ItemDrop>() : null;

            if (cs_item == null)
            {
                Debug.LogWarning("[TortaVel] Missing recipe requirement prefab: " + name);
                return null;
            }

            return new Piece.Requirement()
            {
                m_amount = amount,
                m_amountPerLevel = amountPerLevel,
                m_recover = true,
                m_resItem = cs_item
            };
        }
        /// <summary>
        /// Returns the first exact-name match, so with duplicate names the earlier entry wins.
        /// Returns null when zNetItems is unset or nothing matches.
        /// </summary>
        private GameObject FindPrefab(string name)
        {
            return zNetItems != null ? zNetItems.Find(x => x != null && x.name == name) : null;
        }
        /// <summary>
        /// Logs nothing on a miss; callers such as setupFishConversion write their own warning.
        /// </summary>
        private ItemDrop GetItemDrop(string name)
        {
            GameObject go = FindPrefab(name);
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }
        /// <summary>
        /// Warns when the station is missing but still returns null, and callers assign that null
        /// straight to m_craftingStation.
        /// </summary>
        private CraftingStation GetCraftingStation(string name)
        {
            GameObject go = FindPrefab(name);
            CraftingStation cs = go != null ? go.GetComponent<CraftingStation>() : null;
            if (cs == null) Debug.LogWarning("[TortaVel] Missing crafting station: " + name);
            return cs;
        }
    }
}
