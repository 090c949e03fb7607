using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Kind of a dialog message; its name is the style class of the pop-up.</summary>
public enum Dialog_Type
{
    info,
    warning,
    error,
    text
}

/// <summary>
/// Dialog pop-up (UI/Dialog.uxml): shows one message styled by its type and hides it after
/// displayTime; a newer message replaces the shown one and restarts the time.
/// </summary>
public class UIDialogSystem : MonoBehaviour
{
    public static UIDialogSystem Instance { get; private set; }

    [SerializeField] private UIDocument document;
    [SerializeField] private float displayTime = 3f;

    private int shown; // counts messages, so only the latest one's timer hides the pop-up

    private VisualElement Popup => document.rootVisualElement.Q<VisualElement>("Dialog");

    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Debug.LogError("UIDialogSystem can only exist once.");
            Destroy(this);
        }
        else
            Instance = this;
    }

    public void SendDialog(string text, Dialog_Type type)
    {
        _ = ShowDialogAsync(text, type);
    }

    /// <summary>Completes when the message's display time is over.</summary>
    public async Task ShowDialogAsync(string text, Dialog_Type type)
    {
        int id = ++shown;
        VisualElement popup = Popup;
        foreach (Dialog_Type t in System.Enum.GetValues(typeof(Dialog_Type)))
            popup.RemoveFromClassList(t.ToString());
        popup.AddToClassList(type.ToString());
        popup.Q<Label>("DialogText").text = text;
        popup.style.display = DisplayStyle.Flex;

        await Task.Delay((int)(displayTime * 1000f));

        if (id == shown)
            await HideDialogAsync();
    }

    public Task HideDialogAsync()
    {
        if (this != null)
            Popup.style.display = DisplayStyle.None;
        return Task.CompletedTask;
    }
}
