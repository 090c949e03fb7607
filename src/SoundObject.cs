/*
 * A ScriptableObject asset describing one sound type. It holds separate near and far clip variant
 * lists, distance bands for near and far playback with an optional crossfade overlap, and default
 * volume and pitch. It also carries 3D spatial settings, clustering and per-frame voice limits,
 * and an optional low-pass for far sounds. Only the random-clip pickers contain logic; the rest is
 * configuration.
 */
using UnityEngine;
using System.Collections.Generic;

[CreateAssetMenu(menuName="Audio/SoundObject")]
public class SoundObject : ScriptableObject
{
    public SoundType type;

    [Header("Clips (Varianten)")]
    [SerializeField] private List<AudioClip> nearClips = new List<AudioClip>();
    [SerializeField] private List<AudioClip> farClips  = new List<AudioClip>();

    public bool HasNear => nearClips != null && nearClips.Count > 0;
    public bool HasFar  => farClips  != null && farClips.Count  > 0;
    public bool HasClip => HasNear || HasFar;

    [Header("Hörbereiche (Meter)")]
    [SerializeField] private float nearMaxDistance = 30f;
    /// <summary>
    /// By default farMinDistance (25) lies below nearMaxDistance (30), so both ranges cover the
    /// 25–30 m band.
    /// </summary>
    [SerializeField] private float farMinDistance  = 25f;
    [SerializeField] private float farMaxDistance  = 1200f;

    // Öffentliche Properties für Controller (nur lesend)
    public float NearMaxDistance => nearMaxDistance;
    public float FarMinDistance  => farMinDistance;
    public float FarMaxDistance  => farMaxDistance;

    [Header("Crossfade (Overlap)")]
    [SerializeField] private bool  enableCrossfade = true;
    [SerializeField, Min(0)] private float crossfadeWidth = 10f;

    public bool  EnableCrossfade => enableCrossfade;
    public float CrossfadeWidth  => crossfadeWidth;

    [Header("Defaults")]
    [Range(0, 1)]        public float defaultVolume = 1f;
    [Range(0.5f, 2f)]    public float defaultPitch  = 1f;

    [Header("3D")]
    [Range(0,1)] public float spatialBlend = 1f;
    public float minDistance = 2f;
    public float maxDistance = 60f;
    [Range(0, 5)] public float dopplerLevel = 1f;
    [Range(0, 360)] public float spread = 0f;
    public AudioRolloffMode rolloff = AudioRolloffMode.Logarithmic;

    [Header("Clustering / Limits")]
    [Range(0f, 10f)] public float clusterRadius = 2f;
    [Min(1)]         public int   maxVoicesPerFrame = 2;
    [Range(0f, 2f)]  public float crowdingBoost = 0.25f;

    [Header("Far-Sound Filter (optional)")]
    public bool  farUseLowPass       = true;
    [Range(50f, 10000f)] 
    public float farLowPassCutoff    = 1200f;

    // Zufallswahl (verändert keine List-Felder; Aufrufer halten das zuletzt genutzte Clip)
    public AudioClip GetRandomNearClip(AudioClip last = null)
    {
        if (!HasNear) return null;
        // With a single clip the repeat check is skipped, so that clip repeats every time.
        if (nearClips.Count == 1) return nearClips[0];
        int i = UnityEngine.Random.Range(0, nearClips.Count);
        // Avoids an immediate repeat by stepping to the next index when the pick equals last. With
        // clips A, B, C, last B and a roll of 1, it returns C. A step from the final index wraps
        // to 0.
        if (nearClips[i] == last) i = (i + 1) % nearClips.Count;
        return nearClips[i];
    }
    public AudioClip GetRandomFarClip(AudioClip last = null)
    {
        if (!HasFar) return null;
        if (farClips.Count == 1) return farClips[0];
        int i = UnityEngine.Random.Range(0, farClips.Count);
        if (farClips[i] == last) i = (i + 1) % farClips.Count;
        return farClips[i];
    }
}
