using UnityEngine;

/// <summary>
/// Shows the cursor free for menus or hides and locks it for looking around.
/// </summary>
public static class MouseUtility
{
    public static void EnsureMouseVisible()
    {
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    public static void EnsureMouseHidden()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}
