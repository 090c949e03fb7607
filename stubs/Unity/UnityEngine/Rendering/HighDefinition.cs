// Stand-in for Unity's HDRP (engine host): pipeline asset, post-process volume components and camera data that keep their settings; blits are recorded.
namespace UnityEngine.Rendering.HighDefinition
{
    public partial class HDRenderPipelineAsset : RenderPipelineAsset { }

    public enum CustomPostProcessInjectionPoint { AfterOpaqueAndSky = 0, BeforeTAA = 3, BeforePostProcess = 1, AfterPostProcessBlurs = 4, AfterPostProcess = 2 }

    public partial class HDCamera { }

    /// <summary>Camera.Render calls Setup once, then Render while the component is active.</summary>
    public abstract partial class CustomPostProcessVolumeComponent : VolumeComponent
    {
        internal bool setUp;
        public virtual CustomPostProcessInjectionPoint injectionPoint => CustomPostProcessInjectionPoint.AfterPostProcess;
        public virtual void Setup() { }
        public abstract void Render(CommandBuffer cmd, HDCamera camera, RTHandle source, RTHandle destination);
        public virtual void Cleanup() { }
    }

    public static partial class HDUtils
    {
        /// <summary>
        /// Only appends the source, destination and, in the overload below, the material and pass
        /// to cmd.Blits; HDRP instead records draw commands that copy the texture when the buffer
        /// executes.
        /// </summary>
        public static void BlitCameraTexture(CommandBuffer cmd, RTHandle source, RTHandle destination)
            => cmd.Blits.Add((source, destination, null, 0));
        public static void BlitCameraTexture(CommandBuffer cmd, RTHandle source, RTHandle destination, Material material, int pass)
            => cmd.Blits.Add((source, destination, material, pass));
    }

    public partial class LiftGammaGain : VolumeComponent
    {
        public Vector4Parameter gamma = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
        public Vector4Parameter gain = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
    }

    public partial class Bloom : VolumeComponent { }

    public partial class MotionBlur : VolumeComponent { }

    public partial class HDAdditionalCameraData : MonoBehaviour
    {
        public enum ClearColorMode { Sky = 0, Color = 1, None = 2 }
        public ClearColorMode clearColorMode = ClearColorMode.Sky;
        public Color backgroundColorHDR = new Color(0.025f, 0.07f, 0.19f, 0f);
    }
}
