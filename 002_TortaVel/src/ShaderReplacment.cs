/*
 * Collects the shared materials of scanned GameObjects into a static set, then swaps shaders on
 * the materials whose shader name contains "Brivovel". Replace does the collecting and only queues
 * materials, so it must run before runMaterialFix for a material to be remapped. runMaterialFix
 * rebuilds a name-to-shader cache from loaded asset bundles and from every shader in memory. It
 * then maps each matching name to a target name through SetProperValue and CheckNaming. The three
 * static collections live for the whole process, and runMaterialFix can run again to cover
 * materials added later.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TortaVel;

public static class ShaderReplacment
{
    /// <summary>
    /// Remembers GameObjects already scanned, so each one is walked only once.
    /// </summary>
    private static readonly HashSet<GameObject> Prefabs = new();
    private static readonly HashSet<Material> Materials = new();
    /// <summary>
    /// Maps a trimmed shader name to the first shader seen with it; the match is case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, Shader> ShadersByName = new(System.StringComparer.Ordinal);

    public static void Replace(GameObject gameObject)
    {
        // HashSet.Add returns false for a GameObject already in the set, so a repeat call returns
        // here.
        if (gameObject == null || !Prefabs.Add(gameObject))
        {
            return;
        }

        // Passing true includes inactive children, so disabled parts are queued too.
        Renderer[]? renderers = gameObject.GetComponentsInChildren<Renderer>(true);
        if (renderers == null)
        {
            return;
        }

        foreach (Renderer renderer in renderers)
        {
            if (renderer == null)
            {
                continue;
            }

            // These are shared material assets, so a shader swap later affects every renderer
            // using the same material.
            Material[]? materials = renderer.sharedMaterials;
            if (materials == null || materials.Length == 0)
            {
                continue;
            }

            foreach (Material material in materials)
            {
                if (material != null)
                {
                    Materials.Add(material);
                }
            }
        }
    }

    public static void runMaterialFix()
    {
        // The cache is rebuilt on each call, which picks up shaders loaded since the previous run.
        CacheShadersExactlyAsOriginalSources();

        foreach (Material material in Materials)
        {
            if (material == null || material.shader == null)
            {
                continue;
            }

            string shaderName = material.shader.name;
            if (shaderName == "Standard")
            {
                // Leave the plain Standard shader untouched.
                continue;
            }

            // Only shaders whose name contains "Brivovel" are remapped; all other materials keep
            // their shader.
            if (!string.IsNullOrEmpty(shaderName) && shaderName.Contains("Brivovel"))
            {
                SetProperValue(material, shaderName);
            }
        }
    }

    private static void CacheShadersExactlyAsOriginalSources()
    {
        ShadersByName.Clear();

        AssetBundle[]? loadedAssetBundles = Resources.FindObjectsOfTypeAll<AssetBundle>();
        if (loadedAssetBundles != null)
        {
            foreach (AssetBundle assetBundle in loadedAssetBundles)
            {
                if (assetBundle == null)
                {
                    continue;
                }

                IEnumerable<Shader>? loadedShaders;
                try
                {
                    // Streamed-scene bundles are read asset by asset with nulls dropped; an
                    // exception from either path skips only that bundle.
                    loadedShaders = assetBundle.isStreamedSceneAssetBundle
                        ? assetBundle.GetAllAssetNames().Select(assetBundle.LoadAsset<Shader>).Where(shader => shader != null).ToArray()
                        : assetBundle.LoadAllAssets<Shader>();
                }
                catch (System.Exception)
                {
                    continue;
                }

                if (loadedShaders == null)
                {
                    continue;
                }

                foreach (Shader shader in loadedShaders)
                {
                    AddShader(shader);
                }
            }
        }

        // AddShader keeps the first entry for a name, so a bundle shader beats a same-named shader
        // found in this second pass.
        Shader[]? foundShaders = Resources.FindObjectsOfTypeAll<Shader>();
        if (foundShaders != null)
        {
            foreach (Shader shader in foundShaders)
            {
                AddShader(shader);
            }
        }
    }

    private static void AddShader(Shader? shader)
    {
        if (shader == null || string.IsNullOrEmpty(shader.name))
        {
            return;
        }

        // The key is trimmed, and SetProperValue trims its lookup the same way, so stray spaces
        // still match.
        string key = shader.name.Trim();
        if (!ShadersByName.ContainsKey(key))
        {
            ShadersByName.Add(key, shader);
        }
    }

    private static void SetProperValue(Material material, string shaderName)
    {
        // For example "Brivovel/Standard Unlit" becomes "Custom/Standard Unlit", then
        // "Particles/Standard Unlit2" after CheckNaming.
        string targetShaderName = CheckNaming(shaderName.Replace("Brivovel", "Custom"));

        // With no cached shader of the target name, the material keeps its current shader and a
        // warning is logged.
        if (!ShadersByName.TryGetValue(targetShaderName.Trim(), out Shader? loadedShader) || loadedShader == null)
        {
            Debug.LogWarning($"[TortaVel] Shader not found {targetShaderName}");
            return;
        }

        material.shader = loadedShader;
    }

    /// <summary>
    /// Every check tests the untouched input and rebuilds result from it, so the last matching rule
    /// wins. For example, "Custom/Tess Bumped" matches both Bumped checks and yields "Lux Lit
    /// Particles/Tess Bumped". A name that matches no rule, such as "Custom/Foo", is returned
    /// unchanged.
    /// </summary>
    private static string CheckNaming(string name)
    {
        string result = name;

        if (name.Contains("Bumped"))
        {
            result = name.Replace("Custom", "Lux Lit Particles");
        }

        if (name.Contains("Tess Bumped"))
        {
            result = name.Replace("Custom", "Lux Lit Particles");
        }

        if (name.Contains("Standard Surface"))
        {
            result = name.Replace("Custom", "Particles");
            // "Custom/Standard Surface2" becomes "Particles/Standard Surface2", and this line
            // shortens it to "Particles/Standard Surface".
            result = result.Replace("Standard Surface2", "Standard Surface");
        }

        if (name.Contains("Standard Unlit"))
        {
            result = name.Replace("Custom", "Particles");
            result = result.Replace("Standard Unlit", "Standard Unlit2");
            // An input that already ends in "Standard Unlit2" becomes "...Unlit22" after the
            // previous line, so this collapses it back; both spellings end as "Standard Unlit2".
            result = result.Replace("Standard Unlit22", "Standard Unlit2");
        }

        return result;
    }
}
