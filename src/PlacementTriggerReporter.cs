using UnityEngine;

/// <summary>
/// Sits on each collider of a placement preview and reports whether it overlaps anything.
/// </summary>
public class PlacementTriggerReporter : MonoBehaviour
{
    private int overlaps;

    public bool IsBlocked => overlaps > 0;

    private void OnTriggerEnter(Collider other) => overlaps++;

    private void OnTriggerExit(Collider other) => overlaps = Mathf.Max(0, overlaps - 1);
}
