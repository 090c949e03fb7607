/*
 * Mounts the video settings document inside the parent document's Container element and keeps its
 * controls in step with VideoManager.Instance. On enable it moves the video root into the cleared
 * container and loads each toggle, slider and dropdown from the manager without firing change
 * events. It then registers callbacks that forward every later user change to the matching setter.
 * On disable it empties the container again and asks the manager to save.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public class UIVideoControl : MonoBehaviour
{
    [SerializeField] private UIDocument parentDocument;
    [SerializeField] private UIDocument videoDocument;

    private void OnEnable()
    {
        // Clearing first leaves the video panel as the only content of the overlay container.
        var overlayContainer = parentDocument.rootVisualElement.Q<VisualElement>("Container");
        overlayContainer.Clear();
        overlayContainer.Add(videoDocument.rootVisualElement);

        var videoRoot = videoDocument.rootVisualElement;

        var fullscreenToggle  = videoRoot.Q<Toggle>("Fullscreen");
        var vSyncToggle       = videoRoot.Q<Toggle>("VSync");
        var bloomToggle       = videoRoot.Q<Toggle>("Bloom");
        var motionBlurToggle  = videoRoot.Q<Toggle>("MotionBlur");

        var gammaSlider       = videoRoot.Q<Slider>("Gamma");
        var brightnessSlider  = videoRoot.Q<Slider>("Brightness");
        var fovSlider         = videoRoot.Q<Slider>("FOV");

        // initiale Werte vom Manager setzen
        fullscreenToggle.SetValueWithoutNotify(VideoManager.Instance.GetFullscreen());
        // Loading without notify keeps the initial sync from calling the setters and writing the
        // same values back to the manager.
        vSyncToggle.SetValueWithoutNotify(VideoManager.Instance.GetVSync());
        bloomToggle.SetValueWithoutNotify(VideoManager.Instance.GetBloom());
        motionBlurToggle.SetValueWithoutNotify(VideoManager.Instance.GetMotionBlur());

        brightnessSlider.SetValueWithoutNotify(VideoManager.Instance.GetBrightness());
        // The gamma slider is loaded through GetGammaSliderValue, while its changes go to
        // SetGamma.
        gammaSlider.SetValueWithoutNotify(VideoManager.Instance.GetGammaSliderValue());
        fovSlider.SetValueWithoutNotify(VideoManager.Instance.GetFOV());

        // Callbacks – keine Logik, nur an den Manager weiterreichen
        fullscreenToggle.RegisterValueChangedCallback(evt => VideoManager.Instance.SetFullscreen(evt.newValue));
        vSyncToggle.RegisterValueChangedCallback(evt => VideoManager.Instance.SetVSync(evt.newValue));
        bloomToggle.RegisterValueChangedCallback(evt => VideoManager.Instance.SetBloom(evt.newValue));
        motionBlurToggle.RegisterValueChangedCallback(evt => VideoManager.Instance.SetMotionBlur(evt.newValue));

        brightnessSlider.RegisterValueChangedCallback(evt => VideoManager.Instance.SetBrightness(evt.newValue));
        gammaSlider.RegisterValueChangedCallback(evt => VideoManager.Instance.SetGamma(evt.newValue));
        fovSlider.RegisterValueChangedCallback(evt => VideoManager.Instance.SetFOV(evt.newValue));

        var resolutionDropdown  = videoRoot.Q<DropdownField>("Resolution");
        var qualityDropdown     = videoRoot.Q<DropdownField>("Quality");

        // Choices must be set before the values, because the selection below is checked against
        // these lists.
        resolutionDropdown.choices = VideoManager.Instance.Resolutions;
        qualityDropdown.choices    = VideoManager.Instance.QualityLevels;

        // Auswahl aus dem Manager holen (falls vorhanden)
        string currentRes = VideoManager.Instance.GetResolution();
        // If the stored resolution is not among the choices, the first choice is selected; with an
        // empty list FirstOrDefault yields null.
        resolutionDropdown.SetValueWithoutNotify(
            resolutionDropdown.choices.Contains(currentRes)
                ? currentRes
                : resolutionDropdown.choices.FirstOrDefault()
        );

        string currentQuality = VideoManager.Instance.GetQuality();
        qualityDropdown.SetValueWithoutNotify(
            qualityDropdown.choices.Contains(currentQuality)
                ? currentQuality
                : qualityDropdown.choices.FirstOrDefault()
        );

        // Registered after the initial values are set, so only user changes reach the manager.
        resolutionDropdown.RegisterValueChangedCallback(evt => VideoManager.Instance.SetResolution(evt.newValue));
        qualityDropdown.RegisterValueChangedCallback(evt => VideoManager.Instance.SetQuality(evt.newValue));
    }

    private void OnDisable()
    {
        // Clearing removes the video root from the parent's container before the current settings
        // are saved.
        var overlayContainer = parentDocument.rootVisualElement.Q<VisualElement>("Container");
        overlayContainer.Clear();

        VideoManager.Instance.SaveVideoSettings();
    }
}
