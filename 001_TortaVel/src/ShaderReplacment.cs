/*
 * Swaps placeholder shaders on prefab materials for real loaded shaders at runtime. Nothing runs
 * when IsDedicatedServer reports a dedicated server. Replace walks a prefab's renderers and
 * registers each shared material whose shader name starts with "Brivovel/", snapshotting its
 * property values before anything changes. RunMaterialFix later maps each recorded dummy name to
 * an ordered list of candidate target names and resolves each name to one loaded Shader by
 * weighing references from materials, scene renderers and Shader.Find. It then switches the
 * shader, copies compatible property values back and resets render state to the target's own
 * defaults. All state is static and shared between calls: registration tables, a name-to-shader
 * cache, explicit overrides that bypass evidence, and a version counter that lets RunMaterialFix
 * return early when nothing new was registered and the last run left nothing unresolved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace TortaVel
{
    public static class ShaderReplacment
    {
        /// <summary>
        /// Each prefab accepted by Replace, in arrival order, after its instance ID passed the
        /// duplicate check; cleared only by ClearRegisteredMaterials.
        /// </summary>
        public static readonly List<GameObject> prefabsToReplaceShader = new List<GameObject>();
        /// <summary>
        /// Each distinct non-null material found on registered prefabs, whatever its shader; this
        /// is the repair queue when optimizeRepairCandidateTracking is off.
        /// </summary>
        public static readonly List<Material> materialsInPrefabs = new List<Material>();
        /// <summary>
        /// Shaders resolved into the cache or registered as overrides, kept free of duplicate
        /// references by AddPublicShaderReference and rebuilt from scratch by RefreshShaderCache.
        /// </summary>
        public static readonly List<Shader> shaders = new List<Shader>();

        // ===== Debug/config =====
        public static bool debug = false;
        /// <summary>
        /// When set, the first replacement of each dummy-to-target pair runs
        /// AnalyseShaderDifferences and logs how the two property sets compare.
        /// </summary>
        public static bool debugShaderDifferences = false;
        /// <summary>
        /// Adds one log line per property that only the target shader declares; these lines still
        /// count toward the per-pair log limit.
        /// </summary>
        public static bool debugTargetOnlyProperties = false;
        /// <summary>
        /// Logs the full candidate table whenever more than one shader instance is found under a
        /// target name, even with debug off.
        /// </summary>
        public static bool debugShaderCollisions = false;
        /// <summary>
        /// Cap on individual difference log lines for one shader pair; zero or less suppresses
        /// them, while the per-pair summary line is still written.
        /// </summary>
        public static int maxDifferenceLogsPerShaderPair = 20;
        /// <summary>
        /// When true, RunMaterialFix walks only RepairCandidateMaterials, the materials that were
        /// on a dummy shader when first registered, instead of every collected material.
        /// </summary>
        public static bool optimizeRepairCandidateTracking = true;
        /// <summary>
        /// Cutoff written to strict-cutout materials whose snapshot has no usable _Cutoff; clamped
        /// to 0..1 at use, and a value at or below MeaningfulFloatEpsilon turns the write off.
        /// </summary>
        public static float fallbackCutoff = 0.5f;
        /// <summary>
        /// Threshold below which a float, a colour channel or a vector length counts as zero.
        /// </summary>
        private const float MeaningfulFloatEpsilon = 0.0001f;

        // Explicit trusted shader providers, kept separate from ordinary loaded-shader discovery.
        private static readonly Dictionary<string, Shader> ShaderCache = new Dictionary<string, Shader>(StringComparer.Ordinal);
        /// <summary>
        /// Overrides keyed by trimmed shader name; they take precedence over evidence in
        /// GetShaderByName, ResolveShaderByEvidence and IsUsableTargetShader, and survive both
        /// RefreshShaderCache and ClearRegisteredMaterials.
        /// </summary>
        private static readonly Dictionary<string, Shader> TrustedShaderOverrides = new Dictionary<string, Shader>(StringComparer.Ordinal);
        /// <summary>
        /// Per target name, every candidate from the latest ResolveShaderByEvidence call, sorted by
        /// descending score.
        /// </summary>
        private static readonly Dictionary<string, List<ShaderEvidence>> LastShaderEvidence = new Dictionary<string, List<ShaderEvidence>>(StringComparer.Ordinal);
        /// <summary>
        /// Reference-identity set of registered materials; BuildEvidenceSnapshot also skips these
        /// when counting references, so a material already moved onto a target does not count as
        /// evidence for that target.
        /// </summary>
        private static readonly HashSet<Material> RegisteredMaterials = new HashSet<Material>(MaterialReferenceComparer.Instance);
        /// <summary>
        /// Subset of materialsInPrefabs whose shader was a dummy at registration time.
        /// </summary>
        private static readonly List<Material> RepairCandidateMaterials = new List<Material>();
        /// <summary>
        /// Instance IDs of prefabs already passed to Replace, so a second call for the same object
        /// returns at once.
        /// </summary>
        private static readonly HashSet<int> RegisteredPrefabInstanceIds = new HashSet<int>();
        /// <summary>
        /// Per material, the dummy shader name and property snapshot taken before any swap; kept
        /// after the swap so later runs still know which dummy the material came from.
        /// </summary>
        private static readonly Dictionary<Material, MaterialRegistration> MaterialRegistrations = new Dictionary<Material, MaterialRegistration>(MaterialReferenceComparer.Instance);
        /// <summary>
        /// Materials whose latest repair pass succeeded; an entry is removed again when resolution
        /// or application fails for it.
        /// </summary>
        private static readonly HashSet<Material> SuccessfullyProcessedMaterials = new HashSet<Material>(MaterialReferenceComparer.Instance);
        /// <summary>
        /// "dummy -&gt; target" signatures already analysed, so each pair is analysed once until
        /// the set is cleared.
        /// </summary>
        private static readonly HashSet<string> AnalysedShaderPairs = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Bumped whenever a registration adds repair work or the queue mode changes; compared with
        /// LastCompletedRegistrationVersion to skip redundant runs.
        /// </summary>
        private static int MaterialRegistrationVersion;
        /// <summary>
        /// Version recorded by the last run that resolved everything; -1 forces the next
        /// RunMaterialFix to do its work.
        /// </summary>
        private static int LastCompletedRegistrationVersion = -1;
        /// <summary>
        /// True while the previous run left a missing shader or an invalid entry; starts true so
        /// the first run always executes.
        /// </summary>
        private static bool HasUnresolvedRegisteredMaterials = true;
        /// <summary>
        /// Snapshot built by the latest RefreshShaderCache; set to null by the force and clear
        /// paths.
        /// </summary>
        private static ShaderEvidenceSnapshot CurrentEvidenceSnapshot;
        /// <summary>
        /// Accumulated Stopwatch ticks spent collecting materials inside Replace.
        /// </summary>
        private static long MaterialCollectionStopwatchTicks;

        /// <summary>
        /// Target shaders whose materials get the _Cutoff and render-queue repair in
        /// RepairStrictCutoutState; matched on the exact shader name.
        /// </summary>
        private static readonly HashSet<string> StrictCutoutShaderNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "Custom/Grass",
            "Custom/Vegetation"
        };

        /// <summary>
        /// Float properties that set blending, depth, culling and alpha clipping; their values come
        /// from the target shader's defaults and are never copied from the dummy snapshot.
        /// </summary>
        private static readonly HashSet<string> ProtectedRenderStateProperties = new HashSet<string>(StringComparer.Ordinal)
        {
            "_Mode",
            "_Surface",
            "_Blend",
            "_BlendOp",
            "_SrcBlend",
            "_DstBlend",
            "_ZWrite",
            "_ZTest",
            "_ZClip",
            "_Cull",
            "_CullMode",
            "_AlphaClip",
            "_AlphaClipThreshold",
            "_AlphaToMask",
            "_QueueOffset",
            "_QueueControl"
        };

        /// <summary>
        /// Keywords forced to match the target shader's defaults, enabled or disabled, on every
        /// repair.
        /// </summary>
        private static readonly string[] ProtectedSurfaceKeywords =
        {
            "_ALPHATEST_ON",
            "_ALPHABLEND_ON",
            "_ALPHAPREMULTIPLY_ON",
            "_SURFACE_TYPE_TRANSPARENT",
            "_ALPHAMODULATE_ON"
        };

        /// <summary>
        /// Per target shader reference, the protected float values and keywords read from a
        /// temporary probe material; filled on first use and reused afterwards.
        /// </summary>
        private static readonly Dictionary<Shader, RenderStateDefaults> RenderStateDefaultsCache = new Dictionary<Shader, RenderStateDefaults>(ShaderReferenceComparer.Instance);

        /// <summary>
        /// Registers one prefab. Nothing happens on a dedicated server, for null, or for an object
        /// whose instance ID was already seen. The elapsed time is added in a finally block, so it
        /// is counted even if collection throws. No shader is swapped here; RunMaterialFix applies
        /// the work later.
        /// </summary>
        public static void Replace(GameObject gameObject)
        {
            if (IsDedicatedServer())
                return;

            if (gameObject == null)
                return;

            int instanceId = gameObject.GetInstanceID();
            if (!RegisteredPrefabInstanceIds.Add(instanceId))
                return;

            prefabsToReplaceShader.Add(gameObject);

            long started = Stopwatch.GetTimestamp();
            try
            {
                CollectMaterialsFromPrefab(gameObject);
            }
            finally
            {
                MaterialCollectionStopwatchTicks += Stopwatch.GetTimestamp() - started;
            }
        }

        /// <summary>
        /// Zeroes the accumulated collection time without touching any registration.
        /// </summary>
        internal static void ResetRegistrationTiming()
        {
            MaterialCollectionStopwatchTicks = 0;
        }

        /// <summary>
        /// Converts accumulated ticks to whole milliseconds with Stopwatch.Frequency, truncating
        /// the fraction; for example, 25,000,000 ticks at a frequency of 10,000,000 per second
        /// gives 2500.
        /// </summary>
        internal static long GetRegistrationTimingMilliseconds()
        {
            return MaterialCollectionStopwatchTicks <= 0
                ? 0
                : (long)((double)MaterialCollectionStopwatchTicks * 1000.0 / Stopwatch.Frequency);
        }

        /// <summary>
        /// Switching mode changes which list RunMaterialFix walks, so the version is bumped and the
        /// completed marker reset; without this the early-exit check could skip materials that only
        /// the new queue contains. Setting the current value changes nothing.
        /// </summary>
        internal static void SetRepairCandidateOptimization(bool enabled)
        {
            if (optimizeRepairCandidateTracking == enabled)
                return;

            optimizeRepairCandidateTracking = enabled;
            MaterialRegistrationVersion++;
            LastCompletedRegistrationVersion = -1;
            HasUnresolvedRegisteredMaterials = true;
        }

        /// <summary>
        /// Registers the prefab's materials directly, without Replace's server check,
        /// duplicate-prefab check or timing.
        /// </summary>
        public static void GetMaterialsInPrefab(GameObject gameObject)
        {
            // Compatibility endpoint. Never performs a full-scene Resources.FindObjectsOfTypeAll<Renderer>() scan.
            CollectMaterialsFromPrefab(gameObject);
        }

        /// <summary>
        /// Same path as GetMaterialsInPrefab; RegisterMaterial sets enableInstancing on every
        /// material it visits.
        /// </summary>
        public static void ForceEnableGpuInstancing(GameObject gameObject)
        {
            // Compatibility endpoint. Enables instancing only on known registered materials.
            CollectMaterialsFromPrefab(gameObject);
        }

        public static void LoadShadersFromBundles()
        {
            // Compatibility endpoint. No asset-provider AssetBundle scans happen here.
            RefreshShaderCache();
        }

        public static void getMeShaders()
        {
            // Alias that only rebuilds the shader cache.
            LoadShadersFromBundles();
        }

        /// <summary>
        /// Rebuilds ShaderCache and the public shaders list from scratch. Overrides are copied back
        /// first; then every candidate name derived from the registered dummy materials is resolved
        /// against a single fresh evidence snapshot. A name with no selectable instance is left out
        /// of the cache, so a later GetShaderByName for it scans again.
        /// </summary>
        public static void RefreshShaderCache()
        {
            // Explicit trusted shaders are kept; registered material targets resolve their own unambiguous live shader here.
            ShaderCache.Clear();
            shaders.Clear();
            LastShaderEvidence.Clear();

            // An override entry whose shader is null or destroyed is skipped here but stays in
            // TrustedShaderOverrides.
            foreach (KeyValuePair<string, Shader> trusted in TrustedShaderOverrides)
            {
                if (trusted.Value == null)
                    continue;

                ShaderCache[trusted.Key] = trusted.Value;
                AddPublicShaderReference(trusted.Value);
            }

            HashSet<string> registeredTargetNames = CollectRegisteredTargetShaderNames();
            // One snapshot for all names means the Resources scans run once per rebuild instead of
            // once per name.
            CurrentEvidenceSnapshot = BuildEvidenceSnapshot(registeredTargetNames);

            foreach (string targetName in registeredTargetNames)
            {
                // Names that an override covers are already in the cache and are not resolved by
                // evidence.
                if (TrustedShaderOverrides.ContainsKey(targetName))
                    continue;

                // With forceDiagnosticLog false, candidate tables are logged only when
                // debugShaderCollisions is on and more than one instance shares the name.
                Shader resolved = ResolveShaderByEvidence(targetName, CurrentEvidenceSnapshot, false);
                if (resolved == null)
                    continue;

                ShaderCache[targetName] = resolved;
                AddPublicShaderReference(resolved);
            }

            if (debug)
            {
                Debug.Log(
                    "[TortaVel][ShaderFix] Shader cache rebuilt. " +
                    "targets=" + registeredTargetNames.Count +
                    ", resolved=" + ShaderCache.Count +
                    ", trustedOverrides=" + TrustedShaderOverrides.Count);
            }
        }

        /// <summary>
        /// Registers the shader under its own name; null shaders and blank names are ignored.
        /// </summary>
        public static void RegisterTrustedShader(Shader shader)
        {
            if (shader == null || string.IsNullOrWhiteSpace(shader.name))
                return;

            RegisterTrustedShader(shader.name, shader);
        }

        /// <summary>
        /// The name is trimmed, matching the trimming in GetShaderByName and
        /// ResolveShaderByEvidence. A later call with the same name replaces the earlier shader,
        /// and the cache entry is overwritten at once, so the next lookup returns it without a
        /// rebuild.
        /// </summary>
        public static void RegisterTrustedShader(string shaderName, Shader shader)
        {
            if (shader == null || string.IsNullOrWhiteSpace(shaderName))
                return;

            string name = shaderName.Trim();
            TrustedShaderOverrides[name] = shader;
            ShaderCache[name] = shader;
            AddPublicShaderReference(shader);

            if (debug)
            {
                Debug.Log("[TortaVel][ShaderFix] Explicit trusted shader '" + name + "', instanceID=" + SafeGetInstanceId(shader) + ", passes=" + SafeGetPassCount(shader) + ", properties=" + SafeGetPropertyCount(shader));
            }
        }

        /// <summary>
        /// Registers whatever shader the material uses right now, under that shader's own name.
        /// </summary>
        public static void RegisterTrustedMaterial(Material material)
        {
            if (material == null || material.shader == null)
                return;

            RegisterTrustedShader(material.shader);
        }

        /// <summary>
        /// Drops the override and its cache entry; the shader stays in the public shaders list
        /// until the next RefreshShaderCache.
        /// </summary>
        public static void RemoveTrustedShader(string shaderName)
        {
            if (string.IsNullOrWhiteSpace(shaderName))
                return;

            string name = shaderName.Trim();
            TrustedShaderOverrides.Remove(name);
            ShaderCache.Remove(name);
        }

        /// <summary>
        /// Lookup order is override, then cache, then a fresh evidence snapshot for this single
        /// name. Only a non-null result is cached, so a name that cannot be resolved repeats the
        /// full Resources scans on every call.
        /// </summary>
        public static Shader GetShaderByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;

            string shaderName = name.Trim();
            Shader trusted;
            if (TrustedShaderOverrides.TryGetValue(shaderName, out trusted) && trusted != null)
                return trusted;

            Shader cached;
            if (ShaderCache.TryGetValue(shaderName, out cached) && cached != null)
                return cached;

            HashSet<string> singleTarget = new HashSet<string>(StringComparer.Ordinal) { shaderName };
            ShaderEvidenceSnapshot snapshot = BuildEvidenceSnapshot(singleTarget);
            Shader resolved = ResolveShaderByEvidence(shaderName, snapshot, false);
            if (resolved != null)
            {
                ShaderCache[shaderName] = resolved;
                AddPublicShaderReference(resolved);
            }

            return resolved;
        }

        public static Shader findShader(string name)
        {
            return GetShaderByName(name);
        }

        /// <summary>
        /// Main repair pass. It returns early on dedicated servers, and when nothing was registered
        /// since a run that resolved everything. Otherwise it rebuilds the shader cache, then for
        /// each queued material resolves the target from its recorded dummy name and either
        /// reapplies the target's render-state defaults (material already on that exact instance)
        /// or switches the shader. The counters feed the debug summary and
        /// HasUnresolvedRegisteredMaterials.
        /// </summary>
        public static void RunMaterialFix()
        {
            if (IsDedicatedServer())
                return;

            if (LastCompletedRegistrationVersion == MaterialRegistrationVersion && !HasUnresolvedRegisteredMaterials)
                return;

            RefreshShaderCache();

            // With optimization on, the queue holds only dummy-era materials; with it off, the
            // queue is every collected material, and materials that never had a dummy shader are
            // counted as unmanaged.
            IList<Material> materialQueue = optimizeRepairCandidateTracking ? (IList<Material>)RepairCandidateMaterials : materialsInPrefabs;
            // The count is read once before the loop, so the queue must not grow during the pass.
            int totalCount = materialQueue.Count;
            int replacedCount = 0;
            int alreadyCorrectCount = 0;
            int missingShaderCount = 0;
            int registrationMissingCount = 0;
            int invalidCount = 0;
            int cutoutCorrectionCount = 0;

            for (int i = 0; i < totalCount; i++)
            {
                Material material = materialQueue[i];
                // Unity's overloaded equality makes a destroyed material compare equal to null, so
                // such an entry counts as invalid and keeps the pass marked unresolved.
                if (material == null)
                {
                    invalidCount++;
                    continue;
                }

                // Instancing is turned on even for materials that turn out to be unmanaged below.
                material.enableInstancing = true;

                MaterialRegistration registration;
                // Fails for a material that has no registration and is not on a dummy shader now;
                // a registration created earlier is reused even though the shader has since been
                // replaced.
                if (!TryGetOrCreateMaterialRegistration(material, out registration))
                {
                    registrationMissingCount++;
                    continue;
                }

                Shader targetShader;
                string selectedTargetName;
                // Resolution uses the recorded dummy name, not the current shader, so a material
                // that was already switched resolves to the same target again.
                if (!TryResolveTargetShader(registration.OriginalDummyShaderName, out targetShader, out selectedTargetName))
                {
                    SuccessfullyProcessedMaterials.Remove(material);
                    missingShaderCount++;
                    continue;
                }

                // Reference comparison: a same-named but different shader instance still goes
                // through the full switch below, so a later run can move a material onto a
                // better-evidenced instance.
                if (ReferenceEquals(material.shader, targetShader))
                {
                    // Reapplying the defaults ties protected render state and keywords to the
                    // target again, even if they changed after the earlier switch.
                    ResetProtectedRenderStateToShaderDefaults(material, targetShader);

                    if (RepairStrictCutoutState(material, registration.OriginalSnapshot, targetShader))
                        cutoutCorrectionCount++;

                    material.enableInstancing = true;
                    SuccessfullyProcessedMaterials.Add(material);
                    alreadyCorrectCount++;
                    continue;
                }

                bool cutoutCorrected;
                if (TryApplyTargetShader(material, registration, targetShader, selectedTargetName, out cutoutCorrected))
                {
                    if (cutoutCorrected)
                        cutoutCorrectionCount++;

                    SuccessfullyProcessedMaterials.Add(material);
                    replacedCount++;
                }
                else
                {
                    SuccessfullyProcessedMaterials.Remove(material);
                    missingShaderCount++;
                }
            }

            // A missing shader or a null entry keeps the flag true, so the next RunMaterialFix
            // runs again without new registrations; only a fully resolved pass records the current
            // version. Unmanaged materials do not block completion.
            HasUnresolvedRegisteredMaterials = missingShaderCount > 0 || invalidCount > 0;
            if (!HasUnresolvedRegisteredMaterials)
                LastCompletedRegistrationVersion = MaterialRegistrationVersion;

            if (debug)
            {
                Debug.Log(
                    "[TortaVel][ShaderFix] Material fix finished. " +
                    "trackedMaterials=" + materialsInPrefabs.Count +
                    ", repairWork=" + totalCount +
                    ", optimized=" + optimizeRepairCandidateTracking +
                    ", replaced=" + replacedCount +
                    ", alreadyExact=" + alreadyCorrectCount +
                    ", cutoutRepairs=" + cutoutCorrectionCount +
                    ", missingShader=" + missingShaderCount +
                    ", unmanaged=" + registrationMissingCount +
                    ", invalid=" + invalidCount);
            }
        }

        /// <summary>
        /// Lower-case alias of RunMaterialFix.
        /// </summary>
        public static void runMaterialFix()
        {
            RunMaterialFix();
        }

        /// <summary>
        /// Clears the processed set, analysed pairs, cache and snapshot and resets both completion
        /// markers so the next run cannot exit early; registrations and overrides are kept.
        /// </summary>
        public static void ForceRefreshAndRunMaterialFix()
        {
            SuccessfullyProcessedMaterials.Clear();
            AnalysedShaderPairs.Clear();
            ShaderCache.Clear();
            CurrentEvidenceSnapshot = null;
            LastCompletedRegistrationVersion = -1;
            HasUnresolvedRegisteredMaterials = true;
            RunMaterialFix();
        }

        public static void RepairAllRegisteredMaterials()
        {
            ForceRefreshAndRunMaterialFix();
        }

        /// <summary>
        /// Returns every registration table, cache and counter to its initial state;
        /// TrustedShaderOverrides and the public configuration fields are not touched.
        /// </summary>
        public static void ClearRegisteredMaterials()
        {
            prefabsToReplaceShader.Clear();
            materialsInPrefabs.Clear();
            RepairCandidateMaterials.Clear();
            RegisteredPrefabInstanceIds.Clear();
            RegisteredMaterials.Clear();
            MaterialRegistrations.Clear();
            SuccessfullyProcessedMaterials.Clear();
            ShaderCache.Clear();
            RenderStateDefaultsCache.Clear();
            LastShaderEvidence.Clear();
            AnalysedShaderPairs.Clear();
            CurrentEvidenceSnapshot = null;
            MaterialRegistrationVersion = 0;
            MaterialCollectionStopwatchTicks = 0;
            LastCompletedRegistrationVersion = -1;
            HasUnresolvedRegisteredMaterials = true;
        }

        /// <summary>
        /// Makes the next RunMaterialFix execute and lets difference analysis repeat, without
        /// discarding registrations or caches.
        /// </summary>
        public static void ResetProcessedMaterials()
        {
            SuccessfullyProcessedMaterials.Clear();
            AnalysedShaderPairs.Clear();
            LastCompletedRegistrationVersion = -1;
            HasUnresolvedRegisteredMaterials = true;
        }

        /// <summary>
        /// Logs the candidate table for each registered target name, whatever the debug flags, from
        /// one shared snapshot. LastShaderEvidence is refreshed, but ShaderCache is not.
        /// </summary>
        public static void DiagnoseRegisteredShaderCollisions()
        {
            HashSet<string> targetNames = CollectRegisteredTargetShaderNames();
            ShaderEvidenceSnapshot snapshot = BuildEvidenceSnapshot(targetNames);
            foreach (string targetName in targetNames)
            {
                ResolveShaderByEvidence(targetName, snapshot, true);
            }
        }

        /// <summary>
        /// Registers every material slot of every Renderer on the object and its children, inactive
        /// ones included because of the true argument. InstanceRenderer components are collected
        /// separately and contribute their m_material field.
        /// </summary>
        private static void CollectMaterialsFromPrefab(GameObject gameObject)
        {
            if (gameObject == null)
                return;

            Renderer[] renderers = gameObject.GetComponentsInChildren<Renderer>(true);
            if (renderers != null)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    if (renderer == null)
                        continue;

                    // sharedMaterials deliberately does not instantiate per-renderer material copies.
                    Material[] materials = renderer.sharedMaterials;
                    if (materials == null)
                        continue;

                    for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                    {
                        RegisterMaterial(materials[materialIndex]);
                    }
                }
            }

            InstanceRenderer[] instanceRenderers = gameObject.GetComponentsInChildren<InstanceRenderer>(true);
            if (instanceRenderers != null)
            {
                for (int i = 0; i < instanceRenderers.Length; i++)
                {
                    InstanceRenderer instanceRenderer = instanceRenderers[i];
                    if (instanceRenderer == null)
                        continue;

                    RegisterMaterial(instanceRenderer.m_material);
                }
            }
        }

        /// <summary>
        /// Turns on GPU instancing for every non-null material seen, repeated and non-dummy ones
        /// included. Registration is attempted before the duplicate check, so a repeated material
        /// can still gain a registration here, but it is never queued a second time.
        /// </summary>
        private static void RegisterMaterial(Material material)
        {
            if (material == null)
                return;

            material.enableInstancing = true;
            bool added = RegisteredMaterials.Add(material);
            bool needsRepair = TryGetOrCreateMaterialRegistration(material, out _);
            if (!added)
                return;

            materialsInPrefabs.Add(material);
            if (needsRepair)
                RepairCandidateMaterials.Add(material);

            // In optimized mode a non-dummy material adds no repair work, so the version is
            // unchanged and a completed run can still exit early.
            if (!optimizeRepairCandidateTracking || needsRepair)
            {
                MaterialRegistrationVersion++;
                LastCompletedRegistrationVersion = -1;
            }
        }

        /// <summary>
        /// Returns a stored registration only when it has a dummy name. Otherwise the material's
        /// current shader must be a dummy, and the snapshot is captured now, before any switch
        /// overwrites those values. Any other material gets nothing stored and false.
        /// </summary>
        private static bool TryGetOrCreateMaterialRegistration(Material material, out MaterialRegistration registration)
        {
            registration = null;
            if (material == null)
                return false;

            if (MaterialRegistrations.TryGetValue(material, out registration) && registration != null && !string.IsNullOrEmpty(registration.OriginalDummyShaderName))
            {
                return true;
            }

            Shader currentShader = material.shader;
            // Only shaders under the Brivovel/ prefix are treated as dummies. A material on any
            // other shader gets no registration and is counted as unmanaged.
            if (currentShader == null || !IsDummyShader(currentShader.name))
                return false;

            // Because the snapshot is taken here, later runs restore from the dummy-era values,
            // not from whatever the material holds by then.
            registration = new MaterialRegistration
            {
                OriginalDummyShaderName = currentShader.name,
                OriginalSnapshot = CaptureMaterial(material)
            };
            MaterialRegistrations[material] = registration;

            if (debug)
            {
                // NaN marks a missing or non-float _Cutoff in the snapshot so the log can print
                // <missing>.
                float cutoff = GetSnapshotFloat(registration.OriginalSnapshot, "_Cutoff", float.NaN);
                Debug.Log(
                    "[TortaVel][ShaderFix] Registered material '" + material.name +
                    "', dummy='" + currentShader.name + "', properties=" + registration.OriginalSnapshot.Properties.Count +
                    ", cutoff=" + (float.IsNaN(cutoff) ? "<missing>" : cutoff.ToString("0.####")) +
                    ", queue=" + registration.OriginalSnapshot.RenderQueue);
            }

            return true;
        }

        /// <summary>
        /// Case-sensitive prefix test, so "brivovel/Foo" is not a dummy.
        /// </summary>
        private static bool IsDummyShader(string shaderName)
        {
            return !string.IsNullOrEmpty(shaderName) && shaderName.StartsWith("Brivovel/", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns every valid target candidate in priority order. Correctness must not depend on
        /// the first string being sufficient for every third-party shader base.
        /// </summary>
        private static List<string> GetTargetShaderCandidates(string oldShaderName)
        {
            // Strips "Brivovel/" to get the mapped name and a leading "Particles/" for the variant
            // part. It adds family-specific names for each fragment that matches
            // case-insensitively, and the "Custom/" name last. Several blocks can fire, and
            // AddCandidate drops repeats so earlier entries keep their priority. Example:
            // "Brivovel/Particles/Standard Surface" gives "Particles/Standard Surface",
            // "Particles/Standard Surface2", then "Custom/Particles/Standard Surface".
            List<string> candidates = new List<string>();
            if (string.IsNullOrEmpty(oldShaderName))
                return candidates;

            string mapped = oldShaderName;
            if (mapped.StartsWith("Brivovel/", StringComparison.Ordinal))
                mapped = mapped.Substring("Brivovel/".Length);

            string trimmedParticles = RemovePrefix(mapped, "Particles/");

            // A "Tess Bumped" name also contains "Bumped", so both blocks fire and the tessellated
            // candidates come first.
            if (ContainsOrdinalIgnoreCase(mapped, "Tess Bumped"))
            {
                AddCandidate(candidates, "Lux Lit Particles/ Tess Bumped");
                AddCandidate(candidates, "Lux Lit Particles/Tess Bumped");
                AddCandidate(candidates, "Lux Lit Particles/" + trimmedParticles);
            }

            if (ContainsOrdinalIgnoreCase(mapped, "Bumped"))
            {
                AddCandidate(candidates, "Lux Lit Particles/ Bumped");
                AddCandidate(candidates, "Lux Lit Particles/Bumped");
                AddCandidate(candidates, "Lux Lit Particles/" + trimmedParticles);
            }

            // A "Standard Surface2" variant is rewritten to "Standard Surface", while the Unlit
            // block below does the reverse, so the surface family prefers the unnumbered name and
            // the unlit family the "2" name.
            if (ContainsOrdinalIgnoreCase(mapped, "Standard Surface"))
            {
                AddCandidate(candidates, "Particles/Standard Surface");
                AddCandidate(candidates, "Particles/Standard Surface2");
                string variant = trimmedParticles;
                if (ContainsOrdinalIgnoreCase(variant, "Standard Surface2"))
                {
                    variant = ReplaceOrdinalIgnoreCase(variant, "Standard Surface2", "Standard Surface");
                }
                AddCandidate(candidates, "Particles/" + variant);
            }

            if (ContainsOrdinalIgnoreCase(mapped, "Standard Unlit"))
            {
                AddCandidate(candidates, "Particles/Standard Unlit2");
                AddCandidate(candidates, "Particles/Standard Unlit");
                string variant = trimmedParticles;
                if (!ContainsOrdinalIgnoreCase(variant, "Standard Unlit2"))
                {
                    // Example: the variant "Standard Unlit Add" becomes "Standard Unlit2 Add",
                    // adding the candidate "Particles/Standard Unlit2 Add".
                    variant = ReplaceOrdinalIgnoreCase(variant, "Standard Unlit", "Standard Unlit2");
                }
                AddCandidate(candidates, "Particles/" + variant);
            }

            // Generic third-party candidate. Disambiguation happens afterwards using material references,
            // live renderer references and Shader.Find, never by returning the first expression value.
            AddCandidate(candidates, "Custom/" + mapped);
            // Empty or null input returns an empty list, which TryResolveTargetShader reports as
            // unresolved.
            return candidates;
        }

        /// <summary>
        /// Trims only the ends and ignores blank names; List.Contains compares strings ordinally,
        /// so names differing only in case are both kept.
        /// </summary>
        private static void AddCandidate(List<string> candidates, string shaderName)
        {
            if (string.IsNullOrWhiteSpace(shaderName))
                return;

            string trimmed = shaderName.Trim();
            if (!candidates.Contains(trimmed))
                candidates.Add(trimmed);
        }

        /// <summary>
        /// Tries candidates in priority order, resolving each through GetShaderByName, which may
        /// run an evidence scan for a name not yet cached. The first candidate that passes
        /// IsUsableTargetShader wins, and later ones are not looked at.
        /// </summary>
        private static bool TryResolveTargetShader(string oldShaderName, out Shader targetShader, out string selectedTargetName)
        {
            targetShader = null;
            selectedTargetName = null;

            List<string> candidates = GetTargetShaderCandidates(oldShaderName);
            for (int i = 0; i < candidates.Count; i++)
            {
                string candidateName = candidates[i];
                Shader candidate = GetShaderByName(candidateName);
                if (!IsUsableTargetShader(candidate, candidateName))
                    continue;

                targetShader = candidate;
                selectedTargetName = candidateName;
                return true;
            }

            if (debug)
            {
                Debug.LogWarning("[TortaVel][ShaderFix] No target shader for dummy '" + oldShaderName + "'. Checked: " + string.Join(", ", candidates));
            }

            return false;
        }

        /// <summary>
        /// Rejects a shader whose name differs from the requested one unless it is the override
        /// registered under that name. It also rejects shaders reported unsupported or with no
        /// passes; the helpers return false and 0 when those reads throw, so a failing read rejects
        /// too.
        /// </summary>
        private static bool IsUsableTargetShader(Shader shader, string expectedName)
        {
            if (shader == null)
                return false;

            // Only accept an actual name match, or the shader explicitly trusted under that name.
            if (!string.Equals(shader.name, expectedName, StringComparison.Ordinal) && !(TrustedShaderOverrides.TryGetValue(expectedName.Trim(), out Shader trusted) && trusted == shader))
            {
                return false;
            }

            if (!SafeGetIsSupported(shader))
            {
                if (debug)
                {
                    Debug.LogWarning("[TortaVel][ShaderFix] Rejected unsupported shader '" + expectedName + "', instanceID=" + SafeGetInstanceId(shader));
                }
                return false;
            }

            if (SafeGetPassCount(shader) <= 0)
            {
                if (debug)
                {
                    Debug.LogWarning("[TortaVel][ShaderFix] Rejected zero-pass shader '" + expectedName + "', instanceID=" + SafeGetInstanceId(shader));
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Union of candidate names over all registrations; many materials on the same dummy
        /// contribute its list once.
        /// </summary>
        private static HashSet<string> CollectRegisteredTargetShaderNames()
        {
            HashSet<string> targets = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<Material, MaterialRegistration> pair in MaterialRegistrations)
            {
                MaterialRegistration registration = pair.Value;
                if (registration == null || string.IsNullOrEmpty(registration.OriginalDummyShaderName))
                    continue;

                List<string> candidates = GetTargetShaderCandidates(registration.OriginalDummyShaderName);
                for (int i = 0; i < candidates.Count; i++)
                    targets.Add(candidates[i]);
            }

            return targets;
        }

        /// <summary>
        /// Gathers, for each requested name, every distinct Shader instance with that name and how
        /// it is referenced: by materials anywhere in memory, by materials on renderers in loaded
        /// scenes, and whether Shader.Find returns it. Registered materials are left out of both
        /// counts. A null or empty name set returns an empty snapshot without scanning.
        /// </summary>
        private static ShaderEvidenceSnapshot BuildEvidenceSnapshot(HashSet<string> targetNames)
        {
            ShaderEvidenceSnapshot snapshot = new ShaderEvidenceSnapshot();
            if (targetNames == null || targetNames.Count == 0)
                return snapshot;

            // Material references to each loaded shader instance are counted to tell same-named shaders apart.
            Material[] materials = Resources.FindObjectsOfTypeAll<Material>();
            if (materials != null)
            {
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    if (material == null || RegisteredMaterials.Contains(material) || material.shader == null)
                        continue;

                    Shader shader = material.shader;
                    string name = shader.name;
                    if (string.IsNullOrEmpty(name) || !targetNames.Contains(name))
                        continue;

                    ShaderEvidence evidence = snapshot.GetOrCreate(name, shader);
                    if (evidence != null)
                        evidence.MaterialReferenceCount++;
                }
            }

            // FindObjectsOfTypeAll also returns renderers on prefab assets outside any scene; the
            // scene checks limit this count to renderers in valid, loaded scenes.
            Renderer[] renderers = Resources.FindObjectsOfTypeAll<Renderer>();
            if (renderers != null)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    if (renderer == null || renderer.gameObject == null || !renderer.gameObject.scene.IsValid() || !renderer.gameObject.scene.isLoaded)
                        continue;

                    Material[] sharedMaterials = renderer.sharedMaterials;
                    if (sharedMaterials == null)
                        continue;

                    for (int materialIndex = 0; materialIndex < sharedMaterials.Length; materialIndex++)
                    {
                        Material material = sharedMaterials[materialIndex];
                        if (material == null || RegisteredMaterials.Contains(material) || material.shader == null)
                            continue;

                        Shader shader = material.shader;
                        string name = shader.name;
                        if (string.IsNullOrEmpty(name) || !targetNames.Contains(name))
                            continue;

                        ShaderEvidence evidence = snapshot.GetOrCreate(name, shader);
                        if (evidence != null)
                            evidence.LiveRendererReferenceCount++;
                    }
                }
            }

            // Loaded shaders that nothing references still become candidates with zero counts, so
            // a name can resolve before any material uses it.
            Shader[] loadedShaders = Resources.FindObjectsOfTypeAll<Shader>();
            if (loadedShaders != null)
            {
                for (int i = 0; i < loadedShaders.Length; i++)
                {
                    Shader shader = loadedShaders[i];
                    if (shader == null || string.IsNullOrEmpty(shader.name))
                        continue;
                    if (!targetNames.Contains(shader.name))
                        continue;

                    snapshot.GetOrCreate(shader.name, shader);
                }
            }

            foreach (string targetName in targetNames)
            {
                Shader found = null;
                try
                {
                    // A throwing Shader.Find is treated as not found for that name.
                    found = Shader.Find(targetName);
                }
                catch (Exception ex)
                {
                    if (debug)
                    {
                        Debug.LogWarning("[TortaVel][ShaderFix] Shader.Find failed for '" + targetName + "': " + ex.Message);
                    }
                }

                // The result counts only when its name matches the request exactly under ordinal
                // comparison.
                if (found == null || !string.Equals(found.name, targetName, StringComparison.Ordinal))
                    continue;

                ShaderEvidence evidence = snapshot.GetOrCreate(targetName, found);
                if (evidence != null)
                    evidence.ReturnedByShaderFind = true;
            }

            return snapshot;
        }

        /// <summary>
        /// Picks one instance for the name. An override wins outright. Otherwise unsupported and
        /// zero-pass instances are skipped, and if any remaining instance has a material or
        /// live-renderer reference, the unreferenced ones are skipped too. The highest Score wins;
        /// on a tie the first one met in dictionary order stays selected because the comparison is
        /// strict.
        /// </summary>
        private static Shader ResolveShaderByEvidence(string shaderName, ShaderEvidenceSnapshot snapshot, bool forceDiagnosticLog)
        {
            if (string.IsNullOrWhiteSpace(shaderName))
                return null;

            string trimmed = shaderName.Trim();
            Shader trusted;
            if (TrustedShaderOverrides.TryGetValue(trimmed, out trusted) && trusted != null)
                return trusted;

            Dictionary<Shader, ShaderEvidence> candidates;
            if (snapshot == null || !snapshot.ByName.TryGetValue(trimmed, out candidates))
            {
                if (debug)
                {
                    Debug.LogWarning("[TortaVel][ShaderFix] No loaded shader candidates for '" + trimmed + "'.");
                }
                return null;
            }

            // This first pass only decides whether runtime evidence exists among usable instances;
            // selection happens in the loop below.
            bool runtimeEvidenceMode = false;
            foreach (ShaderEvidence evidence in candidates.Values)
            {
                if (evidence == null || evidence.Shader == null || !evidence.IsSupported || evidence.PassCount <= 0)
                    continue;

                if (evidence.HasRuntimeEvidence)
                {
                    runtimeEvidenceMode = true;
                    break;
                }
            }

            ShaderEvidence selected = null;
            foreach (ShaderEvidence evidence in candidates.Values)
            {
                if (evidence == null || evidence.Shader == null || !evidence.IsSupported || evidence.PassCount <= 0)
                    continue;

                // Once a real material/live renderer has identified a specific shader instance,
                // unreferenced Shader.Find-only candidates are diagnostic data only. Do not cache one
                // as the target merely because runtime evidence is present elsewhere in the evidence set.
                if (runtimeEvidenceMode && !evidence.HasRuntimeEvidence)
                    continue;

                if (selected == null || evidence.Score > selected.Score)
                    selected = evidence;
            }

            // The sorted list keeps every candidate, rejected ones included, so diagnostics show
            // what was passed over; it does not affect the returned shader.
            List<ShaderEvidence> ordered = new List<ShaderEvidence>(candidates.Values);
            ordered.Sort(delegate(ShaderEvidence left, ShaderEvidence right)
            {
                if (ReferenceEquals(left, right))
                    return 0;
                if (left == null)
                    return 1;
                if (right == null)
                    return -1;
                return right.Score.CompareTo(left.Score);
            });
            LastShaderEvidence[trimmed] = ordered;

            // Ambiguity counts all instances under the name, including unsupported ones.
            bool ambiguous = ordered.Count > 1;
            if (forceDiagnosticLog || (debugShaderCollisions && ambiguous))
            {
                Debug.LogWarning("[TortaVel][ShaderFix] Shader candidates for '" + trimmed + "': count=" + ordered.Count + ", runtimeEvidenceMode=" + runtimeEvidenceMode + ", selected=" + (selected != null ? SafeGetInstanceId(selected.Shader).ToString() : "<none>"));
                for (int i = 0; i < ordered.Count; i++)
                {
                    ShaderEvidence evidence = ordered[i];
                    if (evidence == null)
                        continue;

                    bool isSelected = selected != null && ReferenceEquals(evidence.Shader, selected.Shader);
                    Debug.LogWarning(
                        "[TortaVel][ShaderFix]   " + (isSelected ? "[SELECTED] " : string.Empty) +
                        "instanceID=" + SafeGetInstanceId(evidence.Shader) +
                        ", supported=" + evidence.IsSupported +
                        ", passes=" + evidence.PassCount +
                        ", properties=" + evidence.PropertyCount +
                        ", externalMaterialRefs=" + evidence.MaterialReferenceCount +
                        ", externalLiveRendererRefs=" + evidence.LiveRendererReferenceCount +
                        ", Shader.Find=" + evidence.ReturnedByShaderFind +
                        ", score=" + evidence.Score);
                }
            }

            return selected != null ? selected.Shader : null;
        }

        /// <summary>
        /// Order matters: the shader is set first so HasProperty and property types refer to the
        /// target. Protected state is then reset to target defaults, and compatible snapshot
        /// values, which never include protected names, are restored. Queue, GI settings,
        /// instancing and the strict-cutout repair come last. If any step throws, it logs and
        /// returns false; the shader may already be switched, and the next run then takes the
        /// already-on-target path.
        /// </summary>
        private static bool TryApplyTargetShader(Material material, MaterialRegistration registration, Shader targetShader, string selectedTargetName, out bool cutoutRepaired)
        {
            cutoutRepaired = false;
            if (material == null || registration == null || targetShader == null)
                return false;

            Shader originalCurrentShader = material.shader;
            string originalShaderName = originalCurrentShader != null ? originalCurrentShader.name : "<null>";
            // Falls back to capturing the material as it is now when the registration carries no
            // snapshot.
            MaterialSnapshot sourceSnapshot = registration.OriginalSnapshot ?? CaptureMaterial(material);

            if (debugShaderDifferences)
            {
                AnalyseShaderDifferences(material, sourceSnapshot, targetShader, registration.OriginalDummyShaderName, selectedTargetName);
            }

            // Keywords are formatted only with debug on, so the string work is skipped otherwise.
            string keywordsBefore = debug ? FormatKeywords(material.shaderKeywords) : string.Empty;

            try
            {
                material.shader = targetShader;

                ResetProtectedRenderStateToShaderDefaults(material, targetShader);

                int restored = RestoreCompatibleProperties(material, sourceSnapshot);

                // Always use the target shader's own render queue.
                material.renderQueue = -1;

                if (sourceSnapshot != null)
                {
                    // GI flags and double-sided GI come from the snapshot whatever the target
                    // shader declares.
                    material.globalIlluminationFlags = sourceSnapshot.GlobalIlluminationFlags;
                    material.doubleSidedGI = sourceSnapshot.DoubleSidedGI;
                }

                material.enableInstancing = true;
                cutoutRepaired = RepairStrictCutoutState(material, sourceSnapshot, targetShader);

                if (debug)
                {
                    float cutoff = material.HasProperty("_Cutoff") ? material.GetFloat("_Cutoff") : float.NaN;
                    string keywordsAfter = FormatKeywords(material.shaderKeywords);
                    Debug.Log(
                        "[TortaVel][ShaderFix] Repaired material '" + material.name + "': '" + originalShaderName + "' [" + SafeGetInstanceId(originalCurrentShader) + "] -> '" + targetShader.name + "' [" + SafeGetInstanceId(targetShader) + "], " +
                        "restoredProperties=" + restored + ", queue=" + material.renderQueue +
                        ", cutoff=" + (float.IsNaN(cutoff) ? "<none>" : cutoff.ToString("0.####")) +
                        ", cutoffSafety=" + cutoutRepaired +
                        ", keywordsBefore='" + keywordsBefore + "', keywordsAfter='" + keywordsAfter + "'");
                }

                return true;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("[TortaVel][ShaderFix] Failed replacing shader on material '" + material.name + "'. dummy='" + registration.OriginalDummyShaderName + "', current='" + originalShaderName + "', target='" + targetShader.name + "'. " + ex);
                return false;
            }
        }

        /// <summary>
        /// Writes each cached default float only where the material has that property, sets every
        /// protected keyword to match the target default, and sets renderQueue to -1 so the
        /// shader's own queue applies. Defaults are computed once per shader reference.
        /// </summary>
        private static void ResetProtectedRenderStateToShaderDefaults(Material material, Shader targetShader)
        {
            if (material == null || targetShader == null)
                return;

            RenderStateDefaults defaults;
            // A null cached entry is treated as missing and computed again.
            if (!RenderStateDefaultsCache.TryGetValue(targetShader, out defaults) || defaults == null)
            {
                defaults = CaptureRenderStateDefaults(targetShader);
                RenderStateDefaultsCache[targetShader] = defaults;
            }

            foreach (KeyValuePair<string, float> pair in defaults.FloatProperties)
            {
                if (material.HasProperty(pair.Key))
                    material.SetFloat(pair.Key, pair.Value);
            }

            for (int i = 0; i < ProtectedSurfaceKeywords.Length; i++)
            {
                string keyword = ProtectedSurfaceKeywords[i];
                if (defaults.EnabledSurfaceKeywords.Contains(keyword))
                    material.EnableKeyword(keyword);
                else
                    material.DisableKeyword(keyword);
            }

            material.renderQueue = -1;
        }

        /// <summary>
        /// Creates a temporary Material on the shader, reads its default protected floats and
        /// keyword states, and destroys the probe in finally even when reading fails. On failure
        /// the partly filled defaults are still returned, and the caller caches them, so capture is
        /// not retried for that shader.
        /// </summary>
        private static RenderStateDefaults CaptureRenderStateDefaults(Shader shader)
        {
            RenderStateDefaults defaults = new RenderStateDefaults();
            if (shader == null)
                return defaults;

            Material probe = null;
            try
            {
                probe = new Material(shader);
                foreach (string propertyName in ProtectedRenderStateProperties)
                {
                    if (probe.HasProperty(propertyName))
                        defaults.FloatProperties[propertyName] = probe.GetFloat(propertyName);
                }

                for (int i = 0; i < ProtectedSurfaceKeywords.Length; i++)
                {
                    string keyword = ProtectedSurfaceKeywords[i];
                    if (probe.IsKeywordEnabled(keyword))
                        defaults.EnabledSurfaceKeywords.Add(keyword);
                }
            }
            catch (Exception ex)
            {
                if (debug)
                {
                    Debug.LogWarning("[TortaVel][ShaderFix] Could not capture target render-state defaults for '" + shader.name + "': " + ex.Message);
                }
            }
            finally
            {
                if (probe != null)
                {
                    UnityEngine.Object.Destroy(probe);
                }
            }

            return defaults;
        }

        /// <summary>
        /// Matching is by exact shader name, so any instance with a listed name qualifies.
        /// </summary>
        private static bool IsStrictCutoutTarget(Shader shader)
        {
            return shader != null && StrictCutoutShaderNames.Contains(shader.name);
        }

        /// <summary>
        /// Applies only to shaders in StrictCutoutShaderNames. It repairs _Cutoff when the material
        /// has that property and sets the render queue back to -1. The return value says whether
        /// anything changed, which callers count as cutout repairs.
        /// </summary>
        private static bool RepairStrictCutoutState(Material material, MaterialSnapshot originalSnapshot, Shader targetShader)
        {
            if (material == null || targetShader == null)
                return false;

            if (!IsStrictCutoutTarget(targetShader))
                return false;

            bool changed = false;
            if (material.HasProperty("_Cutoff"))
            {
                float currentCutoff = material.GetFloat("_Cutoff");
                float originalCutoff = GetSnapshotFloat(originalSnapshot, "_Cutoff", float.NaN);

                // A zero threshold makes the shader fully transparent. Use a bounded prefab value when
                // one exists; otherwise the configurable fallback.
                float repairedCutoff;
                // Examples: snapshot cutoff 0 or missing with fallbackCutoff 0.5 gives 0.5;
                // snapshot 0.3 gives 0.3; snapshot 1.7 clamps to 1. A current value within 0.0001
                // of the chosen one is left alone.
                if (!float.IsNaN(originalCutoff) && originalCutoff > MeaningfulFloatEpsilon)
                {
                    repairedCutoff = Mathf.Clamp01(originalCutoff);
                }
                else
                {
                    repairedCutoff = Mathf.Clamp01(fallbackCutoff);
                }

                // If fallbackCutoff is 0 or negative it clamps to 0 and this test skips the write.
                if (repairedCutoff > MeaningfulFloatEpsilon && Mathf.Abs(currentCutoff - repairedCutoff) > MeaningfulFloatEpsilon)
                {
                    material.SetFloat("_Cutoff", repairedCutoff);
                    changed = true;
                }
            }

            if (material.renderQueue != -1)
            {
                material.renderQueue = -1;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Records the material's value for every property its current shader declares and the
        /// material has, keyed by name, plus queue, GI settings and keywords. Properties of other
        /// types, and those whose read throws, are left out. A null material gives an empty
        /// snapshot, and a null shader gives only the header fields.
        /// </summary>
        private static MaterialSnapshot CaptureMaterial(Material material)
        {
            MaterialSnapshot snapshot = new MaterialSnapshot();
            if (material == null)
                return snapshot;

            Shader shader = material.shader;
            snapshot.MaterialName = material.name;
            snapshot.ShaderName = shader != null ? shader.name : string.Empty;
            snapshot.RenderQueue = material.renderQueue;
            snapshot.HadCustomRenderQueue = shader != null && material.renderQueue != shader.renderQueue;
            snapshot.GlobalIlluminationFlags = material.globalIlluminationFlags;
            snapshot.DoubleSidedGI = material.doubleSidedGI;
            try
            {
                string[] keywords = material.shaderKeywords;
                // The keyword array is cloned into the snapshot; a throwing read stores an empty
                // array instead.
                snapshot.DiagnosticOriginalKeywords = keywords != null ? (string[])keywords.Clone() : new string[0];
            }
            catch { snapshot.DiagnosticOriginalKeywords = new string[0]; }

            if (shader == null)
                return snapshot;

            // Zero when the count cannot be read, so the loop then records nothing.
            int propertyCount = SafeGetPropertyCount(shader);
            for (int i = 0; i < propertyCount; i++)
            {
                string propertyName;
                ShaderPropertyType propertyType;
                try
                {
                    propertyName = shader.GetPropertyName(i);
                    propertyType = shader.GetPropertyType(i);
                }
                catch (Exception ex)
                {
                    if (debug)
                    {
                        Debug.LogWarning("[TortaVel][ShaderFix] Could not read shader property metadata from '" + shader.name + "': " + ex.Message);
                    }
                    continue;
                }

                if (string.IsNullOrEmpty(propertyName))
                    continue;

                if (!material.HasProperty(propertyName))
                    continue;

                PropertySnapshot property = new PropertySnapshot
                {
                    Name = propertyName,
                    Type = propertyType
                };

                try
                {
                    switch (propertyType)
                    {
                        // Texture entries also keep tiling scale and offset so
                        // RestoreCompatibleProperties can reapply all three.
                        case ShaderPropertyType.Texture:
                            property.TextureValue = material.GetTexture(propertyName);
                            property.TextureScale = material.GetTextureScale(propertyName);
                            property.TextureOffset = material.GetTextureOffset(propertyName);
                            break;

                        case ShaderPropertyType.Color:
                            property.ColorValue = material.GetColor(propertyName);
                            break;

                        case ShaderPropertyType.Vector:
                            property.VectorValue = material.GetVector(propertyName);
                            break;

                        case ShaderPropertyType.Float:
                        case ShaderPropertyType.Range:
                            property.FloatValue = material.GetFloat(propertyName);
                            break;

                        // This continue belongs to the for loop, so a property of any other type
                        // is not stored.
                        default:
                            continue;
                    }

                    snapshot.Properties[propertyName] = property;
                }
                catch (Exception ex)
                {
                    if (debug)
                    {
                        Debug.LogWarning("[TortaVel][ShaderFix] Could not capture property '" + propertyName + "' from material '" + material.name + "': " + ex.Message);
                    }
                }
            }

            return snapshot;
        }

        /// <summary>
        /// Copies snapshot values onto the material for names the new shader declares with a
        /// compatible type, skipping protected render-state names. Texture entries restore the
        /// texture with its scale and offset. Returns how many were written; a write that throws is
        /// skipped and not counted.
        /// </summary>
        private static int RestoreCompatibleProperties(Material material, MaterialSnapshot snapshot)
        {
            if (material == null || material.shader == null || snapshot == null)
                return 0;

            // Types come from the material's current shader, which TryApplyTargetShader has
            // already set to the target.
            Dictionary<string, ShaderPropertyType> targetProperties = GetShaderPropertyTypes(material.shader);
            int restored = 0;

            foreach (KeyValuePair<string, PropertySnapshot> pair in snapshot.Properties)
            {
                string name = pair.Key;
                PropertySnapshot source = pair.Value;

                // _Mode and the corresponding ordinary float/keyword state are shader-owned render state
                // and are not copied from the dummy material.
                if (ProtectedRenderStateProperties.Contains(name))
                    continue;

                ShaderPropertyType targetType;
                if (!targetProperties.TryGetValue(name, out targetType))
                    continue;

                if (!ArePropertyTypesCompatible(source.Type, targetType))
                    continue;

                if (!material.HasProperty(name))
                    continue;

                try
                {
                    switch (targetType)
                    {
                        case ShaderPropertyType.Texture:
                            material.SetTexture(name, source.TextureValue);
                            material.SetTextureScale(name, source.TextureScale);
                            material.SetTextureOffset(name, source.TextureOffset);
                            break;

                        case ShaderPropertyType.Color:
                            material.SetColor(name, source.ColorValue);
                            break;

                        case ShaderPropertyType.Vector:
                            material.SetVector(name, source.VectorValue);
                            break;

                        case ShaderPropertyType.Float:
                        case ShaderPropertyType.Range:
                            material.SetFloat(name, source.FloatValue);
                            break;

                        default:
                            continue;
                    }

                    restored++;
                }
                catch (Exception ex)
                {
                    if (debug)
                    {
                        Debug.LogWarning("[TortaVel][ShaderFix] Could not restore property '" + name + "' on material '" + material.name + "': " + ex.Message);
                    }
                }
            }

            return restored;
        }

        /// <summary>
        /// Map from property name to type; indices that throw are skipped silently, and a repeated
        /// name keeps its last type.
        /// </summary>
        private static Dictionary<string, ShaderPropertyType> GetShaderPropertyTypes(Shader shader)
        {
            Dictionary<string, ShaderPropertyType> properties = new Dictionary<string, ShaderPropertyType>(StringComparer.Ordinal);
            if (shader == null)
                return properties;

            int count = SafeGetPropertyCount(shader);
            for (int i = 0; i < count; i++)
            {
                try
                {
                    string name = shader.GetPropertyName(i);
                    ShaderPropertyType type = shader.GetPropertyType(i);
                    if (!string.IsNullOrEmpty(name))
                        properties[name] = type;
                }
                catch
                {
                }
            }

            return properties;
        }

        /// <summary>
        /// Example: Range on the dummy and Float on the target are compatible, but Color to Vector
        /// is not.
        /// </summary>
        private static bool ArePropertyTypesCompatible(ShaderPropertyType sourceType, ShaderPropertyType targetType)
        {
            if (sourceType == targetType)
                return true;

            // Float and Range share the same storage path for materials.
            bool sourceFloatLike = sourceType == ShaderPropertyType.Float || sourceType == ShaderPropertyType.Range;
            bool targetFloatLike = targetType == ShaderPropertyType.Float || targetType == ShaderPropertyType.Range;
            return sourceFloatLike && targetFloatLike;
        }

        /// <summary>
        /// Returns the fallback for a null snapshot, an absent name or a non-float type; callers
        /// pass NaN so a missing value can be told apart from a stored 0.
        /// </summary>
        private static float GetSnapshotFloat(MaterialSnapshot snapshot, string propertyName, float fallback)
        {
            PropertySnapshot property;
            if (snapshot == null || string.IsNullOrEmpty(propertyName) || !snapshot.Properties.TryGetValue(propertyName, out property))
                return fallback;

            if (property.Type != ShaderPropertyType.Float && property.Type != ShaderPropertyType.Range)
                return fallback;

            return property.FloatValue;
        }

        /// <summary>
        /// Runs once per "dummy -&gt; target" signature tracked in AnalysedShaderPairs. Each
        /// snapshot property is classed as missing on the target, type mismatch or compatible, then
        /// target-only properties are counted. Individual lines share one limit through
        /// CanLogAnotherDifference, and the summary line is always written.
        /// </summary>
        private static void AnalyseShaderDifferences(
            Material material,
            MaterialSnapshot sourceSnapshot,
            Shader targetShader,
            string oldShaderName,
            string targetShaderName)
        {
            if (sourceSnapshot == null || targetShader == null)
                return;

            string pairSignature = oldShaderName + " -> " + targetShaderName;
            if (!AnalysedShaderPairs.Add(pairSignature))
                return;

            Dictionary<string, ShaderPropertyType> targetProperties = GetShaderPropertyTypes(targetShader);

            int compatibleCount = 0;
            int missingMeaningfulCount = 0;
            int typeMismatchCount = 0;
            int targetOnlyCount = 0;
            int loggedDifferenceCount = 0;

            foreach (KeyValuePair<string, PropertySnapshot> pair in sourceSnapshot.Properties)
            {
                string name = pair.Key;
                PropertySnapshot source = pair.Value;

                ShaderPropertyType targetType;
                if (!targetProperties.TryGetValue(name, out targetType))
                {
                    // A missing property whose value looks like zero or no texture is neither
                    // counted nor logged.
                    if (!IsMeaningfulValue(source))
                        continue;

                    missingMeaningfulCount++;
                    if (CanLogAnotherDifference(ref loggedDifferenceCount))
                    {
                        Debug.LogWarning(
                            "[TortaVel][ShaderFix] Target '" + targetShaderName + "' is missing source property '" + name +
                            "' (" + source.Type + ") from material '" + material.name + "', value=" + FormatPropertyValue(source));
                    }
                    continue;
                }

                if (!ArePropertyTypesCompatible(source.Type, targetType))
                {
                    typeMismatchCount++;
                    if (CanLogAnotherDifference(ref loggedDifferenceCount))
                    {
                        Debug.LogWarning(
                            "[TortaVel][ShaderFix] Property type mismatch for '" + pairSignature +
                            "', property='" + name + "', dummy=" + source.Type + ", target=" + targetType);
                    }
                    continue;
                }

                compatibleCount++;
            }

            // Target-only properties are counted even when debugTargetOnlyProperties is off; only
            // their log lines depend on it.
            foreach (string targetPropertyName in targetProperties.Keys)
            {
                if (sourceSnapshot.Properties.ContainsKey(targetPropertyName))
                    continue;

                targetOnlyCount++;
                if (debugTargetOnlyProperties && CanLogAnotherDifference(ref loggedDifferenceCount))
                {
                    Debug.Log("[TortaVel][ShaderFix] Target-only property for '" + pairSignature + "': '" + targetPropertyName + "'.");
                }
            }

            Debug.Log(
                "[TortaVel][ShaderFix] Shader analysis '" + pairSignature + "': " +
                "dummyProperties=" + sourceSnapshot.Properties.Count +
                ", targetProperties=" + targetProperties.Count +
                ", compatible=" + compatibleCount +
                ", meaningfulMissing=" + missingMeaningfulCount +
                ", typeMismatch=" + typeMismatchCount +
                ", targetOnly=" + targetOnlyCount);
        }

        /// <summary>
        /// A value is meaningful when a texture is assigned, a float's magnitude exceeds the
        /// epsilon, any colour channel does, or a vector's length does. Comparing squared magnitude
        /// with epsilon squared (1e-8) avoids a square root; for example (0.00005, 0, 0, 0) squares
        /// to 2.5e-9 and is not meaningful.
        /// </summary>
        private static bool IsMeaningfulValue(PropertySnapshot property)
        {
            if (property == null)
                return false;

            switch (property.Type)
            {
                case ShaderPropertyType.Texture:
                    return property.TextureValue != null;

                case ShaderPropertyType.Float:
                case ShaderPropertyType.Range:
                    return Mathf.Abs(property.FloatValue) > MeaningfulFloatEpsilon;

                case ShaderPropertyType.Color:
                    return Mathf.Abs(property.ColorValue.r) > MeaningfulFloatEpsilon ||
                           Mathf.Abs(property.ColorValue.g) > MeaningfulFloatEpsilon ||
                           Mathf.Abs(property.ColorValue.b) > MeaningfulFloatEpsilon ||
                           Mathf.Abs(property.ColorValue.a) > MeaningfulFloatEpsilon;

                case ShaderPropertyType.Vector:
                    return property.VectorValue.sqrMagnitude > MeaningfulFloatEpsilon * MeaningfulFloatEpsilon;
            }

            return false;
        }

        /// <summary>
        /// Text for difference logs; floats keep at most four decimals, so 0.123456 prints as
        /// "0.1235".
        /// </summary>
        private static string FormatPropertyValue(PropertySnapshot property)
        {
            if (property == null)
                return "null";

            switch (property.Type)
            {
                case ShaderPropertyType.Texture:
                    return property.TextureValue != null ? property.TextureValue.name : "null";

                case ShaderPropertyType.Float:
                case ShaderPropertyType.Range:
                    return property.FloatValue.ToString("0.####");

                case ShaderPropertyType.Color:
                    return property.ColorValue.ToString();

                case ShaderPropertyType.Vector:
                    return property.VectorValue.ToString();
            }

            return "unsupported";
        }

        /// <summary>
        /// Counts in place: with a limit of 20, calls 1 to 20 return true and later ones false; a
        /// limit of zero or less always returns false.
        /// </summary>
        private static bool CanLogAnotherDifference(ref int currentCount)
        {
            if (maxDifferenceLogsPerShaderPair <= 0 || currentCount >= maxDifferenceLogsPerShaderPair)
                return false;

            currentCount++;
            return true;
        }

        /// <summary>
        /// Removes duplicates by reference with a linear scan, so the cost grows with the list
        /// length.
        /// </summary>
        private static void AddPublicShaderReference(Shader shader)
        {
            if (shader == null)
                return;

            for (int i = 0; i < shaders.Count; i++)
            {
                if (ReferenceEquals(shaders[i], shader))
                    return;
            }
            shaders.Add(shader);
        }

        /// <summary>
        /// Comma-joined keywords, or an empty string for null or no keywords.
        /// </summary>
        private static string FormatKeywords(string[] keywords)
        {
            if (keywords == null || keywords.Length == 0)
                return string.Empty;

            return string.Join(",", keywords);
        }

        /// <summary>
        /// A throwing GetPropertyCount is reported as 0, logged only with debug on.
        /// </summary>
        private static int SafeGetPropertyCount(Shader shader)
        {
            if (shader == null)
                return 0;

            try
            {
                return shader.GetPropertyCount();
            }
            catch (Exception ex)
            {
                if (debug)
                {
                    UnityEngine.Debug.LogWarning("[TortaVel][ShaderFix] GetPropertyCount failed for '" + shader.name + "': " + ex.Message);
                }
                return 0;
            }
        }

        /// <summary>
        /// A throwing passCount read is reported as 0, which makes the shader count as zero-pass
        /// and unusable.
        /// </summary>
        private static int SafeGetPassCount(Shader shader)
        {
            if (shader == null)
                return 0;

            try
            {
                return shader.passCount;
            }
            catch (Exception ex)
            {
                if (debug)
                {
                    UnityEngine.Debug.LogWarning("[TortaVel][ShaderFix] passCount failed for '" + shader.name + "': " + ex.Message);
                }
                return 0;
            }
        }

        /// <summary>
        /// A throwing isSupported read is reported as false, which rejects the shader.
        /// </summary>
        private static bool SafeGetIsSupported(Shader shader)
        {
            if (shader == null)
                return false;

            try
            {
                return shader.isSupported;
            }
            catch (Exception ex)
            {
                if (debug)
                {
                    UnityEngine.Debug.LogWarning("[TortaVel][ShaderFix] isSupported failed for '" + shader.name + "': " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Returns 0 for null, including a destroyed object, or when the read throws, so logs print
        /// 0 then.
        /// </summary>
        private static int SafeGetInstanceId(UnityEngine.Object unityObject)
        {
            if (unityObject == null)
                return 0;

            try
            {
                return unityObject.GetInstanceID();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// True only when ZNet.instance exists and reports dedicated; an exception counts as not
        /// dedicated, so repair work goes ahead.
        /// </summary>
        private static bool IsDedicatedServer()
        {
            try
            {
                return ZNet.instance != null && ZNet.instance.IsDedicated();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Case-sensitive prefix removal; the value is returned unchanged when the prefix is absent
        /// or either string is empty.
        /// </summary>
        private static string RemovePrefix(string value, string prefix)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(prefix))
                return value;

            return value.StartsWith(prefix, StringComparison.Ordinal)
                ? value.Substring(prefix.Length)
                : value;
        }

        /// <summary>
        /// False for a null or empty value or fragment, otherwise a case-insensitive substring
        /// test.
        /// </summary>
        private static bool ContainsOrdinalIgnoreCase(string value, string fragment)
        {
            return !string.IsNullOrEmpty(value) &&
                   !string.IsNullOrEmpty(fragment) &&
                   value.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Replaces only the first case-insensitive match. Example: "standard unlit Add" with
        /// "Standard Unlit" to "Standard Unlit2" gives "Standard Unlit2 Add".
        /// </summary>
        private static string ReplaceOrdinalIgnoreCase(string source, string oldValue, string newValue)
        {
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(oldValue))
                return source;

            int index = source.IndexOf(oldValue, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
                return source;

            return source.Substring(0, index) + newValue + source.Substring(index + oldValue.Length);
        }

        /// <summary>
        /// Created once per dummy material; OriginalDummyShaderName drives target resolution on
        /// every run.
        /// </summary>
        private sealed class MaterialRegistration
        {
            public string OriginalDummyShaderName;
            public MaterialSnapshot OriginalSnapshot;
        }

        /// <summary>
        /// Material state captured before replacement; Properties is keyed ordinally by property
        /// name.
        /// </summary>
        private sealed class MaterialSnapshot
        {
            public string MaterialName;
            public string ShaderName;
            public int RenderQueue;
            public bool HadCustomRenderQueue;
            public MaterialGlobalIlluminationFlags GlobalIlluminationFlags;
            public bool DoubleSidedGI;
            public string[] DiagnosticOriginalKeywords;
            public readonly Dictionary<string, PropertySnapshot> Properties = new Dictionary<string, PropertySnapshot>(StringComparer.Ordinal);
        }

        /// <summary>
        /// One property value; only the fields that match Type hold data.
        /// </summary>
        private sealed class PropertySnapshot
        {
            public string Name;
            public ShaderPropertyType Type;
            public Texture TextureValue;
            public Vector2 TextureScale;
            public Vector2 TextureOffset;
            public float FloatValue;
            public Color ColorValue;
            public Vector4 VectorValue;
        }

        /// <summary>
        /// Target-shader defaults read from a probe material: protected floats by name and the
        /// protected keywords that were enabled.
        /// </summary>
        private sealed class RenderStateDefaults
        {
            public readonly Dictionary<string, float> FloatProperties = new Dictionary<string, float>(StringComparer.Ordinal);
            public readonly HashSet<string> EnabledSurfaceKeywords = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Evidence for one shader instance under one name; support, pass and property counts are
        /// read once, when the entry is created.
        /// </summary>
        private sealed class ShaderEvidence
        {
            public Shader Shader;
            public int MaterialReferenceCount;
            public int LiveRendererReferenceCount;
            public bool ReturnedByShaderFind;
            public bool IsSupported;
            public int PassCount;
            public int PropertyCount;

            /// <summary>
            /// Only references from unregistered materials or live renderers count as runtime
            /// evidence; a Shader.Find hit alone does not.
            /// </summary>
            public bool HasRuntimeEvidence
            {
                get { return MaterialReferenceCount > 0 || LiveRendererReferenceCount > 0; }
            }

            // Score only compares live candidates with the same shader name.
            public long Score
            {
                // Tiers are weighted so each live renderer reference outweighs any realistic
                // number of lower-tier points: 1e9 each, material references 1e6, properties 100,
                // passes 10, Shader.Find 1. The long literals make each product 64-bit. Example: 2
                // renderer refs, 3 material refs, 40 properties, 4 passes, found by Find gives
                // 2,003,004,041.
                get
                {
                    long score = 0;
                    score += LiveRendererReferenceCount * 1000000000L;
                    score += MaterialReferenceCount * 1000000L;
                    score += PropertyCount * 100L;
                    score += PassCount * 10L;
                    if (ReturnedByShaderFind)
                        score += 1L;
                    return score;
                }
            }
        }

        /// <summary>
        /// Shader name mapped to a per-instance evidence table keyed by shader reference.
        /// </summary>
        private sealed class ShaderEvidenceSnapshot
        {
            public readonly Dictionary<string, Dictionary<Shader, ShaderEvidence>> ByName = new Dictionary<string, Dictionary<Shader, ShaderEvidence>>(StringComparer.Ordinal);

            /// <summary>
            /// Returns the existing entry or creates one; a null shader or an empty name returns
            /// null, which callers check before counting.
            /// </summary>
            public ShaderEvidence GetOrCreate(string shaderName, Shader shader)
            {
                if (shader == null || string.IsNullOrEmpty(shaderName))
                    return null;

                Dictionary<Shader, ShaderEvidence> byShader;
                if (!ByName.TryGetValue(shaderName, out byShader))
                {
                    byShader = new Dictionary<Shader, ShaderEvidence>(ShaderReferenceComparer.Instance);
                    ByName.Add(shaderName, byShader);
                }

                ShaderEvidence evidence;
                if (!byShader.TryGetValue(shader, out evidence))
                {
                    evidence = new ShaderEvidence
                    {
                        Shader = shader,
                        IsSupported = SafeGetIsSupported(shader),
                        PassCount = SafeGetPassCount(shader),
                        PropertyCount = SafeGetPropertyCount(shader)
                    };
                    byShader.Add(shader, evidence);
                }

                return evidence;
            }
        }

        /// <summary>
        /// Compares by reference and hashes with RuntimeHelpers.GetHashCode, so the GetHashCode
        /// override on Unity objects plays no part in these sets and dictionaries.
        /// </summary>
        private sealed class MaterialReferenceComparer : IEqualityComparer<Material>
        {
            public static readonly MaterialReferenceComparer Instance = new MaterialReferenceComparer();

            public bool Equals(Material x, Material y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(Material obj)
            {
                return obj == null ? 0 : RuntimeHelpers.GetHashCode(obj);
            }
        }

        /// <summary>
        /// Same reference-identity comparison for shaders, used by the defaults cache and the
        /// evidence tables.
        /// </summary>
        private sealed class ShaderReferenceComparer : IEqualityComparer<Shader>
        {
            public static readonly ShaderReferenceComparer Instance = new ShaderReferenceComparer();

            public bool Equals(Shader x, Shader y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(Shader obj)
            {
                return obj == null ? 0 : RuntimeHelpers.GetHashCode(obj);
            }
        }
    }
}
