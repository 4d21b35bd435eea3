/*
 * Drives the plugin's FishnetTrap through its add_ore Switch with a spawned Player. It reads the
 * outcome from the trap's ZDO (the queued count and item0, item1 … prefab names), the chest
 * inventory, the loose ItemDrops in the world, User.LastMessage and StandIn.Log. Every test except
 * the first two calls BuildTrap or StartWithTrapPrefab before touching Trap or User; the first
 * reloads the bundle instead. Time passes only through StandIn.Advance, so catch timing is
 * measured from the spawn.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TortaVel.Tests
{
    /// <summary>The fishnet trap: loading bait, catching fish, giving bait back (J21, J22, J23).</summary>
    public class FishnetTrapTests : PluginWorld
    {
        /// <summary>
        /// Set by BuildTrap for the current test; null until then.
        /// </summary>
        private FishnetTrap Trap;
        private Player User;

        // The bundle's trap is built on a Smelter, which is taken off while the prefab is still an asset.
        [Fact]
        public void TheTrapLosesItsSmelterAsItLoads()
        {
            // The callback adds a Smelter to the asset before the plugin loads it, so the
            // assertion shows the plugin removed it.
            ReloadPluginWithBundle(asset => asset("prefabs/pieces/FishnetTrap.prefab").AddComponent<Smelter>());
            Assert.Null(Launch.pieces.Find(p => p.name == "FishnetTrap").GetComponent<Smelter>());
        }

        // J21
        [Fact]
        public void BaitIsTakenFromThePlayerAndQueued()
        {
            // The first press holds nothing and queues a plain FishingBait. The second uses the
            // swamp bait, so the queue lists the items in the order they were added.
            BuildTrap();
            GiveBait("FishingBait", 3);
            GiveBait("FishingBaitSwamp", 1);

            Assert.True(UseSwitch());
            Assert.True(UseSwitch(User.GetInventory().GetItem("$item_fishingbaitswamp")));
            Assert.Equal(2, User.GetInventory().CountItems("$item_fishingbait"));
            Assert.Equal(0, User.GetInventory().CountItems("$item_fishingbaitswamp"));
            Assert.Equal("$msg_added $item_fishingbaitswamp", User.LastMessage);
            Assert.Equal(2, Queued);
            Assert.Equal("FishingBait", Zdo.GetString("item0"));
            Assert.Equal("FishingBaitSwamp", Zdo.GetString("item1"));
        }

        // J21
        [Theory]
        [InlineData("wrong item", "$msg_wontwork")]
        [InlineData("no bait", "$msg_noprocessableitems")]
        [InlineData("full", "$msg_itsfull")]
        public void TheTrapRefusesAWrongItemNoBaitAndAFullQueue(string attempt, string message)
        {
            // With 21 bait, twenty presses fill the queue and one bait is left to offer. The
            // counts taken next show that a refused press takes nothing and changes nothing.
            BuildTrap();
            User.GetInventory().AddItem(Prefab("Wood"), 1);
            if (attempt != "no bait") GiveBait("FishingBait", 21);
            if (attempt == "full") for (int i = 0; i < 20; i++) UseSwitch();
            int bait = User.GetInventory().CountItems("$item_fishingbait"), queued = Queued;

            Assert.False(attempt == "wrong item" ? UseSwitch(User.GetInventory().GetItem("$item_wood")) : UseSwitch());
            Assert.Equal(message, User.LastMessage);
            Assert.Equal(bait, User.GetInventory().CountItems("$item_fishingbait"));
            Assert.Equal(1, User.GetInventory().CountItems("$item_wood"));
            Assert.Equal(queued, Queued);
        }

        // J22
        [Fact]
        public void BaitBecomesAFishInTheChestAfterTheCatchTime()
        {
            // After m_secPerProduct - 2 seconds no fish exists; at m_secPerProduct + 2 one fish is
            // in the chest and one bait is still queued.
            BuildTrap();
            GiveBait("FishingBait", 2);
            UseSwitch();
            UseSwitch();

            StandIn.Advance(Trap.m_secPerProduct - 2f);
            Assert.Equal(0, Chest.NrOfItemsIncludingStacks());
            StandIn.Advance(4f);
            ItemDrop.ItemData fish = Assert.Single(Chest.m_inventory);
            Assert.Equal(1, fish.m_stack);
            Assert.Contains(fish.m_dropPrefab.name, new[] { "Fish1", "Fish2", "Fish3" });
            Assert.Equal(1, Queued);
        }

        // J22 / issue 8: a full chest holds the catch, and the bait, until there is room.
        [Fact]
        public void AFullChestPausesTheCatchUntilThereIsRoom()
        {
            // The chest Container keeps the stub's default 3 by 2 slots, so six different items
            // fill it. Even 60 s past the catch time the bait stays queued; once Tar is removed,
            // the next 2 s bring a fish, the count is back at 6 and the queue is empty.
            BuildTrap();
            GiveBait("FishingBait", 1);
            UseSwitch();
            foreach (string item in new[] { "Wood", "FineWood", "RoundLog", "Resin", "Coal", "Tar" }) Chest.AddItem(Prefab(item), 1);

            StandIn.Advance(Trap.m_secPerProduct + 60f);
            Assert.Equal(6, Chest.NrOfItemsIncludingStacks());
            Assert.Equal(1, Queued);
            Chest.RemoveItem(Chest.GetItem("$item_tar"), 1);
            StandIn.Advance(2f);
            Assert.Equal(6, Chest.NrOfItemsIncludingStacks());
            Assert.Equal(0, Queued);
        }

        // J23
        [Fact]
        public void DestroyingTheTrapDropsItsQueuedBait()
        {
            // Destroy raises WearNTear's m_onDestroyed, which drops each queued bait as its own
            // stack of 1.
            BuildTrap();
            GiveBait("FishingBait", 2);
            GiveBait("FishingBaitSwamp", 1);
            UseSwitch();
            UseSwitch();
            UseSwitch(User.GetInventory().GetItem("$item_fishingbaitswamp"));

            Trap.GetComponent<WearNTear>().Destroy();
            Assert.Equal(new[] { 1, 1 }, Dropped("FishingBait"));
            Assert.Equal(new[] { 1 }, Dropped("FishingBaitSwamp"));
        }

        // J23: a stored queue is packed again when the trap loads; what can't stay is given back (bait only).
        [Fact]
        public void AStoredQueueIsRepairedWhenTheTrapLoads()
        {
            // The prefab is deactivated so the spawned trap stays inactive while its ZDO is
            // filled; SetActive(true) then runs the trap's loading on that data.
            GameObject prefab = StartWithTrapPrefab();
            prefab.SetActive(false);
            GameObject trap = Spawn(prefab);
            ZDO zdo = trap.GetComponent<ZNetView>().GetZDO();
            // 23 entries: FishingBait, Wood, an empty name, 19 FishingBaitSwamp and one
            // FishingBaitOcean. Wood and the empty name drop out, which leaves 1 + 19 = 20 kept.
            // The Ocean bait falls past the limit and is dropped loose, and slots 20 to 22 are
            // cleared to "".
            string[] stored = new[] { "FishingBait", "Wood", "" }.Concat(Enumerable.Repeat("FishingBaitSwamp", 19)).Append("FishingBaitOcean").ToArray();
            for (int i = 0; i < stored.Length; i++) zdo.Set("item" + i, stored[i]);
            zdo.Set(ZDOVars.s_queued, stored.Length);
            trap.SetActive(true);

            Assert.Equal(20, zdo.GetInt(ZDOVars.s_queued));
            Assert.Equal("FishingBait", zdo.GetString("item0"));
            Assert.All(Enumerable.Range(1, 19), i => Assert.Equal("FishingBaitSwamp", zdo.GetString("item" + i)));
            Assert.All(Enumerable.Range(20, 3), i => Assert.Equal("", zdo.GetString("item" + i)));
            Assert.Equal(new[] { 1 }, Dropped("FishingBaitOcean"));
            Assert.Contains("Warning: [TortaVel] FishnetTrap refused to refund non-bait prefab: Wood", StandIn.Log);
            Assert.Empty(Dropped("Wood"));
        }

        private ZDO Zdo => Trap.GetComponent<ZNetView>().GetZDO();

        private int Queued => Zdo.GetInt(ZDOVars.s_queued);

        private Inventory Chest => Trap.m_container.GetInventory();

        private void GiveBait(string name, int amount) => User.GetInventory().AddItem(Prefab(name), amount);

        /// <summary>
        /// With nothing held this presses the switch; with an item it uses that item on the switch.
        /// </summary>
        private bool UseSwitch(ItemDrop.ItemData held = null)
        {
            Switch sw = Trap.transform.Find("add_ore").GetComponent<Switch>();
            return held == null ? sw.Interact(User, false, false) : sw.UseItem(User, held);
        }

        /// <summary>Stacks of the loose items of that prefab lying in the world.</summary>
        private static int[] Dropped(string prefab) =>
            Resources.FindObjectsOfTypeAll<ItemDrop>().Where(d => d.gameObject.name == prefab + "(Clone)").Select(d => d.m_itemData.m_stack).ToArray();

        /// <summary>Gives the trap placeholder what the real prefab holds, and starts the game and a player.</summary>
        private GameObject StartWithTrapPrefab()
        {
            // The trap looks for children named piece_chest, add_ore and GuidePoint.
            GameObject prefab = Launch.pieces.Find(p => p.name == "FishnetTrap");
            prefab.AddComponent<Piece>();
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<WearNTear>();
            Child(prefab, "piece_chest").AddComponent<Container>();
            Child(prefab, "add_ore").AddComponent<Switch>();
            Child(prefab, "GuidePoint").AddComponent<GuidePoint>();
            StartGame();
            User = SpawnPlayer();
            return prefab;
        }

        private void BuildTrap()
        {
            Trap = Spawn(StartWithTrapPrefab()).GetComponent<FishnetTrap>();
            // Advance(0f) is called once, before any press, with no time passing.
            StandIn.Advance(0f);
        }
    }
}
