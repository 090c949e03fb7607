/*
 * Sets a legacy UI Text's string, skipping null or destroyed components.
 */
using UnityEngine.UI;

public static class UIExtensions
{
    public static void SetTextSafely(this Text text, string value)
    {
        if (text != null)
            text.text = value;
    }
}
