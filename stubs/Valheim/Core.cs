// Plain stand-in of Valheim for building and running TortaVel here, not its code.
// Small helpers of the game: the stable string hash, ZLog, Utils, and the stand-in's own reset of
// the game's statics when StandIn.Reset runs.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// The game's stable string hash: two interleaved djb2-style chains seeded 5381, one over the
    /// even and one over the odd characters, combined as num + num2 * 1566083941 (wrapping).
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int num = 5381;
            int num2 = num;
            for (int i = 0; i < str.Length; i += 2)
            {
                num = ((num << 5) + num) ^ str[i];
                if (i == str.Length - 1)
                {
                    break;
                }
                num2 = ((num2 << 5) + num2) ^ str[i + 1];
            }
            return num + num2 * 1566083941;
        }
    }
}

public class ZLog
{
    public static void Log(object o)
    {
        Debug.Log(o);
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }
}

/// <summary>
/// Stand-in's own: clears the game's statics when StandIn.Reset runs (subscribed when this
/// assembly loads), so one test's objects never leak into the next.
/// </summary>
public static class ValheimStandIn
{
    [ModuleInitializer]
    internal static void Init()
    {
        StandIn.Resetting += Reset;
    }

    public static void Reset()
    {
        ZNetScene.instance = null;
        ObjectDB.instance = null;
        ZNet.instance = null;
        AudioMan.instance = null;
        TextInput.instance = null;
        Player.m_localPlayer = null;
        Localization.Clear();
        Heightmap.CurrentBiome = Heightmap.Biome.Meadows;
    }
}

namespace System.Runtime.CompilerServices
{
    // netstandard2.1 lacks this attribute; the compiler only needs its name.
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
