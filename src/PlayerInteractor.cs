using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Sits on the player's camera. Update casts a ray forward over the reach and selects the
/// Interactable looked at; the Interact input runs its quick interaction.
/// </summary>
public class PlayerInteractor : MonoBehaviour
{
    [Header("Ray Settings")]
    [SerializeField] private float reach = 3f;

    [Header("Status ------")]
    [SerializeField] private Interactable selected;

    #region Unity Triggers
    /// <summary>
    /// The Interactable is taken from the hit collider's InteractableBridge, else from the collider
    /// or its parents. Only a change is reported: Select(false) on the old one, then Select(true) on
    /// the new one.
    /// </summary>
    private void Update()
    {
        Interactable target = null;
        if (Physics.Raycast(transform.position, transform.forward, out RaycastHit hit, reach))
        {
            var bridge = hit.collider.GetComponent<InteractableBridge>();
            target = bridge != null ? bridge.Target : hit.collider.GetComponentInParent<Interactable>();
        }

        if (target == selected) return;

        // A destroyed selection compares equal to null and is not told.
        if (selected != null) selected.Select(false);
        selected = target;
        if (selected != null) selected.Select(true);
    }
    #endregion

    /// <summary>
    /// Runs only on the press, while no menu is in use (the inventory's item menu has F then) and the
    /// inspector is idle.
    /// </summary>
    public void OnInteract(InputAction.CallbackContext context)
    {
        if (!context.performed) return;
        if (UIManager.instance.InUse() || Inspector.Instance.busy) return;
        if (selected == null || selected.quickInteract == null) return;

        selected.quickInteract.Execute(0, 0f, "");
    }
}
