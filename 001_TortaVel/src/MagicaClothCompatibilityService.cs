/*
 * Replaces legacy Unity Cloth components on the mod's own prefabs with MagicaCloth components. It
 * reaches MagicaCloth only through reflection, so the code still runs when that library is not
 * loaded. Prepare first resolves the reflected type, property and methods into static fields. It
 * then scans the scene prefabs and the item database for existing MagicaCloth mesh cloths and
 * records each one as a reference profile with a category, vertex count and bounds diagonal. For
 * each legacy Cloth on an owned prefab it classifies the object, picks the closest reference of
 * the same category, copies that reference's settings onto a new component and rebuilds the vertex
 * selection from the legacy skinning coefficients. The legacy Cloth is disabled only when a
 * replacement is installed or a MagicaCloth already exists; any other outcome leaves it running
 * and is counted in the summary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TortaVel
{
    /// <summary>
    /// The cached reflection members below are shared by every helper and hold usable values only
    /// after ResolveMagicaApi has returned true, so the helpers must not run before Prepare has
    /// resolved them.
    /// </summary>
    internal static class MagicaClothCompatibilityService
    {
        /// <summary>
        /// Full type name looked up by string in every loaded assembly, so there is no compile-time
        /// dependency on the library.
        /// </summary>
        private const string MagicaClothTypeName = "MagicaCloth2.MagicaCloth";
        /// <summary>
        /// Serves two purposes: a skinning maxDistance at or below this value marks a vertex as
        /// Fixed, and a reference diagonal must exceed it before it is used as a divisor.
        /// </summary>
        private const float FixedVertexEpsilon = 0.0001f;

        /// <summary>
        /// Non-public members are included so that the library's private serialized fields and
        /// properties can be found.
        /// </summary>
        private static readonly BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly BindingFlags StaticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Non-null only when the three members below also resolved; ResolveMagicaApi resets it to
        /// null after a partial lookup, so a later call retries from scratch.
        /// </summary>
        private static Type _magicaClothType;
        private static PropertyInfo _serializeDataProperty;
        private static MethodInfo _getSerializeData2Method;
        private static MethodInfo _serializeDataImportMethod;

        /// <summary>
        /// Can run more than once: on a second pass, objects converted earlier already carry a
        /// MagicaCloth, so they are counted as alreadyModern and their legacy Cloth is disabled
        /// again instead of getting a second replacement.
        /// </summary>
        internal static void Prepare(ZNetScene scene)
        {
            if (scene == null)
            {
                return;
            }

            if (!ResolveMagicaApi())
            {
                ModLog.Warning("TortaVel: MagicaCloth compatibility skipped - MagicaCloth2.MagicaCloth is not available at runtime.");
                return;
            }

            // References come from scene prefabs and the item database, while targets come only
            // from the owned prefabs, so an owned prefab that already uses MagicaCloth can also
            // serve as a template.
            List<GameObject> referenceRoots = CollectReferenceRoots(scene);
            List<ReferenceProfile> references = CollectReferenceProfiles(referenceRoots);
            List<GameObject> targetRoots = CollectCustomTargetRoots();

            int converted = 0;
            int alreadyModern = 0;
            int skippedUnknown = 0;
            int skippedNoReference = 0;
            int failed = 0;

            for (int rootIndex = 0; rootIndex < targetRoots.Count; rootIndex++)
            {
                GameObject root = targetRoots[rootIndex];
                // Ship roots are never converted, even though Classify would label them Sail;
                // ships may still act as references.
                if (root == null || root.GetComponent<Ship>() != null)
                {
                    continue;
                }

                // Passing true includes inactive children, so cloth on disabled parts of a prefab
                // is converted as well.
                Cloth[] legacyClothComponents = root.GetComponentsInChildren<Cloth>(true);
                for (int clothIndex = 0; clothIndex < legacyClothComponents.Length; clothIndex++)
                {
                    Cloth legacyCloth = legacyClothComponents[clothIndex];
                    if (legacyCloth == null)
                    {
                        continue;
                    }

                    GameObject clothObject = legacyCloth.gameObject;
                    // An existing MagicaCloth is left untouched; only the legacy component is
                    // switched off so that the two do not both simulate.
                    Component existingMagica = clothObject.GetComponent(_magicaClothType);
                    if (existingMagica != null)
                    {
                        legacyCloth.enabled = false;
                        alreadyModern += 1;
                        continue;
                    }

                    // The renderer is resolved before classification, so an object without a
                    // renderer counts as failed even when it could not have been classified.
                    Renderer renderer = ResolveTargetRenderer(legacyCloth);
                    if (renderer == null)
                    {
                        failed += 1;
                        ModLog.Warning("TortaVel: MagicaCloth compatibility could not resolve renderer for " + Describe(root, clothObject) + ". Legacy Cloth was left enabled.");
                        continue;
                    }

                    ClothCategory category = Classify(root, clothObject);
                    if (category == ClothCategory.Unknown)
                    {
                        skippedUnknown += 1;
                        ModLog.Warning("TortaVel: MagicaCloth compatibility skipped unclassified cloth target " + Describe(root, clothObject) + ".");
                        continue;
                    }

                    // Yields 0 when the renderer has no mesh, so such targets simply match the
                    // reference with the fewest vertices.
                    int targetVertices = GetVertexCount(renderer);
                    ReferenceProfile source = FindBestReference(references, category, targetVertices, renderer);
                    if (source == null)
                    {
                        skippedNoReference += 1;
                        ModLog.Warning("TortaVel: MagicaCloth compatibility found no working " + category.ToString() + " reference for " + Describe(root, clothObject) + ". Legacy Cloth was left enabled.");
                        continue;
                    }

                    // Reflection invocations wrap library errors, so a failure inside MagicaCloth
                    // arrives here; InstallReplacement has already destroyed the half-built
                    // component before rethrowing.
                    try
                    {
                        // A false result means the mesh was not readable or AddComponent returned
                        // null; in the unreadable case a warning has already been logged.
                        if (InstallReplacement(root, legacyCloth, renderer, source))
                        {
                            legacyCloth.enabled = false;
                            converted += 1;
                            ModLog.DiagnosticInfo("MagicaClothCompat", root.name + " -> " + category.ToString() + " template " + source.Root.name + ".");
                        }
                        else
                        {
                            failed += 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        failed += 1;
                        ModLog.Warning("TortaVel: MagicaCloth compatibility failed for " + Describe(root, clothObject) + "; legacy Cloth remains available for this object. " + (ex == null ? null : ex.ToString()));
                    }
                }
            }

            ModLog.DiagnosticInfo("MagicaClothCompat", "compatibility completed. references=" + references.Count + ", converted=" + converted + ", alreadyModern=" + alreadyModern + ", skippedUnknown=" + skippedUnknown + ", skippedNoReference=" + skippedNoReference + ", failed=" + failed + ".");
        }

        /// <summary>
        /// Returns the cached result after the first success. It keeps the first assembly that
        /// defines the type, and an assembly whose lookup throws is simply skipped.
        /// </summary>
        private static bool ResolveMagicaApi()
        {
            if (_magicaClothType != null)
            {
                return true;
            }

            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                Type type = null;
                try { type = assemblies[i].GetType(MagicaClothTypeName, false); } catch { }
                if (type == null)
                {
                    continue;
                }

                _magicaClothType = type;
                break;
            }

            if (_magicaClothType == null)
            {
                return false;
            }

            // Both members are required: SerializeData carries the main settings copied from the
            // reference, and GetSerializeData2 carries the vertex selection written later.
            _serializeDataProperty = _magicaClothType.GetProperty("SerializeData", InstanceFlags);
            _getSerializeData2Method = _magicaClothType.GetMethod("GetSerializeData2", InstanceFlags);
            if (_serializeDataProperty == null || _getSerializeData2Method == null)
            {
                // Clearing the type keeps the invariant that a non-null cached type means every
                // member was resolved.
                _magicaClothType = null;
                return false;
            }

            Type serializeDataType = _serializeDataProperty.PropertyType;
            // The overload is matched by exact signature (its own data type plus a bool), so a
            // library change to that signature disables the whole compatibility pass.
            _serializeDataImportMethod = serializeDataType.GetMethod("Import", InstanceFlags, null, new Type[] { serializeDataType, typeof(bool) }, null);
            if (_serializeDataImportMethod == null)
            {
                _magicaClothType = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Scene prefabs are added first, then item database entries; deduplication by instance ID
        /// means a prefab listed in both yields its profiles only once.
        /// </summary>
        private static List<GameObject> CollectReferenceRoots(ZNetScene scene)
        {
            List<GameObject> roots = new List<GameObject>();
            HashSet<int> seen = new HashSet<int>();
            AddRoots(scene.m_prefabs, roots, seen);

            // When the item database does not exist yet, only scene prefabs provide references.
            ObjectDB objectDb = ObjectDB.instance;
            if (objectDb != null)
            {
                AddRoots(objectDb.m_items, roots, seen);
            }

            return roots;
        }

        /// <summary>
        /// Uses its own seen set, independent of the reference collection, so the same prefab can
        /// be both a reference and a target.
        /// </summary>
        private static List<GameObject> CollectCustomTargetRoots()
        {
            List<GameObject> roots = new List<GameObject>();
            HashSet<int> seen = new HashSet<int>();
            AddRoots(Launch.EnumerateOwnedPrefabs(), roots, seen);
            return roots;
        }

        /// <summary>
        /// Preserves first-seen order, skips null entries and duplicate instance IDs, and does
        /// nothing for a null source.
        /// </summary>
        private static void AddRoots(IEnumerable<GameObject> source, List<GameObject> target, HashSet<int> seen)
        {
            if (source == null)
            {
                return;
            }

            foreach (GameObject gameObject in source)
            {
                if (gameObject == null)
                {
                    continue;
                }

                int id = gameObject.GetInstanceID();
                if (!seen.Add(id))
                {
                    continue;
                }

                target.Add(gameObject);
            }
        }

        /// <summary>
        /// Produces one profile per qualifying MagicaCloth component, so a root with several cloths
        /// contributes several profiles, possibly in different categories.
        /// </summary>
        private static List<ReferenceProfile> CollectReferenceProfiles(List<GameObject> roots)
        {
            List<ReferenceProfile> profiles = new List<ReferenceProfile>();
            for (int i = 0; i < roots.Count; i++)
            {
                GameObject root = roots[i];
                if (root == null)
                {
                    continue;
                }

                Component[] magicaClothComponents;
                // A root whose component lookup throws is skipped instead of aborting the whole
                // scan.
                try
                {
                    magicaClothComponents = root.GetComponentsInChildren(_magicaClothType, true);
                }
                catch
                {
                    continue;
                }

                for (int componentIndex = 0; componentIndex < magicaClothComponents.Length; componentIndex++)
                {
                    Component magicaCloth = magicaClothComponents[componentIndex];
                    // Only mesh cloths qualify, because the replacement copies mesh-cloth settings
                    // and supplies per-vertex selection data.
                    if (magicaCloth == null || !IsMeshCloth(magicaCloth))
                    {
                        continue;
                    }

                    Renderer renderer = ResolveMagicaRenderer(magicaCloth);
                    if (renderer == null)
                    {
                        continue;
                    }

                    // The reference is classified with the same rules as targets, using its own
                    // root, so categories line up between both sides.
                    ClothCategory category = Classify(root, magicaCloth.gameObject);
                    if (category == ClothCategory.Unknown)
                    {
                        continue;
                    }

                    profiles.Add(new ReferenceProfile
                    {
                        Root = root,
                        Cloth = magicaCloth,
                        Renderer = renderer,
                        Category = category,
                        VertexCount = GetVertexCount(renderer),
                        MeshDiagonal = GetMeshDiagonal(renderer)
                    });
                }
            }

            return profiles;
        }

        /// <summary>
        /// The enum is compared by its member name, because its type is known only through
        /// reflection; any missing step yields false.
        /// </summary>
        private static bool IsMeshCloth(Component magicaCloth)
        {
            object serializeData = _serializeDataProperty.GetValue(magicaCloth, null);
            if (serializeData == null)
            {
                return false;
            }

            FieldInfo clothTypeField = serializeData.GetType().GetField("clothType", InstanceFlags);
            if (clothTypeField == null)
            {
                return false;
            }

            object clothType = clothTypeField.GetValue(serializeData);
            return clothType != null && string.Equals(clothType.ToString(), "MeshCloth", StringComparison.Ordinal);
        }

        /// <summary>
        /// Prefers the first non-null entry in the serialized sourceRenderers list and falls back
        /// to a renderer on the component's own object.
        /// </summary>
        private static Renderer ResolveMagicaRenderer(Component magicaCloth)
        {
            object serializeData = _serializeDataProperty.GetValue(magicaCloth, null);
            if (serializeData != null)
            {
                FieldInfo sourceRenderersField = serializeData.GetType().GetField("sourceRenderers", InstanceFlags);
                IList sourceRenderers = sourceRenderersField != null ? sourceRenderersField.GetValue(serializeData) as IList : null;
                if (sourceRenderers != null)
                {
                    for (int i = 0; i < sourceRenderers.Count; i++)
                    {
                        Renderer renderer = sourceRenderers[i] as Renderer;
                        if (renderer != null)
                        {
                            return renderer;
                        }
                    }
                }
            }

            return magicaCloth.GetComponent<Renderer>();
        }

        /// <summary>
        /// A skinned renderer is preferred. The plain Renderer fallback passes the checks here, but
        /// ConfigureTargetSelection later throws for it, and the object is counted as failed.
        /// </summary>
        private static Renderer ResolveTargetRenderer(Cloth legacyCloth)
        {
            if (legacyCloth == null)
            {
                return null;
            }

            SkinnedMeshRenderer skinnedRenderer = legacyCloth.GetComponent<SkinnedMeshRenderer>();
            if (skinnedRenderer != null)
            {
                return skinnedRenderer;
            }

            return legacyCloth.GetComponent<Renderer>();
        }

        /// <summary>
        /// Ranks candidates of the matching category by absolute vertex-count difference and breaks
        /// ties by diagonal difference. Example: a target with 500 vertices and diagonal 2.0
        /// against A (480, 3.0) and B (520, 2.1) gives both a delta of 20, so B wins on 0.1 versus
        /// 1.0. Returns null when no reference has the category.
        /// </summary>
        private static ReferenceProfile FindBestReference(List<ReferenceProfile> references, ClothCategory category, int targetVertexCount, Renderer targetRenderer)
        {
            ReferenceProfile best = null;
            long bestVertexDelta = long.MaxValue;
            float bestDiagonalDelta = float.MaxValue;
            float targetDiagonal = GetMeshDiagonal(targetRenderer);

            for (int i = 0; i < references.Count; i++)
            {
                ReferenceProfile reference = references[i];
                if (reference == null || reference.Category != category)
                {
                    continue;
                }

                // The difference is computed in long, so Math.Abs cannot overflow on extreme
                // counts.
                long vertexDelta = Math.Abs((long)reference.VertexCount - targetVertexCount);
                float diagonalDelta = Math.Abs(reference.MeshDiagonal - targetDiagonal);
                // The best == null test makes the first matching candidate win even when its
                // deltas equal the initial maxima; on exact ties the earlier list entry is kept.
                if (best == null || vertexDelta < bestVertexDelta || (vertexDelta == bestVertexDelta && diagonalDelta < bestDiagonalDelta))
                {
                    best = reference;
                    bestVertexDelta = vertexDelta;
                    bestDiagonalDelta = diagonalDelta;
                }
            }

            return best;
        }

        /// <summary>
        /// The readability check comes before AddComponent, so a rejected mesh leaves no stray
        /// component behind. After that, the reference settings are imported, the references that
        /// point at the other prefab are cleared, and the selection is rebuilt, in that order.
        /// </summary>
        private static bool InstallReplacement(GameObject root, Cloth legacyCloth, Renderer renderer, ReferenceProfile source)
        {
            if (root == null || legacyCloth == null || renderer == null || source == null || source.Cloth == null)
            {
                return false;
            }

            SkinnedMeshRenderer skinnedRenderer = renderer as SkinnedMeshRenderer;
            Mesh targetMesh = skinnedRenderer != null ? skinnedRenderer.sharedMesh : null;
            // A non-skinned renderer has a null mesh here and passes this check; it is rejected
            // later by ConfigureTargetSelection.
            if (targetMesh != null && !targetMesh.isReadable)
            {
                ModLog.Warning("TortaVel: MagicaCloth requires a rebuilt readable mesh: " + Describe(root, legacyCloth.gameObject) + " [" + targetMesh.name + "]. Enable Read/Write in Unity and rebuild the bundle; legacy Cloth retained.");
                return false;
            }

            Component replacement = legacyCloth.gameObject.AddComponent(_magicaClothType);
            if (replacement == null)
            {
                return false;
            }

            try
            {
                object sourceSerializeData = _serializeDataProperty.GetValue(source.Cloth, null);
                object targetSerializeData = _serializeDataProperty.GetValue(replacement, null);
                if (sourceSerializeData == null || targetSerializeData == null)
                {
                    throw new InvalidOperationException("MagicaCloth SerializeData is unavailable.");
                }

                // Copies the reference's settings into the new component's data, passing false as
                // the bool argument of the resolved overload.
                _serializeDataImportMethod.Invoke(targetSerializeData, new object[] { sourceSerializeData, false });
                ConfigureTargetSerializeData(targetSerializeData, renderer);
                ConfigureTargetSelection(replacement, legacyCloth, renderer, source);

                Behaviour behaviour = replacement as Behaviour;
                if (behaviour != null)
                {
                    behaviour.enabled = true;
                }

                return true;
            }
            catch
            {
                // Removing the half-configured component before rethrowing leaves the object with
                // only its legacy Cloth; passing true allows destruction even when the object
                // counts as an asset.
                UnityEngine.Object.DestroyImmediate(replacement, true);
                throw;
            }
        }

        /// <summary>
        /// After Import, the data still points at the reference's renderers, paint maps, root
        /// bones, colliders and sync partner, which belong to another prefab. This method clears or
        /// replaces those references. Enum.Parse throws when a member name is missing, which aborts
        /// the install.
        /// </summary>
        private static void ConfigureTargetSerializeData(object targetData, Renderer renderer)
        {
            Type type = targetData.GetType();
            SetEnumField(type, targetData, "clothType", "MeshCloth");
            SetEnumField(type, targetData, "paintMode", "Manual");

            // Only sourceRenderers is mandatory; the other lists and constraints are cleared only
            // when present.
            IList sourceRenderers = GetListField(type, targetData, "sourceRenderers");
            if (sourceRenderers == null)
            {
                throw new InvalidOperationException("MagicaCloth sourceRenderers field is unavailable.");
            }

            // Leaves the target renderer as the single entry.
            sourceRenderers.Clear();
            sourceRenderers.Add(renderer);

            IList paintMaps = GetListField(type, targetData, "paintMaps");
            if (paintMaps != null)
            {
                paintMaps.Clear();
            }

            IList rootBones = GetListField(type, targetData, "rootBones");
            if (rootBones != null)
            {
                rootBones.Clear();
            }

            FieldInfo colliderConstraintField = type.GetField("colliderCollisionConstraint", InstanceFlags);
            object colliderConstraint = colliderConstraintField != null ? colliderConstraintField.GetValue(targetData) : null;
            if (colliderConstraint != null)
            {
                IList colliderList = GetListField(colliderConstraint.GetType(), colliderConstraint, "colliderList");
                if (colliderList != null)
                {
                    colliderList.Clear();
                }
            }

            FieldInfo selfConstraintField = type.GetField("selfCollisionConstraint", InstanceFlags);
            object selfConstraint = selfConstraintField != null ? selfConstraintField.GetValue(targetData) : null;
            if (selfConstraint != null)
            {
                FieldInfo syncPartnerField = selfConstraint.GetType().GetField("syncPartner", InstanceFlags);
                if (syncPartnerField != null)
                {
                    syncPartnerField.SetValue(selfConstraint, null);
                }
            }
        }

        /// <summary>
        /// Builds one position and one attribute per simulation vertex from the legacy Cloth and
        /// stores them as a fresh selection on the new component. Any layout mismatch throws, so
        /// InstallReplacement's cleanup runs.
        /// </summary>
        private static void ConfigureTargetSelection(Component target, Cloth legacyCloth, Renderer renderer, ReferenceProfile source)
        {
            SkinnedMeshRenderer skinnedRenderer = renderer as SkinnedMeshRenderer;
            Mesh targetMesh = skinnedRenderer != null ? skinnedRenderer.sharedMesh : null;
            if (targetMesh == null)
            {
                throw new InvalidOperationException("Legacy Unity Cloth has no SkinnedMeshRenderer/sharedMesh.");
            }

            ClothSkinningCoefficient[] coefficients = legacyCloth.coefficients;
            Vector3[] sourceVertices = targetMesh.vertices;
            // Mesh vertices are used when their count equals the coefficient count; otherwise the
            // Cloth's own vertex array is used. Example: a mesh with 1200 vertices and 800
            // coefficients switches to the Cloth vertices, which must then also number 800, or the
            // next check throws.
            if (coefficients != null && coefficients.Length != sourceVertices.Length)
            {
                sourceVertices = legacyCloth.vertices;
            }

            if (sourceVertices == null || sourceVertices.Length == 0)
            {
                throw new InvalidOperationException("Legacy Unity Cloth has no simulation vertices; author the cloth in Unity.");
            }

            if (coefficients == null || coefficients.Length != sourceVertices.Length)
            {
                throw new InvalidOperationException("Legacy Unity Cloth coefficient count does not match simulation vertex count (" + (coefficients != null ? coefficients.Length : 0) + " != " + sourceVertices.Length + ").");
            }

            object serializeData2 = _getSerializeData2Method.Invoke(target, null);
            if (serializeData2 == null)
            {
                throw new InvalidOperationException("MagicaCloth SerializeData2 is unavailable.");
            }

            FieldInfo selectionField = serializeData2.GetType().GetField("selectionData", InstanceFlags);
            if (selectionField == null)
            {
                throw new InvalidOperationException("MagicaCloth selectionData field is unavailable.");
            }

            Type selectionType = selectionField.FieldType;
            // A new instance is created instead of editing whatever selection the component
            // currently holds.
            object selectionData = Activator.CreateInstance(selectionType);
            FieldInfo positionsField = selectionType.GetField("positions", InstanceFlags);
            FieldInfo attributesField = selectionType.GetField("attributes", InstanceFlags);
            FieldInfo maxConnectionDistanceField = selectionType.GetField("maxConnectionDistance", InstanceFlags);
            FieldInfo userEditField = selectionType.GetField("userEdit", InstanceFlags);
            if (positionsField == null || attributesField == null)
            {
                throw new InvalidOperationException("MagicaCloth SelectionData layout is unsupported.");
            }

            // Element types are read from the array fields themselves, so the float3 and attribute
            // types never need to be referenced at compile time.
            Type float3Type = positionsField.FieldType.GetElementType();
            Type vertexAttributeType = attributesField.FieldType.GetElementType();
            if (float3Type == null || vertexAttributeType == null)
            {
                throw new InvalidOperationException("MagicaCloth SelectionData array types are unsupported.");
            }

            ConstructorInfo float3Constructor = float3Type.GetConstructor(new Type[] { typeof(float), typeof(float), typeof(float) });
            // Fixed and Move are read as static values of the attribute type and reused for every
            // vertex.
            FieldInfo fixedField = vertexAttributeType.GetField("Fixed", StaticFlags);
            FieldInfo moveField = vertexAttributeType.GetField("Move", StaticFlags);
            if (float3Constructor == null || fixedField == null || moveField == null)
            {
                throw new InvalidOperationException("MagicaCloth vertex attribute/float3 API is unsupported.");
            }

            object fixedAttribute = fixedField.GetValue(null);
            object moveAttribute = moveField.GetValue(null);
            Array positions = Array.CreateInstance(float3Type, sourceVertices.Length);
            Array attributes = Array.CreateInstance(vertexAttributeType, sourceVertices.Length);
            for (int i = 0; i < sourceVertices.Length; i++)
            {
                Vector3 vertex = sourceVertices[i];
                positions.SetValue(float3Constructor.Invoke(new object[] { vertex.x, vertex.y, vertex.z }), i);

                float maxDistance = coefficients[i].maxDistance;
                // A finite maxDistance at or below 0.0001 pins the vertex; positive infinity or
                // anything larger lets it move. Example: 0 gives Fixed, 0.5 gives Move, infinity
                // gives Move; NaN fails the comparison and also gives Move.
                bool fixedVertex = !float.IsPositiveInfinity(maxDistance) && maxDistance <= FixedVertexEpsilon;
                attributes.SetValue(fixedVertex ? fixedAttribute : moveAttribute, i);
            }

            positionsField.SetValue(selectionData, positions);
            attributesField.SetValue(selectionData, attributes);
            if (maxConnectionDistanceField != null)
            {
                // Optional field: when it is absent, the selection keeps its default distance.
                maxConnectionDistanceField.SetValue(selectionData, EstimateConnectionDistance(targetMesh, source));
            }

            if (userEditField != null)
            {
                userEditField.SetValue(selectionData, true);
            }

            selectionField.SetValue(serializeData2, selectionData);

            // The older attribute list is emptied after the new selection is stored, when that
            // list exists.
            FieldInfo legacyListField = serializeData2.GetType().GetField("vertexAttributeList", InstanceFlags);
            IList legacyList = legacyListField != null ? legacyListField.GetValue(serializeData2) as IList : null;
            if (legacyList != null)
            {
                legacyList.Clear();
            }
        }

        /// <summary>
        /// Scales the reference's connection distance by the ratio of the two diagonals. Example:
        /// reference distance 0.1 with reference diagonal 2 and target diagonal 3 gives 0.15.
        /// Otherwise it falls back to 5 percent of the target diagonal with a floor of 0.001, so a
        /// diagonal of 4 gives 0.2 and a diagonal of 0 gives 0.001.
        /// </summary>
        private static float EstimateConnectionDistance(Mesh targetMesh, ReferenceProfile source)
        {
            float targetDiagonal = targetMesh != null ? targetMesh.bounds.size.magnitude : 0f;
            float referenceDistance = GetReferenceConnectionDistance(source);
            // Requires a positive reference distance and a reference diagonal above the epsilon,
            // so the division never uses a zero or near-zero divisor.
            if (referenceDistance > 0f && source != null && source.MeshDiagonal > FixedVertexEpsilon && targetDiagonal > 0f)
            {
                return referenceDistance * (targetDiagonal / source.MeshDiagonal);
            }

            return Mathf.Max(targetDiagonal * 0.05f, 0.001f);
        }

        /// <summary>
        /// Returns 0 when any reflection step is missing, throws, or yields a non-float, which
        /// sends the caller to the diagonal-based fallback.
        /// </summary>
        private static float GetReferenceConnectionDistance(ReferenceProfile source)
        {
            if (source == null || source.Cloth == null)
            {
                return 0f;
            }

            try
            {
                object serializeData2 = _getSerializeData2Method.Invoke(source.Cloth, null);
                FieldInfo selectionField = serializeData2 != null ? serializeData2.GetType().GetField("selectionData", InstanceFlags) : null;
                object selection = selectionField != null ? selectionField.GetValue(serializeData2) : null;
                FieldInfo distanceField = selection != null ? selection.GetType().GetField("maxConnectionDistance", InstanceFlags) : null;
                object distance = distanceField != null ? distanceField.GetValue(selection) : null;
                return distance is float ? (float)distance : 0f;
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Precedence: a shoulder item gives Cape, then a ship gives Sail, then keywords in the
        /// lowercased path are checked in the order cape/cloak, sail/mast, banner/flag. Example: a
        /// root named MyBanner with child Cloth gives the path mybanner/mybanner/cloth and
        /// classifies as Banner; a path containing both cape and flag becomes Cape.
        /// </summary>
        private static ClothCategory Classify(GameObject root, GameObject clothObject)
        {
            if (root == null || clothObject == null)
            {
                return ClothCategory.Unknown;
            }

            ItemDrop itemDrop = root.GetComponent<ItemDrop>();
            if (itemDrop != null
                && itemDrop.m_itemData != null
                && itemDrop.m_itemData.m_shared != null
                && itemDrop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder)
            {
                return ClothCategory.Cape;
            }

            if (root.GetComponent<Ship>() != null)
            {
                return ClothCategory.Sail;
            }

            string path = (root.name + "/" + BuildTransformPath(clothObject.transform, root.transform)).ToLowerInvariant();
            if (path.Contains("cape") || path.Contains("cloak"))
            {
                return ClothCategory.Cape;
            }
            if (path.Contains("sail") || path.Contains("mast"))
            {
                return ClothCategory.Sail;
            }
            if (path.Contains("banner") || path.Contains("flag"))
            {
                return ClothCategory.Banner;
            }

            return ClothCategory.Unknown;
        }

        /// <summary>
        /// Walks up through the parents and includes stopAt itself. If stopAt is null or not an
        /// ancestor, the walk continues to the hierarchy root. The list is reversed so the path
        /// reads top-down.
        /// </summary>
        private static string BuildTransformPath(Transform transform, Transform stopAt)
        {
            if (transform == null)
            {
                return string.Empty;
            }

            List<string> names = new List<string>();
            Transform cursor = transform;
            while (cursor != null)
            {
                names.Add(cursor.name);
                if (cursor == stopAt)
                {
                    break;
                }
                cursor = cursor.parent;
            }

            names.Reverse();
            return string.Join("/", names.ToArray());
        }

        /// <summary>
        /// Returns 0 for a missing mesh or a renderer type that GetRendererMesh does not handle.
        /// </summary>
        private static int GetVertexCount(Renderer renderer)
        {
            Mesh mesh = GetRendererMesh(renderer);
            return mesh != null ? mesh.vertexCount : 0;
        }

        /// <summary>
        /// Returns the length of the bounds size vector; for example, a size of (3, 4, 0) gives 5.
        /// A missing mesh gives 0.
        /// </summary>
        private static float GetMeshDiagonal(Renderer renderer)
        {
            Mesh mesh = GetRendererMesh(renderer);
            return mesh != null ? mesh.bounds.size.magnitude : 0f;
        }

        /// <summary>
        /// Handles skinned renderers and MeshRenderers backed by a MeshFilter; any other renderer
        /// yields null.
        /// </summary>
        private static Mesh GetRendererMesh(Renderer renderer)
        {
            SkinnedMeshRenderer skinnedRenderer = renderer as SkinnedMeshRenderer;
            if (skinnedRenderer != null)
            {
                return skinnedRenderer.sharedMesh;
            }

            MeshRenderer meshRenderer = renderer as MeshRenderer;
            if (meshRenderer != null)
            {
                MeshFilter filter = meshRenderer.GetComponent<MeshFilter>();
                return filter != null ? filter.sharedMesh : null;
            }

            return null;
        }

        /// <summary>
        /// Returns null when the field is absent or its value is not an IList.
        /// </summary>
        private static IList GetListField(Type type, object instance, string fieldName)
        {
            FieldInfo field = type.GetField(fieldName, InstanceFlags);
            return field != null ? field.GetValue(instance) as IList : null;
        }

        /// <summary>
        /// Silently skips a missing or non-enum field; the member name is parsed case-sensitively.
        /// </summary>
        private static void SetEnumField(Type type, object instance, string fieldName, string enumName)
        {
            FieldInfo field = type.GetField(fieldName, InstanceFlags);
            if (field == null || !field.FieldType.IsEnum)
            {
                return;
            }

            object value = Enum.Parse(field.FieldType, enumName, false);
            field.SetValue(instance, value);
        }

        /// <summary>
        /// Builds log text that tolerates a null root or cloth object, using placeholders instead
        /// of throwing.
        /// </summary>
        private static string Describe(GameObject root, GameObject clothObject)
        {
            return (root != null ? root.name : "<null-root>") + "/" + (clothObject != null ? BuildTransformPath(clothObject.transform, root != null ? root.transform : null) : "<null-cloth>");
        }

        /// <summary>
        /// Snapshot taken during collection; VertexCount and MeshDiagonal are cached so that
        /// scoring does not re-read meshes for every target.
        /// </summary>
        private sealed class ReferenceProfile
        {
            internal GameObject Root;
            internal Component Cloth;
            internal Renderer Renderer;
            internal ClothCategory Category;
            internal int VertexCount;
            internal float MeshDiagonal;
        }

        private static class ModLog
        {
            /// <summary>
            /// Sends warnings to the Unity console with a fixed prefix so they can be filtered.
            /// </summary>
            internal static void Warning(string message)
            {
                UnityEngine.Debug.LogWarning("[TortaVel][MagicaClothCompat] " + message);
            }

            internal static void DiagnosticInfo(string category, string message)
            {
            }
        }

        /// <summary>
        /// Unknown is the default value, and objects in that category are excluded both as
        /// references and as targets.
        /// </summary>
        private enum ClothCategory
        {
            Unknown,
            Cape,
            Banner,
            Sail
        }
    }
}
