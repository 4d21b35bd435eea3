/*
 * Checks the ship parts the plugin adds by spawning ships from prefabs whose bundle placeholders
 * first get the children and components the real parts carry. Each test builds its world in a
 * fixed order: give the placeholders their parts and every schematic an ItemDrop
 * (GiveKarveItsParts or GiveKnarrItsParts), wake the game and spawn through SpawnShip, then
 * Install an upgrade through the ship's ShipExtensionManager. Results are read back from the
 * ship's ZDO and from parts found by Part, which searches the ship's direct children for the
 * extension root. Rigidbody constraints are preset to OwnConstraints on the prefab, so the anchor
 * tests can tell the axes the anchor freezes from the ship's own.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Upgrade = TortaVel.ShipExtension.ShipExtensionType;

namespace TortaVel.Tests
{
    /// <summary>The ship parts the plugin adds: hidden upgrade parts, anchor, name plate, shield paint, ram and oars.</summary>
    public class ShipPartsTests : PluginWorld
    {
        /// <summary>
        /// Placed on the prefab before spawning; AssertAnchor expects a dropped anchor to add X and
        /// Z position freezes on top of this value and a raised anchor to leave exactly this value.
        /// </summary>
        private const RigidbodyConstraints OwnConstraints = RigidbodyConstraints.FreezeRotationZ;

        [Fact]
        public void KarveGetsHiddenPartsAndInteractables()
        {
            // The extension list must be the shared Launch.listKarve object itself, and each of
            // the six parts starts inactive until an upgrade switches it on.
            Ship ship = SpawnKarve();
            var manager = ship.GetComponent<ShipExtensionManager>();
            Assert.Equal(ShipExtension.ShipType.Karve, manager.m_type);
            Assert.Same(Launch.listKarve, manager.shipExtensions);
            Assert.Contains(manager.shipExtensions, e => e.type == Upgrade.Anchor);
            foreach (string part in new[] { "Lamps", "Anchor", "Oars", "shieldset", "carapacehull", "shipplate" })
                Assert.False(Part(ship, part).activeSelf, part);
            // The references on the parts are compared by identity, so they must point at this
            // spawned ship and its own children, not at the prefab's.
            Assert.Same(ship, Part(ship, "shieldset").GetComponent<ShieldPainter>().m_ship);
            Assert.Same(Part(ship, "shipplate/Canvas/Text").GetComponent<UnityEngine.UI.Text>(), Part(ship, "shipplate").GetComponent<ShipOwnerName>().m_textWidget);
            AnchorSwitch anchor = Part(ship, "Anchor").GetComponent<AnchorSwitch>();
            Assert.Same(Part(ship, "Anchor/_enabled"), anchor.m_enabled);
            Assert.Same(Part(ship, "Anchor/_disabled"), anchor.m_disabled);
            Assert.Same(Part(ship, "Lamps/_enabled"), Part(ship, "Lamps").GetComponent<ShipSwitch>().m_enabledObject);
        }

        [Fact]
        public void AnchorDropsAndRaises()
        {
            Ship ship = SpawnKarve();
            Install(ship, Upgrade.Anchor);
            AnchorSwitch anchor = Part(ship, "Anchor").GetComponent<AnchorSwitch>();
            Assert.True(anchor.gameObject.activeSelf);
            Player player = SpawnPlayer();

            // The first press drops the anchor: the _enabled child shows, X and Z positions
            // freeze, and the ZDO flag enabledAnchor becomes true.
            Assert.True(anchor.Interact(player, false, false));
            AssertAnchor(ship, down: true);
            Assert.True(Zdo(ship).GetBool("enabledAnchor"));

            // One second passes before the second press, which raises the anchor again: the flag
            // clears and the constraints go back to OwnConstraints alone.
            StandIn.Advance(1f);
            Assert.True(anchor.Interact(player, false, false));
            AssertAnchor(ship, down: false);
            Assert.False(Zdo(ship).GetBool("enabledAnchor"));
        }

        [Fact]
        public void AnchorShowsTheStateSyncedIntoTheZdo()
        {
            Ship ship = SpawnKarve();
            Install(ship, Upgrade.Anchor);
            // Another peer dropped the anchor: only the shared data changed, no RPC reached this one.
            Zdo(ship).Set("enabledAnchor", true);
            // No interaction happens here; after 0.6 seconds the visuals and constraints must
            // follow the ZDO flag alone.
            StandIn.Advance(0.6f);
            AssertAnchor(ship, down: true);
        }

        /// <summary>
        /// Surrounding spaces are trimmed, a 150-character name is cut to the 100-character limit,
        /// and an all-space name becomes empty.
        /// </summary>
        public static TheoryData<string, string> Names => new TheoryData<string, string>
        {
            { "  Sea Wolf  ", "Sea Wolf" },
            { new string('x', 150), new string('x', 100) },
            { "   ", "" }
        };

        [Theory]
        [MemberData(nameof(Names))]
        public void NamePlateShowsTheTrimmedName(string typed, string shown)
        {
            Ship ship = SpawnKarve();
            Install(ship, Upgrade.NamePlate);
            var input = new GameObject("TextInput").AddComponent<TextInput>();
            var plate = Part(ship, "shipplate").GetComponent<ShipOwnerName>();
            // Interacting opens the dialog on the TextInput made above, with a limit of 100
            // characters.
            Assert.True(plate.Interact(SpawnPlayer(), false, false));
            Assert.Equal(100, input.m_charLimit);

            input.SetText(typed);
            StandIn.Advance(1f);
            // One second after typing, the ZDO key ShipName and the plate's Text both hold the
            // trimmed name.
            Assert.Equal(shown, Zdo(ship).GetString("ShipName"));
            Assert.Equal(shown, Part(ship, "shipplate/Canvas/Text").GetComponent<UnityEngine.UI.Text>().text);
            // Hover text starts with the name on its own line, or with "(no name)" when the name
            // is empty, as in the third case.
            Assert.StartsWith((shown == "" ? "(no name)" : shown) + "\n", plate.GetHoverText());
        }

        [Fact]
        public void NamePlateOpensNoDialogForOtherCharacters()
        {
            Ship ship = SpawnKarve();
            Install(ship, Upgrade.NamePlate);
            var input = new GameObject("TextInput").AddComponent<TextInput>();
            SpawnPlayer();
            // Only the spawned Player may rename: a plain Humanoid is refused and nothing is
            // queued on the TextInput.
            var other = new GameObject("Other").AddComponent<Humanoid>();
            Assert.False(Part(ship, "shipplate").GetComponent<ShipOwnerName>().Interact(other, false, false));
            Assert.Null(input.m_queuedSign);
        }

        [Fact]
        public void ShieldPaintCyclesThroughTheStyles()
        {
            Ship ship = SpawnKarve();
            Install(ship, Upgrade.Health);
            var painter = Part(ship, "shieldset").GetComponent<ShieldPainter>();
            Player player = SpawnPlayer();
            // The Karve has 4 styles, so the fourth press wraps back to 0.
            foreach (int style in new[] { 1, 2, 3, 0 })
            {
                // Each press moves shieldStyle in the ZDO one step, and every ItemStyle under
                // shieldset, inactive ones included, takes the same style.
                Assert.True(painter.Interact(player, false, false));
                Assert.Equal(style, Zdo(ship).GetInt("shieldStyle"));
                foreach (ItemStyle shield in painter.GetComponentsInChildren<ItemStyle>(true))
                    Assert.Equal(style, shield.LastStyle);
            }
        }

        [Fact]
        public void ShieldPainterIsOutOfReachFartherThanFiveMetres()
        {
            Ship ship = SpawnKarve();
            Install(ship, Upgrade.Health);
            Player player = SpawnPlayer();
            // Ten metres along Z is out of reach: the press fails, shieldStyle is never written
            // (it reads back the -1 default) and the shields keep style 0.
            player.transform.position = new Vector3(0f, 0f, 10f);
            Assert.False(Part(ship, "shieldset").GetComponent<ShieldPainter>().Interact(player, false, false));
            Assert.Equal(-1, Zdo(ship).GetInt("shieldStyle", -1));
            Assert.All(Part(ship, "shieldset").GetComponentsInChildren<ItemStyle>(true), shield => Assert.Equal(0, shield.LastStyle));
        }

        [Fact]
        public void RamHitsOnlyAboveTheSpeedThreshold()
        {
            GiveScrollsItemDrops();
            // The hit child is created on the Drakkar's extension placeholder before the game
            // wakes, so the spawned VikingShip carries it.
            Child(Launch.drakkarExtensions, "BatteringRam/HitControler");
            StartGame();
            Ship ship = Spawn(Prefab("VikingShip")).GetComponent<Ship>();
            StandIn.Advance(0f);
            // A peer installed the ram; the Drakkar has no ram schematic, so it comes by the install RPC.
            ship.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, "ShipyardSetExtension", "Ram");
            GameObject hit = Part(ship, "BatteringRam/HitControler");
            Assert.True(Part(ship, "BatteringRam").activeSelf);
            var body = ship.GetComponent<Rigidbody>();

            // A speed of 6 along Z switches the hit child on after one 0.02 step; (3, 0, 4) has a
            // speed of 5 and must switch it off again.
            body.linearVelocity = new Vector3(0f, 0f, 6f);
            StandIn.Advance(0.02f);
            Assert.True(hit.activeSelf);
            body.linearVelocity = new Vector3(3f, 0f, 4f);
            StandIn.Advance(0.02f);
            Assert.False(hit.activeSelf);
        }

        [Theory]
        [InlineData("Karve", false, 1f, 1f)]
        [InlineData("Karve", true, 1.1f, 1.5f)]
        [InlineData("Knarr", true, 2.3f, 1.5f)]
        public void OarsScaleRowingDuringTheStep(string name, bool oars, float rudderFactor, float paddleFactor)
        {
            // Without oars the Karve rows at its own values; with oars the Karve gets 1.1 times
            // its rudder speed and the Knarr 2.3 times, and both get 1.5 times their backward
            // force.
            if (name == "Knarr") GiveKnarrItsParts(); else GiveKarveItsParts();
            Ship ship = SpawnShip(name);
            if (oars) Install(ship, Upgrade.Oars);
            // The originals are kept to check both the boosted values the step used and that the
            // fields are restored afterwards, so the boost lasts only for the step.
            float rudder = ship.m_rudderSpeed, paddle = ship.m_backwardForce;
            StandIn.Advance(0.02f);
            // For a Karve with oars and rudder speed r, the step must use 1.1 × r; four decimal
            // places absorb float rounding.
            Assert.Equal(rudder * rudderFactor, ship.m_lastRudderSpeedUsed, 4);
            Assert.Equal(paddle * paddleFactor, ship.m_lastBackwardForceUsed, 4);
            Assert.Equal(rudder, ship.m_rudderSpeed);
            Assert.Equal(paddle, ship.m_backwardForce);
        }

        [Fact]
        public void OarValuesComeBackWhenTheStepThrows()
        {
            Ship ship = SpawnKarve();
            Install(ship, Upgrade.Oars);
            float rudder = ship.m_rudderSpeed, paddle = ship.m_backwardForce;
            var test = new Harmony("tests.throwing-step");
            // A postfix that throws is added to CustomFixedUpdate; the oar boost must still be
            // undone though the step ends in an exception.
            test.Patch(AccessTools.Method(typeof(Ship), nameof(Ship.CustomFixedUpdate)), postfix: new HarmonyMethod(typeof(ShipPartsTests), nameof(Throw)));
            try
            {
                Assert.Throws<InvalidOperationException>(() => ship.CustomFixedUpdate(0.02f));
            }
            finally { test.UnpatchAll(test.Id); }
            // The step did run with the boosted rudder speed before throwing, yet both fields read
            // their originals afterwards.
            Assert.Equal(rudder * 1.1f, ship.m_lastRudderSpeedUsed, 4);
            Assert.Equal(rudder, ship.m_rudderSpeed);
            Assert.Equal(paddle, ship.m_backwardForce);
        }

        // Runs after the step and before the plugin's postfix (which has the lowest priority).
        private static void Throw() => throw new InvalidOperationException("step failed");

        private Ship SpawnKarve()
        {
            GiveKarveItsParts();
            return SpawnShip("Karve");
        }

        /// <summary>Gives the Karve's extension placeholder its parts, as the real prefab has.</summary>
        private static void GiveKarveItsParts()
        {
            // Schematics without an ItemDrop are left out of the upgrade lists, as the shipyard
            // tests show, so every schematic gets one and the Karve's list holds the Anchor.
            GiveScrollsItemDrops();
            // Children are made on the shared placeholder before StartGame, so each spawned Karve
            // copies them under the names Part looks up.
            GameObject parts = Launch.karveExtension;
            Child(parts, "Lamps/_enabled");
            Child(parts, "Anchor/_enabled");
            Child(parts, "Anchor/_disabled");
            Child(parts, "Oars");
            // Two shields let the painter test check that every shield is restyled, not just the
            // first.
            Child(parts, "shieldset/shield1").AddComponent<ItemStyle>();
            Child(parts, "shieldset/shield2").AddComponent<ItemStyle>();
            Child(parts, "carapacehull");
            Child(parts, "shipplate/Canvas/Text").AddComponent<UnityEngine.UI.Text>();
        }

        /// <summary>The Knarr is the plugin's own ship: its placeholder gets a ship's components and oars.</summary>
        private static void GiveKnarrItsParts()
        {
            GiveScrollsItemDrops();
            // The Knarr placeholder gets ZNetView, Ship, WearNTear and Rigidbody before the game
            // wakes, so its prefab can spawn as a working ship.
            foreach (System.Type component in new[] { typeof(ZNetView), typeof(Ship), typeof(WearNTear), typeof(Rigidbody) })
                Launch.karr.AddComponent(component);
            // The bundle's Knarr has its extension root as a child, which the plugin looks up while loading.
            Launch.knarrExtension = Child(Launch.karr, "knarrExtension");
            Child(Launch.knarrExtension, "Oars");
        }

        private Ship SpawnShip(string name)
        {
            StartGame();
            // Set on the prefab, not on the spawned ship, so the ship starts with OwnConstraints
            // and AssertAnchor can compare against it.
            Prefab(name).GetComponent<Rigidbody>().constraints = OwnConstraints;
            Ship ship = Spawn(Prefab(name)).GetComponent<Ship>();
            StandIn.Advance(0f);
            return ship;
        }

        private static void GiveScrollsItemDrops()
        {
            foreach (GameObject scroll in Launch.scrolls) GiveItemDrop(scroll);
        }

        private static void Install(Ship ship, Upgrade type)
        {
            // Installs without materials through the manager, then checks the ZDO flag named after
            // the upgrade type, such as "Anchor".
            ship.GetComponent<ShipExtensionManager>().SetExtension(type);
            Assert.True(Zdo(ship).GetBool(type.ToString()), type + " installed");
        }

        private static void AssertAnchor(Ship ship, bool down)
        {
            Assert.Equal(down, Part(ship, "Anchor/_enabled").activeSelf);
            Assert.Equal(!down, Part(ship, "Anchor/_disabled").activeSelf);
            // Dropping adds FreezePositionX and FreezePositionZ to the ship's own constraints;
            // raising must give back OwnConstraints exactly.
            RigidbodyConstraints frozen = OwnConstraints | RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ;
            Assert.Equal(down ? frozen : OwnConstraints, ship.GetComponent<Rigidbody>().constraints);
        }

        private static ZDO Zdo(Ship ship) => ship.GetComponent<ZNetView>().GetZDO();

        private static GameObject Part(Ship ship, string path)
        {
            // The direct child that holds the path's first segment is the extension root, such as
            // karveExtension; if several match, the last one wins.
            Transform root = null;
            foreach (Transform child in ship.transform)
                if (child.Find(path.Split('/')[0]) != null) root = child;
            // Asserts the root exists before the full path is resolved beneath it.
            Assert.NotNull(root);
            return root.Find(path).gameObject;
        }
    }
}
