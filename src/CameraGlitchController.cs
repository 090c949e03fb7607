/*
 * Plays a timed glitch on the GlitchPostProcess in a Volume profile by ramping its parameters
 * along a curve each frame, then zeroing intensity and flash. Awake finds the Volume, from the
 * inspector or else GameManager's global one, and then the effect. Enabling the object schedules
 * one glitch ten seconds later. Each run first cancels the previous one through the shared
 * CancellationTokenSource, may play a 3D sound, then loops on Task.Yield until its duration has
 * passed. The overload with arguments applies duration and peak only to the run it starts.
 */
using UnityEngine;
using UnityEngine.Rendering;        // Volume
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Steuert asynchron den Kamera-Glitch auf deinem Volume.
/// Nutzung: TriggerGlitch() oder mit eigener Dauer/Stärke TriggerGlitch(duration, intensity).
/// </summary>
public class CameraGlitchController : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private Volume volume;

    [Header("Kurve & Dauer")]
    [SerializeField] private AnimationCurve curve = AnimationCurve.EaseInOut(0, 0, 0.2f, 1);
    [SerializeField] private float duration = 0.75f;

    [Header("Glitch Parameter (Peaks)")]
    [SerializeField] private float intensityPeak = 1.0f;
    [SerializeField] private float noisePeak = 1.2f;
    [SerializeField] private float scanlinesPeak = 1.4f;
    [SerializeField] private float chromaSplitPeak = 1.8f;
    [SerializeField] private float rollSpeedPeak = 2.3f;
    [SerializeField] private float vignetteBoostPeak = 0.7f;
    [SerializeField] private float exposureFlashPeak = 0.8f;

    [Header("Optional SFX")]
    [SerializeField] private bool playSfx = true;
    [SerializeField] private SoundType sfxType = SoundType.None;

    private GlitchPostProcess effect;
    /// <summary>
    /// Belongs to the run in progress. CancelRunning cancels, disposes and clears it, so at most
    /// one run holds a live token.
    /// </summary>
    private CancellationTokenSource cts;

    private void Awake()
    {
        if (!volume) volume = GameManager.instance.GetGlobalVolume();
        if (volume && volume.profile)
            volume.profile.TryGet(out effect);
    }

    private void OnDisable()  => CancelRunning();
    private void OnDestroy()  => CancelRunning();

    private async void OnEnable()
    {
        await Task.Delay(10000);
        TriggerGlitch();
    }

    private void CancelRunning()
    {
        if (cts != null)
        {
            cts.Cancel();
            cts.Dispose();
            cts = null;
        }
        // Reset Effekt
        if (effect != null)
        {
            // Only intensity and flash are reset. Zero intensity alone makes
            // GlitchPostProcess.IsActive false, so the pass stops even though the other parameters
            // keep their ramped values.
            effect.intensity.value = 0f;
            effect.exposureFlash.value = 0f;
        }
    }

    // Fire-and-forget API
    public void TriggerGlitch()
    {
        _ = TriggerGlitchAsync();
    }

    // Echte awaitable Methode
    public async Task TriggerGlitchAsync()
    {
        // Retries the lookup when Awake found no effect. Without an effect the call does nothing.
        if (!effect && volume && volume.profile)
            volume.profile.TryGet(out effect);
        if (!effect) return;

        CancelRunning();
        cts = new CancellationTokenSource();
        var token = cts.Token;

        if (playSfx && AudioManager3D.Instance && sfxType != SoundType.None)
            AudioManager3D.Instance.Play(sfxType, transform.position);

        float t = 0f;
        // These fields are copied before the first await, so the overload below can restore them
        // as soon as this method hands back its task.
        float runDuration = duration;
        float runIntensityPeak = intensityPeak;
        await Task.Yield();

        try
        {
            while (t < runDuration)
            {
                token.ThrowIfCancellationRequested();
                // Progress follows frame time: with duration 0.75 at 60 fps, t grows by about
                // 0.0167 per frame and x reaches 1 after about 45 frames.
                t += Time.deltaTime;
                float x = Mathf.Clamp01(t / runDuration);
                float k = curve.Evaluate(x);

                effect.intensity.value     = Mathf.Lerp(0f, runIntensityPeak, k);
                effect.noise.value         = Mathf.Lerp(0.4f, noisePeak, k);
                effect.scanlines.value     = Mathf.Lerp(0.6f, scanlinesPeak, k);
                effect.chromaSplit.value   = Mathf.Lerp(0.2f, chromaSplitPeak, k);
                effect.rollSpeed.value     = Mathf.Lerp(0.8f, rollSpeedPeak, k);
                effect.vignetteBoost.value = Mathf.Lerp(0.2f, vignetteBoostPeak, k);
                // SmoothStep clamps its third argument, so the flash falls from its peak to 0 over
                // the first half of the run. At x = 0.25 it is halfway, 0.4 with the 0.8 peak.
                effect.exposureFlash.value = Mathf.SmoothStep(exposureFlashPeak, 0f, x * 2f);

                await Task.Yield();
            }
        }
        catch (System.OperationCanceledException)
        {
        }
        finally
        {
            if (effect != null)
            {
                effect.intensity.value = 0f;
                effect.exposureFlash.value = 0f;
            }
        }
    }

    // Optional: überschreibe Dauer/Intensität zur Laufzeit
    public Task TriggerGlitchAsync(float newDuration, float intensity = 1f)
    {
        // Example: TriggerGlitchAsync(0.3f, 0.5f) runs one 0.3 s glitch at half peak, and the
        // previous values apply again to later runs.
        float oldDur = duration, oldInt = intensityPeak;
        duration = newDuration; intensityPeak = intensity;
        var task = TriggerGlitchAsync();
        // Werte zurücksetzen NACH Start, damit Coroutine die neuen Werte verwendet
        duration = oldDur; intensityPeak = oldInt;
        return task;
    }
}
