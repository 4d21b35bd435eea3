// Plain stand-in of Valheim for building and running TortaVel here, not its code.
// The title screen, audio, text, localization and the world's biomes.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class FejdStartup : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;

    public AudioMixer m_masterMixer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        // The game's mixer is an asset; here one is made when none was set.
        if (m_masterMixer == null) m_masterMixer = new AudioMixer { name = "Mixer" };
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }
}

public class Localization
{
    private static Localization s_instance;

    public static Localization instance
    {
        get
        {
            if (s_instance == null) s_instance = new Localization();
            return s_instance;
        }
    }

    /// <summary>Here every text is shown as it is.</summary>
    public string Localize(string text) => text;

    internal static void Clear()
    {
        s_instance = null;
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    /// <summary>The open request: who gets the text and its character limit.</summary>
    public TextReceiver m_queuedSign;
    public int m_charLimit;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    /// <summary>Opens the text dialog for sign.</summary>
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_charLimit = charLimit;
    }

    /// <summary>Stand-in's own: the dialog's OK with this text; it goes to the waiting receiver.</summary>
    public void SetText(string text)
    {
        TextReceiver sign = m_queuedSign;
        m_queuedSign = null;
        if (sign != null) sign.SetText(text);
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    /// <summary>Stand-in's own: there is no terrain here, so every point is in this biome.</summary>
    public static Biome CurrentBiome = Biome.Meadows;

    public static Biome FindBiome(Vector3 point) => CurrentBiome;
}
