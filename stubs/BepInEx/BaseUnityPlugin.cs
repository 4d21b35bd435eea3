// Plain stand-in of BepInEx for building and running TortaVel here, not its code.
// The plugin base class, its attribute, the folders and the log source.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public string Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public static class Paths
    {
        /// <summary>Where plugins' .cfg files go.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    /// <summary>A plugin: its config file and log source come from its [BepInPlugin].</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BepInPlugin Info { get; }
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            string guid = Info != null ? Info.GUID : GetType().FullName;
            Logger = new ManualLogSource(Info != null ? Info.Name : GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), true, Info);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes "[Level  :Source] message" lines through Unity's Debug log.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Debug.Log(Line("Info", data));
        public void LogWarning(object data) => Debug.LogWarning(Line("Warning", data));
        public void LogError(object data) => Debug.LogError(Line("Error", data));

        private string Line(string level, object data) => "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
    }
}
