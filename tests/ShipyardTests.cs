/*
 * Checks how schematics become ship upgrades and how the Shipyard station installs them.
 * StartShipyard gives the bundle placeholders the station's children, the Karve's upgrade parts
 * and ItemDrops on the named schematics, then wakes the game and spawns a station and the local
 * player. Tests then spawn ships at chosen distances, load schematics into the station's container
 * and pull the lever through Pull, which returns the player's last message. Results are read from
 * the ship's ZDO, its parts and the cargo. Other tests install upgrades from code, restore them
 * from the ZDO, drop schematics when a ship is destroyed, and check how CanCraft counts
 * requirements.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TortaVel.Tests
{
    /// <summary>
    /// Ship upgrades: schematics turned into upgrades (issue 5), installed at the Shipyard lever (J11, J12)
    /// or from code (J14), kept and repaired from the ZDO (J13), given back when the ship is destroyed (J15),
    /// the ship light (J19, issue 7), and the rules the lever rests on (issue 8).
    /// </summary>
    public class ShipyardTests : PluginWorld
    {
        /// <summary>
        /// Set by StartShipyard, which every test that uses them calls first.
        /// </summary>
        private ShipyardStation Station;
        private Player User;

        /// <summary>
        /// Gives the bundle's placeholders what the Shipyard needs (the station's children, the Karve's
        /// upgrade parts, an ItemDrop on each named schematic), wakes the game, then spawns a station
        /// and the local player.
        /// </summary>
        private void StartShipyard(params string[] schematics)
        {
            // The components go on the shipyard prefab and its children before StartGame, so the
            // spawned station finds its switch, container, lever animator and area marker.
            GameObject yard = Launch.shipyard;
            yard.AddComponent<ZNetView>();
            Child(yard, "switch").AddComponent<Switch>();
            Child(yard, "container").AddComponent<Container>();
            Child(yard, "Lever").AddComponent<Animator>();
            Child(yard, "AreaMarker").AddComponent<CircleProjector>();
            // Only the Karve parts these tests check, the lamps and the shield set, are created.
            Child(Launch.karveExtension, "Lamps/_enabled");
            Child(Launch.karveExtension, "shieldset");
            // Only the named schematics get an ItemDrop; any other is left out of the upgrade
            // lists with a warning, as the first test checks.
            foreach (string name in schematics) GiveItemDrop(Scroll(name));
            StartGame();
            Station = Spawn(Launch.shipyard).GetComponent<ShipyardStation>();
            User = SpawnPlayer();
            StandIn.Advance(0f);
        }

        /// <summary>Spawns a ship prefab x metres from the station and lets it start.</summary>
        private static ShipExtensionManager SpawnShip(string name, float x = 0f)
        {
            // The station spawns at the origin, so x is the ship's distance from it.
            GameObject ship = Spawn(Prefab(name));
            ship.transform.position = new Vector3(x, 0f, 0f);
            StandIn.Advance(0f);
            return ship.GetComponent<ShipExtensionManager>();
        }

        /// <summary>A Karve sail renderer, where ShipSailResolver looks first.</summary>
        private static SkinnedMeshRenderer GiveKarveSail()
        {
            // The material is set on the prefab, so tests can check that the spawned ship's sail
            // changes while the prefab's does not.
            var sail = Child(Prefab("Karve"), "ship/visual/Mast/Karve_Sail/Karve_Sail").AddComponent<SkinnedMeshRenderer>();
            sail.sharedMaterials = new[] { new Material(new Shader("test/sail")) };
            return sail;
        }

        private Inventory Cargo => Station.m_container.GetInventory();

        /// <summary>
        /// Adds one schematic; tests count them by the item names GiveItemDrop gives, such as
        /// $item_schematickarvelights.
        /// </summary>
        private void Load(string schematic) => Cargo.AddItem(Scroll(schematic), 1);

        /// <summary>Uses the lever, waits out its delay and returns what the player was told.</summary>
        private string Pull()
        {
            Station.m_switch.Interact(User, false, false);
            // 3.1 seconds is past the lever's delay, so the install has run when LastMessage is
            // read.
            StandIn.Advance(3.1f);
            return User.LastMessage;
        }

        private static ZDO Zdo(ShipExtensionManager ship) => ship.m_nview.GetZDO();

        [Fact]
        public void SchematicsBecomeUpgradesInTheirOrder()
        {
            // Five schematics with ItemDrops in this order; SchematicDrakkarAnchor has none, so it
            // is missing from the lists and logged as a warning.
            string[] names = { "SchematicDrakkarCrates", "SchematicDrakkarHeadDragon", "SchematicDrakkarSailBlack", "SchematicKarveLights", "SchematicAshlandsDrakkarCrates" };
            StartShipyard(names);
            Assert.Equal(names, Launch.list.Select(e => e.m_requirements.Single().m_resItem.name));
            // Each upgrade needs exactly one of its schematic.
            Assert.All(Launch.list, e => Assert.Equal(1, e.m_requirements.Single().m_amount));
            // Drakkar crates become ResistSlash with Default decor, the dragon head becomes Head
            // with decor Two, and the black sail becomes PaintOne with decor Eight.
            Assert.Equal(new[] { "ResistSlash Default", "Head Two", "PaintOne Eight" }, Launch.listDrakkar.Select(e => e.type + " " + e.decorType));
            // The Ashlands Drakkar's crates give ResistBlunt, the Karve's lights give Light, and
            // no schematic here goes to the Holk.
            Assert.Equal(ShipExtension.ShipExtensionType.ResistBlunt, Launch.listAshlandsDrakkar.Single().type);
            Assert.Equal(ShipExtension.ShipExtensionType.Light, Launch.listKarve.Single().type);
            Assert.Empty(Launch.listHolk);
            Assert.Contains("Warning: [TortaVel] Schematic has no ItemDrop: SchematicDrakkarAnchor", StandIn.Log);
            // The station offers them in that order.
            Assert.Equal(names, Station.m_conversions.Select(e => e.m_requirements[0].m_resItem.name));
        }

        [Fact]
        public void LeverInstallsUpgradesFromTheCargoInListOrder()
        {
            StartShipyard("SchematicKarveLights", "SchematicKarveShields");
            // Ten metres from the station is in range.
            ShipExtensionManager karve = SpawnShip("Karve", 10f);
            float health = karve.m_wearNtear.m_health;
            // Shields go in before lights, yet the first pull installs lights, so the lever
            // follows the upgrade list's order, not the cargo's, one upgrade per pull.
            Load("SchematicKarveShields");
            Load("SchematicKarveLights");

            Assert.Equal("Upgrade Added", Pull());
            Assert.True(Zdo(karve).GetBool("Light"));
            Assert.True(karve.lights.activeSelf);
            Assert.False(karve.shields.activeSelf);
            // Only the schematic used is taken out; the shields schematic stays for the second
            // pull.
            Assert.Equal(0, Cargo.CountItems("$item_schematickarvelights"));
            Assert.Equal(1, Cargo.CountItems("$item_schematickarveshields"));

            Assert.Equal("Upgrade Added", Pull());
            Assert.True(Zdo(karve).GetBool("Health"));
            Assert.True(karve.shields.activeSelf);
            // The Health upgrade adds 200 to WearNTear health, counted from the value before
            // installing.
            Assert.Equal(health + 200f, karve.m_wearNtear.m_health);
            Assert.Equal(0, Cargo.NrOfItems());
        }

        [Theory]
        [InlineData("empty", "Cargo is empty")]
        [InlineData("wood", "Wrong resource amount - failed to upgrade")]
        [InlineData("busy", "Shipyard is in use")]
        [InlineData("far", "No Ship in range")]
        [InlineData("other ship", "There is no ship available for that upgrade")]
        [InlineData("no sail", "Upgrade failed")]
        [InlineData("refilled", "Upgrade was applied but resource consumption failed - check server log")]
        public void LeverAnswers(string situation, string answer)
        {
            StartShipyard("SchematicKarveLights", "SchematicDrakkarLights", "SchematicKarveSailBlack");
            // 30 m is in range and 31 m is not, so the range limit lies at or above 30 and below
            // 31.
            ShipExtensionManager karve = SpawnShip("Karve", situation == "far" ? 31f : 30f);
            switch (situation)
            {
                // Five wood match no upgrade's requirement.
                case "wood": Cargo.AddItem(Prefab("Wood"), 5); break;
                // A container marked in use blocks the lever.
                case "busy": Load("SchematicKarveLights"); Station.m_container.SetInUse(true); break;
                case "far": Load("SchematicKarveLights"); break;
                // The Drakkar schematic finds only the Karve in range.
                case "other ship": Load("SchematicDrakkarLights"); break;
                // The Karve here has no sail renderer, so the sail paint cannot be applied.
                case "no sail": Load("SchematicKarveSailBlack"); break;
                case "refilled":
                    // Someone puts another schematic in while the first is taken out.
                    Load("SchematicKarveLights");
                    // The handler removes itself first so the refill happens once; the install
                    // still counts, as the Light flag shows.
                    Cargo.m_onChanged = () => { Cargo.m_onChanged = null; Load("SchematicKarveLights"); };
                    break;
            }
            Assert.Equal(answer, Pull());
            // Only the refilled case ends with Light installed; every other answer leaves the ship
            // unchanged.
            Assert.Equal(situation == "refilled", Zdo(karve).GetBool("Light"));
        }

        [Fact]
        public void LeverRepaintsTheSailAndSwapsTheDrakkarHead()
        {
            StartShipyard("SchematicDrakkarHeadDragon", "SchematicKarveSailBlack");
            SkinnedMeshRenderer sailPrefab = GiveKarveSail();
            GameObject visual = Child(Prefab("VikingShip"), "ship/visual");
            string[] hulls = { "hull_new", "hull_worn", "hull_broken" };
            // Each Drakkar hull carries a skull head and the spare heads sit under an unused
            // child; the head upgrade must show dragon_head under every hull and hide skull_head.
            foreach (string hull in hulls) Child(visual, hull + "/skull_head");
            foreach (string head in new[] { "dragon_head", "carnyx_head", "oseberg_head" }) Child(visual, "unused/" + head);
            // The ships are 5 m either side of the station, both in range.
            ShipExtensionManager karve = SpawnShip("Karve", -5f);
            ShipExtensionManager drakkar = SpawnShip("VikingShip", 5f);
            // The sail schematic goes in first, yet the first pull installs the Drakkar head,
            // following the list order.
            Load("SchematicKarveSailBlack");
            Load("SchematicDrakkarHeadDragon");

            Assert.Equal("Upgrade Added", Pull());
            // The Head decor is stored as 2, the Two from the upgrade list.
            Assert.Equal(2, Zdo(drakkar).GetInt("Head", -1));
            foreach (string hull in hulls)
            {
                Transform h = drakkar.transform.Find("ship/visual/" + hull);
                Assert.True(h.Find("dragon_head").gameObject.activeSelf);
                Assert.False(h.Find("skull_head").gameObject.activeSelf);
            }

            Assert.Equal("Upgrade Added", Pull());
            Assert.Equal(8, Zdo(karve).GetInt("PaintOne", -1));
            var sail = karve.transform.Find("ship/visual/Mast/Karve_Sail/Karve_Sail").GetComponent<SkinnedMeshRenderer>();
            // The spawned sail gets the sailDark texture while the prefab's material keeps none.
            Assert.Equal("sailDark", sail.sharedMaterials[0].mainTexture.name);
            Assert.Null(sailPrefab.sharedMaterials[0].mainTexture);
        }

        [Fact]
        public void ShipLightSwitchesOnAndOff()
        {
            StartShipyard("SchematicKarveLights");
            ShipExtensionManager karve = SpawnShip("Karve");
            karve.SetExtension(ShipExtension.ShipExtensionType.Light);
            // Installing shows the lamps part but leaves the lamp itself off; only the switch
            // turns it on, storing lightOn in the ZDO.
            GameObject lamp = karve.lights.transform.Find("_enabled").gameObject;
            Assert.False(lamp.activeSelf);

            karve.lights.GetComponent<ShipSwitch>().Interact(User, false, false);
            Assert.True(lamp.activeSelf);
            Assert.True(Zdo(karve).GetBool("lightOn"));
            karve.lights.GetComponent<ShipSwitch>().Interact(User, false, false);
            Assert.False(lamp.activeSelf);
            Assert.False(Zdo(karve).GetBool("lightOn"));
        }

        [Fact]
        public void SavedUpgradesAreShownAgainFromTheZdo()
        {
            StartShipyard("SchematicKarveLights", "SchematicKarveShields");
            ShipExtensionManager karve = SpawnShip("Karve");
            float health = karve.m_wearNtear.m_health;
            // As a loaded save or another peer leaves them; the manager polls once a second.
            Zdo(karve).Set("Light", true);
            Zdo(karve).Set("Health", true);
            // 1.1 seconds lets one poll run.
            StandIn.Advance(1.1f);
            Assert.True(karve.lights.activeSelf);
            Assert.True(karve.shields.activeSelf);
            Assert.Equal(health + 200f, karve.m_wearNtear.m_health);
            // A part switched off behind its back comes back too.
            karve.lights.SetActive(false);
            StandIn.Advance(1f);
            Assert.True(karve.lights.activeSelf);
        }

        [Fact]
        public void ReenabledShipGetsItsTypeAndMissingPartsBack()
        {
            StartShipyard("SchematicKarveLights");
            ShipExtensionManager karve = SpawnShip("Karve");
            Zdo(karve).Set("Light", true);
            // Destroying the extension root and setting a wrong type leave a ship that lost its
            // parts; toggling it off and on must repair both, log each repair, and relink lights
            // to the new root with Light still shown.
            Object.Destroy(karve.transform.Find("karveExtension").gameObject);
            karve.m_type = ShipExtension.ShipType.Snekke;

            karve.gameObject.SetActive(false);
            karve.gameObject.SetActive(true);
            Assert.Equal(ShipExtension.ShipType.Karve, karve.m_type);
            Assert.Contains("[TortaVel] Corrected runtime ship type for Karve(Clone) from Snekke to Karve.", StandIn.Log);
            Assert.Contains("[TortaVel] Recreated missing runtime extension root 'karveExtension' on Karve(Clone).", StandIn.Log);
            Assert.Same(karve.transform.Find("karveExtension/Lamps").gameObject, karve.lights);
            Assert.True(karve.lights.activeSelf);
        }

        [Theory]
        [InlineData("Light", true)]
        [InlineData("Ramp", false)]
        [InlineData("Fishnet", false)]
        public void InstallMessageFromAPeerSetsTheFlag(string type, bool installed)
        {
            StartShipyard("SchematicKarveLights");
            ShipExtensionManager karve = SpawnShip("Karve");
            // Only upgrades in the Karve's list are accepted; Ramp and Fishnet are not in it, so
            // their flags stay unset and the lights stay off.
            karve.m_nview.InvokeRPC("ShipyardSetExtension", type);
            Assert.Equal(installed, Zdo(karve).GetBool(type));
            Assert.Equal(installed, karve.lights.activeSelf);
        }

        [Fact]
        public void UpgradesInstallFromCodeWithoutMaterials()
        {
            StartShipyard("SchematicKarveLights", "SchematicKarveSailBlack");
            GiveKarveSail();
            ShipExtensionManager karve = SpawnShip("Karve");
            // Ramp and Fishnet are added to this ship's list, yet installing them from code still
            // sets no flag, unlike Light and the sail paint.
            karve.shipExtensions.Add(new ShipExtension { shipType = ShipExtension.ShipType.Karve, type = ShipExtension.ShipExtensionType.Ramp });
            karve.shipExtensions.Add(new ShipExtension { shipType = ShipExtension.ShipType.Karve, type = ShipExtension.ShipExtensionType.Fishnet });

            karve.SetExtension(ShipExtension.ShipExtensionType.Light);
            karve.SetExtensionDecor("PaintOne", 8);
            karve.SetExtension(ShipExtension.ShipExtensionType.Ramp);
            karve.SetExtension(ShipExtension.ShipExtensionType.Fishnet);
            Assert.True(Zdo(karve).GetBool("Light"));
            Assert.True(karve.lights.activeSelf);
            Assert.Equal(8, Zdo(karve).GetInt("PaintOne", -1));
            Assert.Equal("sailDark", karve.transform.Find("ship/visual/Mast/Karve_Sail/Karve_Sail").GetComponent<SkinnedMeshRenderer>().sharedMaterials[0].mainTexture.name);
            Assert.False(Zdo(karve).GetBool("Ramp"));
            Assert.False(Zdo(karve).GetBool("Fishnet"));
        }

        [Fact]
        public void DestroyedShipDropsItsUpgradesSchematics()
        {
            StartShipyard("SchematicKarveLights", "SchematicKarveShields", "SchematicKarveSailBlack");
            GiveKarveSail();
            ShipExtensionManager karve = SpawnShip("Karve", 7f);
            karve.SetExtension(ShipExtension.ShipExtensionType.Light);
            karve.SetExtensionDecor("PaintOne", 8);

            // Destroying through WearNTear drops one schematic per installed upgrade, lights and
            // sail paint, at the ship's position 7 m out; shields were never installed, so none of
            // them drops.
            karve.m_wearNtear.Destroy();
            // Only clones are counted, leaving out the schematic prefabs themselves.
            var dropped = Resources.FindObjectsOfTypeAll<ItemDrop>().Where(d => d.name.EndsWith("(Clone)")).ToList();
            Assert.Equal(new[] { "SchematicKarveLights(Clone)", "SchematicKarveSailBlack(Clone)" }, dropped.Select(d => d.name).OrderBy(n => n));
            Assert.All(dropped, d => Assert.Equal(new Vector3(7f, 0f, 0f), d.transform.position));
            Assert.All(dropped, d => Assert.Equal(1, d.m_itemData.m_stack));
        }

        [Theory]
        [InlineData(new[] { 2, 3 }, new[] { 4 }, false)]
        [InlineData(new[] { 2, 3 }, new[] { 3, 2 }, true)]
        [InlineData(new int[0], new[] { 1 }, false)]
        [InlineData(new[] { 2, 0 }, new[] { 9 }, false)]
        public void CanCraftSumsRepeatedRequirementsAndStacks(int[] required, int[] stacks, bool expected)
        {
            var wood = new GameObject("Wood").AddComponent<ItemDrop>();
            wood.m_itemData.m_shared.m_name = "$item_wood";
            wood.m_itemData.m_shared.m_maxStackSize = 5;
            var extension = new ShipExtension();
            foreach (int amount in required) extension.m_requirements.Add(new ShipExtension.Requirement { m_resItem = wood, m_amount = amount });
            // A 4 × 1 inventory; stacks go straight into m_inventory in the given sizes.
            var inventory = new Inventory("cargo", null, 4, 1);
            foreach (int stack in stacks) inventory.m_inventory.Add(new ItemDrop.ItemData { m_shared = wood.m_itemData.m_shared, m_stack = stack });
            Assert.Equal(expected, extension.CanCraft(inventory));
        }
    }
}
