/*
 * Describes one ship upgrade: the ship type it belongs to, its functional type and decor style,
 * its description texts and the items it costs. It also checks whether an inventory holds enough
 * of those items.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TortaVel
{
    [Serializable]
    public class ShipExtension
    {
        [Serializable]
        public enum ShipType
        {
            Raft,
            Karve,
            Drakkar,
            Knarr,
            Holk,
            AshlandsDrakkar,
            Snekke
        }

        [Serializable]
        public enum ShipExtensionType
        {
            Inventory,
            Inventory2,
            Shelter,
            Health,
            Light,
            Anchor,
            PaintOne,
            Head,
            Oars,
            Ram,
            Ramp,
            ResistBlunt,
            ResistSlash,
            ResistPierce,
            Fishnet,
            Ropes,
            Armor,
            NamePlate,
            Other
        }

        [Serializable]
        public enum ExtensionDecorType
        {
            Default,
            One,
            Two,
            Three,
            Four,
            Five,
            Six,
            Seven,
            Eight,
            Nine
        }

        [Serializable]
        public class Requirement
        {
            /// <summary>
            /// Each entry costs m_amount of this item. CanCraft rejects the whole upgrade if any
            /// entry has no item, no shared data, no name, or an amount of 0 or less.
            /// </summary>
            public ItemDrop m_resItem;
            public int m_amount = 1;
        }

        [Tooltip("Ship type this upgrade belongs to")]
        public ShipType shipType;

        /// <summary>
        /// An empty list does not mean a free upgrade: CanCraft returns false for it.
        /// </summary>
        public List<Requirement> m_requirements = new List<Requirement>();

        [Tooltip("Functional upgrade type")]
        public ShipExtensionType type = ShipExtensionType.Other;

        [Tooltip("Style id for decorative upgrades")]
        public ExtensionDecorType decorType = ExtensionDecorType.Default;

        public string descriptionBase = string.Empty;
        public string descriptionGenerated = string.Empty;

        /// <summary>
        /// Totals the requirements and the inventory stacks by shared item name, then requires
        /// every requested total to be covered. A null inventory or an empty or null requirement
        /// list gives false.
        /// </summary>
        public bool CanCraft(Inventory inventory)
        {
            if (inventory == null || m_requirements == null || m_requirements.Count == 0)
            {
                return false;
            }

            var requested = new Dictionary<string, int>();
            foreach (Requirement req in m_requirements)
            {
                if (req == null || req.m_resItem == null || req.m_amount <= 0 ||
                    req.m_resItem.m_itemData == null || req.m_resItem.m_itemData.m_shared == null)
                {
                    return false;
                }

                string itemName = req.m_resItem.m_itemData.m_shared.m_name;
                if (string.IsNullOrEmpty(itemName))
                {
                    return false;
                }

                if (!requested.TryGetValue(itemName, out int currentAmount))
                {
                    currentAmount = 0;
                }

                // Duplicate entries add up: two Wood entries of 5 and 3 need 8 Wood in total.
                requested[itemName] = currentAmount + req.m_amount;
            }

            var available = new Dictionary<string, int>();
            // Stacks with the same name also add up, so stacks of 6 and 4 give 10 and meet that
            // need. Empty or unnamed stacks are ignored.
            foreach (ItemDrop.ItemData item in inventory.m_inventory)
            {
                if (item == null || item.m_stack <= 0 || item.m_shared == null ||
                    string.IsNullOrEmpty(item.m_shared.m_name))
                {
                    continue;
                }

                if (!available.TryGetValue(item.m_shared.m_name, out int currentAmount))
                {
                    currentAmount = 0;
                }

                available[item.m_shared.m_name] = currentAmount + item.m_stack;
            }

            // Only requested names are checked; other items in the inventory make no difference.
            foreach (KeyValuePair<string, int> required in requested)
            {
                if (!available.TryGetValue(required.Key, out int currentAmount) || currentAmount < required.Value)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
