// Stand-in for Unity's shaders, materials and renderers (engine host): no drawing; materials keep their properties and keywords.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        /// <summary>Every name is found (one Shader object per name until the next boot).</summary>
        public static Shader Find(string name)
        {
            if (!found.TryGetValue(name, out var s) || s == null) found[name] = s = new Shader { name = name };
            return s;
        }

        /// <summary>Stable ids: one per name for the whole process.</summary>
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }

        internal static void ResetStatics() => found.Clear();
    }

    /// <summary>Properties are kept by id; a material has the properties set on it or copied from its source.</summary>
    public partial class Material : Object
    {
        public Shader shader;
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            values = new Dictionary<int, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public bool HasProperty(string name) => values.ContainsKey(Shader.PropertyToID(name));

        T Get<T>(int id) => values.TryGetValue(id, out var v) && v is T t ? t : default;
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public float GetFloat(string name) => Get<float>(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name));
    }

    public partial class Renderer : Component
    {
        [SerializeField] Material[] mats = new Material[0];
        Material instance;

        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value != null ? (Material[])value.Clone() : new Material[0]; }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => SetFirst(value); }

        /// <summary>The renderer's own copy of its first material, made on first get (as Unity does).</summary>
        public Material material
        {
            get
            {
                Material m = sharedMaterial;
                if (m == null || m == instance) return m;
                instance = new Material(m) { name = m.name + " (Instance)" };
                SetFirst(instance);
                return instance;
            }
            set { instance = value; SetFirst(value); }
        }

        void SetFirst(Material m)
        {
            var copy = new Material[Math.Max(1, mats.Length)];
            Array.Copy(mats, copy, mats.Length);
            copy[0] = m;
            mats = copy;
        }
    }

    public partial class MeshRenderer : Renderer { }
}
