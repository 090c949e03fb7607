/*
 * HDRP custom post-process volume component that runs a full-screen glitch shader after the
 * built-in post-processing. Setup creates a material from a hidden shader found by name, and
 * Cleanup destroys it. On each Render call it copies the volume parameters, the current time and a
 * noise texture into the material, then blits source to destination through it. The pass is active
 * only while the material exists and intensity is above 0.0001, which is how
 * CameraGlitchController switches it off by setting intensity to zero.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

[System.Serializable, VolumeComponentMenu("Post-processing/Custom/Camera Glitch")]
public sealed class GlitchPostProcess : CustomPostProcessVolumeComponent, IPostProcessComponent
{
    // Parameter
    public ClampedFloatParameter intensity      = new ClampedFloatParameter(0f, 0f, 1f);
    /// <summary>
    /// Each ClampedFloatParameter clamps assigned values to its range, so script writes stay in
    /// bounds: intensity within 0..1 and noise within 0..2.
    /// </summary>
    public ClampedFloatParameter noise          = new ClampedFloatParameter(0.6f, 0f, 2f);
    public ClampedFloatParameter scanlines      = new ClampedFloatParameter(1.0f, 0f, 2f);
    public ClampedFloatParameter chromaSplit    = new ClampedFloatParameter(0.5f, 0f, 3f);
    public ClampedFloatParameter rollSpeed      = new ClampedFloatParameter(1.2f, 0f, 5f);
    public ClampedFloatParameter vignetteBoost  = new ClampedFloatParameter(0.4f, 0f, 2f);
    public ClampedFloatParameter exposureFlash  = new ClampedFloatParameter(0f, 0f, 2f);
    public TextureParameter noiseTex            = new TextureParameter(null);

    private Material glitchMaterial;

    public bool IsActive() => glitchMaterial != null && intensity.value > 0.0001f;

    public override CustomPostProcessInjectionPoint injectionPoint =>
        CustomPostProcessInjectionPoint.AfterPostProcess;

    public override void Setup()
    {
        // If the shader is not found, glitchMaterial stays null, IsActive returns false and Render
        // only copies the image.
        var shader = Shader.Find("Hidden/Custom/CameraGlitch");
        if (shader)
            glitchMaterial = new Material(shader);
    }

    public override void Cleanup()
    {
        if (glitchMaterial)
            CoreUtils.Destroy(glitchMaterial);
    }

    public override void Render(CommandBuffer cmd, HDCamera camera, RTHandle source, RTHandle destination)
    {
        // Guard
        if (glitchMaterial == null)
        {
            // A plain copy still fills destination when there is no material.
            HDUtils.BlitCameraTexture(cmd, source, destination);
            return;
        }

        // Shader-Parameter aus der Volume übernehmen
        glitchMaterial.SetFloat(_Intensity, intensity.value);
        glitchMaterial.SetFloat(_Noise, noise.value);
        glitchMaterial.SetFloat(_Scanlines, scanlines.value);
        glitchMaterial.SetFloat(_ChromaSplit, chromaSplit.value);
        glitchMaterial.SetFloat(_RollSpeed, rollSpeed.value);
        glitchMaterial.SetFloat(_VignetteBoost, vignetteBoost.value);
        glitchMaterial.SetFloat(_ExposureFlash, exposureFlash.value);
        // _TimeX receives game time in seconds on every render.
        glitchMaterial.SetFloat(_TimeX, Time.time);

        // Falls back to Unity's white texture when no noise texture is assigned, so _NoiseTex is
        // always bound.
        glitchMaterial.SetTexture(_NoiseTex,
            noiseTex.value != null ? noiseTex.value : Texture2D.whiteTexture);

        // FullScreen Blit
        HDUtils.BlitCameraTexture(cmd, source, destination, glitchMaterial, 0);
    }

    /// <summary>
    /// Property IDs are resolved once when the type loads, so the per-frame Set calls avoid string
    /// lookups.
    /// </summary>
    private static readonly int _Intensity     = Shader.PropertyToID("_Intensity");
    private static readonly int _Noise         = Shader.PropertyToID("_Noise");
    private static readonly int _Scanlines     = Shader.PropertyToID("_Scanlines");
    private static readonly int _ChromaSplit   = Shader.PropertyToID("_ChromaSplit");
    private static readonly int _RollSpeed     = Shader.PropertyToID("_RollSpeed");
    private static readonly int _VignetteBoost = Shader.PropertyToID("_VignetteBoost");
    private static readonly int _ExposureFlash = Shader.PropertyToID("_ExposureFlash");
    private static readonly int _NoiseTex      = Shader.PropertyToID("_NoiseTex");
    private static readonly int _TimeX         = Shader.PropertyToID("_TimeX");
}
