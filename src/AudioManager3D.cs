/*
 * Plays 3D sounds from SoundObject assets. Pick chooses a near or far clip by the listener's
 * distance, and Setup applies the asset's settings scaled by the saved master and SFX volume.
 * One-shots count against a per-type, per-frame cap and then take the next source of a fixed pool,
 * cutting off whatever it was playing. Loops each get a new source stored under a rising handle;
 * UpdateLoop moves it and StopLoop fades and destroys it. SoundRequestPlaybackSystem plays queued
 * request entities once Awake has set Ready.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

/// <summary>
/// 3D sounds by SoundType from SoundObject assets: near or far clip by the listener's distance,
/// the asset's 3D settings, at most maxVoicesPerFrame one-shots of a type per frame. One-shots
/// use a round-robin pool of sources; loops get their own source, addressed by a handle.
/// </summary>
public class AudioManager3D : MonoBehaviour
{
    /// <summary>
    /// Set in Awake without a check, so the last AudioManager3D to wake is the one every caller
    /// uses.
    /// </summary>
    public static AudioManager3D Instance { get; private set; }

    [SerializeField] private List<SoundObject> sounds = new List<SoundObject>();
    [Tooltip("Hearing position; the main camera when empty.")]
    [SerializeField] private Transform listener;
    [SerializeField, Min(1)] private int oneShotVoices = 16;

    /// <summary>
    /// Filled in Awake: null entries are skipped, and a later asset of the same type replaces an
    /// earlier one.
    /// </summary>
    private readonly Dictionary<SoundType, SoundObject> byType = new Dictionary<SoundType, SoundObject>();
    /// <summary>
    /// The clip last chosen per type, handed to GetRandomNearClip or GetRandomFarClip as the
    /// previous pick.
    /// </summary>
    private readonly Dictionary<SoundType, AudioClip> lastClip = new Dictionary<SoundType, AudioClip>();
    /// <summary>
    /// One-shots started per type during frame voiceFrame; only successful picks are counted.
    /// </summary>
    private readonly Dictionary<SoundType, int> voices = new Dictionary<SoundType, int>();
    private readonly Dictionary<int, AudioSource> loops = new Dictionary<int, AudioSource>();
    private AudioSource[] pool;
    /// <summary>
    /// Wraps around: with 16 voices the 17th one-shot reuses source 0 and stops it if it is still
    /// sounding.
    /// </summary>
    private int nextVoice;
    private int voiceFrame = -1;
    /// <summary>
    /// Handles start at 1, which leaves 0 free for PlayLoopHandle to report that nothing started.
    /// </summary>
    private int lastHandle;

    public bool Ready { get; private set; }

    void Awake()
    {
        Instance = this;

        foreach (SoundObject so in sounds)
            if (so != null) byType[so.type] = so;

        pool = new AudioSource[oneShotVoices];
        for (int i = 0; i < pool.Length; i++)
            pool[i] = CreateSource("OneShot " + i);

        Ready = true;
    }

    public void Play(SoundType type, Vector3 position) => Play(type, position, 1f, 1f);

    /// <summary>One-shot with volume and pitch factors on top of the asset's defaults.</summary>
    public void Play(SoundType type, Vector3 position, float volume, float pitch)
    {
        if (!Pick(type, position, out SoundObject so, out AudioClip clip, out bool far)) return;

        // The first Play of a new frame resets every count; with maxVoicesPerFrame 2, the third
        // Play of a type in one frame returns silently.
        if (voiceFrame != Time.frameCount)
        {
            voiceFrame = Time.frameCount;
            voices.Clear();
        }
        voices.TryGetValue(type, out int count);
        if (count >= so.maxVoicesPerFrame) return;
        voices[type] = count + 1;

        AudioSource src = pool[nextVoice];
        nextVoice = (nextVoice + 1) % pool.Length;
        // The pooled source may still be playing an older one-shot, so it is stopped before its
        // settings change.
        src.Stop();
        Setup(src, so, clip, far, position, volume, pitch);
        src.loop = false;
        src.Play();
    }

    /// <summary>Starts a loop and returns its handle (> 0), or 0 when the type has no clip to play here.</summary>
    public int PlayLoopHandle(SoundType type, Vector3 position)
    {
        if (!Pick(type, position, out SoundObject so, out AudioClip clip, out bool far)) return 0;

        int handle = ++lastHandle;
        AudioSource src = CreateSource("Loop " + handle);
        Setup(src, so, clip, far, position, 1f, 1f);
        src.loop = true;
        src.Play();
        loops[handle] = src;
        return handle;
    }

    public void UpdateLoop(int handle, Vector3 position)
    {
        if (loops.TryGetValue(handle, out AudioSource src))
            src.transform.position = position;
    }

    /// <summary>Fades the loop out over fadeOut seconds, then removes its source.</summary>
    public void StopLoop(int handle, float fadeOut)
    {
        if (!loops.TryGetValue(handle, out AudioSource src)) return;
        // Removed before the fade so UpdateLoop and a repeated StopLoop no longer reach the fading
        // source.
        loops.Remove(handle);
        FadeOutAndRemove(src, fadeOut);
    }

    // ───────── Hilfsfunktionen ─────────
    private bool Pick(SoundType type, Vector3 position, out SoundObject so, out AudioClip clip, out bool far)
    {
        clip = null;
        far = false;
        // Fails for a type with no registered asset or an asset without clips.
        if (!byType.TryGetValue(type, out so) || !so.HasClip) return false;

        float distance = Vector3.Distance(ListenerPosition(), position);
        lastClip.TryGetValue(type, out AudioClip last);
        // The near band wins when both bands match. A distance outside both bands gives no clip,
        // so nothing plays; with NearMaxDistance 20 and FarMinDistance 30, a sound 25 away is
        // silent.
        if (so.HasNear && distance <= so.NearMaxDistance)
            clip = so.GetRandomNearClip(last);
        else if (so.HasFar && distance >= so.FarMinDistance && distance <= so.FarMaxDistance)
        {
            clip = so.GetRandomFarClip(last);
            far = true;
        }

        if (clip == null) return false;
        // Updated only on success, so a failed pick keeps the earlier last clip.
        lastClip[type] = clip;
        return true;
    }

    private Vector3 ListenerPosition()
    {
        if (listener != null) return listener.position;
        Camera cam = Camera.main;
        // Falls back to the manager's own position when there is no main camera.
        return cam != null ? cam.transform.position : transform.position;
    }

    private AudioSource CreateSource(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform);
        var src = go.AddComponent<AudioSource>();
        src.playOnAwake = false;
        // Every source carries a disabled low-pass filter that Setup enables for far clips.
        go.AddComponent<AudioLowPassFilter>().enabled = false;
        return src;
    }

    private void Setup(AudioSource src, SoundObject so, AudioClip clip, bool far, Vector3 position, float volume, float pitch)
    {
        // Master and SFX volume of the audio options scale every 3D sound.
        AudioManager options = AudioManager.Instance;
        // With master 0.5, SFX 0.8, defaultVolume 1 and volume 1, the source plays at 0.4; without
        // an AudioManager the gain is 1.
        float gain = options != null ? options.GetSavedMasterVolume() * options.GetSavedSFXVolume() : 1f;

        src.transform.position = position;
        src.clip = clip;
        src.volume = so.defaultVolume * volume * gain;
        src.pitch = so.defaultPitch * pitch;
        src.spatialBlend = so.spatialBlend;
        src.minDistance = so.minDistance;
        // Far clips are heard up to the far band's end.
        src.maxDistance = far ? so.FarMaxDistance : so.maxDistance;
        src.dopplerLevel = so.dopplerLevel;
        src.spread = so.spread;
        src.rolloffMode = so.rolloff;

        AudioLowPassFilter lowPass = src.GetComponent<AudioLowPassFilter>();
        lowPass.enabled = far && so.farUseLowPass;
        // The cutoff is written even while the filter is disabled.
        lowPass.cutoffFrequency = so.farLowPassCutoff;
    }

    /// <summary>
    /// Lowers the volume linearly once per awaited frame: with fadeOut 2, the volume is 75% after
    /// 0.5 seconds. A fadeOut of 0 or less skips the ramp and stops at once. The null checks use
    /// Unity's destroyed-object comparison, so a source destroyed mid-fade ends the loop.
    /// </summary>
    private async void FadeOutAndRemove(AudioSource src, float fadeOut)
    {
        float startVolume = src.volume;
        float start = Time.time;
        while (src != null && Time.time - start < fadeOut)
        {
            src.volume = startVolume * (1f - (Time.time - start) / fadeOut);
            await Task.Yield();
        }

        if (src == null) return;
        src.Stop();
        Destroy(src.gameObject);
    }
}

/// <summary>
/// Plays the one-shot SoundRequest entities (SoundRequestAPI) through AudioManager3D and destroys
/// them; they wait while no AudioManager3D is ready.
/// </summary>
[UpdateInGroup(typeof(PresentationSystemGroup))]
public partial class SoundRequestPlaybackSystem : SystemBase
{
    protected override void OnUpdate()
    {
        AudioManager3D audio = AudioManager3D.Instance;
        // Requests stay as entities until a ready manager exists and are played on a later frame.
        if (audio == null || !audio.Ready) return;

        // Destruction is deferred to a command buffer because structural changes are not allowed
        // while the query is being iterated.
        var ecb = new EntityCommandBuffer(Allocator.Temp);
        foreach (var (request, entity) in SystemAPI.Query<SoundRequest>().WithEntityAccess())
        {
            audio.Play(request.type, request.position, request.volume, request.pitch);
            ecb.DestroyEntity(entity);
        }

        ecb.Playback(EntityManager);
        ecb.Dispose();
    }
}
