using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Runs timed interactions: progress from 0 to 100 over the interaction's time, shown in the
/// progress pop-up, which is hidden as completed at the end.
/// </summary>
public class InteractionSystem : MonoBehaviour
{
    public static InteractionSystem instance;

    void Awake()
    {
        if (instance != null && instance != this)
        {
            Debug.LogError("InteractionSystem darf nur einmal existieren.");
            Destroy(this);
        }
        else
            instance = this;
    }

    /// <summary>
    /// Advances once per frame; hideProgressBar runs it without the pop-up, lockPlayer holds the
    /// player (GameManager.Locked) until it ends.
    /// </summary>
    public async Task Progression(Interaction interaction)
    {
        bool showBar = !interaction.progress_set.HasFlag(Progress_Setting.hideProgressBar);
        bool lockPlayer = interaction.progress_set.HasFlag(Progress_Setting.lockPlayer);
        DialogSystem dialog = DialogSystem.instance;

        interaction.ResetProgress();
        if (showBar) dialog.ShowProgressDialog(interaction);
        if (lockPlayer) GameManager.instance.Locked = true;

        float start = Time.time;
        float percent = 0f;
        while (percent < 100f)
        {
            await Task.Yield();
            percent = Mathf.Clamp01((Time.time - start) / interaction.time) * 100f;
            interaction.SetProgress(percent);
            if (showBar) dialog.UpdateProgressUI(percent);
        }

        if (lockPlayer) GameManager.instance.Locked = false;
        if (showBar) await dialog.HideProgressDialog(true);
    }
}
