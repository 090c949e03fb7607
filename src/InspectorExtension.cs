using UnityEngine;

public static class InspectorExtension
{
    /// <summary>
    /// The instance is read once when the class is first touched, so an Inspector created after
    /// that point is not seen here.
    /// </summary>
    private static readonly Inspector ins = Inspector.Instance;

    /// <summary>
    /// Extension method to inspect a GameObject
    /// </summary>
    public static void Inspect(this GameObject Item)
    {
        // Without an instance the call is only logged and skipped.
        if (ins == null)
        {
            Debug.LogError("Inspector Instance is not available!");
            return;
        }

        ins.Inspect(Item);
    }

    /// <summary>
    /// Extension method to Inspect a Transform
    /// </summary>
    public static void Inspect(this Transform Item) => Item.gameObject.Inspect();

    /// <summary>
    /// Extension method to Inspect an Interactable
    /// </summary>
    public static void Inspect(this Interactable inter) => inter.transform.gameObject.Inspect();

    /// <summary>
    /// Extension method to Inspect a GameObject
    /// </summary>
    public static void Inspect_Windowed(this GameObject Item) => ins.Inspect_Windowed(Item);

    /// <summary>
    /// Extension method to Inspect a Transform
    /// </summary>
    public static void Inspect_Windowed(this Transform Item) => Item.gameObject.Inspect_Windowed();

    /// <summary>
    /// Extension method to Inspect an Interactable
    /// </summary>
    public static void Inspect_Windowed(this Interactable inter) => inter.transform.gameObject.Inspect_Windowed();
    
    /// <summary>
    /// Async void: the caller cannot await the sizing or observe its exceptions.
    /// </summary>
    public static async void GetSize(this GameObject obj)
    {
        var snapshotData = obj.GetComponent<snapshot_data>();
        if (snapshotData != null)
        {
            await snapshotData.Sizing();
        }
        else
        {
            Debug.LogError($"GetSize failed: snapshot_data component is missing on {obj.name}. Ensure it is attached.");
        }
    }
}
