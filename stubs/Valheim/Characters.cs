// Plain stand-in of Valheim for building and running TortaVel here, not its code.
// Characters, the player, status effects and the on-screen message type.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    /// <summary>Stand-in's own: the last message shown to this character.</summary>
    public string LastMessage;

    private SEMan m_seman;

    public SEMan GetSEMan()
    {
        if (m_seman == null) m_seman = new SEMan(this, GetComponent<ZNetView>());
        return m_seman;
    }

    /// <summary>Shows a message on the HUD; here it is kept in LastMessage and logged.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        LastMessage = msg;
        Debug.Log("[Message " + type + "] " + msg);
    }
}

public class Humanoid : Character
{
    private Inventory m_inventory;

    public Inventory GetInventory()
    {
        if (m_inventory == null) m_inventory = new Inventory("Inventory", null, 8, 4);
        return m_inventory;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private void Awake()
    {
        m_localPlayer = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center = 2 }
}

/// <summary>A character's active status effects, known by the hash of the effect's name.</summary>
public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_statusEffects.Find(x => x != null && x.NameHash() == nameHash);
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    /// <summary>
    /// Adds a copy of the ObjectDB effect with this name hash, or returns the one already active.
    /// Null when ObjectDB has no such effect.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short worldLevel = 0)
    {
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null) return existing;
        StatusEffect prototype = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (prototype == null) return null;
        StatusEffect effect = UnityEngine.Object.Instantiate(prototype);
        effect.name = prototype.name;
        m_statusEffects.Add(effect);
        return effect;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;

    public virtual void UpdateStatusEffect(float dt)
    {
    }

    public int NameHash() => name.GetStableHashCode();
}
