using UnityEngine;

public static class VisibilityCheckExtension
{
    /// <summary>
    /// Captured once at first use of this class; a VisibilityCheck that appears later is not picked
    /// up.
    /// </summary>
    private static readonly VisibilityCheck vc = VisibilityCheck.Instance;

    /// <summary>
    /// Checks if the GameObject is visible.
    /// </summary>
    /// <param name="Item">The GameObject to check.</param>
    /// <returns>True if the GameObject is visible.</returns>
    public static bool IsVisible(this GameObject Item)
    {
        // Each method falls back to a logged error and a neutral result (false or 0) when no
        // VisibilityCheck exists.
        if (vc != null)
            return vc.IsVisible(Item);
        Error();
        return false;
    }

    /// <summary>
    /// Checks if the GameObject is visible from a specified point.
    /// </summary>
    /// <param name="Item">The GameObject to check.</param>
    /// <param name="pov">The point of view.</param>
    /// <param name="range">The visibility range.</param>
    /// <param name="fov">The field of view.</param>
    /// <returns>True if the GameObject is visible from the specified point.</returns>
    public static bool IsVisible(this GameObject Item, GameObject pov, float range, float fov)
    {
        if (vc != null)
            return vc.IsVisibleFromPoint(Item, pov, range, fov);
        Error();
        return false;
    }

    /// <summary>
    /// Gets the visibility percentage of the GameObject.
    /// </summary>
    /// <param name="Item">The GameObject to check.</param>
    /// <returns>The visibility percentage.</returns>
    public static float IsPercentage(this GameObject Item)
    {
        if (vc != null)
            return vc.IsPercentage(Item);
        Error();
        return 0f;
    }

    /// <summary>
    /// Gets the visibility percentage of the GameObject from a specified point.
    /// </summary>
    /// <param name="Item">The GameObject to check.</param>
    /// <param name="pov">The point of view.</param>
    /// <param name="range">The visibility range.</param>
    /// <param name="fov">The field of view.</param>
    /// <returns>The visibility percentage.</returns>
    public static float IsPercentage(this GameObject Item, GameObject pov, float range, float fov)
    {
        if (vc != null)
            return vc.IsPercentageFromPoint(Item, pov, range, fov);
        Error();
        return 0f;
    }

    /// <summary>
    /// Logs an error if VisibilityCheck is not found.
    /// </summary>
    private static void Error()
    {
        Debug.LogError("No VisibilityCheck MonoBehaviour was found. Ensure it is properly set up.");
    }
}
