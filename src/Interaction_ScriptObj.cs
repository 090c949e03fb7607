using System;
using UnityEngine;

/// <summary>Accessibility flags of an interaction; none = usable.</summary>
[Flags]
public enum Inter_State
{
    none = 0,
    locked = 1 << 0,
    disabled = 1 << 1,
    hidden = 1 << 2
}

/// <summary>
/// How InteractionSystem runs a timed interaction: by default with the progress pop-up and the
/// player free to move.
/// </summary>
[Flags]
public enum Progress_Setting
{
    none = 0,
    hideProgressBar = 1 << 0,
    lockPlayer = 1 << 1
}

/// <summary>Texts an interaction shows in its dialogs and progress pop-up.</summary>
[Serializable]
public struct InteractionInfo
{
    public string general;
    public string tooltip;
    public string progressBar;
    public string completion;
    public string canceling;
    public string cancel;
    public string error;
}

/// <summary>
/// Preset of an interaction; Interaction.SetDataAsync copies it over the interaction's fields.
/// </summary>
[CreateAssetMenu(menuName = "Interaction/Interaction Preset")]
public class Interaction_ScriptObj : ScriptableObject
{
    public string Title;
    public InteractionInfo info_text;
    public int key_id;
    public Inter_State state;
    public Progress_Setting progress_set;
    public float time;
}
