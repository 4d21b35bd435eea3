/*
 * Finds the SkinnedMeshRenderer that draws a ship's sail somewhere in a ship's transform
 * hierarchy. Resolve tries a fixed sequence of strategies and returns the first hit: known paths
 * from the ship root, the Ship's sail object, a cached sail object, an exact
 * Karve_Sail-under-Karve_Sail scan, a scored search over the whole ship, and finally two sail_full
 * paths. FindUnder and Score share one naming rule: a name counts as sail-related when it contains
 * "sail" in any case, and tighter name matches score higher. ResolveObject wraps Resolve to return
 * the renderer's GameObject, and the only static field is a read-only path list.
 */
using System;
using UnityEngine;

namespace TortaVel {
    internal static class ShipSailResolver
    {
        /// <summary>
        /// Paths relative to the ship root, tried in array order; the first one that reaches a
        /// transform carrying a SkinnedMeshRenderer wins, so earlier entries take priority.
        /// </summary>
        private static readonly string[] KnownRendererPaths =
        {
            "ship/mast/mast/Karve_Sail/Karve_Sail",
            "ship/mast/Karve_Sail/Karve_Sail",
            "ship/visual/Mast/Karve_Sail/Karve_Sail",
            "ship/visual/mast/Karve_Sail/Karve_Sail",
            "visual/Mast/Karve_Sail/Karve_Sail",
            "visual/mast/Karve_Sail/Karve_Sail",
            "Mast/Karve_Sail/Karve_Sail",
            "mast/Karve_Sail/Karve_Sail",
            "mast/mast/Karve_Sail/Karve_Sail"
        };

        /// <summary>
        /// Steps run from exact names and paths toward heuristic scoring, so reordering them
        /// changes which renderer wins when a ship has several sail-like meshes; null comes back
        /// when shipObject is null or every step fails.
        /// </summary>
        public static SkinnedMeshRenderer Resolve(GameObject shipObject, Ship ship, GameObject cachedSail = null)
        {
            if (shipObject == null)
            {
                return null;
            }

            var renderer = FindKnownPath(shipObject.transform);
            if (renderer != null)
            {
                return renderer;
            }

            // Under the sail object, FindUnder is tried first; the sail object's own renderer is
            // then accepted only if it is named Karve_Sail under a parent of the same name.
            if (ship != null && ship.m_sailObject != null)
            {
                renderer = FindUnder(ship.m_sailObject.transform);
                if (renderer != null)
                {
                    return renderer;
                }

                renderer = ship.m_sailObject.GetComponent<SkinnedMeshRenderer>();
                if (IsExactRenderedKarveSail(renderer))
                {
                    return renderer;
                }
            }

            // The cached object's own renderer is scored with its parent as search root, so the
            // ancestor check looks only at that parent's name.
            if (cachedSail != null)
            {
                renderer = cachedSail.GetComponent<SkinnedMeshRenderer>();
                if (renderer != null && IsSailRenderer(renderer, cachedSail.transform.parent))
                {
                    return renderer;
                }

                renderer = FindUnder(cachedSail.transform);
                if (renderer != null)
                {
                    return renderer;
                }
            }

            renderer = FindExactKarveSailAnywhere(shipObject.transform);
            if (renderer != null)
            {
                return renderer;
            }

            // Scored search over the whole ship; it can still return null when the top score is
            // below 90 and shared by more than one renderer.
            renderer = FindUnder(shipObject.transform);
            if (renderer != null)
            {
                return renderer;
            }

            // Last fallback: a sail_full transform at one of two paths, matched ignoring case; its
            // renderer may itself be null.
            var sailFull = FindTransformByPathIgnoreCase(shipObject.transform, "ship/visual/Mast/Sail/sail_full");
            if (sailFull == null)
            {
                sailFull = FindTransformByPathIgnoreCase(shipObject.transform, "ship/mast/mast/Sail/sail_full");
            }

            return sailFull != null ? sailFull.GetComponent<SkinnedMeshRenderer>() : null;
        }

        public static GameObject ResolveObject(GameObject shipObject, Ship ship, GameObject cachedSail = null)
        {
            var renderer = Resolve(shipObject, ship, cachedSail);
            return renderer != null ? renderer.gameObject : null;
        }

        private static SkinnedMeshRenderer FindKnownPath(Transform shipRoot)
        {
            if (shipRoot == null)
            {
                return null;
            }

            for (int i = 0; i < KnownRendererPaths.Length; i++)
            {
                // Transform.Find matches names exactly; on a miss the same path is walked ignoring
                // case, so "ship/visual/mast/..." can also reach a child named "Mast".
                var candidate = shipRoot.Find(KnownRendererPaths[i]);
                if (candidate == null)
                {
                    candidate = FindTransformByPathIgnoreCase(shipRoot, KnownRendererPaths[i]);
                }

                if (candidate == null)
                {
                    continue;
                }

                var renderer = candidate.GetComponent<SkinnedMeshRenderer>();
                if (renderer != null)
                {
                    return renderer;
                }
            }

            return null;
        }

        /// <summary>
        /// Inactive objects are included; the first active exact match in GetComponentsInChildren
        /// order is returned, otherwise the first inactive one, otherwise null.
        /// </summary>
        private static SkinnedMeshRenderer FindExactKarveSailAnywhere(Transform root)
        {
            if (root == null)
            {
                return null;
            }

            var renderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            SkinnedMeshRenderer inactiveMatch = null;

            for (int i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                if (!IsExactRenderedKarveSail(renderer))
                {
                    continue;
                }

                if (renderer.gameObject.activeInHierarchy)
                {
                    return renderer;
                }

                if (inactiveMatch == null)
                {
                    inactiveMatch = renderer;
                }
            }

            return inactiveMatch;
        }

        /// <summary>
        /// True only when both the renderer's object and its direct parent are named Karve_Sail,
        /// ignoring case; a renderer with no parent fails.
        /// </summary>
        private static bool IsExactRenderedKarveSail(SkinnedMeshRenderer renderer)
        {
            if (renderer == null || renderer.transform.parent == null)
            {
                return false;
            }

            return string.Equals(renderer.gameObject.name, "Karve_Sail", StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(renderer.transform.parent.name, "Karve_Sail", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fixed child paths are tried before scoring; the "Karve_Sail/Karve_Sail",
        /// "Karve_Sail/sail" and "sail" hits are returned without any score check.
        /// </summary>
        public static SkinnedMeshRenderer FindUnder(Transform root)
        {
            if (root == null)
            {
                return null;
            }

            var self = root.GetComponent<SkinnedMeshRenderer>();
            // The ancestor walk starts at root's parent, so it never meets root as its stop point
            // and checks every ancestor up to the hierarchy top.
            if (self != null && IsSailRenderer(self, root))
            {
                return self;
            }

            var candidate = root.Find("Karve_Sail/Karve_Sail");
            if (candidate != null)
            {
                var renderer = candidate.GetComponent<SkinnedMeshRenderer>();
                if (renderer != null)
                {
                    return renderer;
                }
            }

            candidate = root.Find("Karve_Sail");
            if (candidate != null)
            {
                var renderer = candidate.GetComponent<SkinnedMeshRenderer>();
                // The name Karve_Sail already contains "sail", so this check passes whenever a
                // renderer is present.
                if (renderer != null && IsSailRenderer(renderer, root))
                {
                    return renderer;
                }
            }

            candidate = root.Find("Karve_Sail/sail");
            if (candidate != null)
            {
                var renderer = candidate.GetComponent<SkinnedMeshRenderer>();
                if (renderer != null)
                {
                    return renderer;
                }
            }

            candidate = root.Find("sail");
            if (candidate != null)
            {
                var renderer = candidate.GetComponent<SkinnedMeshRenderer>();
                if (renderer != null)
                {
                    return renderer;
                }
            }

            // Scores every renderer under root, inactive ones and root's own included; negative
            // scores are skipped.
            var renderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            SkinnedMeshRenderer best = null;
            // Starting at int.MinValue lets the first non-negative score always take the lead.
            int bestScore = int.MinValue;
            bool ambiguous = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }

                int score = Score(renderer, root);
                if (score < 0)
                {
                    continue;
                }

                if (score > bestScore)
                {
                    best = renderer;
                    bestScore = score;
                    ambiguous = false;
                }
                else if (score == bestScore && best != renderer)
                {
                    // On a tie an active renderer replaces an inactive best and clears the
                    // ambiguity, and an inactive one never displaces an active best; any other
                    // tie, including two active renderers, marks the result ambiguous.
                    if (renderer.gameObject.activeInHierarchy && (best == null || !best.gameObject.activeInHierarchy))
                    {
                        best = renderer;
                        ambiguous = false;
                    }
                    else if (renderer.gameObject.activeInHierarchy || !best.gameObject.activeInHierarchy)
                    {
                        ambiguous = true;
                    }
                }
            }

            // A tie is tolerated only at 90 or above: two active renderers that both score 70 give
            // null, while two scoring 95 return the one seen first.
            if (best == null || (ambiguous && bestScore < 90))
            {
                return null;
            }

            return best;
        }

        private static bool IsSailRenderer(SkinnedMeshRenderer renderer, Transform searchRoot)
        {
            return renderer != null && Score(renderer, searchRoot) >= 0;
        }

        /// <summary>
        /// Returns -1 to reject, otherwise a rank where higher means more specific. Examples:
        /// "Karve_Sail" under "Karve_Sail" gives 120; "Sail_Mesh" under "Sail_Mesh" gives 115;
        /// "Main_Sail" under "Karve_Sail" gives 110; "sail" under "Karve_Sail" gives 105; "Cloth"
        /// under "Mast" under "Sail" gives 70.
        /// </summary>
        private static int Score(SkinnedMeshRenderer renderer, Transform searchRoot)
        {
            if (renderer == null)
            {
                return -1;
            }

            var name = renderer.gameObject.name ?? string.Empty;
            var parent = renderer.transform.parent;
            var parentName = parent != null ? parent.name ?? string.Empty : string.Empty;
            bool nameIsSail = ContainsSail(name);
            bool parentIsSail = ContainsSail(parentName);
            // The ancestor check is bounded by searchRoot, so a sail-named node above the search
            // root does not count unless searchRoot is not an ancestor at all.
            bool hasSailAncestor = HasSailAncestor(renderer.transform, searchRoot);
            if (!nameIsSail && !parentIsSail && !hasSailAncestor)
            {
                return -1;
            }

            // This test must precede the 115 case, which the same names would also satisfy.
            if (string.Equals(name, "Karve_Sail", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(parentName, "Karve_Sail", StringComparison.OrdinalIgnoreCase))
            {
                return 120;
            }

            if (parent != null && string.Equals(name, parentName, StringComparison.OrdinalIgnoreCase) && nameIsSail)
            {
                return 115;
            }

            if (name.EndsWith("_Sail", StringComparison.OrdinalIgnoreCase) && parentIsSail)
            {
                return 110;
            }

            if (string.Equals(name, "sail", StringComparison.OrdinalIgnoreCase) && parentIsSail)
            {
                return 105;
            }

            // Reached only through the first gate via its own name, so sail_full ranks 100
            // whatever its parent is called.
            if (string.Equals(name, "sail_full", StringComparison.OrdinalIgnoreCase))
            {
                return 100;
            }

            if (nameIsSail && parentIsSail)
            {
                return 95;
            }

            if (nameIsSail)
            {
                return 90;
            }

            if (hasSailAncestor)
            {
                return 70;
            }

            return -1;
        }

        /// <summary>
        /// The node's own name is never checked; the walk checks each ancestor, stopAt included,
        /// and stops after stopAt, or runs to the hierarchy top if stopAt is not an ancestor.
        /// </summary>
        private static bool HasSailAncestor(Transform node, Transform stopAt)
        {
            var current = node != null ? node.parent : null;
            while (current != null)
            {
                if (ContainsSail(current.name))
                {
                    return true;
                }

                if (current == stopAt)
                {
                    break;
                }

                current = current.parent;
            }

            return false;
        }

        /// <summary>
        /// Case-insensitive substring test, so "Mainsail" and "SAIL_02" both match; null or empty
        /// gives false.
        /// </summary>
        private static bool ContainsSail(string value)
        {
            return !string.IsNullOrEmpty(value) && value.IndexOf("sail", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Walks one segment per level and follows only the first child whose name matches ignoring
        /// case, with no backtracking, so a later sibling of the same name is never searched.
        /// </summary>
        private static Transform FindTransformByPathIgnoreCase(Transform root, string path)
        {
            if (root == null || string.IsNullOrEmpty(path))
            {
                return null;
            }

            var segments = path.Split('/');
            var current = root;
            for (int segmentIndex = 0; segmentIndex < segments.Length; segmentIndex++)
            {
                var segment = segments[segmentIndex];
                Transform match = null;
                for (int i = 0; i < current.childCount; i++)
                {
                    var child = current.GetChild(i);
                    if (child != null && string.Equals(child.name, segment, StringComparison.OrdinalIgnoreCase))
                    {
                        match = child;
                        break;
                    }
                }

                if (match == null)
                {
                    return null;
                }

                current = match;
            }

            return current;
        }
    }
}
