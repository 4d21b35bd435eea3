// Plain stand-in of Valheim for building and running TortaVel here, not its code.
// Containers, switches, effects, wards and other piece components.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public GameObject m_destroyedLootPrefab;
    public ZNetView m_rootObjectOverride;

    private Inventory m_inventory;
    private bool m_inUse;

    /// <summary>Created on first use with m_width x m_height slots.</summary>
    public Inventory GetInventory()
    {
        if (m_inventory == null) m_inventory = new Inventory(m_name, null, m_width, m_height);
        return m_inventory;
    }

    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
    }
}

public class Switch : MonoBehaviour, Interactable, Hoverable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();

    [NonSerialized]
    public Callback m_onUse;
    [NonSerialized]
    public TooltipCallback m_onHover;
    public string m_name = "";
    public string m_hoverText = "";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return m_onUse != null && m_onUse(this, user, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return m_onUse != null && m_onUse(this, user, item);
    }

    public string GetHoverText() => m_onHover != null ? m_onHover() : m_hoverText;

    public string GetHoverName() => m_name;
}

/// <summary>Effects (sounds, particles) spawned at a point.</summary>
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>An instance of each enabled prefab at basePos (under baseParent when given).</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            created.Add(baseParent != null
                ? UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot, baseParent)
                : UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot));
        }
        return created.ToArray();
    }
}

public class PrivateArea : MonoBehaviour
{
    public EffectList m_activateEffect = new EffectList();
    public EffectList m_deactivateEffect = new EffectList();
    public GameObject m_connectEffect;
}

public class GuidePoint : MonoBehaviour
{
    public GameObject m_ravenPrefab;
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
}

public class Smelter : MonoBehaviour
{
}

public class Fireplace : MonoBehaviour
{
    public ItemDrop m_fuelItem;
}

public class ItemStyle : MonoBehaviour
{
    /// <summary>Stand-in's own: the style last set by Setup (-1 before any).</summary>
    public int LastStyle = -1;

    public void Setup(int style)
    {
        LastStyle = style;
    }
}

public class InstanceRenderer : MonoBehaviour
{
    public Material m_material;
}
