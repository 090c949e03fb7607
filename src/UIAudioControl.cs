/*
 * Shows the audio settings page inside the "Container" element of a parent UI document while this
 * component is enabled. OnEnable empties the container, inserts the audio document's root and
 * binds five volume sliders to AudioManager. OnDisable empties the container again and has
 * AudioManager save the settings.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

public class UIAudioControl : MonoBehaviour
{
    [SerializeField] private UIDocument parentDocument;
    [SerializeField] private UIDocument audioDocument;

    private void OnEnable()
    {
        VisualElement container = parentDocument.rootVisualElement.Q<VisualElement>("Container");
        // Clearing first removes whatever page was shown there before, so only this page is
        // displayed.
        container.Clear();
        
        container.Add(audioDocument.rootVisualElement);
        
        BindSliders();
    }
    
    private void OnDisable()
    {
        VisualElement container = parentDocument.rootVisualElement.Q<VisualElement>("Container");
        container.Clear();
        
        AudioManager.Instance.SaveAudioSettings();
    }

    private void BindSliders()
    {
        VisualElement root = audioDocument.rootVisualElement;
    
        Slider masterSlider = root.Q<Slider>("Master");
        Slider sfxSlider = root.Q<Slider>("SFX");
        Slider uiSlider = root.Q<Slider>("UI");
        Slider bgSlider = root.Q<Slider>("Background");
        Slider musicSlider = root.Q<Slider>("Music");
        
        // Saved volumes are applied without notification, so loading them does not call back into
        // AudioManager's setters.
        masterSlider.SetValueWithoutNotify(AudioManager.Instance.GetSavedMasterVolume());
        sfxSlider.SetValueWithoutNotify(AudioManager.Instance.GetSavedSFXVolume());
        uiSlider.SetValueWithoutNotify(AudioManager.Instance.GetSavedUIVolume());
        bgSlider.SetValueWithoutNotify(AudioManager.Instance.GetSavedBackgroundVolume());
        musicSlider.SetValueWithoutNotify(AudioManager.Instance.GetSavedMusicVolume());
    
        // Each slider change is forwarded straight to AudioManager. Saving happens only when the
        // component is disabled.
        masterSlider.RegisterValueChangedCallback(evt => AudioManager.Instance.SetMasterVolume(evt.newValue));
        sfxSlider.RegisterValueChangedCallback(evt => AudioManager.Instance.SetSFXVolume(evt.newValue));
        uiSlider.RegisterValueChangedCallback(evt => AudioManager.Instance.SetUIVolume(evt.newValue));
        bgSlider.RegisterValueChangedCallback(evt => AudioManager.Instance.SetBackgroundVolume(evt.newValue));
        musicSlider.RegisterValueChangedCallback(evt => AudioManager.Instance.SetMusicVolume(evt.newValue));
    }
}
