// Plain stand-in of Valheim for building and running TortaVel here, not its code.
// Items, the item database, inventories, build pieces and recipes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps the item, recipe and status-effect lists that are set up on it and looks items up by the
/// stable hash of their name. It also models an inventory as a count of width times height slots,
/// where an item first fills open stacks of the same shared name and then takes new slots.
/// </summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateItemHashes();
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    /// <summary>Takes over the other database's items, recipes and status effects.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateItemHashes();
    }

    private void UpdateItemHashes()
    {
        m_itemByHash = new Dictionary<int, GameObject>();
        foreach (GameObject item in m_items)
        {
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        if (m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject item) && item != null) return item;
        return m_items.Find(x => x != null && x.name == name);
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_StatusEffects.Find(x => x != null && x.NameHash() == nameHash);
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>A freshly spawned item: its drop prefab is found by name when it has none.</summary>
    public static void OnCreateNew(GameObject go)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData.m_dropPrefab != null || ObjectDB.instance == null) return;
        drop.m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(go.name.Replace("(Clone)", string.Empty).Trim());
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            Material = 1, Shoulder = 16
        }

        /// <summary>One object per item type: copies of an item keep the same one.</summary>
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        [NonSerialized]
        public GameObject m_dropPrefab;

        /// <summary>A copy with its own stack and the same shared data.</summary>
        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public PieceTable m_buildPieces;
            public StatusEffect m_equipStatusEffect;
        }
    }
}

/// <summary>A grid of width x height slots, each holding one stack.</summary>
public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    private readonly int m_width;
    private readonly int m_height;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int NrOfItems() => m_inventory.Count;

    public int NrOfItemsIncludingStacks()
    {
        int total = 0;
        foreach (ItemDrop.ItemData item in m_inventory) total += item.m_stack;
        return total;
    }

    public int CountItems(string name)
    {
        int total = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name) total += item.m_stack;
        }
        return total;
    }

    public ItemDrop.ItemData GetItem(string name)
    {
        return m_inventory.Find(x => x.m_shared.m_name == name);
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        if (stack <= 0) stack = drop.m_itemData.m_stack;
        return FreeRoomFor(drop.m_itemData.m_shared) >= stack;
    }

    /// <summary>All or nothing: stacks onto existing stacks of the same item, then new slots.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0 || FreeRoomFor(drop.m_itemData.m_shared) < amount) return false;
        ItemDrop.ItemData template = drop.m_itemData.Clone();
        template.m_dropPrefab = prefab;
        template.m_stack = amount;
        Put(template);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Takes up to amount of the item with this shared name, across its stacks.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = false)
    {
        for (int i = 0; i < m_inventory.Count && amount > 0; i++)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0)
            {
                m_inventory.RemoveAt(i);
                i--;
            }
        }
        Changed();
    }

    public void Changed()
    {
        m_onChanged?.Invoke();
    }

    private int FreeRoomFor(ItemDrop.ItemData.SharedData shared)
    {
        int maxStack = Math.Max(1, shared.m_maxStackSize);
        // Free room is counted only from how many slots are left, because this stub gives items no
        // grid position, unlike the game, where each item sits in its own cell of the inventory
        // grid.
        int room = Math.Max(0, m_width * m_height - m_inventory.Count) * maxStack;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == shared.m_name) room += Math.Max(0, maxStack - item.m_stack);
        }
        return room;
    }

    /// <summary>Spreads item's stack over existing stacks and new slots; the room was checked.</summary>
    private void Put(ItemDrop.ItemData item)
    {
        int maxStack = Math.Max(1, item.m_shared.m_maxStackSize);
        int left = item.m_stack;
        foreach (ItemDrop.ItemData existing in m_inventory)
        {
            if (left <= 0) break;
            if (existing.m_shared.m_name != item.m_shared.m_name || existing.m_stack >= maxStack) continue;
            int add = Math.Min(left, maxStack - existing.m_stack);
            existing.m_stack += add;
            left -= add;
        }
        bool itemUsed = false;
        while (left > 0)
        {
            ItemDrop.ItemData slot = itemUsed ? item.Clone() : item;
            itemUsed = true;
            slot.m_stack = Math.Min(left, maxStack);
            left -= slot.m_stack;
            m_inventory.Add(slot);
        }
        Changed();
    }
}

public class Piece : MonoBehaviour
{
    public enum ComfortGroup { Chair = 4 }

    /// <summary>Int-backed flags; the plugin reads and writes the raw bits.</summary>
    [Flags]
    public enum UsageTagFlags : int { }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public bool m_canBeRemoved = true;
    public UsageTagFlags m_usage;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
