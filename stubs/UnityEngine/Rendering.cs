// Plain stand-in of Unity's UnityEngine for building and running TortaVel here, not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color,
        Vector,
        Float,
        Range,
        Texture
    }
}

namespace UnityEngine
{
    /// <summary>
    /// This enum declares no named values, unlike Unity's MaterialGlobalIlluminationFlags, which
    /// has None, RealtimeEmissive, BakedEmissive, AnyEmissive and EmissiveIsBlack.
    /// </summary>
    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
    }

    public class Texture : Object
    {
    }

    public class Sprite : Object
    {
    }

    /// <summary>A named shader with a declared property list. Registered on construction, so Shader.Find sees it.</summary>
    public class Shader : Object
    {
        private List<(string name, ShaderPropertyType type)> properties = new List<(string name, ShaderPropertyType type)>();

        internal Shader()
        {
        }

        public Shader(string name) { m_name = name; }

        public Shader(string name, params (string name, ShaderPropertyType type)[] properties) : this(name)
        {
            this.properties.AddRange(properties);
        }

        public int renderQueue { get; set; } = 2000;
        /// <summary>
        /// This is fixed at 1 for every shader; Unity's passCount gives the number of passes the
        /// shader actually has.
        /// </summary>
        public int passCount => 1;
        public bool isSupported { get; set; } = true;

        public int GetPropertyCount() { return properties.Count; }
        public string GetPropertyName(int propertyIndex) { return properties[propertyIndex].name; }
        public ShaderPropertyType GetPropertyType(int propertyIndex) { return properties[propertyIndex].type; }

        internal bool Declares(string property) { return properties.Exists(p => p.name == property); }

        /// <summary>The first existing (not destroyed) shader with that name, or null.</summary>
        public static Shader Find(string name)
        {
            foreach (Object o in StandIn.objects)
                if (o is Shader s && !s.destroyed && s.m_name == name) return s;
            return null;
        }
    }

    /// <summary>A shader plus a property store (colors and vectors share one store, as in Unity).</summary>
    public class Material : Object
    {
        private Shader m_shader;
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        private readonly Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();
        private readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        private readonly List<string> keywords = new List<string>();
        private int m_renderQueue = -1;

        internal Material()
        {
        }

        public Material(Shader shader)
        {
            if (shader is null) throw new ArgumentNullException(nameof(shader));
            m_shader = shader;
        }

        public Material(Material source)
        {
            m_name = source.m_name;
            m_shader = source.m_shader;
            textures = new Dictionary<string, Texture>(source.textures);
            floats = new Dictionary<string, float>(source.floats);
            vectors = new Dictionary<string, Vector4>(source.vectors);
            scales = new Dictionary<string, Vector2>(source.scales);
            offsets = new Dictionary<string, Vector2>(source.offsets);
            keywords = new List<string>(source.keywords);
            m_renderQueue = source.m_renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            doubleSidedGI = source.doubleSidedGI;
            enableInstancing = source.enableInstancing;
        }

        public Shader shader { get => m_shader; set => m_shader = value; }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>-1 means the shader's queue.</summary>
        public int renderQueue
        {
            get => m_renderQueue != -1 ? m_renderQueue : (m_shader is null ? 2000 : m_shader.renderQueue);
            set => m_renderQueue = value;
        }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public bool doubleSidedGI { get; set; }
        public bool enableInstancing { get; set; }

        public bool HasProperty(string name)
        {
            return (!(m_shader is null) && m_shader.Declares(name)) || textures.ContainsKey(name) || floats.ContainsKey(name)
                || vectors.ContainsKey(name) || scales.ContainsKey(name) || offsets.ContainsKey(name);
        }

        public void SetTexture(string name, Texture value) { textures[name] = value; }
        public Texture GetTexture(string name) { return textures.TryGetValue(name, out Texture t) ? t : null; }
        public void SetTextureScale(string name, Vector2 value) { scales[name] = value; }
        public Vector2 GetTextureScale(string name) { return scales.TryGetValue(name, out Vector2 v) ? v : new Vector2(1f, 1f); }
        public void SetTextureOffset(string name, Vector2 value) { offsets[name] = value; }
        public Vector2 GetTextureOffset(string name) { return offsets.TryGetValue(name, out Vector2 v) ? v : new Vector2(0f, 0f); }
        public void SetFloat(string name, float value) { floats[name] = value; }
        public float GetFloat(string name) { return floats.TryGetValue(name, out float v) ? v : 0f; }
        public void SetColor(string name, Color value) { vectors[name] = new Vector4(value.r, value.g, value.b, value.a); }

        public Color GetColor(string name)
        {
            return vectors.TryGetValue(name, out Vector4 v) ? new Color(v.x, v.y, v.z, v.w) : new Color(0f, 0f, 0f, 0f);
        }

        public void SetVector(string name, Vector4 value) { vectors[name] = value; }
        public Vector4 GetVector(string name) { return vectors.TryGetValue(name, out Vector4 v) ? v : new Vector4(0f, 0f, 0f, 0f); }

        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }

        public string[] shaderKeywords
        {
            get => keywords.ToArray();
            set
            {
                keywords.Clear();
                if (value != null) foreach (string k in value) EnableKeyword(k);
            }
        }
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        [NonSerialized] private bool instanced;

        /// <summary>Get and set copy the array; the Material objects are shared.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set
            {
                m_materials = value == null ? new Material[0] : (Material[])value.Clone();
                instanced = false;
            }
        }

        /// <summary>On first access each shared material is replaced by an "(Instance)" copy owned by this renderer.</summary>
        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    for (int i = 0; i < m_materials.Length; i++)
                    {
                        Material m = m_materials[i];
                        if (m != null) m_materials[i] = new Material(m) { name = m.name + " (Instance)" };
                    }
                    instanced = true;
                }
                return (Material[])m_materials.Clone();
            }
            set
            {
                m_materials = value == null ? new Material[0] : (Material[])value.Clone();
                instanced = true;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set => m_vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone();
        }

        public bool isReadable { get; set; } = true;
        public int vertexCount => m_vertices.Length;

        public Bounds bounds
        {
            get
            {
                if (m_vertices.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
                Vector3 min = m_vertices[0], max = m_vertices[0];
                foreach (Vector3 v in m_vertices)
                {
                    min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                    max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    /// <summary>
    /// Keeps the stream, which must stay open while the bundle is used; LoadAsset gives blank placeholders named after
    /// the asset file, one per path and type.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
        private Stream stream;

        public static AssetBundle LoadFromStream(Stream stream)
        {
            // The stream is read to its end and the bytes are discarded, so nothing in it shapes
            // the assets, whereas Unity loads the bundle's content from the stream.
            stream.CopyTo(Stream.Null);
            return new AssetBundle { stream = stream };
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            string key = typeof(T).FullName + "|" + name.ToLowerInvariant();
            if (loaded.TryGetValue(key, out Object cached) && cached) return (T)cached;
            if (!stream.CanRead) { Debug.LogError("The AssetBundle's stream is closed; cannot load '" + name + "'."); return null; }
            // Any name yields an asset here, even one the bundle does not contain; Unity's
            // LoadAsset returns null for a name that is not in the bundle.
            string assetName = Path.GetFileNameWithoutExtension(name);
            Object asset;
            if (typeof(T) == typeof(GameObject))
            {
                GameObject go = new GameObject(assetName);
                StandIn.MakeAsset(go);
                asset = go;
            }
            else
            {
                asset = (Object)Activator.CreateInstance(typeof(T), true);
                asset.name = assetName;
            }
            loaded[key] = asset;
            return (T)asset;
        }
    }
}
