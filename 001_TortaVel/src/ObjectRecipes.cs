/*
 * Sets crafting costs, crafting stations and a few extra behaviours on game prefabs: build pieces,
 * ships, a shipyard station, a scribe table and a fishnet trap. The caller hands in two prefab
 * lists through initPieces and initItems. Nearly every later lookup, including requirement items,
 * crafting stations and fish, searches the list given to initPieces, so that call has to come
 * before any editing method. Requirements are built by GetRequirement, which resolves a prefab by
 * exact name and returns null when it lacks an ItemDrop; callers drop those nulls, so a missing
 * item shrinks a recipe instead of breaking it. Ship, shipyard and scribe table costs come from
 * configuration text when it is set, and from built-in lists otherwise. For the fishnet trap, each
 * bait name becomes a biome-tagged conversion, stored both on the trap component and in a shared
 * static list on Launch.
 */
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TortaVel
{
    public class ObjectRecipes
    {
        /// <summary>
        /// Bait prefab names that setupFishtrapConversions turns into fishnet trap conversions, in
        /// this order; every name here has a matching case in singleConversion.
        /// </summary>
        string[] fishBaitNames = new string[]
        {
            "FishingBait",
            "FishingBaitSwamp",
            "FishingBaitPlains",
            "FishingBaitOcean",
            "FishingBaitMistlands",
            "FishingBaitForest",
            "FishingBaitDeepNorth",
            "FishingBaitCave",
            "FishingBaitAshlands",
        };

        /// <summary>
        /// Prefab list set by initPieces. FindPrefab, GetItemDrop and GetCraftingStation search
        /// only this list, and the recipe code passes it to GetRequirement. While it is null, every
        /// lookup fails with a warning and recipes come out empty.
        /// </summary>
        public List<GameObject> zNetItems = null;
        /// <summary>
        /// Item list set by initItems; in this class it is read only to find the Hammer prefab.
        /// </summary>
        public List<GameObject> ObjectDbItems = null;
        public List<Recipe> recipes = null;
        /// <summary>
        /// Hammer build pieces that carry a CraftingStation. initItems sets it to an empty list,
        /// not null, when the Hammer, its ItemDrop, its shared data or its piece table cannot be
        /// found.
        /// </summary>
        public List<GameObject> hammerTables = null;

        /// <summary>
        /// Stores the caller's list by reference, so later changes the caller makes to that list
        /// are seen by every lookup here.
        /// </summary>
        public void initPieces(List<GameObject> items)
        {
            this.zNetItems = items;
        }
        /// <summary>
        /// Stores the item list and derives hammerTables from the Hammer's build piece table. It
        /// does not depend on initPieces, because it reads only ObjectDbItems.
        /// </summary>
        public void initItems(List<GameObject> items)
        {
            this.ObjectDbItems = items;
            // ObjectDbItems may be null here; the null-conditional Find then yields null, and the
            // chain below ends with an empty hammerTables.
            GameObject hammer = ObjectDbItems?.Find(x => x != null && x.name == "Hammer");

            ItemDrop itemDrop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;

            PieceTable pt = itemDrop != null && itemDrop.m_itemData?.m_shared != null ? itemDrop.m_itemData.m_shared.m_buildPieces : null;
            hammerTables = pt != null ? pt.m_pieces.FindAll(x => x != null && x.GetComponent<CraftingStation>() != null) : new List<GameObject>();
        }
        /// <summary>
        /// Rewrites the resources and crafting station of each build prefab, chosen by exact name.
        /// Names containing "tar_" take a workbench branch and end that iteration early. Every
        /// other piece gets the forge first, and individual cases override it with the workbench.
        /// Requirements are filtered for null, so a missing material drops out of the cost instead
        /// of leaving a null slot.
        /// </summary>
        public void editBuildPieceRecipes(List<GameObject> buildables)
        {
            // For each prefab I need to try and find the recipes
            foreach (GameObject item in buildables)
            {
                // Null entries are skipped with a warning instead of aborting, so the remaining
                // prefabs still get their costs.
                if (item == null)
                {
                    Debug.LogWarning("BUILD PIECE IS NULL SOMETHING DID NOT LOAD");
                    continue;
                }

                // A fresh list for each prefab, so a cost never carries over from one piece to the
                // next.
                List<Piece.Requirement> reqList = new List<Piece.Requirement>();
                Piece piece = item.GetComponent<Piece>();
                // A prefab without a Piece has nowhere to hold a cost, so it is skipped with a
                // warning.
                if (piece == null)
                {
                    Debug.LogWarning($"[TortaVel] Build prefab has no Piece component: {item.name}");
                    continue;
                }

                // tarred pieces
                if (item.name.Contains("tar_"))
                {
                    // Every tar_ piece gets the workbench, whether or not the switch below has a
                    // case for it.
                    piece.m_craftingStation = GetCraftingStation("piece_workbench");

                    switch (item.name)
                    {
                        case "tar_wood_wall_log4":
                            {
                                reqList.Add(GetRequirement("CoalPaste", 2, 0, zNetItems));
                                reqList.Add(GetRequirement("RoundLog", 4, 0, zNetItems));
                                break;
                            }
                        case "tar_wood_wall_log2":
                            {
                                reqList.Add(GetRequirement("CoalPaste", 1, 0, zNetItems));
                                reqList.Add(GetRequirement("RoundLog", 2, 0, zNetItems));
                                break;
                            }
                        case "tar_wood_pole_log4":
                            {
                                reqList.Add(GetRequirement("CoalPaste", 2, 0, zNetItems));
                                reqList.Add(GetRequirement("RoundLog", 4, 0, zNetItems));
                                break;
                            }
                        case "tar_wood_pole_log2":
                            {
                                reqList.Add(GetRequirement("CoalPaste", 1, 0, zNetItems));
                                reqList.Add(GetRequirement("RoundLog", 2, 0, zNetItems));
                                break;
                            }
                        case "tar_wood_floor":
                            {
                                reqList.Add(GetRequirement("CoalPaste", 1, 0, zNetItems));
                                reqList.Add(GetRequirement("RoundLog", 2, 0, zNetItems));
                                break;
                            }
                        case "tar_ladder":
                            {
                                reqList.Add(GetRequirement("CoalPaste", 2, 0, zNetItems));
                                reqList.Add(GetRequirement("RoundLog", 3, 0, zNetItems));
                                break;
                            }
                        case "tar_wood_log_26":
                            {
                                reqList.Add(GetRequirement("CoalPaste", 1, 0, zNetItems));
                                reqList.Add(GetRequirement("RoundLog", 2, 0, zNetItems));
                                break;
                            }
                        case "tar_wood_log_45":
                            {
                                reqList.Add(GetRequirement("CoalPaste", 1, 0, zNetItems));
                                reqList.Add(GetRequirement("RoundLog", 2, 0, zNetItems));
                                break;
                            }
                        case "tar_wood_pole_log1":
                            {
                                reqList.Add(GetRequirement("CoalPaste", 1, 0, zNetItems));
                                reqList.Add(GetRequirement("RoundLog", 1, 0, zNetItems));
                                break;
                            }
                        case "tar_wood_ramp":
                            {
                                reqList.Add(GetRequirement("CoalPaste", 1, 0, zNetItems));
                                reqList.Add(GetRequirement("RoundLog", 2, 0, zNetItems));
                                break;
                            }
                        // A tar_ name without a case leaves reqList empty, so the assignment below
                        // gives that piece an empty resource array.
                        default:
                            break;
                    }

                    // Null requirements (prefab not found in zNetItems) are removed. For example,
                    // if CoalPaste is missing, tar_wood_wall_log4 costs only 4 RoundLog.
                    piece.m_resources = reqList.Where(r => r != null).ToArray();
                    // Skips the forge assignment below, so the workbench set above stays in place.
                    continue;
                }

                // All other pieces default to the forge
                piece.m_craftingStation = GetCraftingStation("forge");

                // The forge set above stays for cases that do not override it: decor_dragon,
                // piece_iron_wall_torch and any unknown name.
                switch (item.name)
                {
                    case "decor_dragon":
                        {
                            reqList.Add(GetRequirement("Coal", 1, 0, zNetItems));
                            reqList.Add(GetRequirement("Iron", 1, 0, zNetItems));
                            reqList.Add(GetRequirement("RoundLog", 2, 0, zNetItems));
                            piece.m_resources = reqList.Where(r => r != null).ToArray();
                            break;
                        }
                    case "piece_chest_cargo":
                        {
                            // uses workbench
                            piece.m_craftingStation = GetCraftingStation("piece_workbench");
                            reqList.Add(GetRequirement("CoalPaste", 2, 0, zNetItems));
                            reqList.Add(GetRequirement("IronNails", 24, 0, zNetItems));
                            reqList.Add(GetRequirement("RoundLog", 2, 0, zNetItems));
                            piece.m_resources = reqList.Where(r => r != null).ToArray();
                            break;
                        }
                    case "piece_chest_tarred":
                        {
                            // uses workbench
                            piece.m_craftingStation = GetCraftingStation("piece_workbench");
                            reqList.Add(GetRequirement("Tar", 5, 0, zNetItems));
                            reqList.Add(GetRequirement("IronNails", 64, 0, zNetItems));
                            reqList.Add(GetRequirement("FineWood", 20, 0, zNetItems));
                            reqList.Add(GetRequirement("LeatherScraps", 10, 0, zNetItems));
                            piece.m_resources = reqList.Where(r => r != null).ToArray();
                            break;
                        }
                    case "piece_iron_wall_torch":
                        {
                            reqList.Add(GetRequirement("CoalPaste", 1, 0, zNetItems));
                            reqList.Add(GetRequirement("Iron", 1, 0, zNetItems));
                            reqList.Add(GetRequirement("RoundLog", 2, 0, zNetItems));
                            reqList.Add(GetRequirement("Tar", 2, 0, zNetItems));// so it can have fuel
                            piece.m_resources = reqList.Where(r => r != null).ToArray();

                            // use tar as the torch fuel
                            Fireplace fireplace = piece.gameObject.GetComponent<Fireplace>();
                            // Tar is looked up in zNetItems through FindPrefab. If Tar or the
                            // piece's own Fireplace is absent, the fireplace keeps its current
                            // fuel item and only the cost changes.
                            ItemDrop tarItem = GetItemDrop("Tar");

                            // safe-guard if both were found
                            if (fireplace != null && tarItem != null) fireplace.m_fuelItem = tarItem;
                            break;
                        }
                    case "bridge_rope":
                        {
                            // uses workbench
                            piece.m_craftingStation = GetCraftingStation("piece_workbench");
                            reqList.Add(GetRequirement("FineWood", 3, 0, zNetItems));
                            reqList.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                            piece.m_resources = reqList.Where(r => r != null).ToArray();
                            break;
                        }
                    case "bridge_rope_support":
                        {
                            // uses workbench
                            piece.m_craftingStation = GetCraftingStation("piece_workbench");
                            reqList.Add(GetRequirement("FineWood", 3, 0, zNetItems));
                            reqList.Add(GetRequirement("BronzeNails", 6, 0, zNetItems));
                            reqList.Add(GetRequirement("RoundLog", 2, 0, zNetItems));
                            reqList.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                            piece.m_resources = reqList.Where(r => r != null).ToArray();
                            break;
                        }
                    case "bridge_rope_support_side":
                        {
                            // uses workbench
                            piece.m_craftingStation = GetCraftingStation("piece_workbench");
                            reqList.Add(GetRequirement("FineWood", 3, 0, zNetItems));
                            reqList.Add(GetRequirement("BronzeNails", 3, 0, zNetItems));
                            reqList.Add(GetRequirement("RoundLog", 1, 0, zNetItems));
                            reqList.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                            piece.m_resources = reqList.Where(r => r != null).ToArray();

                            break;
                        }
                    case "cloth_roof":
                        {
                            // uses workbench
                            piece.m_craftingStation = GetCraftingStation("piece_workbench");
                            reqList.Add(GetRequirement("FineWood", 1, 0, zNetItems));
                            reqList.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                            reqList.Add(GetRequirement("BronzeNails", 6, 0, zNetItems));
                            piece.m_resources = reqList.Where(r => r != null).ToArray();
                            break;
                        }
                    case "cloth_roof_corner":
                        {
                            // uses workbench
                            piece.m_craftingStation = GetCraftingStation("piece_workbench");
                            reqList.Add(GetRequirement("FineWood", 1, 0, zNetItems));
                            reqList.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                            reqList.Add(GetRequirement("BronzeNails", 6, 0, zNetItems));
                            piece.m_resources = reqList.Where(r => r != null).ToArray();
                            break;
                        }
                    case "cloth_roof_corner2":
                        {
                            // uses workbench
                            piece.m_craftingStation = GetCraftingStation("piece_workbench");
                            reqList.Add(GetRequirement("FineWood", 1, 0, zNetItems));
                            reqList.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                            reqList.Add(GetRequirement("BronzeNails", 6, 0, zNetItems));
                            piece.m_resources = reqList.Where(r => r != null).ToArray();
                            break;
                        }
                    case "cloth_roof_triangle_sloope":
                        {
                            // uses workbench
                            piece.m_craftingStation = GetCraftingStation("piece_workbench");
                            reqList.Add(GetRequirement("FineWood", 1, 0, zNetItems));
                            reqList.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                            reqList.Add(GetRequirement("BronzeNails", 6, 0, zNetItems));
                            piece.m_resources = reqList.Where(r => r != null).ToArray();
                            break;
                        }
                    case "fishnet_wall":
                        {
                            // uses workbench
                            piece.m_craftingStation = GetCraftingStation("piece_workbench");
                            reqList.Add(GetRequirement("FineWood", 1, 0, zNetItems));
                            reqList.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                            reqList.Add(GetRequirement("BronzeNails", 6, 0, zNetItems));
                            piece.m_resources = reqList.Where(r => r != null).ToArray();
                            break;
                        }
                    case "piece_banner_sail1":
                        {
                            // uses workbench
                            piece.m_craftingStation = GetCraftingStation("piece_workbench");
                            reqList.Add(GetRequirement("FineWood", 2, 0, zNetItems));
                            reqList.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                            reqList.Add(GetRequirement("BronzeNails", 2, 0, zNetItems));
                            piece.m_resources = reqList.Where(r => r != null).ToArray();
                            break;
                        }
                    case "piece_banner_sail2":
                        {
                            // uses workbench
                            piece.m_craftingStation = GetCraftingStation("piece_workbench");
                            reqList.Add(GetRequirement("FineWood", 2, 0, zNetItems));
                            reqList.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                            reqList.Add(GetRequirement("BronzeNails", 2, 0, zNetItems));
                            piece.m_resources = reqList.Where(r => r != null).ToArray();
                            break;
                        }
                    case "piece_ropewall":
                        {
                            // uses workbench
                            piece.m_craftingStation = GetCraftingStation("piece_workbench");
                            reqList.Add(GetRequirement("FineWood", 2, 0, zNetItems));
                            reqList.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                            reqList.Add(GetRequirement("BronzeNails", 2, 0, zNetItems));
                            piece.m_resources = reqList.Where(r => r != null).ToArray();
                            break;
                        }
                    case "piece_ropewall_big":
                        {
                            // uses workbench
                            piece.m_craftingStation = GetCraftingStation("piece_workbench");
                            reqList.Add(GetRequirement("FineWood", 2, 0, zNetItems));
                            reqList.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                            reqList.Add(GetRequirement("BronzeNails", 2, 0, zNetItems));
                            piece.m_resources = reqList.Where(r => r != null).ToArray();
                            break;
                        }
                    case "piece_wisplampceiling":
                        {
                            // uses workbench
                            piece.m_craftingStation = GetCraftingStation("piece_workbench");
                            reqList.Add(GetRequirement("Wisp", 3, 0, zNetItems));
                            reqList.Add(GetRequirement("LeatherScraps", 3, 0, zNetItems));
                            reqList.Add(GetRequirement("BronzeNails", 8, 0, zNetItems));
                            reqList.Add(GetRequirement("Iron", 1, 0, zNetItems));
                            piece.m_resources = reqList.Where(r => r != null).ToArray();
                            break;
                        }
                    case "FishnetTrap":
                        {
                            // Enabled first because setupFishtrap below turns the Piece off again
                            // when the prefab's child objects or components are missing; the final
                            // state reflects that check.
                            piece.enabled = true;
                            // uses workbench
                            piece.m_craftingStation = GetCraftingStation("piece_workbench");
                            reqList.Add(GetRequirement("FineWood", 4, 0, zNetItems));
                            reqList.Add(GetRequirement("LeatherScraps", 8, 0, zNetItems));
                            reqList.Add(GetRequirement("IronNails", 14, 0, zNetItems));
                            reqList.Add(GetRequirement("CoalPaste", 4, 0, zNetItems));
                            // FishingBait is also the first conversion input that setupFishtrap
                            // registers for this trap.
                            reqList.Add(GetRequirement("FishingBait", 10, 0, zNetItems));
                            piece.m_resources = reqList.Where(r => r != null).ToArray();
                            // Runs after m_resources is assigned, so a failure inside it only
                            // disables the Piece and leaves the cost in place.
                            setupFishtrap(piece);
                            break;
                        }
                    default:
                        {
                            // Unknown names keep the forge station and whatever m_resources the
                            // prefab already had; only a warning is logged.
                            Debug.LogWarning($"Unknown piece: {item.name}");
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Wires a FishnetTrap component onto the trap prefab from its named children. piece_chest
        /// with a Container and add_ore with a Switch are required; without them the Piece is
        /// disabled and nothing is added. have_ore, _enabled and full are optional and are passed
        /// as null when absent.
        /// </summary>
        private void setupFishtrap(Piece piece)
        {
            if (piece == null) return;

            // Transform.Find matches a direct child by name (or a slash-separated path), so these
            // objects have to sit under those exact names below the prefab root.
            Transform chestTransform = piece.transform.Find("piece_chest");
            Transform addOreTransform = piece.transform.Find("add_ore");
            if (chestTransform == null || addOreTransform == null)
            {
                Debug.LogWarning("[TortaVel] FishnetTrap prefab is missing piece_chest or add_ore; trap disabled.");
                piece.enabled = false;
                return;
            }

            Container container = chestTransform.GetComponent<Container>();
            Switch addOreSwitch = addOreTransform.GetComponent<Switch>();
            if (container == null || addOreSwitch == null)
            {
                Debug.LogWarning("[TortaVel] FishnetTrap prefab has invalid Container/Switch components; trap disabled.");
                piece.enabled = false;
                return;
            }

            FishnetTrap fishnetTrap = piece.gameObject.GetComponent<FishnetTrap>();
            // Reuses an existing component, so a second call does not add another FishnetTrap to
            // the same prefab.
            if (fishnetTrap == null) fishnetTrap = piece.gameObject.AddComponent<FishnetTrap>();

            // Has to run before Configure, because it replaces Launch.fishConversions, which is
            // passed to Configure below.
            setupFishtrapConversions(fishnetTrap);

            // attach all the other things
            Transform haveOreTransform = piece.transform.Find("have_ore");
            Transform enabledTransform = piece.transform.Find("_enabled");
            Transform fullTransform = piece.transform.Find("full");

            fishnetTrap.Configure(
                container,
                addOreSwitch,
                haveOreTransform != null ? haveOreTransform.gameObject : null,
                enabledTransform != null ? enabledTransform.gameObject : null,
                fullTransform != null ? fullTransform.gameObject : null,
                Launch.fishConversions);

            Launch.setupRavenGuide(fishnetTrap.gameObject, zNetItems);

            // Looked up in zNetItems; if CargoCrate is missing, the container's existing
            // destroyed-loot prefab is left unchanged.
            GameObject cargoCrateLootPrefab = FindPrefab("CargoCrate");
            if (cargoCrateLootPrefab != null) container.m_destroyedLootPrefab = cargoCrateLootPrefab;
        }

        /// <summary>
        /// Sets up the conversion
        /// BAIT -> FISHLOOT
        /// </summary>
        private void setupFishtrapConversions(FishnetTrap fishnetTrap)
        {
            // Conversions follow fishBaitNames order. Baits whose own prefab or main fish is
            // missing are left out, so the list can hold fewer than nine entries, or none.
            List<FishnetTrap.ItemConversion> itemConversions = new List<FishnetTrap.ItemConversion>();
            foreach (string name in fishBaitNames)
            {
                FishnetTrap.ItemConversion lootconversion = singleConversion(name);
                if (lootconversion != null)
                {
                    itemConversions.Add(lootconversion);
                }
            }
            // The same list instance is stored in both places, so a later change made through one
            // is seen through the other. Each call replaces whatever list was there before.
            Launch.fishConversions = itemConversions;
            fishnetTrap.m_conversion = itemConversions;
        }

        /// <summary>
        /// Creates and returns the conversion required.
        /// Only the main fish gets returned, the 'randomOthers' means that there will also be other fish looted. This list is populated here
        /// </summary>
        private FishnetTrap.ItemConversion singleConversion(string name)
        {

            // All bait types share these three extra fish options; setupFishConversion keeps only
            // the ones it finds.
            string[] randomOtherFishLoots = { "Fish1", "Fish2", "Fish3" };
            // Each bait maps to one main fish and one biome; the cave bait is tagged with the
            // Mountain biome.
            switch (name)
            {
                case "FishingBait":
                    {
                        // Sets up the request for a FishingBait
                        // and gives the fish to get
                        return setupFishConversion(name, "Fish2", randomOtherFishLoots, Heightmap.Biome.Meadows);
                    }
                case "FishingBaitSwamp":
                    {
                        // Sets up the request for a FishingBaitSwamp
                        // and gives the fish to get
                        return setupFishConversion(name, "Fish6", randomOtherFishLoots, Heightmap.Biome.Swamp);
                    }
                case "FishingBaitPlains":
                    {
                        // Sets up the request for a FishingBaitPlains
                        // and gives the fish to get
                        return setupFishConversion(name, "Fish7", randomOtherFishLoots, Heightmap.Biome.Plains);
                    }
                case "FishingBaitOcean":
                    {
                        // Sets up the request for a FishingBaitOcean
                        // and gives the fish to get
                        return setupFishConversion(name, "Fish8", randomOtherFishLoots, Heightmap.Biome.Ocean);
                    }
                case "FishingBaitMistlands":
                    {
                        // Sets up the request for a FishingBaitMistlands
                        // and gives the fish to get
                        return setupFishConversion(name, "Fish12", randomOtherFishLoots, Heightmap.Biome.Mistlands);
                    }
                case "FishingBaitForest":
                    {
                        // Sets up the request for a FishingBaitForest
                        // and gives the fish to get
                        return setupFishConversion(name, "Fish5", randomOtherFishLoots, Heightmap.Biome.BlackForest);
                    }
                case "FishingBaitDeepNorth":
                    {
                        // Sets up the request for a FishingBaitDeepNorth
                        // and gives the fish to get
                        return setupFishConversion(name, "Fish10", randomOtherFishLoots, Heightmap.Biome.DeepNorth);
                    }
                case "FishingBaitCave":
                    {
                        // Sets up the request for a FishingBaitCave
                        // and gives the fish to get
                        return setupFishConversion(name, "Fish4_cave", randomOtherFishLoots, Heightmap.Biome.Mountain);
                    }
                case "FishingBaitAshlands":
                    {
                        // Sets up the request for a FishingBaitAshlands
                        // and gives the fish to get
                        return setupFishConversion(name, "Fish11", randomOtherFishLoots, Heightmap.Biome.AshLands);
                    }
                default:
                    {
                        // Reached only for names outside the cases above, which excludes every
                        // entry of fishBaitNames.
                        return null;
                    }
            }
        }

        /// <summary>
        /// Handles creation of a single conversion, returns the object
        /// </summary>
        private FishnetTrap.ItemConversion setupFishConversion(string from, string to, string[] othernames, Heightmap.Biome biome)
        {
            // Both are looked up in zNetItems, so bait and fish prefabs have to be in the list
            // given to initPieces, not only in ObjectDbItems.
            ItemDrop fromItemDrop = GetItemDrop(from);
            ItemDrop toItemDrop = GetItemDrop(to);
            if (fromItemDrop == null || toItemDrop == null)
            {
                Debug.LogWarning($"[TortaVel] Fishnet conversion skipped: {from} -> {to} (missing prefab).");
                return null;
            }

            // m_seconds is fixed at 0, and m_options starts empty and is filled below.
            FishnetTrap.ItemConversion lootconversion = new FishnetTrap.ItemConversion()
            {
                m_seconds = 0,
                m_biome = biome,
                m_from = fromItemDrop,
                m_to = toItemDrop,
                m_options = new List<ItemDrop>()
            };

            foreach (string name in othernames)
            {
                ItemDrop optionItemDrop = GetItemDrop(name);
                // Missing option fish are skipped. For example, if Fish3 is not found, FishingBait
                // keeps main fish Fish2 with options Fish1 and Fish2.
                if (optionItemDrop != null) lootconversion.m_options.Add(optionItemDrop);
            }

            return lootconversion;
        }

        // =========================
        // Combined Recipes + Recipe Builder
        // =========================

        public void createRaftRecipe(GameObject ship)
        {
            // Unlike the other ships, the raft has no built-in cost. When the config value is
            // empty or "default", the method returns before touching the prefab; otherwise the
            // current resources serve as the fallback. Station and comfort are never changed here.
            Piece piece = GetPiece(ship);
            if (piece == null) return;

            string recipe = ModConfig.GetShipRecipe("Raft");
            // The "default" match trims and ignores case, so " Default " also counts. A
            // whitespace-only value passes this check, but ResolveConfiguredRequirements then
            // returns the fallback, which is the unchanged current cost.
            if (string.IsNullOrEmpty(recipe) || string.Equals(recipe.Trim(), "default", System.StringComparison.OrdinalIgnoreCase)) return;

            // Copied into a new list before m_resources is reassigned, so the fallback holds the
            // prefab's previous cost.
            List<Piece.Requirement> fallback = piece.m_resources != null ? new List<Piece.Requirement>(piece.m_resources) : new List<Piece.Requirement>();
            piece.m_resources = ResolveConfiguredRequirements(recipe, fallback, "Raft").ToArray();
        }
        public void createAshlandsDrakkarRecipe(GameObject ship)
        {
            // Each ship method hands its built-in cost and a comfort value to ConfigureShipRecipe,
            // which uses the configured recipe instead whenever one is set; here the comfort is 5.
            ConfigureShipRecipe(ship, "AshlandsDrakkar", BuildRequirements(
                "FineWood", 50,
                "IronNails", 350,
                "Tar", 25,
                "YggdrasilWood", 40,
                "CeramicPlate", 40), 5);
        }
        public void createDrakkarRecipe(GameObject ship)
        {
            // Drakkar fallback cost with comfort 4; config key "Drakkar".
            ConfigureShipRecipe(ship, "Drakkar", BuildRequirements(
                "FineWood", 45,
                "IronNails", 200,
                "CoalPaste", 40,
                "WolfPelt", 12,
                "JuteRed", 4), 4);
        }
        public void createSnekkeRecipe(GameObject ship)
        {
            // Snekke fallback cost with comfort 3.
            ConfigureShipRecipe(ship, "Snekke", BuildRequirements(
                "FineWood", 40,
                "IronNails", 100,
                "CoalPaste", 30,
                "TrollHide", 16,
                "ElderBark", 30), 3);
        }
        public void createKarveRecipe(GameObject ship)
        {
            // Karve and Knarr below both get comfort 2, but they have different fallback
            // materials.
            ConfigureShipRecipe(ship, "Karve", BuildRequirements(
                "FineWood", 30,
                "BronzeNails", 90,
                "LeatherScraps", 16,
                "DeerHide", 10,
                "CoalPaste", 20), 2);
        }
        public void createKnarrRecipe(GameObject ship)
        {
            ConfigureShipRecipe(ship, "Knarr", BuildRequirements(
                "FineWood", 35,
                "BronzeNails", 120,
                "LeatherScraps", 14,
                "TrollHide", 12,
                "CoalPaste", 25), 2);
        }
        public void createHolkRecipe(GameObject ship)
        {
            // Holk shares the top comfort value of 5 with AshlandsDrakkar.
            ConfigureShipRecipe(ship, "Holk", BuildRequirements(
                "YggdrasilWood", 50,
                "IronNails", 400,
                "ElderBark", 50,
                "LoxPelt", 12,
                "Tar", 20), 5);
        }
        public void createShipyardRecipe(GameObject station)
        {
            // The shipyard station cost is the configured ShipyardRecipe or the list below, and it
            // is built at the forge; no comfort is set.
            Piece piece = GetPiece(station);
            if (piece == null) return;

            List<Piece.Requirement> fallback = BuildRequirements(
                "FineWood", 30,
                "BronzeNails", 200,
                "Coal", 25,
                "DeerHide", 10,
                "Resin", 25);

            // A null config entry passes null, which ResolveConfiguredRequirements treats the same
            // as "default".
            piece.m_resources = ResolveConfiguredRequirements(ModConfig.ShipyardRecipe != null ? ModConfig.ShipyardRecipe.Value : null, fallback, "Shipyard Station").ToArray();
            piece.m_craftingStation = GetCraftingStation("forge");
        }
        public void createScribeTableRecipe(GameObject table)
        {
            // The scribe table follows the shipyard pattern, with its own config entry and the
            // workbench as station.
            Piece piece = GetPiece(table);
            if (piece == null) return;

            List<Piece.Requirement> fallback = BuildRequirements(
                "FineWood", 15,
                "Wood", 15,
                "BronzeNails", 55,
                "LeatherScraps", 15,
                "Feathers", 10);

            piece.m_resources = ResolveConfiguredRequirements(ModConfig.ScribeTableRecipe != null ? ModConfig.ScribeTableRecipe.Value : null, fallback, "Scribe Table").ToArray();
            piece.m_craftingStation = GetCraftingStation("piece_workbench");
        }
        /// <summary>
        /// Shared path for the ship prefabs: cost from configuration or fallback, workbench
        /// station, and a comfort value in the Chair comfort group. The caller builds the fallback
        /// list before this Piece check, so its lookups and warnings happen even when the prefab
        /// has no Piece.
        /// </summary>
        private void ConfigureShipRecipe(GameObject ship, string configName, List<Piece.Requirement> fallback, int comfort)
        {
            Piece piece = GetPiece(ship);
            if (piece == null) return;

            piece.m_resources = ResolveConfiguredRequirements(ModConfig.GetShipRecipe(configName), fallback, configName).ToArray();
            piece.m_craftingStation = GetCraftingStation("piece_workbench");
            // Comfort values passed in run from 2 (Karve, Knarr) to 5 (AshlandsDrakkar, Holk).
            piece.m_comfort = comfort;
            piece.m_comfortGroup = Piece.ComfortGroup.Chair;
        }
        /// <summary>
        /// Returns null with a warning for a null prefab or one without a Piece; every caller stops
        /// on null.
        /// </summary>
        private Piece GetPiece(GameObject prefab)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null) Debug.LogWarning($"[TortaVel] Cannot configure ship/build recipe because Piece is missing on {(prefab != null ? prefab.name : "<null>")}.");
            return piece;
        }
        /// <summary>
        /// Returns fallback unchanged for null, whitespace or "default" (trimmed,
        /// case-insensitive). Otherwise it hands RecipeSpec.BuildRequirements the configured text,
        /// a factory that builds each requirement through GetRequirement against zNetItems with no
        /// per-level amount, the context label used for messages, and the fallback.
        /// </summary>
        private List<Piece.Requirement> ResolveConfiguredRequirements(string configured, List<Piece.Requirement> fallback, string context)
        {
            if (string.IsNullOrWhiteSpace(configured) || string.Equals(configured.Trim(), "default", System.StringComparison.OrdinalIgnoreCase)) return fallback;
            return RecipeSpec.BuildRequirements(configured, (prefab, amount) => GetRequirement(prefab, amount, 0, zNetItems), context, fallback);
        }
        /// <summary>
        /// Builds requirements from alternating name/amount arguments. For example, ("FineWood",
        /// 30, "BronzeNails", 200) gives two requirements of 30 and 200. An odd number of arguments
        /// returns an empty list, not a partial one.
        /// </summary>
        private List<Piece.Requirement> BuildRequirements(params object[] values)
        {
            List<Piece.Requirement> list = new List<Piece.Requirement>();
            if (values == null || values.Length % 2 != 0) return list;
            for (int i = 0; i < values.Length; i += 2)
            {
                // A non-string entry becomes null; GetRequirement then finds nothing, logs a
                // warning and the pair is dropped.
                string prefab = values[i] as string;
                // Only a boxed int counts; any other type, such as a long or float literal, gives
                // amount 0.
                int amount = values[i + 1] is int ? (int)values[i + 1] : 0;
                Piece.Requirement requirement = GetRequirement(prefab, amount, 0, zNetItems);
                // Unresolved names are dropped, so the list can be shorter than half the argument
                // count.
                if (requirement != null) list.Add(requirement);
            }
            return list;
        }


        /// <summary>
        /// Resolves an item prefab by exact name in itemlist, or in zNetItems when itemlist is
        /// null, and wraps its ItemDrop in a requirement with m_recover set. Returns null with a
        /// warning when there is no match or no ItemDrop, so callers have to filter nulls.
        /// </summary>
        internal Piece.Requirement GetRequirement(string name, int amount, int amountPerLevel = 0, List<GameObject> itemlist = null)
        {
            List<GameObject> searchList = itemlist ?? zNetItems;
            // List.Find returns the first match, so when names are duplicated the earliest entry
            // wins.
            GameObject gameObject = searchList != null ? searchList.Find(x => x != null && x.name == name) : null;
            ItemDrop itemDrop = gameObject != null ? gameObject.GetComponent<ItemDrop>() : null;
            if (itemDrop == null)
            {
                Debug.LogWarning($"[TortaVel] Missing recipe requirement prefab: {name}");
                return null;
            }

            // amountPerLevel defaults to 0, and every caller in this class passes 0.
            return new Piece.Requirement()
            {
                m_amount = amount,
                m_amountPerLevel = amountPerLevel,
                m_recover = true,
                m_resItem = itemDrop
            };
        }

        /// <summary>
        /// Always searches zNetItems, never ObjectDbItems; returns null when the list is unset or
        /// no name matches.
        /// </summary>
        private GameObject FindPrefab(string name)
        {
            return zNetItems != null ? zNetItems.Find(x => x != null && x.name == name) : null;
        }

        /// <summary>
        /// Logs nothing on failure, unlike GetCraftingStation; callers skip or guard the null
        /// themselves.
        /// </summary>
        private ItemDrop GetItemDrop(string name)
        {
            GameObject gameObject = FindPrefab(name);
            return gameObject != null ? gameObject.GetComponent<ItemDrop>() : null;
        }

        /// <summary>
        /// Station prefabs such as piece_workbench and forge have to be in zNetItems. Callers
        /// assign the result even when it is null, which leaves the piece with no station.
        /// </summary>
        private CraftingStation GetCraftingStation(string name)
        {
            GameObject gameObject = FindPrefab(name);
            CraftingStation craftingStation = gameObject != null ? gameObject.GetComponent<CraftingStation>() : null;
            if (craftingStation == null) Debug.LogWarning($"[TortaVel] Missing crafting station: {name}");
            return craftingStation;
        }
    }
}
