using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using TortaVel;
using TortaVel.Example;
using UnityEngine;
using Xunit;

// Harmony patches and the plugin's statics are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TortaVel.Tests
{
    /// <summary>
    /// Each test gets a fresh stand-in world: the plugin loaded through the example's host, then,
    /// after the test has given the bundle's blank placeholders what its job needs, the game woken.
    /// The config folder is one per run, because ModConfig binds its entries once per process.
    /// </summary>
    public abstract class PluginWorld : IDisposable
    {
        public static readonly string GameRoot = Path.Combine(Path.GetTempPath(), "tortavel-tests-" + Environment.ProcessId);
        protected Launch Plugin;
        protected List<GameObject> GamePrefabs;

        protected PluginWorld()
        {
            StandIn.Reset();
            StandIn.ThrowOnException = true;
            Plugin = (Launch)GameHost.LoadPlugins(typeof(Launch).Assembly.Location, GameRoot).Single();
        }

        public void Dispose()
        {
            StandIn.ThrowOnException = false;
            StandIn.Reset();
        }

        /// <summary>Wakes the title screen, ZNetScene, ObjectDB and AudioMan around the loaded plugin.</summary>
        protected void StartGame(params GameObject[] moreGamePrefabs) => GamePrefabs = GameHost.StartGame(moreGamePrefabs);

        protected static GameObject Prefab(string name) => ZNetScene.instance.m_prefabs.Find(p => p != null && p.name == name);

        private static Action<AssetBundle> fillBundle;

        private static void FillBundle(AssetBundle __result)
        {
            if (__result != null) fillBundle?.Invoke(__result);
        }

        /// <summary>
        /// Loads the plugin again, its bundle's prefabs holding from the start what fill gives them
        /// (by path under the bundle's base folder), as the real bundle's prefabs do when Awake reads them.
        /// </summary>
        protected void ReloadPluginWithBundle(Action<Func<string, GameObject>> fill)
        {
            UnityEngine.Object.Destroy(Plugin.gameObject);
            var hook = new Harmony("tests.bundle-content");
            hook.Patch(AccessTools.Method(typeof(Launch), nameof(Launch.GetAssetBundleFromResources)), postfix: new HarmonyMethod(typeof(PluginWorld), nameof(FillBundle)));
            fillBundle = bundle => fill(path => bundle.LoadAsset<GameObject>("Assets/custom/tortavel/" + path));
            try { Plugin = (Launch)GameHost.LoadPlugins(typeof(Launch).Assembly.Location, GameRoot).Single(); }
            finally { hook.UnpatchAll(hook.Id); fillBundle = null; }
        }

        /// <summary>A loaded schematic placeholder by name.</summary>
        protected static GameObject Scroll(string name) => Launch.scrolls.Find(s => s.name == name);

        /// <summary>Gives a bundle placeholder an ItemDrop, as the real schematic or item prefab has.</summary>
        protected static ItemDrop GiveItemDrop(GameObject placeholder)
        {
            ItemDrop drop = placeholder.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + placeholder.name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_maxStackSize = 20;
            return drop;
        }

        protected static GameObject Child(GameObject parent, string path)
        {
            GameObject current = parent;
            foreach (string name in path.Split('/'))
            {
                Transform found = current.transform.Find(name);
                current = found != null ? found.gameObject : GameHost.Child(current, name);
            }
            return current;
        }

        protected static GameObject Spawn(GameObject prefab) => UnityEngine.Object.Instantiate(prefab);

        protected static Player SpawnPlayer()
        {
            var go = new GameObject("Player");
            return go.AddComponent<Player>();
        }
    }
}
