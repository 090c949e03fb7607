/*
 * Keeps one list of UI clips played through a single source and five volume levels that feed three
 * AudioSources, where each effective volume is the master level times the channel level. The
 * setters change the in-memory level and reapply it at once, but nothing is written until
 * SaveAudioSettings runs. SaveAudioSettings stores the five floats in a fixed order that
 * LoadAudioSettings reads back. Start applies the serialized defaults first, then starts the
 * asynchronous load, which reapplies the volumes when it finishes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Sounds of the user interface and placement.</summary>
public enum UISoundType
{
    ButtonClick,
    ButtonHover,
    Confirm,
    Cancel,
    Error,
    Placed
}

/// <summary>
/// UI sounds and the five volume settings (0..1): Master scales the others; UI, Music and
/// Background set their AudioSources, SFX is read by AudioManager3D. Saved with a FileManager
/// and loaded at start.
/// </summary>
public class AudioManager : MonoBehaviour
{
    /// <summary>
    /// Pairs a sound type with its clip; if the list holds the same type twice, Play uses the first
    /// entry.
    /// </summary>
    [Serializable]
    public class UISound
    {
        public UISoundType type;
        public AudioClip clip;
    }

    public static AudioManager Instance { get; private set; }

    [Header("Sources")]
    [SerializeField] AudioSource uiSource;
    [SerializeField] AudioSource musicSource;
    [SerializeField] AudioSource backgroundSource;

    [Header("UI Sounds")]
    [SerializeField] List<UISound> uiSounds = new List<UISound>();

    [Header("Volumes")]
    [SerializeField, Range(0, 1)] float masterVolume = 1f;
    [SerializeField, Range(0, 1)] float sfxVolume = 1f;
    [SerializeField, Range(0, 1)] float uiVolume = 1f;
    [SerializeField, Range(0, 1)] float backgroundVolume = 1f;
    [SerializeField, Range(0, 1)] float musicVolume = 1f;

    // ───────── Save/Load ─────────
    [Header("Save/Load")]
    [SerializeField] FileManager fileManager = new FileManager();

    void Awake()
    {
        // The last AudioManager to wake becomes the shared instance.
        Instance = this;
    }

    void Start()
    {
        ApplyVolumes();
        LoadAudioSettings();
    }

    public void Play(UISoundType type)
    {
        // An unknown type, a missing clip or no UI source makes the call do nothing.
        UISound sound = uiSounds.Find(s => s.type == type);
        if (sound == null || sound.clip == null || uiSource == null) return;
        uiSource.PlayOneShot(sound.clip);
    }

    // ───────── Volumes ─────────
    public void SetMasterVolume(float value) { masterVolume = value; ApplyVolumes(); }
    public void SetSFXVolume(float value) { sfxVolume = value; ApplyVolumes(); }
    public void SetUIVolume(float value) { uiVolume = value; ApplyVolumes(); }
    public void SetBackgroundVolume(float value) { backgroundVolume = value; ApplyVolumes(); }
    public void SetMusicVolume(float value) { musicVolume = value; ApplyVolumes(); }

    /// <summary>
    /// These return the current in-memory levels, including changes from the setters that have not
    /// been saved.
    /// </summary>
    public float GetSavedMasterVolume() => masterVolume;
    public float GetSavedSFXVolume() => sfxVolume;
    public float GetSavedUIVolume() => uiVolume;
    public float GetSavedBackgroundVolume() => backgroundVolume;
    public float GetSavedMusicVolume() => musicVolume;

    void ApplyVolumes()
    {
        // For example, master 0.5 and UI 0.8 give a source volume of 0.4; no source here takes
        // sfxVolume.
        if (uiSource != null) uiSource.volume = masterVolume * uiVolume;
        if (musicSource != null) musicSource.volume = masterVolume * musicVolume;
        if (backgroundSource != null) backgroundSource.volume = masterVolume * backgroundVolume;
    }

    // ───────── Speichern / Laden ─────────
    public async void SaveAudioSettings()
    {
        // Field order must match LoadAudioSettings.
        await fileManager.SaveAsync(writer =>
        {
            writer.Write(masterVolume);
            writer.Write(sfxVolume);
            writer.Write(uiVolume);
            writer.Write(backgroundVolume);
            writer.Write(musicVolume);
        });

        Debug.Log("Audio settings saved.");
    }

    public async void LoadAudioSettings()
    {
        // Without a file the serialized values stay as they are, already applied by Start.
        if (!fileManager.Exists)
        {
            Debug.Log("No audio settings file found, using defaults.");
            return;
        }

        await fileManager.LoadAsync(reader =>
        {
            masterVolume = reader.ReadSingle();
            sfxVolume = reader.ReadSingle();
            uiVolume = reader.ReadSingle();
            backgroundVolume = reader.ReadSingle();
            musicVolume = reader.ReadSingle();
        });

        // Reapplies after the load finishes, since Start applied the values from before it.
        ApplyVolumes();
    }
}
