// Plain stand-in of Unity's UnityEngine for building and running TortaVel here, not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Writes to StandIn.Log and Console.Out.</summary>
    public class Debug
    {
        public static void Log(object message) { StandIn.Write(Text(message)); }
        public static void LogWarning(object message) { StandIn.Write("Warning: " + Text(message)); }
        public static void LogError(object message) { StandIn.Write("Error: " + Text(message)); }

        private static string Text(object message) { return message is null ? "Null" : message.ToString(); }
    }

    /// <summary>Reads the StandIn clock.</summary>
    public class Time
    {
        public static float time => (float)StandIn.Now;
        public static float fixedDeltaTime => StandIn.deltaTime;
    }

    public class Resources
    {
        /// <summary>Every existing (not destroyed) object of type T, live and asset.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> result = new List<T>();
            foreach (Object o in StandIn.objects)
                if (o is T t && !o.destroyed) result.Add(t);
            return result.ToArray();
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>A live object's scene is valid and loaded; an asset's (or a destroyed object's) is not.</summary>
    public struct Scene
    {
        private readonly bool valid;

        internal Scene(bool valid) { this.valid = valid; }

        public bool IsValid() { return valid; }
        public bool isLoaded => valid;
    }
}

namespace UnityEngine.Audio
{
    /// <summary>A mixer with only its root group, "Master"; its own output group is empty, as a top-level mixer's is.</summary>
    public class AudioMixer : Object
    {
        private readonly AudioMixerGroup master = new AudioMixerGroup { name = "Master" };

        public AudioMixerGroup[] FindMatchingGroups(string subPath) => master.name.StartsWith(subPath, System.StringComparison.Ordinal) ? new[] { master } : new AudioMixerGroup[0];
    }

    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}

namespace TMPro
{
    // Only the namespace is needed (`using TMPro;`).
    internal static class TMProPlaceholder
    {
    }
}
