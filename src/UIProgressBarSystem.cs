using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Progress pop-up (UI/ProgressBar.uxml): a text, a bar filled to the percent and the percent
/// number; ends showing the completion or cancel text for resultTime before it hides.
/// </summary>
public class UIProgressBarSystem : MonoBehaviour
{
    public static UIProgressBarSystem Instance { get; private set; }

    [SerializeField] private UIDocument document;
    [SerializeField] private float resultTime = 1f;

    private string completionText;
    private string cancelText;
    private string cancelingText;
    private int shown; // counts Show calls, so a hide delayed by its result text never hides a newer one

    private VisualElement Root => document.rootVisualElement;
    private VisualElement Popup => Root.Q<VisualElement>("ProgressPopup");

    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Debug.LogError("UIProgressBarSystem can only exist once.");
            Destroy(this);
        }
        else
            Instance = this;
    }

    // --- Show ---
    public void ShowProgressDialog(Interaction interaction) => _ = ShowProgressDialogAsync(interaction);
    public void ShowProgressDialog(string progressText) => _ = ShowProgressDialogAsync(progressText);
    public void ShowProgressDialog(string progressText, string completionText, string cancelText, string cancelingText)
        => _ = ShowProgressDialogAsync(progressText, completionText, cancelText, cancelingText);

    public Task ShowProgressDialogAsync(Interaction interaction)
    {
        InteractionInfo info = interaction.info_text;
        return ShowProgressDialogAsync(info.progressBar, info.completion, info.cancel, info.canceling);
    }

    public Task ShowProgressDialogAsync(string progressText) => ShowProgressDialogAsync(progressText, "", "", "");

    public Task ShowProgressDialogAsync(string progressText, string completionText, string cancelText, string cancelingText)
    {
        shown++;
        this.completionText = completionText;
        this.cancelText = cancelText;
        this.cancelingText = cancelingText;

        Root.Q<Label>("ProgressText").text = progressText;
        UpdateProgressUI(0f);
        Popup.style.display = DisplayStyle.Flex;
        return Task.CompletedTask;
    }

    // --- Update ---
    /// <summary>Percent from 0 to 100.</summary>
    public void UpdateProgressUI(float percent)
    {
        percent = Mathf.Clamp(percent, 0f, 100f);
        Root.Q<VisualElement>("ProgressFill").style.width = Length.Percent(percent);
        Root.Q<Label>("ProgressPercent").text = Mathf.RoundToInt(percent) + "%";
    }

    // --- Hide / Cancel ---
    /// <summary>
    /// Shows the completion (or cancel) text for resultTime, then hides; hides at once when that
    /// text is empty.
    /// </summary>
    public async Task HideProgressDialogAsync(bool completed)
    {
        int id = shown;
        string result = completed ? completionText : cancelText;
        if (completed) UpdateProgressUI(100f);

        if (!string.IsNullOrEmpty(result))
        {
            Root.Q<Label>("ProgressText").text = result;
            await Task.Delay((int)(resultTime * 1000f));
        }

        if (this != null && id == shown)
            Popup.style.display = DisplayStyle.None;
    }

    /// <summary>Shows the canceling text, then ends as canceled.</summary>
    public async void CancelProgress()
    {
        int id = shown;
        if (!string.IsNullOrEmpty(cancelingText))
        {
            Root.Q<Label>("ProgressText").text = cancelingText;
            await Task.Delay((int)(resultTime * 1000f));
        }

        if (this != null && id == shown)
            await HideProgressDialogAsync(false);
    }
}
