/*
 * On Awake, gives the serialized anchor set to a PlayerInventory, taken from the inspector or else
 * from PlayerInventory.instance, and logs a warning when neither is set.
 */
using UnityEngine;

public class EquipmentAnchorRegister : MonoBehaviour
{
    [Header("Slot Anchors")]
    [SerializeField] private EquipmentAnchorSet anchors;
    [SerializeField] private PlayerInventory inventory;

    void Awake()
    {
        if (inventory == null)
            inventory = PlayerInventory.instance;

        if (inventory != null)
        {
            inventory.RegisterAnchors(anchors);
        }
        else
        {
            Debug.LogWarning("EquipmentAnchorRegister: Kein PlayerInventory im Parent gefunden.");
        }
    }
}
