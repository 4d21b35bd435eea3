/*
 * Checks that the plugin's configuration reaches the game, in two ways. Most tests set entries,
 * call StartGame or StandIn.Advance, and then read prefab Piece costs, ObjectDB recipes,
 * piece_chest sizes and ship components. The rest call the parsing and resolving helpers
 * (RecipeSpec.TryParse, ModConfig.TryGetInventorySize, ModConfig.ResolveShipBaseStats) directly.
 * Every entry change goes through Set or pushes an undo onto restore, and Dispose replays those
 * undos. The game objects come from PluginWorld helpers such as Prefab, Spawn, GiveItemDrop,
 * Scroll and Child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;
using Xunit;

namespace TortaVel.Tests
{
    /// <summary>
    /// The plugin's configuration: binding and synchronizing its entries, recipes, cargo sizes, ship
    /// stats and the hammer setting, at start and live. Entries are bound once per process, so every
    /// change is put back when the test ends.
    /// </summary>
    public class ConfigTests : PluginWorld, IDisposable
    {
        /// <summary>
        /// Expected Cost strings for the default Karve and SchematicKarveLights costs. Cost keeps
        /// array order, so the ingredient order here is part of the expectation.
        /// </summary>
        private const string KarveBuiltIn = "FineWood:30,BronzeNails:90,LeatherScraps:16,DeerHide:10,CoalPaste:20";
        private const string KarveLightsBuiltIn = "CoalPaste:8,BronzeNails:25,Tin:4,FineWood:8";
        /// <summary>
        /// Undo actions, replayed last to first. If a key is Set to 1 (old 0) and then to 2 (old
        /// 1), the reverse replay writes 1 and then 0, so the value before the test wins.
        /// </summary>
        private readonly List<Action> restore = new List<Action>();

        /// <summary>
        /// xUnit builds a fresh instance for every test, so each one starts with CoalPaste carrying
        /// an ItemDrop.
        /// </summary>
        public ConfigTests()
        {
            // CoalPaste is a plugin item named by several built-in costs.
            GiveItemDrop(Launch.items.Single(i => i.name == "CoalPaste"));
        }

        /// <summary>
        /// The class lists IDisposable again, so this new Dispose is the one the interface call
        /// reaches. The restores run before base.Dispose.
        /// </summary>
        public new void Dispose()
        {
            for (int i = restore.Count - 1; i >= 0; i--) restore[i]();
            base.Dispose();
        }

        [Fact]
        public void ConfigEntriesAreBoundAndSynchronizedWithTheLockingEntryKept()
        {
            Assert.True(ModConfig.Initialized);
            object sync = typeof(ModConfig).GetField("Sync", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var synced = (Dictionary<ConfigEntryBase, OwnConfigEntryBase>)typeof(ConfigSync).GetField("configs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sync);
            var locking = (OwnConfigEntryBase)typeof(ConfigSync).GetField("lockedConfig", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sync);
            Assert.Same(Entry<int>("1 - General", "Lock Configuration"), locking.BaseConfig);
            // Samples one entry from each numbered section. A failure message names the entry's
            // definition.
            foreach (ConfigEntryBase entry in new ConfigEntryBase[] { ModConfig.ShipyardRecipe, Entry<string>("2 - Ship Recipes", "Karve Recipe"),
                Entry<string>("4 - Schematic Recipes", "SchematicKarveLights"), Entry<int>("5 - Ship Inventory", "Karve Inventory Width"),
                Entry<float>("6 - Ship Stats - Holk", "Base Health"), Entry<int>("6 - Ship Stats - Raft", "Ashlands Ready") })
                Assert.True(synced[entry].SynchronizedConfig, entry.Definition.ToString());
            // The hammer setting stays per client.
            Assert.DoesNotContain(ModConfig.AllowShipsToBeDestroyedUsingHammer, synced.Keys);
        }

        // ---- J4 / issue 4: ship build costs ----

        [Fact]
        public void GameShipsGetTheirBuildCostsAndComfort()
        {
            // Without prior Set calls, each ship's cost, comfort value, Chair comfort group and
            // workbench station show the plugin's defaults.
            StartGame();
            AssertShip("Karve", KarveBuiltIn, 2);
            AssertShip("VikingShip", "FineWood:45,IronNails:200,CoalPaste:40,WolfPelt:12,JuteRed:4", 4);
            AssertShip("VikingShip_Ashlands", "FineWood:50,IronNails:350,Tar:25,YggdrasilWood:40,CeramicPlate:40", 5);
            // "default" keeps the Raft as the game made it.
            Assert.Equal("Wood:20,Resin:6", Cost(Prefab("Raft").GetComponent<Piece>().m_resources));
        }

        /// <summary>
        /// Rows, in order: spaces after commas are trimmed; "default" is matched after trimming and
        /// regardless of case; a zero amount, an unknown prefab or a non-number each fall back to
        /// the built-in cost. For the Raft that fallback is the game's own Wood:20,Resin:6.
        /// </summary>
        [Theory]
        [InlineData("Karve", "Wood:12, Resin:3", "Wood:12,Resin:3")]
        [InlineData("Karve", " Default ", KarveBuiltIn)]
        [InlineData("Karve", "Wood:0", KarveBuiltIn)]
        [InlineData("Karve", "Wood:4,Unobtainium:5", KarveBuiltIn)]
        [InlineData("Raft", "Wood:3", "Wood:3")]
        [InlineData("Raft", "Wood:x", "Wood:20,Resin:6")]
        public void ConfiguredShipRecipeBecomesRequirementsAndABadOneKeepsTheBuiltIn(string ship, string configured, string expected)
        {
            // Set runs before StartGame, so the value is read at start-up rather than as a live
            // change.
            Set("2 - Ship Recipes", ship + " Recipe", configured);
            StartGame();
            Assert.Equal(expected, Cost(Prefab(ship).GetComponent<Piece>().m_resources));
        }

        // ---- issue 6: RecipeBuilder ----

        [Fact]
        public void ObjectDbWakeBuildsSchematicRecipesAtTheScribeTableAndItemRecipes()
        {
            // The scroll and the CraftingStation on the scribe table must exist before ObjectDB
            // wakes, so the recipe can point at both.
            ItemDrop lights = GiveItemDrop(Scroll("SchematicKarveLights"));
            CraftingStation scribe = Launch.scribeTable.AddComponent<CraftingStation>();
            // Each plugin item without an ItemDrop gets one, so every Recipe_ name in
            // Launch.itemNames has an m_item to compare.
            foreach (GameObject item in Launch.items) if (item.GetComponent<ItemDrop>() == null) GiveItemDrop(item);
            StartGame();
            Recipe recipe = DbRecipe("Recipe_SchematicKarveLights");
            Assert.Same(lights, recipe.m_item);
            Assert.Same(scribe, recipe.m_craftingStation);
            Assert.Equal(KarveLightsBuiltIn, Cost(recipe.m_resources));
            foreach (string name in Launch.itemNames) Assert.Same(Launch.items.Single(i => i.name == name).GetComponent<ItemDrop>(), DbRecipe("Recipe_" + name).m_item);
            Recipe cape = DbRecipe("Recipe_CapeSailor");
            Assert.Equal("piece_workbench", cape.m_craftingStation.name);
            Assert.Equal("TrollHide:6,Tar:2,LeatherScraps:4", Cost(cape.m_resources));
            Assert.Equal("forge", DbRecipe("Recipe_SwordSaber").m_craftingStation.name);
        }

        /// <summary>
        /// "Wood:7:x" fails because the amount is taken after the last colon ("Odd:Name:4" parses
        /// below as prefab "Odd:Name"). That leaves prefab "Wood:7" with amount "x".
        /// </summary>
        [Theory]
        [InlineData("Wood:7,Tin:1", "Wood:7,Tin:1")]
        [InlineData("default", KarveLightsBuiltIn)]
        [InlineData("Wood:7,Unobtainium:2", KarveLightsBuiltIn)]
        [InlineData("Wood:7:x", KarveLightsBuiltIn)]
        public void ConfiguredSchematicCostReplacesTheBuiltInUnlessItIsBad(string configured, string expected)
        {
            GiveItemDrop(Scroll("SchematicKarveLights"));
            Launch.scribeTable.AddComponent<CraftingStation>();
            Set("4 - Schematic Recipes", "SchematicKarveLights", configured);
            StartGame();
            Assert.Equal(expected, Cost(DbRecipe("Recipe_SchematicKarveLights").m_resources));
        }

        // ---- J6: cargo holds ----

        [Fact]
        public void ShipCargoHoldsTakeTheConfiguredSizes()
        {
            // Sizes are read from each prefab's piece_chest Container, not from a spawned ship.
            StartGame();
            Assert.Equal((3, 2), Hold("Karve"));
            Assert.Equal((6, 4), Hold("VikingShip"));
            Assert.Equal((8, 5), Hold("VikingShip_Ashlands"));
            // -1 keeps the prefab's.
            Assert.Equal((1, 1), Hold("Raft"));
        }

        // ---- J24: hammer removal ----

        [Fact]
        public void HammerRemovalSettingReachesLoadedShipsAtOnce()
        {
            // Advance(0.1) lets the spawned Karve's setup run before it is read. After that, each
            // change to the entry shows on the live Piece without any further Advance.
            StartGame();
            GameObject karve = Spawn(Prefab("Karve"));
            StandIn.Advance(0.1f);
            Piece piece = karve.GetComponent<Piece>();
            Assert.True(piece.m_canBeRemoved);
            // The entry comes straight from ModConfig rather than through Set, so its undo is
            // pushed by hand before the first change.
            ConfigEntry<bool> allow = ModConfig.AllowShipsToBeDestroyedUsingHammer;
            restore.Add(() => allow.Value = true);
            allow.Value = false;
            Assert.False(piece.m_canBeRemoved);
            allow.Value = true;
            Assert.True(piece.m_canBeRemoved);
        }

        // ---- J25: live changes ----

        [Fact]
        public void ConfigChangesAreAppliedATenthOfASecondLater()
        {
            // Four sections change together. At 0.06 s nothing has moved; at 0.12 s all four are
            // in place.
            GiveItemDrop(Scroll("SchematicKarveLights"));
            Launch.scribeTable.AddComponent<CraftingStation>();
            StartGame();
            Piece karve = Prefab("Karve").GetComponent<Piece>();
            Set("2 - Ship Recipes", "Karve Recipe", "Wood:12,Resin:3");
            Set("4 - Schematic Recipes", "SchematicKarveLights", "Wood:7");
            Set("5 - Ship Inventory", "Karve Inventory Width", 5);
            Set("6 - Ship Stats - Karve", "Base Mass", 40f);
            StandIn.Advance(0.06f);
            Assert.Equal(KarveBuiltIn, Cost(karve.m_resources));
            StandIn.Advance(0.06f);
            Assert.Equal("Wood:12,Resin:3", Cost(karve.m_resources));
            Assert.Equal("Wood:7", Cost(DbRecipe("Recipe_SchematicKarveLights").m_resources));
            // Single checks that the changed schematic recipe replaced the old one in ObjectDB
            // rather than being added next to it.
            Assert.Single(ObjectDB.instance.m_recipes, r => r.name == "Recipe_SchematicKarveLights");
            // Only the width was set, so the height stays 2.
            Assert.Equal((5, 2), Hold("Karve"));
            Assert.Equal(40f, Prefab("Karve").GetComponent<Rigidbody>().mass);
            // A bad string put in later brings the built-in cost back.
            Set("2 - Ship Recipes", "Karve Recipe", "Wood:12,Resin");
            // "Resin" has no ":Amount", so the whole string is rejected, the built-in cost returns
            // and the warning is logged.
            StandIn.Advance(0.12f);
            Assert.Equal(KarveBuiltIn, Cost(karve.m_resources));
            Assert.Contains("Warning: [TortaVel] Invalid configured recipe for Karve: invalid ingredient 'Resin' (expected Prefab:Amount). Keeping built-in recipe.", StandIn.Log);
        }

        // ---- J26: base stats ----

        [Fact]
        public void ConfiguredBaseStatsReachPrefabsAndLiveShipsWithUpgradesOnTop()
        {
            // The shield scroll and the shieldset child are what make the Health extension
            // available on the spawned Karve.
            GiveItemDrop(Scroll("SchematicKarveShields"));
            Child(Launch.karveExtension, "shieldset");
            StartGame();
            GameObject karve = Spawn(Prefab("Karve"));
            StandIn.Advance(0.1f);
            karve.GetComponent<ShipExtensionManager>().SetExtension(ShipExtension.ShipExtensionType.Health);
            // The upgrade adds 200 to base health: 100 + 200 = 300 here, and 1000 + 200 = 1200
            // after the change below.
            Assert.Equal(300f, karve.GetComponent<WearNTear>().m_health);
            Set("6 - Ship Stats - Karve", "Base Health", 1000f);
            Set("6 - Ship Stats - Karve", "Rudder Speed", 2f);
            StandIn.Advance(0.12f);
            foreach (GameObject ship in new[] { Prefab("Karve"), karve })
            {
                Assert.Equal(2f, ship.GetComponent<Ship>().m_rudderSpeed);
                // The backward force was not configured, so it stays at the Ship's own 0.5 on both
                // the prefab and the live ship.
                Assert.Equal(0.5f, ship.GetComponent<Ship>().m_backwardForce);
            }
            Assert.Equal(1000f, Prefab("Karve").GetComponent<WearNTear>().m_health);
            Assert.Equal(1200f, karve.GetComponent<WearNTear>().m_health);
            Assert.Equal(101f, karve.GetComponent<Rigidbody>().mass);
            // Back to -1: the authored value returns, not a compounded one.
            Set("6 - Ship Stats - Karve", "Base Health", -1f);
            StandIn.Advance(0.12f);
            Assert.Equal(100f, Prefab("Karve").GetComponent<WearNTear>().m_health);
            Assert.Equal(300f, karve.GetComponent<WearNTear>().m_health);
        }

        // ---- rules (issue 8) ----

        [Theory]
        [InlineData("Wood:5,Stone:2,Wood:3", "Wood:8,Stone:2", null)]
        [InlineData(" Wood : 5 ;Stone:2,,", "Wood:5,Stone:2", null)]
        [InlineData("Odd:Name:4", "Odd:Name:4", null)]
        [InlineData("  ", null, "recipe is empty")]
        [InlineData(",;", null, "recipe contains no ingredients")]
        [InlineData("Wood", null, "invalid ingredient 'Wood' (expected Prefab:Amount)")]
        [InlineData(":5", null, "invalid ingredient ':5' (expected Prefab:Amount)")]
        [InlineData("Wood:", null, "invalid ingredient 'Wood:' (expected Prefab:Amount)")]
        [InlineData("Wood:0", null, "invalid ingredient 'Wood:0' (amount must be a positive integer)")]
        [InlineData("Wood:1.5", null, "invalid ingredient 'Wood:1.5' (amount must be a positive integer)")]
        [InlineData("Wood:2147483647,Wood:1", null, "ingredient amount overflow for 'Wood'")]
        public void RecipeSpecParsingRules(string value, string expected, string error)
        {
            bool parsed = RecipeSpec.TryParse(value, out List<RecipeIngredient> ingredients, out string message);
            Assert.Equal(expected != null, parsed);
            if (parsed) Assert.Equal(expected, string.Join(",", ingredients.Select(i => i.Prefab + ":" + i.Amount)));
            Assert.Equal(error, message);
        }

        /// <summary>
        /// Row fields are ship, current width, configured width and height, expected width and
        /// height, and the result; the current height is always 3. Configured -1, 0 or -9 keep the
        /// current value, and 25 is clamped to 20. A current width of 0 makes the call return false
        /// even though the height 4 is applied. "Nothing" has no entries, so it keeps 2 and 3 and
        /// returns false.
        /// </summary>
        [Theory]
        [InlineData("Karve", 2, -1, -1, 2, 3, true)]
        [InlineData("Karve", 2, 0, 4, 2, 4, true)]
        [InlineData("Karve", 2, 6, 0, 6, 3, true)]
        [InlineData("Karve", 2, 25, -9, 20, 3, true)]
        [InlineData("Karve", 0, -1, 4, 0, 4, false)]
        [InlineData("Nothing", 2, 6, 4, 2, 3, false)]
        public void InventorySizeOverridesOnlyWithPositiveValuesInRange(string ship, int currentWidth, int width, int height, int expectedWidth, int expectedHeight, bool result)
        {
            Set("5 - Ship Inventory", "Karve Inventory Width", width);
            Set("5 - Ship Inventory", "Karve Inventory Height", height);
            Assert.Equal(result, ModConfig.TryGetInventorySize(ship, currentWidth, 3, out int w, out int h));
            Assert.Equal((expectedWidth, expectedHeight), (w, h));
        }

        /// <summary>
        /// Health -1 keeps the snapshot's 100, while 0 is taken as given. Values above the caps are
        /// clamped (200000 to 100000, 500 to 100). A negative rudder speed such as -5 keeps the
        /// snapshot's 0.5.
        /// </summary>
        [Theory]
        [InlineData("Base Health", -1f, 100f)]
        [InlineData("Base Health", 0f, 0f)]
        [InlineData("Base Health", 200000f, 100000f)]
        [InlineData("Rudder Speed", -5f, 0.5f)]
        [InlineData("Rudder Speed", 500f, 100f)]
        public void BaseStatMinusOneKeepsThePrefabsAndValuesStayInRange(string key, float configured, float expected)
        {
            Set("6 - Ship Stats - Snekke", key, configured);
            ShipStatSnapshot resolved = ModConfig.ResolveShipBaseStats("Snekke", new ShipStatSnapshot { Health = 100f, RudderSpeed = 0.5f });
            Assert.Equal(expected, key == "Base Health" ? resolved.Health : resolved.RudderSpeed);
        }

        /// <summary>
        /// -1 passes the prefab's flag through, 0 forces false and 1 forces true.
        /// </summary>
        [Theory]
        [InlineData(-1, true, true)]
        [InlineData(-1, false, false)]
        [InlineData(0, true, false)]
        [InlineData(1, false, true)]
        public void AshlandsReadyIsTriState(int configured, bool prefab, bool expected)
        {
            Set("6 - Ship Stats - Snekke", "Ashlands Ready", configured);
            Assert.Equal(expected, ModConfig.ResolveShipBaseStats("Snekke", new ShipStatSnapshot { AshlandsReady = prefab }).AshlandsReady);
        }

        /// <summary>
        /// With the switch off, the configured -3 is ignored and the snapshot's 0.25 is kept.
        /// </summary>
        [Theory]
        [InlineData(false, -3f, 0.25f)]
        [InlineData(true, -3f, -3f)]
        public void SailForceOffsetNeedsItsOverrideSwitch(bool overrideOffset, float offset, float expected)
        {
            Set("6 - Ship Stats - Snekke", "Override Sail Force Offset", overrideOffset);
            Set("6 - Ship Stats - Snekke", "Sail Force Offset", offset);
            Assert.Equal(expected, ModConfig.ResolveShipBaseStats("Snekke", new ShipStatSnapshot { SailForceOffset = 0.25f }).SailForceOffset);
        }

        // ---- helpers ----

        /// <summary>The bound entry: binding the same key on ModConfig's own file returns it.</summary>
        private static ConfigEntry<T> Entry<T>(string section, string key) => ModConfig.ShipyardRecipe.ConfigFile.Bind(section, key, default(T));

        /// <summary>Sets an entry for this test; Dispose puts the old value back.</summary>
        private void Set<T>(string section, string key, T value)
        {
            // The old value is captured before the write, so the undo restores what the entry held
            // before this call.
            ConfigEntry<T> entry = Entry<T>(section, key);
            T old = entry.Value;
            restore.Add(() => entry.Value = old);
            entry.Value = value;
        }

        /// <summary>
        /// Single fails when the name is missing or appears more than once.
        /// </summary>
        private static Recipe DbRecipe(string name) => ObjectDB.instance.m_recipes.Single(r => r.name == name);

        /// <summary>
        /// Gives "Wood:12,Resin:3" for two requirements, in array order.
        /// </summary>
        private static string Cost(Piece.Requirement[] resources) => string.Join(",", resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

        private static (int, int) Hold(string ship)
        {
            Container chest = Prefab(ship).transform.Find("piece_chest").GetComponent<Container>();
            return (chest.m_width, chest.m_height);
        }

        /// <summary>
        /// Checks cost, comfort value, the Chair comfort group and the workbench station together.
        /// </summary>
        private static void AssertShip(string name, string cost, int comfort)
        {
            Piece piece = Prefab(name).GetComponent<Piece>();
            Assert.Equal(cost, Cost(piece.m_resources));
            Assert.Equal(comfort, piece.m_comfort);
            Assert.Equal(Piece.ComfortGroup.Chair, piece.m_comfortGroup);
            Assert.Equal("piece_workbench", piece.m_craftingStation.name);
        }
    }
}
