/*
 * Shows an item inspector in one of two UI Toolkit documents, fullscreen or windowed, and puts the
 * name of the item held by Inspector.Instance in its Title label. Inspect activates the chosen
 * document, keeps its root as container and wires the Close button. Close hides both documents,
 * drops the container and clears Inspector.Instance. GetInfoLabel and SetInfoLabel read container,
 * so they work only between Inspect and Close.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

public class UI_Inspector : MonoBehaviour
{
    [SerializeField] private UIDocument Fullscreen;
    [SerializeField] private UIDocument Windowed;
    [SerializeField] private RenderTexture texture;

    private VisualElement container;

    public static UI_Inspector instance;
    void Awake()
    {
        instance = this;
    }

    public void Inspect(bool windowed)
    {
        Button closeButton;
        if (windowed)
        {
            container = StartWindowed();
            closeButton = Windowed.rootVisualElement.Q<Button>("Close");
        }
        else
        {
            container = StartFullScreen();
            closeButton = Fullscreen.rootVisualElement.Q<Button>("Close");
        }
        InitializeContent(closeButton);
    }

    private VisualElement StartFullScreen()
    {
        Fullscreen.gameObject.SetActive(true);
        return Fullscreen.rootVisualElement;
    }

    private VisualElement StartWindowed()
    {
        Windowed.gameObject.SetActive(true);
        return Windowed.rootVisualElement;
    }

    public void Close()
    {
        Fullscreen.gameObject.SetActive(false);
        Windowed.gameObject.SetActive(false);
        container = null;
        Inspector.Instance.Clear();
    }

    private async void InitializeContent(Button closeButton)
    {
        // Yields repeatedly until the inspected item has a non-null name, so the title is never
        // set from an item that is not yet assigned.
        while (Inspector.Instance.GetItem().name == null)
            await System.Threading.Tasks.Task.Yield();

        container.Q<Label>("Title").text = Inspector.Instance.GetItem().name;
        // Taken off first, so a button reused across inspects still runs Close once a click.
        closeButton.clicked -= Close;
        closeButton.clicked += Close;
    }

    public Label GetInfoLabel()
    {
        return container.Q<Label>("Title");
    }

    public Label SetInfoLabel(string text)
    {
        var label = GetInfoLabel();
        label.text = text;
        return label;
    }
}
