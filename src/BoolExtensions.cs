/*
 * Extension methods that report a bool result through DialogSystem.instance and return the same
 * bool, so a check can be wrapped and still used in a condition. True posts an info dialog and
 * false posts an error dialog.
 */
using UnityEngine;

public static class BoolExtensions
{
    public static bool SendDialog(this bool value, string trueDialog, string falseDialog)
    {
        if (value)
        {
            if (!string.IsNullOrEmpty(trueDialog))
                DialogSystem.instance.SendDialog(trueDialog, Dialog_Type.info);
        }
        else
        {
            if (!string.IsNullOrEmpty(falseDialog))
                DialogSystem.instance.SendDialog(falseDialog, Dialog_Type.error);
        }

        return value;
    }
    
    /// <summary>
    /// Routes the same way, taking its texts from interaction.info_text: general on true and error
    /// on false. A null or empty text posts nothing.
    /// </summary>
    public static bool SendDialog(this bool value, Interaction interaction)
    {
        if (value)
        {
            if (!string.IsNullOrEmpty(interaction.info_text.general))
                DialogSystem.instance.SendDialog(interaction.info_text.general, Dialog_Type.info);
        }
        else
        {
            if (!string.IsNullOrEmpty(interaction.info_text.error))
                DialogSystem.instance.SendDialog(interaction.info_text.error, Dialog_Type.error);
        }

        return value;
    }
}
