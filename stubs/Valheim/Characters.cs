// Plain stand-in of Valheim for building and running TortaVel here, not its code.
// Characters, the player, status effects and the on-screen message type.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    /// <summary>Stand-in's own: the last message shown to this character, and where.</summary>
    public string LastMessage;
    public MessageHud.MessageType LastMessageType;

    private SEMan m_seman;

    public SEMan GetSEMan()
    {
        if (m_seman == null) m_seman = new SEMan(this, GetComponent<ZNetView>());
        return m_seman;
    }

    /// <summary>Shows a message on the HUD; here it is kept in LastMessage and logged.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        LastMessageType = type;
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
    public enum MessageType { TopLeft = 1, Center = 2 }
}

/// <summary>A character's active status effects, known by the hash of the effect's name.</summary>
public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;
    private readonly ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_statusEffects.Find(x => x != null && x.NameHash() == nameHash);
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    /// <summary>
    /// Adds a copy of the ObjectDB effect with this name hash, or returns the one already active
    /// (its time reset when asked). Null when ObjectDB has no such effect.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short worldLevel = 0)
    {
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime) existing.m_time = 0f;
            return existing;
        }
        StatusEffect prototype = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (prototype == null) return null;
        StatusEffect effect = UnityEngine.Object.Instantiate(prototype);
        effect.name = prototype.name;
        effect.m_character = m_character;
        effect.m_time = 0f;
        m_statusEffects.Add(effect);
        return effect;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        if (effect == null) return false;
        m_statusEffects.Remove(effect);
        return true;
    }

    /// <summary>Advances every active effect by dt.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray()) effect.UpdateStatusEffect(dt);
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public Character m_character;
    /// <summary>Seconds the effect has been active.</summary>
    public float m_time;

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public int NameHash() => name.GetStableHashCode();
}
