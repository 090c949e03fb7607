using System;
using UnityEngine;

/// Simple FPS HUD with per-frame ms, smoothed FPS, min/max, and 1% / 0.1% lows (separate ring buffer for lows).
[DefaultExecutionOrder(-5000)]
public class FpsCounter : MonoBehaviour
{
    [SerializeField] private int bufferSize = 512;        // for percentile calcs
    [SerializeField] private float smoothing = 0.1f;      // 0..1 (EMA alpha). Lower = smoother

    // Public outputs

    public float CurrentFps              { get; private set; }
    public float CurrentMs               { get; private set; }
    public float AvgFps                  { get; private set; }
    public float MinFps                  { get; private set; }
    public float MaxFps                  { get; private set; }
    public float OnePercentLowFps        { get; private set; }
    public float PointOnePercentLowFps   { get; private set; }

    private float emaFps;
    private float[] msBuffer;               // ms ring buffer for lows
    private int bufIndex, bufCount;

    private void Awake()
    {
        // Needs at least 32 slots. Percentiles only start once 64 samples exist, so a smaller
        // buffer than that never produces lows.
        bufferSize = Mathf.Max(32, bufferSize);
        msBuffer = new float[bufferSize];
        MinFps = float.MaxValue;
        MaxFps = 0f;
    }

    private void Update()
    {
        // unscaledDeltaTime = real frame time (works even if Time.timeScale has been changed
        float dt = Time.unscaledDeltaTime;   
        // Skip frames with zero time to avoid dividing by zero.
        if (dt <= 0f) 
            return;

        CurrentMs = dt * 1000f;
        CurrentFps = 1f / dt;

        // EMA for stable FPS readout
        float a = Mathf.Clamp01(smoothing);
        // The first valid frame seeds the average, so it does not ramp up from 0.
        emaFps = (emaFps <= 0f) ? CurrentFps : Mathf.Lerp(emaFps, CurrentFps, a);
        AvgFps = emaFps;

        // min/max
        MinFps = Mathf.Min(MinFps, CurrentFps);
        MaxFps = Mathf.Max(MaxFps, CurrentFps);

        // store ms into ring buffer for 1%/0.1% low calc
        msBuffer[bufIndex] = CurrentMs;
        bufIndex = (bufIndex + 1) % bufferSize;
        // bufCount saturates at bufferSize. After that, the oldest sample is overwritten.
        if (bufCount < bufferSize) bufCount++;

        if (bufCount >= 64)
        {
            // Copy & sort once per frame for percentiles 
            float[] tmp = new float[bufCount];
            int j = 0;
            
            // Index of the oldest sample. Adding bufferSize keeps the value non-negative before
            // taking the modulo.
            int start = (bufIndex - bufCount + bufferSize) % bufferSize;
            for (int i = 0; i < bufCount; i++)
            {
                tmp[j++] = msBuffer[start];
                start = (start + 1) % bufferSize;
            }
            
            Array.Sort(tmp);

            // Slowest 1% & 0.1% frametimes
            int idx1 = Mathf.Max(0, Mathf.RoundToInt(tmp.Length * 0.99f) - 1);
            int idx01 = Mathf.Max(0, Mathf.RoundToInt(tmp.Length * 0.999f) - 1);

            // 1% & 0.1% Lows
            OnePercentLowFps = 1000f / tmp[idx1];
            PointOnePercentLowFps = 1000f / tmp[idx01];
        }
    }

    private void OnGUI()
    {
        GUILayout.BeginArea(new Rect(Screen.width - 330, 10, 320, 60));
        GUILayout.Label($"FPS {CurrentFps:0} ({CurrentMs:0.0} ms)  avg {AvgFps:0}  min {MinFps:0}  max {MaxFps:0}");
        GUILayout.Label($"1% low {OnePercentLowFps:0}  0.1% low {PointOnePercentLowFps:0}");
        GUILayout.EndArea();
    }

    /// <summary>
    /// Lows and the average are left as they are. Min starts high so the next frame replaces it.
    /// </summary>
    public void ResetStats()
    {
        MinFps = float.MaxValue;
        MaxFps = 0f;
    }
}
