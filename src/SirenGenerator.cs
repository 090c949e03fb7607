using UnityEngine;

[RequireComponent(typeof(AudioSource))]
public class SirenGenerator : MonoBehaviour
{
    [SerializeField] float duration = 2f;
    [SerializeField] int sampleRate = 44100;
    [SerializeField] float minFrequency = 400f;
    [SerializeField] float maxFrequency = 800f;

    private AudioSource audioSource;

    /// <summary>
    /// Looping is set here, so every generated clip repeats without a gap.
    /// </summary>
    void Awake()
    {
        audioSource = GetComponent<AudioSource>();
        audioSource.loop = true;
    }

    [ContextMenu("▶️ Generate Siren Loop")]
    public void GenerateAndPlayLoop()
    {
        // From the editor's context menu outside play mode Awake has not run yet.
        if (audioSource == null) Awake();
        audioSource.clip = GenerateSingleSirenClip();
        audioSource.Play();
    }

    /// <summary>
    /// PingPong sweeps from min to max frequency over 1 s and back over the next 1 s. The 2 s
    /// default holds exactly one sweep.
    /// </summary>
    private AudioClip GenerateSingleSirenClip()
    {
        // 2 s at 44100 Hz gives 88200 mono samples.
        int totalSamples = Mathf.FloorToInt(duration * sampleRate);
        float[] samples = new float[totalSamples];
        float phase = 0f;

        for (int i = 0; i < totalSamples; i++)
        {
            float time = i / (float)sampleRate;

            // Triangle LFO from min to max and back
            float freq = Mathf.Lerp(minFrequency, maxFrequency, Mathf.PingPong(time * 1f, 1f));

            // Fade envelope
            float envelope = Mathf.SmoothStep(0f, 1f, i / (float)totalSamples);
            // The product of the two ramps is 0 at both ends and 0.25 mid-clip, so the loop seam
            // starts and ends in silence.
            envelope *= Mathf.SmoothStep(1f, 0f, i / (float)totalSamples);

            // Generate waveform: the phase is accumulated sample by sample, so the pitch follows freq
            samples[i] = Mathf.Sin(phase) * envelope;
            phase = (phase + 2f * Mathf.PI * freq / sampleRate) % (2f * Mathf.PI);
        }

        var clip = AudioClip.Create("SirenLoop", totalSamples, 1, sampleRate, false);
        clip.SetData(samples, 0);
        return clip;
    }
}
