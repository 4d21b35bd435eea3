/*
 * Holds serializable data for one ship upgrade: its ship type, functional type, decorative style,
 * resource requirements and description strings. CanCraft sums the required amounts and the
 * inventory's stacks by shared item name, then checks that every requirement is covered; it
 * removes nothing.
 */
using System.Collections.Generic;

namespace TortaVel;

[System.Serializable]
public class ShipExtension
{
    [System.Serializable]
    public enum ShipType
    {
        Raft, Karve, Drakkar, Knarr, Holk,
        AshlandsDrakkar, Snekke
    }

    [System.Serializable]
    public enum ExtensionDecorType
    {
        Default, One, Two, Three, Four,
        Five, Six, Seven, Eight, Nine
    }

    [System.Serializable]
    public enum ShipExtensionType
    {
        Inventory, Inventory2, Shelter, Health, Light, Anchor, PaintOne,
        Head, Oars, Ram, Ramp, ResistBlunt, ResistSlash, ResistPierce,
        Fishnet, Ropes, Armor, NamePlate, Other
    }

    [System.Serializable]
    public class Requirement
    {
        public ItemDrop? m_resItem;
        public int m_amount = 1;
    }

    [UnityEngine.TooltipAttribute("Ship type this upgrade belongs to")]
    public ShipType shipType;

    [UnityEngine.TooltipAttribute("Functional upgrade type")]
    public ShipExtensionType type = ShipExtensionType.Other;

    [UnityEngine.TooltipAttribute("Style id for decorative upgrades")]
    public ExtensionDecorType decorType = ExtensionDecorType.Default;
    public List<Requirement>? m_requirements = new();

    public string descriptionBase = string.Empty;
    public string descriptionGenerated = string.Empty;

    public bool CanCraft(Inventory? inventory)
    {
        // An empty requirement list counts as uncraftable rather than free.
        if (inventory == null || m_requirements == null || m_requirements.Count == 0)
        {
            return false;
        }

        Dictionary<string, int> required = new();
        foreach (Requirement req in m_requirements)
        {
            // A single malformed requirement fails the whole check instead of being skipped.
            if (req == null || req.m_resItem == null || req.m_amount <= 0 || req.m_resItem.m_itemData == null || req.m_resItem.m_itemData.m_shared == null)
            {
                return false;
            }

            string itemName = req.m_resItem.m_itemData.m_shared.m_name;
            if (string.IsNullOrEmpty(itemName))
            {
                return false;
            }

            // Entries for the same item add up: two entries of 5 for one item require 10.
            required.TryGetValue(itemName, out int current);
            required[itemName] = current + req.m_amount;
        }

        Dictionary<string, int> available = new();
        // Stacks of the same name across slots combine: stacks of 4 and 7 give 11 available.
        foreach (ItemDrop.ItemData item in inventory.m_inventory)
        {
            if (item == null || item.m_stack <= 0 || item.m_shared == null || string.IsNullOrEmpty(item.m_shared.m_name))
            {
                continue;
            }

            available.TryGetValue(item.m_shared.m_name, out int current);
            available[item.m_shared.m_name] = current + item.m_stack;
        }

        foreach (KeyValuePair<string, int> kvp in required)
        {
            // An item missing from the inventory, or held in too small a total, fails the check.
            if (!available.TryGetValue(kvp.Key, out int amount) || amount < kvp.Value)
            {
                return false;
            }
        }

        return true;
    }
}
