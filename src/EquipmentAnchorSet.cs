/*
 * Maps equipment slots to transforms on the player's rig, set in the Inspector.
 * PlayerInventory.EquipAtSlot parents an equipped item to the transform GetAnchor returns and
 * zeroes its local position and rotation. When no anchor comes back, it falls back to the player's
 * own transform.
 */
using UnityEngine;

/// <summary>
/// The transforms on the player's rig where equipped items sit (holsters, worn gear) and the two
/// hands weapons are drawn into.
/// </summary>
public class EquipmentAnchorSet : MonoBehaviour
{
    /// <summary>
    /// The hands are reached only through HandSlotR and HandSlotL; GetAnchor has no case for them.
    /// </summary>
    [Header("Hands")]
    [SerializeField] private Transform handSlotR;
    [SerializeField] private Transform handSlotL;

    [Header("Gear")]
    [SerializeField] private Transform helmet;
    [SerializeField] private Transform gogglesMask;
    [SerializeField] private Transform vest;
    [SerializeField] private Transform suit;
    [SerializeField] private Transform gloves;
    [SerializeField] private Transform pants;
    [SerializeField] private Transform shoes;
    [SerializeField] private Transform belt;
    [SerializeField] private Transform backpack;
    [SerializeField] private Transform sidePouch;

    /// <summary>
    /// PlayerInventory.CanEquipAtSlot lets two-handed weapons into PrimaryA and PrimaryB and
    /// one-handed ones into SecondaryA and SecondaryB.
    /// </summary>
    [Header("Weapon Holsters")]
    [SerializeField] private Transform primaryA;
    [SerializeField] private Transform primaryB;
    [SerializeField] private Transform secondaryA;
    [SerializeField] private Transform secondaryB;

    public Transform HandSlotR => handSlotR;
    public Transform HandSlotL => handSlotL;

    /// <summary>
    /// The anchor of a slot; Head (the "no slot" marker) has none.
    /// </summary>
    public Transform GetAnchor(EquipmentSlot slot)
    {
        switch (slot)
        {
            case EquipmentSlot.Helmet: return helmet;
            case EquipmentSlot.GogglesMask: return gogglesMask;
            case EquipmentSlot.Vest: return vest;
            case EquipmentSlot.Suit: return suit;
            case EquipmentSlot.Gloves: return gloves;
            case EquipmentSlot.Pants: return pants;
            case EquipmentSlot.Shoes: return shoes;
            case EquipmentSlot.Belt: return belt;
            case EquipmentSlot.Backpack: return backpack;
            case EquipmentSlot.SidePouch: return sidePouch;
            case EquipmentSlot.PrimaryA: return primaryA;
            case EquipmentSlot.PrimaryB: return primaryB;
            case EquipmentSlot.SecondaryA: return secondaryA;
            case EquipmentSlot.SecondaryB: return secondaryB;
            // Head and any unlisted slot get null here; a listed slot whose field was left
            // unassigned also yields null.
            default: return null;
        }
    }
}
