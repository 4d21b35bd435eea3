/*
 * Runs a networked bait trap that slowly turns queued bait into fish and puts them in a chest.
 * When the add switch is used, the client takes one bait from the player and sends its prefab name
 * by RPC. The owner of the ZDO appends it to a queue kept in the ZDO as indexed strings plus a
 * count. Once a second, the owner adds elapsed network time to a bake timer stored in the ZDO.
 * Each full period rolls a fish from the first bait's conversion into the container, then removes
 * that bait. Every peer redraws the visuals from the queue size and how full the chest is.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace TortaVel
{
    [Serializable]
    public sealed class FishnetTrap : MonoBehaviour
    {
        /// <summary>
        /// TryInitialize registers this RPC name and OnAddOre invokes it, so both sides must use
        /// the same string.
        /// </summary>
        private const string RpcAddBait = "FishnetTrap_AddBait";
        /// <summary>
        /// Queue entries are stored in the ZDO under keys built from this prefix plus a zero-based
        /// index, and the count is kept under ZDOVars.s_queued.
        /// </summary>
        private const string QueuePrefix = "item";

        /// <summary>
        /// RefundBait only spawns prefab names in this set, even when m_conversion accepts others.
        /// The Ordinal comparer makes matching case-sensitive.
        /// </summary>
        private static readonly HashSet<string> KnownBaitPrefabNames = new HashSet<string>(StringComparer.Ordinal)
        {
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

        public string m_name = "FishnetTrap";
        public string m_addOreTooltip = "Add Fishbait";
        public string m_emptyOreTooltip = "Empty the basket";
        public Switch m_addOreSwitch;
        public Transform m_outputPoint;
        public GameObject m_enabledObject;
        public GameObject m_disabledObject;
        public GameObject m_haveFuelObject;
        public GameObject m_haveOreObject;
        public GameObject m_noOreObject;
        /// <summary>
        /// Starts empty so RebindRuntimeReferences fills it with every child Animator, including
        /// inactive ones.
        /// </summary>
        public Animator[] m_animators = Array.Empty<Animator>();
        public float m_addOreAnimationDuration;
        /// <summary>
        /// Capacity of the bait queue. OnAddOre checks it on the client, RPC_AddBait checks it
        /// again on the owner, and MigrateLegacyQueue trims the queue to it.
        /// </summary>
        public int m_maxOre = 20;
        /// <summary>
        /// Seconds of accumulated time needed per catch. UpdateFishnetTrap raises any value below 1
        /// to 1.
        /// </summary>
        public float m_secPerProduct = 120f;
        public List<ItemConversion> m_conversion = new List<ItemConversion>();
        public EffectList m_oreAddedEffects = new EffectList();
        public EffectList m_produceEffects = new EffectList();
        public Container m_container;
        public GameObject m_full;
        /// <summary>
        /// Caps the number of items in the container, counting stacks. A value of zero or less
        /// turns the cap off when catching, although SetNetState still compares against it.
        /// </summary>
        public int m_maxFish = 50;

        private ZNetView m_nview;
        /// <summary>
        /// Starts far in the past so the add-bait animation window in UpdateState stays closed
        /// until bait is added.
        /// </summary>
        private float m_addedOreTime = -1000f;
        /// <summary>
        /// Stops TryInitialize from registering the RPC and the event handlers more than once.
        /// </summary>
        private bool m_initialized;
        /// <summary>
        /// These two flags tell OnDestroy which handlers were attached and must be removed.
        /// </summary>
        private bool m_switchHooked;
        private bool m_destroyHooked;
        /// <summary>
        /// Reused by OnHoverAddOre, which clears it before building each tooltip.
        /// </summary>
        private readonly StringBuilder m_sb = new StringBuilder();

        /// <summary>
        /// Awake, Start, OnEnable and Configure all retry setup, because the net view, the ZDO or
        /// the child parts may not be ready on the first call.
        /// </summary>
        private void Awake()
        {
            RebindRuntimeReferences();
            TryInitialize();
        }

        private void Start()
        {
            RebindRuntimeReferences();
            TryInitialize();
        }

        private void OnEnable()
        {
            RebindRuntimeReferences();
            TryInitialize();
            if (m_initialized)
            {
                // Cancelling first stops a second repeating invoke from stacking on the one
                // TryInitialize may already have started.
                CancelInvoke(nameof(UpdateFishnetTrap));
                InvokeRepeating(nameof(UpdateFishnetTrap), 1f, 1f);
                UpdateState();
            }
        }

        private void OnDisable()
        {
            CancelInvoke(nameof(UpdateFishnetTrap));
        }

        /// <summary>
        /// Detaches exactly the handlers TryInitialize attached, so a destroyed trap does not
        /// receive switch or destruction events.
        /// </summary>
        private void OnDestroy()
        {
            CancelInvoke(nameof(UpdateFishnetTrap));
            if (m_switchHooked && m_addOreSwitch != null)
            {
                m_addOreSwitch.m_onUse -= OnAddOre;
                m_addOreSwitch.m_onHover -= OnHoverAddOre;
            }
            if (m_destroyHooked)
            {
                WearNTear wnt = GetComponent<WearNTear>();
                if (wnt != null) wnt.m_onDestroyed -= OnDestroyed;
                m_destroyHooked = false;
            }
        }

        /// <summary>
        /// Lets setup code pass references in directly; a null conversion list becomes an empty
        /// list. RebindRuntimeReferences then replaces the list with Launch.fishConversions
        /// whenever that list is non-empty.
        /// </summary>
        public void Configure(Container container, Switch addBaitSwitch, GameObject haveOre, GameObject enabledObject, GameObject fullObject, List<ItemConversion> conversions)
        {
            m_container = container;
            m_addOreSwitch = addBaitSwitch;
            m_haveOreObject = haveOre;
            m_enabledObject = enabledObject;
            m_full = fullObject;
            m_conversion = conversions ?? new List<ItemConversion>();
            RebindRuntimeReferences();
            TryInitialize();
        }

        /// <summary>
        /// Fills each missing reference from a child with a fixed name and keeps any reference
        /// already set. It runs on every tick, so children that appear later are still picked up.
        /// </summary>
        private void RebindRuntimeReferences()
        {
            if (m_nview == null) m_nview = GetComponent<ZNetView>();
            if (m_container == null)
            {
                Transform chest = transform.Find("piece_chest");
                if (chest != null) m_container = chest.GetComponent<Container>();
            }
            if (m_addOreSwitch == null)
            {
                Transform addOre = transform.Find("add_ore");
                if (addOre != null) m_addOreSwitch = addOre.GetComponent<Switch>();
            }
            if (m_haveOreObject == null)
            {
                Transform ore = transform.Find("have_ore");
                if (ore != null) m_haveOreObject = ore.gameObject;
            }
            if (m_enabledObject == null)
            {
                Transform enabled = transform.Find("_enabled");
                if (enabled != null) m_enabledObject = enabled.gameObject;
            }
            if (m_disabledObject == null)
            {
                Transform disabled = transform.Find("_disabled");
                if (disabled != null) m_disabledObject = disabled.gameObject;
            }
            if (m_full == null)
            {
                Transform full = transform.Find("full");
                if (full != null) m_full = full.gameObject;
            }
            if (m_noOreObject == null)
            {
                Transform noOre = transform.Find("no_ore");
                if (noOre != null) m_noOreObject = noOre.gameObject;
            }
            // The shared list overrides any local or configured conversions on every call whenever
            // it has entries.
            if (Launch.fishConversions != null && Launch.fishConversions.Count > 0) m_conversion = Launch.fishConversions;
            if (m_animators == null || m_animators.Length == 0) m_animators = GetComponentsInChildren<Animator>(true);
        }

        private void TryInitialize()
        {
            RebindRuntimeReferences();
            if (m_initialized) return;
            // Setup waits until the net view is valid and has a ZDO, and until both the container
            // and the switch are found. Until then, a later call tries again.
            if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO() == null) return;
            if (m_container == null || m_addOreSwitch == null) return;

            m_nview.Register<string>(RpcAddBait, RPC_AddBait);
            m_addOreSwitch.m_onUse += OnAddOre;
            m_addOreSwitch.m_onHover += OnHoverAddOre;
            m_switchHooked = true;

            WearNTear wnt = GetComponent<WearNTear>();
            if (wnt != null)
            {
                wnt.m_onDestroyed += OnDestroyed;
                m_destroyHooked = true;
            }

            m_initialized = true;
            // Only the owner rewrites the ZDO queue and the chest contents, so the cleanup passes
            // run only there.
            if (m_nview.IsOwner())
            {
                MigrateLegacyQueue();
                SanitizeInvalidFishStacks();
            }
            CancelInvoke(nameof(UpdateFishnetTrap));
            InvokeRepeating(nameof(UpdateFishnetTrap), 1f, 1f);
            UpdateState();
        }

        /// <summary>
        /// Runs on the client that uses the switch. If no item is given, it picks the first bait in
        /// m_conversion order that the user is carrying. One bait is removed locally before the RPC
        /// is sent, and the owner can still refuse it.
        /// </summary>
        private bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
        {
            if (!m_initialized || user == null) return false;
            if (item == null) item = FindAllowedBait(user.GetInventory());
            if (item == null)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
                return false;
            }

            // The prefab name, not the display name, is the queue key and the RPC payload. An item
            // without a drop prefab gives an empty string, which IsItemAllowed rejects.
            string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : string.Empty;
            if (!IsItemAllowed(prefabName))
            {
                user.Message(MessageHud.MessageType.Center, "$msg_wontwork");
                return false;
            }
            // This check uses the client's copy of the ZDO count, so the owner checks again in
            // RPC_AddBait.
            if (GetQueueSize() >= m_maxOre)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
                return false;
            }

            user.GetInventory().RemoveItem(item, 1);
            m_nview.InvokeRPC(RpcAddBait, prefabName);
            string displayName = item.m_shared != null ? item.m_shared.m_name : prefabName;
            user.Message(MessageHud.MessageType.Center, "$msg_added " + displayName);
            m_addedOreTime = Time.time;
            if (m_addOreAnimationDuration > 0f) SetAnimation(true);
            return true;
        }

        /// <summary>
        /// Only the owner changes the queue. Other peers ignore the call, and a rejected name is
        /// only logged.
        /// </summary>
        private void RPC_AddBait(long sender, string prefabName)
        {
            if (!m_nview.IsOwner()) return;
            if (!IsItemAllowed(prefabName))
            {
                Debug.LogWarning("[TortaVel] FishnetTrap rejected unknown bait RPC payload: " + prefabName);
                return;
            }
            // The queue may have filled since the client checked. The bait has already left the
            // player, so it is dropped back near the trap.
            if (GetQueueSize() >= m_maxOre)
            {
                RefundBait(prefabName);
                return;
            }

            QueueBait(prefabName);
            m_oreAddedEffects.Create(transform.position, transform.rotation);
        }

        /// <summary>
        /// Ticks once a second. UpdateState runs on every peer; the production steps below run only
        /// on the owner.
        /// </summary>
        private void UpdateFishnetTrap()
        {
            RebindRuntimeReferences();
            if (!m_initialized || m_nview == null || !m_nview.IsValid()) return;
            UpdateState();
            if (!m_nview.IsOwner()) return;

            SanitizeInvalidFishStacks();
            // Real network time since the last tick, so time passed while no tick ran still
            // counts.
            double delta = GetDeltaTime();
            if (delta <= 0) return;

            // For example, a stored accumulator of 0.4 plus a delta of 1.0 gives 1.4. That allows
            // one pass and carries 0.4 forward.
            float acc = Mathf.Min(GetAccumulator() + (float)delta, 3600f);
            float secondsPerCatch = Mathf.Max(1f, m_secPerProduct);
            // Kept in the ZDO, so progress survives between ticks and when another peer becomes
            // owner.
            float bakeSeconds = GetBakeTimer();

            // Each pass spends one accumulated second, so a long gap is replayed second by second,
            // capped at 3600 by the Min above; an hour offline yields at most 3600 / secondsPerCatch catches
            // (30 at the default 120).
            while (acc >= 1f)
            {
                acc -= 1f;
                string bait = GetQueuedBait();
                // An empty queue resets both timers, so stored time does not carry over to the
                // next bait.
                if (string.IsNullOrEmpty(bait))
                {
                    bakeSeconds = 0f;
                    acc = 0f;
                    break;
                }

                // With secondsPerCatch at 120, the catch happens on the 120th counted second after
                // the last one.
                bakeSeconds++;
                if (bakeSeconds < secondsPerCatch) continue;

                ItemConversion conv = GetItemConversion(bait);
                // A bait whose conversion is no longer listed is taken off the queue and refunded.
                // Zeroing acc throws away the rest of the gap, which ends the loop.
                if (conv == null)
                {
                    RemoveOneBait();
                    RefundBait(bait);
                    bakeSeconds = 0f;
                    acc = 0f;
                    continue;
                }

                ItemDrop output = RollFish(conv);
                if (output == null || output.gameObject == null)
                {
                    Debug.LogWarning("[TortaVel] FishnetTrap could not resolve a fish for bait " + bait);
                    bakeSeconds = 0f;
                    acc = 0f;
                    break;
                }
                Inventory containerInventory = m_container.GetInventory();
                // Counts as full when the inventory is missing, when the item count has reached a
                // positive m_maxFish, or when the fish cannot be added.
                if (containerInventory == null || !(m_maxFish <= 0 || containerInventory.NrOfItemsIncludingStacks() < m_maxFish) || !containerInventory.CanAddItem(output.gameObject))
                {
                    // Holding the timer at secondsPerCatch makes the catch retry on the next second once the
                    // chest has room, instead of starting the wait over.
                    bakeSeconds = secondsPerCatch;
                    acc = 0f;
                    break;
                }

                string outputPrefabName = output.gameObject.name;
                int beforeOutputStack = CountItemStackByPrefab(containerInventory, outputPrefabName);
                containerInventory.AddItem(output.gameObject, 1);
                int afterOutputStack = CountItemStackByPrefab(containerInventory, outputPrefabName);
                // If the stack count for that prefab did not rise by exactly one, the bait is kept
                // and the timer is held, the same as when the chest is full.
                if (afterOutputStack != beforeOutputStack + 1)
                {
                    bakeSeconds = secondsPerCatch;
                    acc = 0f;
                    break;
                }

                // Bait is used up only after the fish has been confirmed in the chest.
                RemoveOneBait();
                m_produceEffects.Create(transform.position, transform.rotation);
                bakeSeconds = 0f;
            }

            SetBakeTimer(bakeSeconds);
            SetAccumulator(acc);
        }

        /// <summary>
        /// Adds up the stack sizes of every slot whose drop prefab has this name. Returns 0 for a
        /// null inventory or an empty name.
        /// </summary>
        private static int CountItemStackByPrefab(Inventory inventory, string prefabName)
        {
            if (inventory == null || string.IsNullOrEmpty(prefabName)) return 0;
            int count = 0;
            foreach (ItemDrop.ItemData item in inventory.m_inventory)
            {
                if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == prefabName && item.m_stack > 0) count += item.m_stack;
            }
            return count;
        }

        /// <summary>
        /// Range(0, 100) returns 0 to 99. Inside the bait's biome, values from 75 up give a 25%
        /// chance of m_to. Outside it, values up to 10 give an 11% chance of m_to from the first
        /// conversion matching the trap's biome. Otherwise a random valid option is picked, or m_to
        /// if there are none.
        /// </summary>
        private ItemDrop RollFish(ItemConversion conversion)
        {
            if (conversion == null) return null;
            List<ItemDrop> options = GetValidOptions(conversion);
            bool inBaitBiome = CheckBiome(conversion.m_biome);
            if (inBaitBiome && conversion.m_to != null && UnityEngine.Random.Range(0, 100) >= 75) return conversion.m_to;
            if (!inBaitBiome && UnityEngine.Random.Range(0, 100) <= 10)
            {
                ItemConversion biomeConversion = GetItemConversionByBiome(GetBiome());
                if (biomeConversion != null && biomeConversion.m_to != null) return biomeConversion.m_to;
            }
            if (options.Count > 0) return options[UnityEngine.Random.Range(0, options.Count)];
            return conversion.m_to;
        }

        /// <summary>
        /// Returns a new list without null or destroyed drops, and an empty list when m_options is
        /// null.
        /// </summary>
        private static List<ItemDrop> GetValidOptions(ItemConversion conversion)
        {
            List<ItemDrop> valid = new List<ItemDrop>();
            if (conversion.m_options == null) return valid;
            foreach (ItemDrop drop in conversion.m_options)
            {
                if (drop != null && drop.gameObject != null) valid.Add(drop);
            }
            return valid;
        }

        /// <summary>
        /// Matches by the shared item name through Inventory.GetItem and returns the first match in
        /// conversion order.
        /// </summary>
        private ItemDrop.ItemData FindAllowedBait(Inventory inventory)
        {
            if (inventory == null || m_conversion == null) return null;
            foreach (ItemConversion conv in m_conversion)
            {
                if (conv == null || conv.m_from == null || conv.m_from.m_itemData == null || conv.m_from.m_itemData.m_shared == null || string.IsNullOrEmpty(conv.m_from.m_itemData.m_shared.m_name)) continue;
                ItemDrop.ItemData item = inventory.GetItem(conv.m_from.m_itemData.m_shared.m_name);
                if (item != null && item.m_stack > 0) return item;
            }
            return null;
        }

        private bool IsItemAllowed(string itemName)
        {
            return GetItemConversion(itemName) != null;
        }

        /// <summary>
        /// Matches the name of the m_from GameObject, and the first matching entry wins.
        /// </summary>
        private ItemConversion GetItemConversion(string itemName)
        {
            if (string.IsNullOrEmpty(itemName) || m_conversion == null) return null;
            foreach (ItemConversion conv in m_conversion)
            {
                if (conv != null && conv.m_from != null && conv.m_from.gameObject != null && conv.m_from.gameObject.name == itemName) return conv;
            }
            return null;
        }

        /// <summary>
        /// Returns the first conversion whose biome flags share any bit with the given biome.
        /// </summary>
        private ItemConversion GetItemConversionByBiome(Heightmap.Biome biome)
        {
            if (m_conversion == null) return null;
            foreach (ItemConversion conv in m_conversion)
            {
                if (conv != null && (conv.m_biome & biome) != 0) return conv;
            }
            return null;
        }

        private bool CheckBiome(Heightmap.Biome biome)
        {
            // The biome is compared as a bit mask, so a conversion with m_biome 0 never matches.
            return (Heightmap.FindBiome(transform.position) & biome) != 0;
        }

        private Heightmap.Biome GetBiome()
        {
            return Heightmap.FindBiome(transform.position);
        }

        private int GetQueueSize()
        {
            // A negative stored count reads as 0, and so does an unavailable ZDO.
            return IsNetworkReady() ? Mathf.Max(0, m_nview.GetZDO().GetInt(ZDOVars.s_queued, 0)) : 0;
        }

        private string GetQueuedBait()
        {
            // Reads the head entry from ZDOVars.s_item0, or returns empty when the queue is empty.
            return GetQueueSize() > 0 ? m_nview.GetZDO().GetString(ZDOVars.s_item0, "") : string.Empty;
        }

        /// <summary>
        /// Appends at the current count. For a count of 2, it writes index 2 and sets the count to
        /// 3.
        /// </summary>
        private void QueueBait(string prefabName)
        {
            int index = GetQueueSize();
            m_nview.GetZDO().Set(QueuePrefix + index, prefabName);
            m_nview.GetZDO().Set(ZDOVars.s_queued, index + 1);
        }

        /// <summary>
        /// Shifts every entry down one slot. For a queue of A, B, C, the result is B, C, an emptied
        /// third slot, and a count of 2.
        /// </summary>
        private void RemoveOneBait()
        {
            int queueSize = GetQueueSize();
            if (queueSize <= 0) return;
            for (int i = 0; i < queueSize - 1; i++)
            {
                string next = m_nview.GetZDO().GetString(QueuePrefix + (i + 1), "");
                m_nview.GetZDO().Set(QueuePrefix + i, next);
            }
            m_nview.GetZDO().Set(QueuePrefix + (queueSize - 1), string.Empty);
            m_nview.GetZDO().Set(ZDOVars.s_queued, queueSize - 1);
        }

        /// <summary>
        /// Rebuilds the queue in order. It keeps entries the current conversions allow, up to
        /// m_maxOre, and refunds the other non-empty entries. Empty slots are dropped, which closes
        /// any gaps.
        /// </summary>
        private void MigrateLegacyQueue()
        {
            int queueSize = GetQueueSize();
            if (queueSize <= 0) return;
            List<string> valid = new List<string>();
            for (int i = 0; i < queueSize; i++)
            {
                string prefab = m_nview.GetZDO().GetString(QueuePrefix + i, "");
                if (!string.IsNullOrEmpty(prefab) && IsItemAllowed(prefab) && valid.Count < m_maxOre) valid.Add(prefab);
                else if (!string.IsNullOrEmpty(prefab)) RefundBait(prefab);
                m_nview.GetZDO().Set(QueuePrefix + i, string.Empty);
            }
            m_nview.GetZDO().Set(ZDOVars.s_queued, 0);
            foreach (string prefab in valid) QueueBait(prefab);
        }

        private void OnDestroyed()
        {
            // When the piece is destroyed, the owner drops every queued bait. It reads the head
            // before removing it so the right item is refunded.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
            while (GetQueueSize() > 0)
            {
                string bait = GetQueuedBait();
                RemoveOneBait();
                RefundBait(bait);
            }
        }

        /// <summary>
        /// Drops one bait above the trap with a small random offset and a random yaw. It looks up
        /// the prefab in ObjectDB first, then falls back to the conversion's source prefab.
        /// </summary>
        private void RefundBait(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName) || !KnownBaitPrefabNames.Contains(prefabName))
            {
                if (!string.IsNullOrEmpty(prefabName))
                    Debug.LogWarning("[TortaVel] FishnetTrap refused to refund non-bait prefab: " + prefabName);
                return;
            }

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            if (prefab == null)
            {
                ItemConversion conv = GetItemConversion(prefabName);
                prefab = conv != null && conv.m_from != null ? conv.m_from.gameObject : null;
            }
            if (prefab == null)
            {
                Debug.LogWarning("[TortaVel] Could not refund FishnetTrap bait: " + prefabName);
                return;
            }

            Vector3 position = transform.position + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.3f;
            GameObject instance = UnityEngine.Object.Instantiate(prefab, position, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
            ItemDrop drop = instance.GetComponent<ItemDrop>();
            if (drop != null)
            {
                // The stack is forced to 1 before OnCreateNew runs, so each refund returns exactly
                // one bait.
                drop.m_itemData.m_stack = 1;
                ItemDrop.OnCreateNew(instance);
            }
        }

        /// <summary>
        /// Removes container entries with a stack of zero or less whose prefab is a known fish
        /// output. It walks backwards so RemoveAt does not skip entries, and calls Changed only if
        /// something was removed.
        /// </summary>
        private void SanitizeInvalidFishStacks()
        {
            if (m_container == null || m_container.GetInventory() == null) return;
            bool changed = false;
            Inventory inventory = m_container.GetInventory();
            for (int i = inventory.m_inventory.Count - 1; i >= 0; i--)
            {
                ItemDrop.ItemData item = inventory.m_inventory[i];
                if (item == null || item.m_stack > 0 || item.m_dropPrefab == null) continue;
                if (IsKnownFishOutput(item.m_dropPrefab.name))
                {
                    inventory.m_inventory.RemoveAt(i);
                    changed = true;
                }
            }
            if (changed) inventory.Changed();
        }

        /// <summary>
        /// True when the name matches any conversion's m_to or any of its options.
        /// </summary>
        private bool IsKnownFishOutput(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName) || m_conversion == null) return false;
            foreach (ItemConversion conv in m_conversion)
            {
                if (conv == null) continue;
                if (conv.m_to != null && conv.m_to.gameObject != null && conv.m_to.gameObject.name == prefabName) return true;
                if (conv.m_options == null) continue;
                foreach (ItemDrop drop in conv.m_options)
                {
                    if (drop != null && drop.gameObject != null && drop.gameObject.name == prefabName) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The first call has no stored value, so it defaults to now and gives 0. Storing now on
        /// every call means each interval is counted once. Ticks that cannot form a valid date fall
        /// back to now, and a negative difference becomes 0.
        /// </summary>
        private double GetDeltaTime()
        {
            if (!IsNetworkReady() || ZNet.instance == null) return 0;
            DateTime now = ZNet.instance.GetTime();
            long storedTicks = m_nview.GetZDO().GetLong(ZDOVars.s_startTime, now.Ticks);
            DateTime then;
            try
            {
                then = new DateTime(storedTicks);
            }
            catch
            {
                then = now;
            }
            m_nview.GetZDO().Set(ZDOVars.s_startTime, now.Ticks);
            return Math.Max(0.0, (now - then).TotalSeconds);
        }

        private float GetBakeTimer()
        {
            return IsNetworkReady() ? m_nview.GetZDO().GetFloat(ZDOVars.s_bakeTimer, 0f) : 0f;
        }

        private void SetBakeTimer(float value)
        {
            // Negative values are stored as 0; the same applies in SetAccumulator.
            if (IsNetworkReady()) m_nview.GetZDO().Set(ZDOVars.s_bakeTimer, Mathf.Max(0f, value));
        }

        private float GetAccumulator()
        {
            return IsNetworkReady() ? m_nview.GetZDO().GetFloat(ZDOVars.s_accTime, 0f) : 0f;
        }

        private void SetAccumulator(float value)
        {
            if (IsNetworkReady()) m_nview.GetZDO().Set(ZDOVars.s_accTime, Mathf.Max(0f, value));
        }

        private bool IsNetworkReady()
        {
            return m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null;
        }

        /// <summary>
        /// The animation runs while any bait is queued, or for m_addOreAnimationDuration seconds
        /// after a local add.
        /// </summary>
        private void UpdateState()
        {
            bool hasBait = GetQueueSize() > 0;
            if (m_enabledObject != null) m_enabledObject.SetActive(hasBait);
            if (m_disabledObject != null) m_disabledObject.SetActive(!hasBait);
            if (m_haveOreObject != null) m_haveOreObject.SetActive(hasBait);
            if (m_noOreObject != null) m_noOreObject.SetActive(!hasBait);
            bool animating = hasBait || (m_addOreAnimationDuration > 0f && Time.time - m_addedOreTime < m_addOreAnimationDuration);
            SetAnimation(animating);
            SetNetState();
        }

        /// <summary>
        /// m_full shows only while bait is queued and the chest is under m_maxFish. At 50, "low"
        /// shows above 1 item, "mid" from 25, and "max" from 38.
        /// </summary>
        private void SetNetState()
        {
            if (m_full == null || m_container == null || m_container.GetInventory() == null) return;
            int fishCount = m_container.GetInventory().NrOfItemsIncludingStacks();
            m_full.SetActive(GetQueueSize() > 0 && fishCount < m_maxFish);
            SetChildActive(m_full.transform, "low", fishCount > 1);
            SetChildActive(m_full.transform, "mid", fishCount >= m_maxFish * 0.5f);
            SetChildActive(m_full.transform, "max", fishCount >= m_maxFish * 0.75f);
        }

        private static void SetChildActive(Transform root, string name, bool active)
        {
            if (root == null) return;
            Transform child = root.Find(name);
            if (child != null) child.gameObject.SetActive(active);
        }

        /// <summary>
        /// Skips animators on inactive objects and sets both the bool and the float parameter.
        /// </summary>
        private void SetAnimation(bool active)
        {
            if (m_animators == null) return;
            foreach (Animator anim in m_animators)
            {
                if (anim != null && anim.gameObject.activeInHierarchy)
                {
                    anim.SetBool("active", active);
                    anim.SetFloat("activef", active ? 1f : 0f);
                }
            }
        }

        /// <summary>
        /// Builds text such as "FishnetTrap (3/20) " followed by the use-key line, then localizes
        /// the $ tokens.
        /// </summary>
        private string OnHoverAddOre()
        {
            m_sb.Clear();
            m_sb.AppendFormat("{0} ({1}/{2}) ", m_name, GetQueueSize(), m_maxOre);
            m_sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] ");
            m_sb.Append(m_addOreTooltip);
            return Localization.instance.Localize(m_sb.ToString());
        }

        /// <summary>
        /// m_from is the bait, m_to is the default fish, m_options holds the alternative fish, and
        /// m_biome holds the biome flags that RollFish tests.
        /// </summary>
        [Serializable]
        public class ItemConversion
        {
            public Heightmap.Biome m_biome;
            public ItemDrop m_from;
            public ItemDrop m_to;
            public int m_seconds;
            public List<ItemDrop> m_options = new List<ItemDrop>();
        }
    }
}
