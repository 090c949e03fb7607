using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Interaction settings, optionally overwritten from a preset asset.
/// </summary>
[System.Serializable]
public class Interaction
{
    [Tooltip("The scriptable object containing preset interaction data.")]
    [SerializeField] private Interaction_ScriptObj scriptObj;

    [Tooltip("The display title of the interaction.")]
    public string Title;

    [Tooltip("Array containing different informational texts related to the interaction.")]
    public InteractionInfo info_text;

    [Tooltip("Unique ID for locked state identification.")]
    public int key_id;

    [Tooltip("Current state of the interaction, determining its accessibility.")]
    public Inter_State state;

    [Tooltip("Flags determining the behavior of interaction progression.")]
    public Progress_Setting progress_set;

    [Tooltip("Time duration required for interaction completion.")]
    public float time;

    [Tooltip("The current progress of this interaction in percentage (0-100).")]
    private float progress;

    [Tooltip("Indicates whether the interaction is currently in execution.")]
    public bool busy;

    [Tooltip("Returns true if the interaction is done executing.")]
    public bool done => !busy;

    [Tooltip("Event triggered when the interaction executes with specified parameters.")]
    public UnityEvent<int, float, string> Interact;

    public async Task SetDataAsync()
    {
        // Überprüfen, ob eine ScriptableObject-Datei vorhanden ist
        if (scriptObj != null)
        {
            // The copy runs on a worker thread, so it touches only fields of the preset and
            // Unity's own API is never called here.
            await Task.Run(() =>
            {
                // Titel setzen
                Title = scriptObj.Title;

                // Informationen setzen
                info_text.general = scriptObj.info_text.general;
                info_text.tooltip = scriptObj.info_text.tooltip;
                info_text.progressBar = scriptObj.info_text.progressBar;
                info_text.completion = scriptObj.info_text.completion;
                info_text.canceling = scriptObj.info_text.canceling;
                info_text.cancel = scriptObj.info_text.cancel;
                info_text.error = scriptObj.info_text.error;

                // Andere Eigenschaften setzen
                key_id = scriptObj.key_id;
                state = scriptObj.state;
                progress_set = scriptObj.progress_set;
                time = scriptObj.time;
            });
        }
    }

    // Function to execute interaction based on the state and properties
    public async void Execute(int input, float timer, string text)
    {
        // The busy flag stops re-entry while the event runs, a timed one until its progression ends;
        // the locked and disabled branches never set it.
        if (busy)
        {
            Debug.LogWarning("Interaction is already executed.");
        }
        else
        {
            // Check if interaction is locked
            if (state.HasFlag(Inter_State.locked))
            {
                if (!string.IsNullOrEmpty(info_text.tooltip))
                    DialogSystem.instance.SendDialog(info_text.tooltip, Dialog_Type.error);
            }
            else if (state.HasFlag(Inter_State.disabled))
            {
                if (!string.IsNullOrEmpty(info_text.tooltip))
                    DialogSystem.instance.SendDialog(info_text.tooltip, Dialog_Type.warning);
            }
            else
            {
                busy = true;
                // The progression runs only when a duration is set, and the event is invoked once it
                // has ended.
                if (time > 0f)
                    await InteractionSystem.instance.Progression(this);

                Debug.Log($"[Interaction] Invoking: {Title}, HasListeners: {Interact.GetPersistentEventCount()}");

                Interact.Invoke(input, timer, text);
                busy = false;
            }
        }
    }


    // Additional functions for managing states and properties

    [Tooltip("Adds a new state to the interaction.")]
    public void AddState(Inter_State newState)
    {
        // Bit flags, so adding a state that is already set changes nothing.
        state |= newState; // Adds the specified state to the interaction's flags
    }

    [Tooltip("Removes a specific state from the interaction.")]
    public void RemoveState(Inter_State removeState)
    {
        state &= ~removeState; // Removes the specified state from the interaction's flags
    }

    [Tooltip("Assigns a text to a specific category in the info_text struct.")]
    public void SetInfo(string text, string category)
    {
        // Matching ignores case, so "ProgressBar" and "progressbar" both work; a null category
        // throws.
        switch (category.ToLower())
        {
            case "general":
                info_text.general = text;
                break;
            case "tooltip":
                info_text.tooltip = text;
                break;
            case "progressbar":
                info_text.progressBar = text;
                break;
            case "completion":
                info_text.completion = text;
                break;
            case "canceling":
                info_text.canceling = text;
                break;
            case "cancel":
                info_text.cancel = text;
                break;
            case "error":
                info_text.error = text;
                break;
            default:
                Debug.LogWarning("Invalid category specified in SetInfo.");
                break;
        }
    }


    [Tooltip("Resets the interaction progress to 0%.")]
    public void ResetProgress() => progress = 0;

    [Tooltip("Sets the progress percentage of the interaction.")]
    public float SetProgress(float pr) => progress = pr;

    [Tooltip("Gets the current progress of the interaction.")]
    public float GetProgress() => progress;
}
