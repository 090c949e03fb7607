/*
 * Holds display and HDRP post-processing settings and applies each one through its setter, to the
 * screen, QualitySettings, the main camera or a component of the global volume's profile. Start
 * reads the current screen and quality state, then loads the settings file if present and replays
 * every value through the setters. Saving writes the fields in the same order that loading reads
 * them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// Zentrale Verwaltung aller Video- und Grafik-Einstellungen (HDRP).
/// </summary>
public class VideoManager : MonoBehaviour
{
    [Header("Global HDRP Volume")]
    [SerializeField] Volume globalVolume;

    [SerializeField] bool fullscreen = false;
    [SerializeField] bool vSync = false;

    [SerializeField] bool bloom = false;
    [SerializeField] bool motionBlur = false;

    [SerializeField] string resolution;
    [SerializeField] string quality;
    [field: SerializeField] public List<string> Resolutions { get; private set; } = new List<string>();
    [field: SerializeField] public List<string> QualityLevels { get; private set; } = new List<string>();

    // ───────── Save/Load ─────────
    [Header("Save/Load")]
    [SerializeField] FileManager fileManager = new FileManager();

    [SerializeField] float brightness = 0f;
    [SerializeField] float gamma = 0f;
    [SerializeField] float fov = 60f;

    public static VideoManager Instance { get; private set; }

    void Awake()
    {
        Instance = this;

        // Entries use the same format as the resolution field, so a string from this list can be
        // compared and parsed in SetResolution.
        foreach (var res in Screen.resolutions)
            Resolutions.Add($"{res.width}x{res.height} @{res.refreshRateRatio}Hz");

        // The list follows the order of QualitySettings.names, so an entry's index is its quality
        // level.
        QualityLevels.AddRange(QualitySettings.names);

        if (globalVolume == null)
            Debug.LogWarning("VideoManager: Kein globalVolume referenziert.");
    }

    void Start()
    {
        fullscreen = Screen.fullScreen;
        vSync = QualitySettings.vSyncCount > 0;
        // Reading the real state here leaves the fields matching the screen when no settings file
        // exists.
        resolution = $"{Screen.currentResolution.width}x{Screen.currentResolution.height} @{Screen.currentResolution.refreshRateRatio}Hz";
        quality = QualitySettings.names[QualitySettings.GetQualityLevel()];

        LoadVideoSettings();
    }

    // ───────── Standard-Einstellungen ─────────
    public void SetFullscreen(bool value)
    {
        fullscreen = value;
        Screen.fullScreen = value;
    }

    public void SetVSync(bool value)
    {
        vSync = value;
        QualitySettings.vSyncCount = value ? 1 : 0;
    }

    public void SetResolution(string resString)
    {
        // A string equal to the stored one is ignored; a string that cannot be parsed is still
        // stored but changes nothing on screen.
        if (resolution == resString) return;

        resolution = resString;

        // "1920x1080 @60Hz" => Breite x Höhe
        var parts = resString.Split(new[] { 'x', '@' });
        // For example, "1920x1080 @60Hz" splits into "1920", "1080 " and "60Hz"; the second part
        // is cut at 'H' and trimmed to 1080.
        if (parts.Length >= 2 &&
            int.TryParse(parts[0], out int width) &&
            int.TryParse(parts[1].Split('H')[0].Trim(), out int height))
        {
            // Uses the stored fullscreen flag, so the current window mode is kept.
            Screen.SetResolution(width, height, fullscreen);
        }
    }

    public void SetQuality(string q)
    {
        quality = q;

        // A name not in QualityLevels is stored but leaves the quality level unchanged.
        int index = QualityLevels.IndexOf(q);
        if (index >= 0)
            QualitySettings.SetQualityLevel(index);
    }

    public void SetFOV(float value)
    {
        fov = value;
        // Without a main camera, the value is only stored.
        if (Camera.main != null)
            Camera.main.fieldOfView = value;
    }

    // ───────── Brightness / Gamma (ohne echtes Tonemapping) ─────────
    public void SetBrightness(float sliderValue)
    {
        brightness = sliderValue;

        // The slider value goes into the w component of LiftGammaGain's gain, and the colour
        // channels stay as they are; without a volume, profile or component only the field
        // changes.
        if (TryGet<LiftGammaGain>(out var lgg))
        {
            Vector4 g = lgg.gain.value;
            g.w = brightness;
            lgg.gain.Override(g);
        }
    }

    public void SetGamma(float sliderValue)
    {
        gamma = sliderValue;

        if (TryGet<LiftGammaGain>(out var lgg))
        {
            // Same approach as brightness, using the w component of gamma.
            Vector4 gm = lgg.gamma.value;
            gm.w = gamma;
            lgg.gamma.Override(gm);
        }
    }



    // ───────── Bloom & Motion Blur HDRP ─────────
    public void SetBloom(bool value)
    {
        bloom = value;

        if (TryGet<Bloom>(out var bloomComp))
        {
            bloomComp.active = value;
        }
    }

    public void SetMotionBlur(bool value)
    {
        motionBlur = value;

        if (TryGet<MotionBlur>(out var mb))
        {
            mb.active = value;
        }
    }

    // ───────── Hilfsfunktionen ─────────
    bool TryGet<T>(out T component) where T : VolumeComponent
    {
        // Assigned null first so the out value is set even when an earlier check fails and the
        // profile lookup is never reached.
        component = null;
        return globalVolume != null &&
               globalVolume.profile != null &&
               globalVolume.profile.TryGet<T>(out component);
    }

    // Speichern / Laden
    public async void SaveVideoSettings()
    {
        await fileManager.SaveAsync(writer =>
        {
            writer.Write(fullscreen);
            writer.Write(vSync);
            writer.Write(bloom);
            writer.Write(motionBlur);

            writer.Write(brightness);
            writer.Write(gamma);
            writer.Write(fov);

            writer.Write(resolution ?? "");
            writer.Write(quality ?? "");
        });

        Debug.Log("Video settings saved.");
    }

    public async void LoadVideoSettings()
    {
        if (!fileManager.Exists)
        {
            Debug.Log("No video settings file found, using defaults.");
            return;
        }

        // Read into a local instead of the resolution field, so SetResolution below compares the
        // saved string with the current one and applies it only if they differ.
        string savedResolution = resolution;

        await fileManager.LoadAsync(reader =>
        {
            fullscreen = reader.ReadBoolean();
            vSync = reader.ReadBoolean();
            bloom = reader.ReadBoolean();
            motionBlur = reader.ReadBoolean();

            brightness = reader.ReadSingle();
            gamma = reader.ReadSingle();
            fov = reader.ReadSingle();

            savedResolution = reader.ReadString();
            quality = reader.ReadString();
        });

        // Einstellungen anwenden
        SetFullscreen(fullscreen);
        SetVSync(vSync);
        SetBloom(bloom);
        SetMotionBlur(motionBlur);

        SetBrightness(brightness);
        SetGamma(gamma);
        SetFOV(fov);

        // For example, if the file holds "1280x720 @60Hz" while the field still holds the current
        // 1920x1080 string, they differ and the saved resolution is applied.
        SetResolution(savedResolution);
        SetQuality(quality);
    }

    // Getter

    public bool GetFullscreen() => fullscreen;
    public bool GetVSync() => vSync;
    public bool GetBloom() => bloom;
    public bool GetMotionBlur() => motionBlur;
    public float GetBrightness() => brightness;
    public float GetGamma() => gamma;
    public float GetFOV() => fov;
    public string GetResolution() => resolution;
    public string GetQuality() => quality;
    public float GetGammaSliderValue() => gamma;
}
