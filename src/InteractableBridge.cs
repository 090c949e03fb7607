/*
 * Exposes an Interactable on another object through Target and logs an editor error while none is
 * assigned.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class InteractableBridge : MonoBehaviour
{
    [SerializeField] private Interactable target;

    public Interactable Target => target;

    void OnValidate()
    {
        if (target == null)
        {
            Debug.LogError("Target for InteractableBridge not set! \n\n " + this);
        }
    }
}
