/*
 * Checks that the plugin starts through the host with its config entries, load message and Harmony
 * patches in place, and that destroying it removes every patch it owns. With the embedded bundle
 * lookup redirected to an unknown name, loading logs an error and leaves no patch behind.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TortaVel.Tests
{
    public class StartTests : PluginWorld
    {
        [Fact]
        public void PluginStartsThroughTheHost()
        {
            StartGame();
            string config = File.ReadAllText(Plugin.Config.ConfigFilePath);
            Assert.Contains("Lock Configuration = 1", config);
            Assert.Contains("Allow Ships To Be Destroyed Using Hammer = true", config);
            Assert.Contains("SchematicKarveLights = ", config);
            Assert.Contains("[TortaVel] Loaded 1.8.4.", StandIn.Log);
            // Each patched method becomes "DeclaringType.Name" plus "." plus method name, so the
            // targets below compare by short type name.
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            foreach (string target in new[] { "FejdStartup.Start", "ZNetScene.Awake", "ObjectDB.Awake", "ObjectDB.CopyOtherDB", "SEMan.AddStatusEffect", "AudioMan.Awake", "Ship.CustomFixedUpdate" })
                Assert.Contains(target, patched);
        }

        [Fact]
        public void OnDestroyUnpatchesAndAMissingBundleInstallsNoPatch()
        {
            Object.Destroy(Plugin.gameObject);
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Launch.PluginGUID));
            // The resource lookup is pointed at a name the plugin doesn't embed.
            var test = new Harmony("tests.missing-bundle");
            // A separate Harmony id lets the finally block remove only this prefix and leave any
            // other patches alone.
            test.Patch(AccessTools.Method(typeof(Launch), nameof(Launch.GetAssetBundleFromResources)), prefix: new HarmonyMethod(typeof(StartTests), nameof(MissingName)));
            try
            {
                TortaVel.Example.GameHost.LoadPlugins(typeof(Launch).Assembly.Location, GameRoot);
                Assert.Contains("Error: [TortaVel] Embedded asset bundle not found: missing", StandIn.Log);
                Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Launch.PluginGUID));
            }
            finally { test.UnpatchAll(test.Id); }
        }

        /// <summary>
        /// Harmony injects arguments by parameter name, so "filename" must match the patched
        /// method's parameter; the void prefix rewrites it, and the original still runs.
        /// </summary>
        private static void MissingName(ref string filename) => filename = "missing";
    }
}
