// Stand-in for Unity's UnityEngine.Rendering (engine host): volumes, profiles, parameters and recorded command buffers; no pixels.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public abstract partial class RenderPipelineAsset : ScriptableObject { }

    public static partial class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
    }

    public partial interface IPostProcessComponent { bool IsActive(); }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class VolumeComponentMenuAttribute : Attribute
    {
        public readonly string menu;
        public VolumeComponentMenuAttribute(string menu) { this.menu = menu; }
    }

    /// <summary>profile and sharedProfile are the same object here (no per-volume copy).</summary>
    public partial class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public VolumeProfile sharedProfile;
        public VolumeProfile profile { get => sharedProfile; set => sharedProfile = value; }
    }

    public partial class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            // Matches subclasses of T too, since the is-test takes any derived type, while Unity's
            // TryGet matches only the exact type; here a derived component can answer for its
            // base.
            foreach (var c in components)
                if (c is T t) { component = t; return true; }
            component = null;
            return false;
        }

        /// <summary>Adds a new component; overrides sets the overrideState of all its parameters.</summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            // Nothing checks for a component of the same type already in the list, so a second Add
            // of T appends a duplicate, unlike Unity, which throws.
            var c = (T)CreateInstance(typeof(T));
            foreach (var f in typeof(T).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (f.GetValue(c) is VolumeParameter p) p.overrideState = overrides;
            components.Add(c);
            return c;
        }
    }

    public partial class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public abstract partial class VolumeParameter
    {
        public bool overrideState;
    }

    public partial class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;
        public virtual T value { get => m_Value; set => m_Value = value; }
        public VolumeParameter(T value = default, bool overrideState = false) { m_Value = value; this.overrideState = overrideState; }
        public void Override(T x) { overrideState = true; value = x; }
    }

    public partial class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public partial class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Math.Clamp(value, min, max); }
    }

    public partial class TextureParameter : VolumeParameter<Texture>
    {
        public TextureParameter(Texture value, bool overrideState = false) : base(value, overrideState) { }
    }

    public partial class Vector4Parameter : VolumeParameter<Vector4>
    {
        public Vector4Parameter(Vector4 value, bool overrideState = false) : base(value, overrideState) { }
    }

    /// <summary>A render-texture handle; here only a token for the camera target.</summary>
    public partial class RTHandle
    {
        internal RTHandle() { }
    }

    /// <summary>Records the blits issued into it (host-readable Blits).</summary>
    public partial class CommandBuffer
    {
        public List<(RTHandle source, RTHandle destination, Material material, int pass)> Blits { get; } = new List<(RTHandle, RTHandle, Material, int)>();
    }

    public static partial class CoreUtils
    {
        public static void Destroy(Object obj)
        {
            if (obj != null) Object.Destroy(obj);
        }
    }
}
