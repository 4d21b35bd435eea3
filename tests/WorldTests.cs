/*
 * Checks what the plugin does with its bundle prefabs as the game wakes. Ships and build pieces
 * join the hammer with set costs, stations and comfort, and items, recipes and a status effect
 * join ObjectDB. Cape cloth is converted, materials get game shaders and audio goes to the game's
 * mixer. Each test first gives bundle prefabs the game components the plugin looks for, either on
 * Launch's lists or inside ReloadPluginWithBundle while the bundle loads. It then calls StartGame
 * and inspects the wired result. Helpers at the end find prefabs by name and render costs as "Item
 * xN" lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using MagicaCloth2;
using TortaVel.Example;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using Xunit;

namespace TortaVel.Tests
{
    /// <summary>The plugin's prefabs, items, recipes and effects as the game wakes (J2, J3, J5, J7, J9, J10, J28).</summary>
    public class WorldTests : PluginWorld
    {
        // J2
        [Fact]
        public void ShipyardAndScribeTableBecomeBuildable()
        {
            // Each child is named so that the components placed on it are the ones the
            // ShipyardStation fields must point at below.
            GameObject shipyard = Launch.shipyard, scribe = Launch.scribeTable;
            shipyard.AddComponent<Piece>();
            Child(shipyard, "GuidePoint").AddComponent<GuidePoint>();
            Switch lever = Child(shipyard, "switch").AddComponent<Switch>();
            Container cargo = Child(shipyard, "container").AddComponent<Container>();
            Animator leverAnim = Child(shipyard, "Lever").AddComponent<Animator>();
            CircleProjector marker = Child(shipyard, "AreaMarker").AddComponent<CircleProjector>();
            scribe.AddComponent<Piece>();
            scribe.AddComponent<CraftingStation>();
            Child(scribe, "GuidePoint").AddComponent<GuidePoint>();
            string configured = ModConfig.ShipyardRecipe.Value;
            // The config recipe "Wood:3,Resin:2" should come out as two requirements, which Cost
            // renders as "Wood x3, Resin x2". The finally block restores the original value even
            // if StartGame throws, so later tests see the usual recipe.
            ModConfig.ShipyardRecipe.Value = "Wood:3,Resin:2";
            try { StartGame(); }
            finally { ModConfig.ShipyardRecipe.Value = configured; }

            Assert.Contains(shipyard, HammerPieces);
            Assert.Contains(scribe, HammerPieces);
            Assert.Equal("Wood x3, Resin x2", Cost(shipyard));
            Assert.Same(Station("forge"), shipyard.GetComponent<Piece>().m_craftingStation);
            // The scribe table's cost does not come from the config entry set above, so it keeps
            // its full five-item list in this order.
            Assert.Equal("FineWood x15, Wood x15, BronzeNails x55, LeatherScraps x15, Feathers x10", Cost(scribe));
            Assert.Same(Station("piece_workbench"), scribe.GetComponent<Piece>().m_craftingStation);
            // The test never adds ShipyardStation itself. Its fields must hold the exact instances
            // added above, matched by child name.
            ShipyardStation station = shipyard.GetComponent<ShipyardStation>();
            Assert.Same(lever, station.m_switch);
            Assert.Same(cargo, station.m_container);
            Assert.Same(leverAnim, station.m_leverAnim);
            Assert.Same(marker, station.m_areaMarker);
            Assert.Equal("Upgrade Ship", lever.m_name);
            // The connect effect is the guard stone's own object, shared by reference rather than
            // rebuilt.
            Assert.Same(Prefab("guard_stone").GetComponent<PrivateArea>().m_connectEffect, station.m_connectEffect);
            foreach (GameObject piece in new[] { shipyard, scribe })
                Assert.Same(Prefab("Raven"), piece.transform.Find("GuidePoint").GetComponent<GuidePoint>().m_ravenPrefab);
        }

        // J3
        [Theory]
        [InlineData("Holk", "YggdrasilWood x50, IronNails x400, ElderBark x50, LoxPelt x12, Tar x20", 5)]
        [InlineData("Knarr", "FineWood x35, BronzeNails x120, LeatherScraps x14, TrollHide x12, CoalPaste x25", 2)]
        [InlineData("Snekke", "FineWood x40, IronNails x100, CoalPaste x30, TrollHide x16, ElderBark x30", 3)]
        public void NewShipsBecomeBuildable(string name, string cost, int comfort)
        {
            // The Knarr and Snekke costs include CoalPaste, so the plugin's own item gets an
            // ItemDrop before the game starts.
            GiveItemDrop(Item("CoalPaste"));
            // Every theory row prepares all three ship prefabs, whichever ship that row checks.
            foreach (GameObject ship in new[] { Launch.dvergercarve, Launch.karr, Launch.snekke })
            {
                ship.AddComponent<Piece>();
                Child(ship, "piece_chest").AddComponent<Container>();
            }
            StartGame();

            GameObject prefab = Prefab(name);
            Piece piece = prefab.GetComponent<Piece>();
            Assert.Contains(prefab, HammerPieces);
            Assert.Equal(cost, Cost(prefab));
            Assert.Same(Station("piece_workbench"), piece.m_craftingStation);
            Assert.Equal(comfort, piece.m_comfort);
            Assert.Equal(Piece.ComfortGroup.Chair, piece.m_comfortGroup);
            // Destroying a ship's chest should drop the game's CargoCrate prefab.
            Assert.Same(Prefab("CargoCrate"), prefab.transform.Find("piece_chest").GetComponent<Container>().m_destroyedLootPrefab);
        }

        // J3: the fix runs while the bundle loads, on the prefabs as the bundle holds them.
        [Fact]
        public void HolkAndKnarrAreReadiedForTheAshlandsAsTheyLoad()
        {
            // Each value is first set to the opposite of what is expected. The later assertions
            // then show the plugin overwrote them: Impact becomes Boat, false becomes true for
            // burnable and the rigidbody flags, 2 becomes 10 seconds, and the ash effects point at
            // the "ashlandeffects" child.
            ReloadPluginWithBundle(asset =>
            {
                foreach (string path in new[] { "prefabs/Holk.prefab", "prefabs/KnarrBal.prefab" })
                {
                    GameObject ship = asset(path);
                    ship.AddComponent<ImpactEffect>().m_hitType = HitData.HitType.Impact;
                    ship.AddComponent<WearNTear>().m_burnable = false;
                    Rigidbody body = ship.AddComponent<Rigidbody>();
                    body.automaticCenterOfMass = body.automaticInertiaTensor = body.useGravity = false;
                    ship.AddComponent<Ship>().m_ashDamageMsgTime = 2f;
                    Child(ship, "ashlandeffects");
                }
            });

            // These Launch fields must be the same objects as the two bundle paths changed during
            // the reload.
            foreach (GameObject ship in new[] { Launch.dvergercarve, Launch.karr })
            {
                Assert.Equal(HitData.HitType.Boat, ship.GetComponent<ImpactEffect>().m_hitType);
                Assert.True(ship.GetComponent<WearNTear>().m_burnable);
                Rigidbody body = ship.GetComponent<Rigidbody>();
                Assert.True(body.automaticCenterOfMass && body.automaticInertiaTensor && body.useGravity);
                Assert.Equal(10f, ship.GetComponent<Ship>().m_ashDamageMsgTime);
                Assert.Same(ship.transform.Find("ashlandeffects").gameObject, ship.GetComponent<Ship>().m_ashdamageEffects);
            }
        }

        // J5
        [Fact]
        public void TarredRopeClothAndDecorPiecesGetTheirCostsAndStations()
        {
            // Every piece gets a Piece so that none is skipped, which the hammer check at the end
            // relies on.
            foreach (GameObject piece in Launch.pieces) piece.AddComponent<Piece>();
            GiveItemDrop(Item("CoalPaste"));
            // Only the torch gets a Fireplace, and its fuel item should become Tar's ItemDrop.
            Fireplace torch = PieceNamed("piece_iron_wall_torch").AddComponent<Fireplace>();
            StartGame();

            // Costs keep the order in which the requirements are listed, since Cost joins them
            // without sorting.
            Assert.Equal("CoalPaste x2, RoundLog x4", Cost(PieceNamed("tar_wood_wall_log4")));
            Assert.Same(Station("piece_workbench"), PieceNamed("tar_wood_wall_log4").GetComponent<Piece>().m_craftingStation);
            Assert.Equal("Coal x1, Iron x1, RoundLog x2", Cost(PieceNamed("decor_dragon")));
            Assert.Same(Station("forge"), PieceNamed("decor_dragon").GetComponent<Piece>().m_craftingStation);
            Assert.Equal("FineWood x3, BronzeNails x6, RoundLog x2, LeatherScraps x3", Cost(PieceNamed("bridge_rope_support")));
            Assert.Same(Station("piece_workbench"), PieceNamed("cloth_roof").GetComponent<Piece>().m_craftingStation);
            Assert.Equal("CoalPaste x1, Iron x1, RoundLog x2, Tar x2", Cost(torch.gameObject));
            Assert.Same(Prefab("Tar").GetComponent<ItemDrop>(), torch.m_fuelItem);
            Assert.All(Launch.pieces, piece => Assert.Contains(piece, HammerPieces));
        }

        // J5: a bundle piece under a name the recipes don't know, and one without a Piece.
        [Fact]
        public void AnUnknownPieceIsLoggedAndKeepsItsCostAndOneWithoutPieceIsSkipped()
        {
            // Renaming the prefab to a name with no recipe entry should give a warning, an
            // unchanged m_resources array (same reference) and the forge as its station.
            GameObject unknown = PieceNamed("piece_banner_sail2");
            unknown.name = "piece_banner_sail3";
            Piece piece = unknown.AddComponent<Piece>();
            Piece.Requirement[] authored = piece.m_resources;
            StartGame();

            Assert.Contains("Warning: Unknown piece: piece_banner_sail3", StandIn.Log);
            Assert.Same(authored, piece.m_resources);
            Assert.Same(Station("forge"), piece.m_craftingStation);
            // tar_ladder gets no Piece here, so it is logged and left out of the hammer.
            Assert.Contains("Warning: [TortaVel] Build prefab has no Piece component: tar_ladder", StandIn.Log);
            Assert.DoesNotContain(PieceNamed("tar_ladder"), HammerPieces);
        }

        // J5: usage tags are set as the bundle loads; the high 12 bits stay, the low 20 are replaced.
        [Fact]
        public void PiecesGetTheirUsageTagsAsTheyLoad()
        {
            // 0x00300000 sets bits 20 and 21, which lie in the high twelve bits and must survive.
            // Each prefab starts as high | 0xFF. For tar_wood_wall_log4 the result must be
            // 0x00300000 | 20 = 0x00300014, so the old low bits are replaced rather than combined.
            // 131072 (bit 17) still fits in the low twenty bits.
            const int high = 0x00300000;
            var tags = new Dictionary<string, int>
            {
                ["prefabs/pieces/tar_wood_wall_log4.prefab"] = 4 | 16,
                ["prefabs/pieces/bridge_rope_support.prefab"] = 4 | 64,
                ["prefabs/pieces/tar_wood_floor.prefab"] = 4 | 8,
                ["prefabs/pieces/tar_ladder.prefab"] = 131072 | 4,
                ["prefabs/pieces/cloth_roof.prefab"] = 4 | 32,
                ["prefabs/pieces/piece_chest_cargo.prefab"] = 128 | 1024,
                ["prefabs/pieces/piece_wisplampceiling.prefab"] = 256,
                ["prefabs/pieces/decor_dragon.prefab"] = 512,
                ["prefabs/pieces/FishnetTrap.prefab"] = 2,
                ["prefabs/pieces/ShipyardStation.prefab"] = 2,
                ["prefabs/Holk.prefab"] = 2048
            };
            ReloadPluginWithBundle(asset =>
            {
                foreach (string path in tags.Keys) asset(path).AddComponent<Piece>().m_usage = (Piece.UsageTagFlags)(high | 0xFF);
            });

            foreach (KeyValuePair<string, int> tag in tags)
            {
                // The key's file name without extension must match an owned prefab; First throws
                // if none does.
                GameObject prefab = Launch.EnumerateOwnedPrefabs().First(p => p.name == Path.GetFileNameWithoutExtension(tag.Key));
                Assert.Equal(high | tag.Value, (int)prefab.GetComponent<Piece>().m_usage);
            }
        }

        // J7
        [Fact]
        public void TheRaftGetsItsCargoChest()
        {
            Child(Launch.raftExtension, "piece_chest").AddComponent<Container>();
            StartGame();

            // The chest is looked up under the spawned raft's "RaftExtension" child, so the
            // extension must be attached to the raft instance. Its root override is the raft's
            // ZNetView, so the chest uses the raft's network object.
            GameObject raft = Spawn(Prefab("Raft"));
            Container chest = raft.transform.Find("RaftExtension/piece_chest").GetComponent<Container>();
            Assert.True(chest.gameObject.activeInHierarchy);
            Assert.Same(raft.GetComponent<ZNetView>(), chest.m_rootObjectOverride);
            Assert.Same(Prefab("CargoCrate"), chest.m_destroyedLootPrefab);
        }

        // J9
        [Fact]
        public void ItemsSchematicsWaterproofAndRecipesJoinObjectDB()
        {
            // Every scroll and item needs an ItemDrop to be taken into ObjectDB, and the scribe
            // table needs a CraftingStation.
            foreach (GameObject prefab in Launch.scrolls.Concat(Launch.items)) GiveItemDrop(prefab);
            Launch.scribeTable.AddComponent<CraftingStation>();
            StartGame();

            ObjectDB db = ObjectDB.instance;
            foreach (GameObject prefab in Launch.scrolls.Concat(Launch.items))
            {
                Assert.Contains(prefab, db.m_items);
                // m_itemByHash is keyed by the stable hash of the prefab name, and must map back
                // to the same instance.
                Assert.Same(prefab, db.m_itemByHash[prefab.name.GetStableHashCode()]);
            }
            StatusEffect waterproof = Assert.Single(db.m_StatusEffects, e => e.name == "Waterproof");
            Assert.Same(waterproof, Item("CapeSailor").GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect);
            Assert.Contains(db.m_recipes, r => r.name == "Recipe_CapeSailor");
            Assert.Contains(db.m_recipes, r => r.name == "Recipe_SchematicKarveLights");
            Assert.All(Launch.recipes, r => Assert.Contains(r, db.m_recipes));

            // The world's ObjectDB copies the title screen's: nothing is there twice.
            ObjectDB world = GameHost.Wake<ObjectDB>("_WorldObjectDB", _ => { });
            world.CopyOtherDB(db);
            Assert.Single(world.m_StatusEffects, e => e.name == "Waterproof");
            Assert.Single(world.m_recipes, r => r.name == "Recipe_CapeSailor");
            Assert.Same(Item("CapeSailor"), world.m_itemByHash["CapeSailor".GetStableHashCode()]);
        }

        // J10
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheSailorCapeKeepsItsWearerDry(bool wearingCape)
        {
            GiveItemDrop(Item("CapeSailor"));
            StartGame();
            // The game has no "Wet" effect here, so one is created and registered by name for
            // SEMan to look up by hash.
            StatusEffect wet = ScriptableObject.CreateInstance<StatusEffect>();
            wet.name = "Wet";
            ObjectDB.instance.m_StatusEffects.Add(wet);
            SEMan seman = SpawnPlayer().GetSEMan();

            // The cape's equip effect is applied directly by hash rather than by equipping the
            // item. Wet should then be refused, so it is present exactly when the cape is not
            // worn.
            if (wearingCape) seman.AddStatusEffect(Item("CapeSailor").GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect.NameHash());
            seman.AddStatusEffect("Wet".GetStableHashCode());
            Assert.Equal(!wearingCape, seman.HaveStatusEffect("Wet".GetStableHashCode()));
        }

        // J28: a bundle material on a placeholder shader "Brivovel/X" gets the game's "Custom/X".
        [Fact]
        public void ModMaterialsGetTheGameShaderOfTheirName()
        {
            var texture = new Texture();
            // The material uses the placeholder shader "Brivovel/Piece" and carries a texture that
            // must survive the shader swap.
            var material = new Material(new Shader("Brivovel/Piece", ("_MainTex", ShaderPropertyType.Texture))) { name = "shipyard_wood" };
            material.SetTexture("_MainTex", texture);
            ReloadPluginWithBundle(asset => Child(asset("prefabs/pieces/ShipyardStation.prefab"), "model").AddComponent<MeshRenderer>().sharedMaterials = new[] { material });
            // The game shader is created after the reload and before StartGame. The material must
            // then hold this very instance, with its texture still bound.
            var gameShader = new Shader("Custom/Piece", ("_MainTex", ShaderPropertyType.Texture));
            StartGame();

            Assert.Same(gameShader, material.shader);
            Assert.Same(texture, material.GetTexture("_MainTex"));
        }

        // J28
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LegacyClothBecomesMagicaClothFromTheGamesReference(bool gameHasReference)
        {
            GameObject clothObject = Child(Item("CapeSailor"), "cloth");
            SkinnedMeshRenderer renderer = clothObject.AddComponent<SkinnedMeshRenderer>();
            // Two vertices pair with two coefficients. maxDistance 0 should become Fixed and
            // infinity Move, matching the expected [Fixed, Move] attributes.
            renderer.sharedMesh = new Mesh { vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(0f, -1f, 0f) } };
            Cloth cloth = clothObject.AddComponent<Cloth>();
            cloth.coefficients = new[] { new ClothSkinningCoefficient { maxDistance = 0f }, new ClothSkinningCoefficient { maxDistance = float.PositiveInfinity } };
            if (gameHasReference) StartGame(GameCape()); else StartGame();

            MagicaCloth magica = clothObject.GetComponent<MagicaCloth>();
            // With no reference cape, no MagicaCloth is added, the legacy Cloth stays enabled, and
            // the warning names the item/prefab/child path.
            if (!gameHasReference)
            {
                Assert.Null(magica);
                Assert.True(cloth.enabled);
                Assert.Contains("Warning: [TortaVel][MagicaClothCompat] TortaVel: MagicaCloth compatibility found no working Cape reference for CapeSailor/CapeSailor/cloth. Legacy Cloth was left enabled.", StandIn.Log);
                return;
            }
            // With a reference, the legacy Cloth is turned off and the new MeshCloth reads the
            // sailor cape's own renderer, not the reference's.
            Assert.False(cloth.enabled);
            Assert.Equal(ClothType.MeshCloth, magica.SerializeData.clothType);
            Assert.Equal(new Renderer[] { renderer }, magica.SerializeData.sourceRenderers);
            Assert.Equal(new[] { VertexAttribute.Fixed, VertexAttribute.Move }, magica.GetSerializeData2().selectionData.attributes);
        }

        // J28 / issue 4
        [Fact]
        public void PluginAudioIsRoutedToTheGamesMixer()
        {
            // The horn sits under the nested "Lever/horn" path, and the bell's object is inactive.
            // Both must still be routed, so the routing reaches nested and inactive children.
            AudioSource horn = Child(Launch.shipyard, "Lever/horn").AddComponent<AudioSource>();
            GameObject hidden = Child(Launch.dvergercarve, "bell");
            hidden.SetActive(false);
            AudioSource bell = hidden.AddComponent<AudioSource>();
            StartGame();

            // The expected group is the first result of the mixer's "Master" search.
            AudioMixerGroup master = AudioMan.instance.m_masterMixer.FindMatchingGroups("Master")[0];
            Assert.Same(master, horn.outputAudioMixerGroup);
            Assert.Same(master, bell.outputAudioMixerGroup);
        }

        /// <summary>
        /// List.Find gives null when no item has that exact name.
        /// </summary>
        private static GameObject Item(string name) => Launch.items.Find(p => p.name == name);

        private static GameObject PieceNamed(string name) => Launch.pieces.Find(p => p.name == name);

        private static CraftingStation Station(string name) => Prefab(name).GetComponent<CraftingStation>();

        /// <summary>
        /// The hammer's build list, which every buildable prefab must join.
        /// </summary>
        private static List<GameObject> HammerPieces => Prefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;

        /// <summary>
        /// Requirements are joined with ", " as "name xamount", in their stored order.
        /// </summary>
        private static string Cost(GameObject prefab) => string.Join(", ", prefab.GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name + " x" + r.m_amount));

        /// <summary>A game cape whose cloth is a MagicaCloth mesh cloth, the reference the plugin copies.</summary>
        private static GameObject GameCape()
        {
            GameObject cape = GameHost.Item("CapeLinen");
            // The reference is a shoulder item whose "cape" child holds a two-vertex MagicaCloth
            // mesh cloth bound to its own renderer.
            cape.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shoulder;
            GameObject clothObject = GameHost.Child(cape, "cape");
            SkinnedMeshRenderer renderer = clothObject.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = new Mesh { vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(0f, -2f, 0f) } };
            MagicaCloth magica = clothObject.AddComponent<MagicaCloth>();
            magica.SerializeData.clothType = ClothType.MeshCloth;
            magica.SerializeData.sourceRenderers.Add(renderer);
            return cape;
        }
    }
}
