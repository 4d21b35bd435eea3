using System;
using System.Collections.Generic;
using UnityEngine;

namespace Brivovel.Shared
{
    /// <summary>
    /// Routes every AudioSource under a plugin's prefabs to the game's master mixer group, so the
    /// game's volume settings apply to them. The prefabs are collected at plugin start, before the
    /// game's AudioMan exists, and routed when AudioMan wakes.
    /// </summary>
    internal static class AudioRoutingService
    {
        private static readonly List<GameObject> Prefabs = new List<GameObject>();
        private static Action<string> logInfo;
        private static Action<string> logWarning;
        private static Action<string> logError;

        /// <summary>When set, each collected prefab and each routed source is logged.</summary>
        internal static bool DebugLogging { get; set; }

        internal static void ConfigureLogging(Action<string> info, Action<string> warning, Action<string> error)
        {
            logInfo = info;
            logWarning = warning;
            logError = error;
        }

        /// <summary>
        /// Replaces the kept prefabs with the given ones; null entries and repeats are skipped.
        /// </summary>
        internal static void Process(IEnumerable<GameObject> prefabs)
        {
            Prefabs.Clear();
            if (prefabs == null)
            {
                logWarning?.Invoke("No prefabs given; nothing will be routed.");
                return;
            }
            foreach (GameObject prefab in prefabs)
            {
                if (prefab == null || Prefabs.Contains(prefab)) continue;
                Prefabs.Add(prefab);
                if (DebugLogging) logInfo?.Invoke("Collected " + prefab.name + ".");
            }
            if (DebugLogging) logInfo?.Invoke("Collected " + Prefabs.Count + " prefab(s) for audio routing.");
        }

        /// <summary>
        /// Called from the AudioMan.Awake postfix. Inactive children are included, so sources that
        /// are switched on later are routed too. A failure is logged and never thrown into the
        /// game's Awake.
        /// </summary>
        internal static void OnAudioManAwake(AudioMan audioMan)
        {
            if (audioMan == null || audioMan.m_masterMixer == null)
            {
                logWarning?.Invoke("AudioMan has no master mixer; plugin audio keeps its own output.");
                return;
            }
            try
            {
                // The mixer's root group is "Master"; the mixer's own outputAudioMixerGroup is empty.
                var group = audioMan.m_masterMixer.FindMatchingGroups("Master")[0];
                int routed = 0;
                foreach (GameObject prefab in Prefabs)
                {
                    // A prefab destroyed since Process compares equal to null and is skipped.
                    if (prefab == null) continue;
                    foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
                    {
                        if (source == null) continue;
                        source.outputAudioMixerGroup = group;
                        routed++;
                        if (DebugLogging) logInfo?.Invoke("Routed " + prefab.name + "/" + source.gameObject.name + ".");
                    }
                }
                logInfo?.Invoke("Routed " + routed + " audio source(s) to the game's mixer.");
            }
            catch (Exception ex)
            {
                logError?.Invoke("Audio routing failed: " + ex.Message);
            }
        }
    }
}
