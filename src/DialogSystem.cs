/*
 * Acts as one scene-wide entry point that passes dialog and progress-bar requests on to a
 * UIDialogSystem and a UIProgressBarSystem. Each method prefers the component assigned in the
 * Inspector and falls back to that type's static Instance, so callers reach the popups through
 * DialogSystem.instance without holding references themselves. When neither is found, the void
 * methods return, some after a warning, and the Task methods return an already-completed task, so
 * awaiting callers continue instead of waiting. Normalized and current/max progress values become
 * a 0–100 percentage before they reach UpdateProgressUI, and context-menu tests drive both popups
 * from the editor.
 */
using System.Threading.Tasks;
using UnityEngine;

public class DialogSystem : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so it stays null until this component has awoken; Interaction.Execute
    /// reaches the dialog popup through this field.
    /// </summary>
    public static DialogSystem instance;

    [Header("Popup Systeme")]
    [SerializeField] private UIDialogSystem dialogSystem;
    [SerializeField] private UIProgressBarSystem progressBarSystem;

    void Awake()
    {
        // A second copy logs an error and destroys only this component, not its GameObject, so the
        // static field keeps pointing at the first copy.
        if (instance != null && instance != this)
        {
            Debug.LogError("UIInteractionSystem can only exist once.");
            Destroy(this);
        }
        else
            instance = this;
    }

    // ------------------------
    // --- Dialog System ---
    // ------------------------
    public void SendDialog(string text, Dialog_Type type)
    {
        // The serialized reference wins whenever it is assigned, and UIDialogSystem.Instance is
        // read only when it is null; the choice is made again on every call and never cached.
        UIDialogSystem system = dialogSystem != null ? dialogSystem : UIDialogSystem.Instance;
        if (system == null)
        {
            Debug.LogWarning("UIInteractionSystem: Kein UIDialogSystem gefunden.");
            return;
        }

        system.SendDialog(text, type);
    }

    public Task ShowDialogAsync(string text, Dialog_Type type)
    {
        UIDialogSystem system = dialogSystem != null ? dialogSystem : UIDialogSystem.Instance;
        // A completed task lets an awaiting caller carry on at once when no dialog system exists;
        // unlike SendDialog, nothing is logged here.
        if (system == null) return Task.CompletedTask;

        return system.ShowDialogAsync(text, type);
    }

    public Task HideDialogAsync()
    {
        UIDialogSystem system = dialogSystem != null ? dialogSystem : UIDialogSystem.Instance;
        if (system == null) return Task.CompletedTask;

        return system.HideDialogAsync();
    }

    // ------------------------
    // --- Progress System ---
    // ------------------------

    // --- Public API: Interaction ---
    public void ShowProgressDialog(Interaction interaction)
    {
        UIProgressBarSystem system = progressBarSystem != null ? progressBarSystem : UIProgressBarSystem.Instance;
        if (system == null)
        {
            Debug.LogWarning("UIInteractionSystem: Kein UIProgressBarSystem gefunden.");
            return;
        }

        // TestProgress fills the interaction's info_text fields (progress bar, completion, cancel,
        // canceling) before passing the interaction here.
        system.ShowProgressDialog(interaction);
    }

    public Task ShowProgressDialogAsync(Interaction interaction)
    {
        UIProgressBarSystem system = progressBarSystem != null ? progressBarSystem : UIProgressBarSystem.Instance;
        if (system == null) return Task.CompletedTask;

        return system.ShowProgressDialogAsync(interaction);
    }

    // --- Public API: Standalone ---
    public void ShowProgressDialog(string progressText)
    {
        UIProgressBarSystem system = progressBarSystem != null ? progressBarSystem : UIProgressBarSystem.Instance;
        if (system == null)
        {
            Debug.LogWarning("DialogSystem: Kein UIProgressBarSystem gefunden.");
            return;
        }

        system.ShowProgressDialog(progressText);
    }

    public void ShowProgressDialog(string progressText, string completionText, string cancelText, string cancelingText)
    {
        UIProgressBarSystem system = progressBarSystem != null ? progressBarSystem : UIProgressBarSystem.Instance;
        if (system == null)
        {
            Debug.LogWarning("DialogSystem: Kein UIProgressBarSystem gefunden.");
            return;
        }

        // The four texts are handed on in the same order: progress, completion, cancel, canceling.
        system.ShowProgressDialog(progressText, completionText, cancelText, cancelingText);
    }

    public Task ShowProgressDialogAsync(string progressText)
    {
        UIProgressBarSystem system = progressBarSystem != null ? progressBarSystem : UIProgressBarSystem.Instance;
        if (system == null) return Task.CompletedTask;

        return system.ShowProgressDialogAsync(progressText);
    }

    public Task ShowProgressDialogAsync(string progressText, string completionText, string cancelText, string cancelingText)
    {
        UIProgressBarSystem system = progressBarSystem != null ? progressBarSystem : UIProgressBarSystem.Instance;
        if (system == null) return Task.CompletedTask;

        return system.ShowProgressDialogAsync(progressText, completionText, cancelText, cancelingText);
    }

    // --- Public API: Update Progress (zentral) ---
    public void UpdateProgressUI(float progressValue)
    {
        // The value is passed through unchanged with no clamping; only UpdateProgress01 and
        // UpdateProgress clamp, and a missing system is ignored without a warning.
        UIProgressBarSystem system = progressBarSystem != null ? progressBarSystem : UIProgressBarSystem.Instance;
        if (system == null) return;
        system.UpdateProgressUI(progressValue);
    }

    /// <summary>Update auf normalisierter Progress (0..1).</summary>
    public void UpdateProgress01(float normalized)
    {
        // Out-of-range input is clamped first: 1.3 becomes 1 and so 100 percent, and -0.2 becomes
        // 0 percent.
        float percent = Mathf.Clamp01(normalized) * 100f;
        UpdateProgressUI(percent);
    }

    /// <summary>Update über toralen Wert / Max (z.B. bytes, steps...). Setzt automatisch den Prozentwert.</summary>
    public void UpdateProgress(float current, float max)
    {
        // A zero or negative max is replaced by 1 to avoid dividing by zero; with max forced to 1,
        // any current of 1 or more shows 100 percent.
        if (max <= 0f) max = 1f;
        // Example: current 30 and max 120 give 0.25, so 25 percent; a current above max is clamped
        // to 100 percent.
        float normalized = Mathf.Clamp01(current / max);
        float percent = normalized * 100f;
        UpdateProgressUI(percent);
    }


    // --- Public API: Hide / Cancel ---
    public Task HideProgressDialog(bool completed)
    {
        UIProgressBarSystem system = progressBarSystem != null ? progressBarSystem : UIProgressBarSystem.Instance;
        if (system == null) return Task.CompletedTask;

        // Despite the name without Async, this returns the hide task so callers can await the
        // popup closing, as both test methods do; the completed flag is passed on unchanged.
        return system.HideProgressDialogAsync(completed);
    }

    public void CancelProgress()
    {
        // Does nothing, silently, when no progress system is found.
        UIProgressBarSystem system = progressBarSystem != null ? progressBarSystem : UIProgressBarSystem.Instance;
        if (system == null) return;

        system.CancelProgress();
    }

    // --- Test-Methoden ---
    [ContextMenu("Test Dialog Popup")]
    public void TestDialog()
    {
        SendDialog("Dies ist ein Testdialog aus UIInteractionSystem.", Dialog_Type.info);
    }

    [ContextMenu("Test Progress Popup (Interaction)")]
    public async void TestProgress()
    {
        Interaction testInteraction = new Interaction();
        testInteraction.info_text.progressBar = "Test läuft...";
        testInteraction.info_text.completion = "Test erfolgreich beendet.";
        testInteraction.info_text.cancel = "Test abgebrochen.";
        testInteraction.info_text.canceling = "Breche Test ab...";

        ShowProgressDialog(testInteraction);

        // 101 updates from 0 to 100 with a 30 ms delay each take at least about 3 seconds before
        // the popup is hidden with completed set to true.
        for (int i = 0; i <= 100; i++)
        {
            UpdateProgressUI(i);
            await Task.Delay(30);
        }

        await HideProgressDialog(true);
    }

    [ContextMenu("Test Progress Popup (Standalone)")]
    public async void TestStandaloneProgress()
    {
        // Uses the four-text standalone overload, so no Interaction object is needed.
        ShowProgressDialog("Lade Level...", "Level geladen!", "Laden abgebrochen.", "Breche Laden ab...");

        for (int i = 0; i <= 100; i++)
        {
            UpdateProgressUI(i);
            await Task.Delay(30);
        }

        await HideProgressDialog(true);
    }
}
