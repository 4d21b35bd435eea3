// Plain stand-in of Valheim for building and running TortaVel here, not its code.
// The network part: there is one peer here, which is the server and owns every object, so an RPC
// to everybody or to the owner runs its handler on this peer right away.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    /// <summary>The one peer's id, passed as the sender of every RPC.</summary>
    public const long LocalPeerID = 1;

    public static ZNet instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    public DateTime GetTime()
    {
        return StandIn.Epoch.AddSeconds(StandIn.Now);
    }

    public bool IsDedicated() => false;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;

    private ZDO m_zdo;
    private bool m_destroyed;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        if (m_zdo == null) m_zdo = new ZDO();
    }

    private void OnDestroy()
    {
        m_destroyed = true;
        m_zdo = null;
    }

    public ZDO GetZDO()
    {
        if (m_zdo == null && !m_destroyed) m_zdo = new ZDO();
        return m_zdo;
    }

    public bool IsValid() => m_zdo != null && !m_destroyed;

    public bool IsOwner() => true;

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;

    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;

    /// <summary>To the owner, which is this peer.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        HandleRPC(method, parameters);
    }

    /// <summary>To one peer or to everybody; either way this peer is the only one.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        HandleRPC(method, parameters);
    }

    private void HandleRPC(string method, object[] parameters)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) return;
        Type[] types = f.GetType().GetGenericArguments();
        object[] args = new object[types.Length];
        args[0] = ZNet.LocalPeerID;
        for (int i = 1; i < types.Length; i++)
        {
            object value = parameters != null && i - 1 < parameters.Length ? parameters[i - 1] : null;
            args[i] = ConvertArgument(value, types[i]);
        }
        try
        {
            f.DynamicInvoke(args);
        }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
        }
    }

    private static object ConvertArgument(object value, Type type)
    {
        if (value == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (type.IsInstanceOfType(value)) return value;
        return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// An object's stored values, by int key; a string key is hashed with GetStableHashCode, so both
/// forms reach the same value. As in the game, each value type has its own table and a bool is
/// kept as an int 1 / 0.
/// </summary>
public class ZDO
{
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, string value) => m_strings[hash] = value;

    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;

    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
}

/// <summary>The game's ZDO keys; each is the stable hash of the name without "s_".</summary>
public static class ZDOVars
{
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_item0 = "item0".GetStableHashCode();
    public static readonly int s_startTime = "startTime".GetStableHashCode();
    public static readonly int s_bakeTimer = "bakeTimer".GetStableHashCode();
    public static readonly int s_accTime = "accTime".GetStableHashCode();
}
