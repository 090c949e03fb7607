using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// What the player carries: a pouch that is always there and one item per equipment slot.
/// Wearables bring their containers along (pouch, belt, backpack, side pouch are where items go).
/// Every change is raised as an event for the inventory and equipment screens.
/// </summary>
public class PlayerInventory : MonoBehaviour
{
    public static PlayerInventory instance;

    [Header("Pouch (profile wins over definition; with neither a default grid)")]
    [SerializeField] private ContainerProfile pouchProfile;
    [SerializeField] private ContainerDefinition pouchDefinition;
    [SerializeField] private GridContainer pouch;

    [Header("Anchors")]
    [SerializeField] private EquipmentAnchorSet anchors;

    [Header("Drop")]
    [Tooltip("How far in front of the player dropped items land.")]
    [SerializeField] private float dropDistance = 1f;

    private readonly Dictionary<EquipmentSlot, Item> equipped = new Dictionary<EquipmentSlot, Item>();

    /// <summary>Equipment changed (an item went into or out of a slot).</summary>
    public event Action OnInventoryChanged;
    /// <summary>The container of a slot came or went with its wearable.</summary>
    public event Action<EquipmentSlot> OnContainerReplaced;
    /// <summary>Items were placed in or removed from the container of an equipped wearable.</summary>
    public event Action<EquipmentSlot> OnContainerContentsChanged;
    /// <summary>Items were placed in or removed from the pouch.</summary>
    public event Action OnPouchChanged;

    private void Awake()
    {
        instance = this;

        if (pouch == null)
        {
            var go = new GameObject("PlayerPouch");
            go.transform.SetParent(transform, false);
            pouch = go.AddComponent<GridContainer>();
            if (pouchProfile != null)
                pouch.Initialize(pouchProfile, "Player.Pouch");
            else
                pouch.Initialize(pouchDefinition, "Player.Pouch");
        }
        pouch.Changed += OnGridChanged;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void RegisterAnchors(EquipmentAnchorSet set) => anchors = set;

    public GridContainer GetPlayerPouch() => pouch;

    public Item Get(EquipmentSlot slot)
    {
        return equipped.TryGetValue(slot, out var item) && item != null ? item : null;
    }

    /// <summary>
    /// The container of the wearable equipped at slot, or null.
    /// </summary>
    public GridContainer GetContainer(EquipmentSlot slot)
    {
        var item = Get(slot);
        var wearable = item != null ? item.GetComponent<Wearable>() : null;
        return wearable != null ? wearable.RuntimeContainer : null;
    }

    /// <summary>
    /// A wearable fits its own slot; a weapon fits the primary slots if two-handed, the secondary
    /// slots if one-handed.
    /// </summary>
    public bool CanEquipAtSlot(EquipmentSlot slot, Item item)
    {
        if (item == null || slot == EquipmentSlot.Head) return false;

        var wearable = item.GetComponent<Wearable>();
        if (wearable != null && wearable.Slot == slot) return true;

        var weapon = item.GetComponent<Weapon>();
        if (weapon == null) return false;

        switch (slot)
        {
            case EquipmentSlot.PrimaryA:
            case EquipmentSlot.PrimaryB:
                return weapon.HandType == WeaponHandType.TwoHand;
            case EquipmentSlot.SecondaryA:
            case EquipmentSlot.SecondaryB:
                return weapon.HandType == WeaponHandType.OneHand;
            default:
                return false;
        }
    }

    /// <summary>
    /// Puts the item into a free slot it fits, out of its container or other slot, and onto the
    /// slot's anchor (the player itself without one). A slot held by another item refuses.
    /// </summary>
    public bool EquipAtSlot(EquipmentSlot slot, Item item)
    {
        if (!CanEquipAtSlot(slot, item)) return false;

        var current = Get(slot);
        if (current == item) return true;
        if (current != null) return false;

        if (item.Container != null)
            item.Container.Remove(item);
        bool moved = TryGetSlot(item, out var from);
        if (moved) equipped.Remove(from);
        equipped[slot] = item;

        var anchor = anchors != null ? anchors.GetAnchor(slot) : null;
        item.transform.SetParent(anchor != null ? anchor : transform, false);
        item.transform.localPosition = Vector3.zero;
        item.transform.localRotation = Quaternion.identity;
        if (!item.gameObject.activeSelf)
            item.gameObject.SetActive(true);

        if (moved) ContainerSwapped(from, item, false);
        ContainerSwapped(slot, item, true);
        OnInventoryChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Moves an equipped item into the first free grid spot of pouch, belt, backpack or side pouch
    /// (never into its own container).
    /// </summary>
    public bool UnequipToInventory(Item item)
    {
        if (item == null || !TryGetSlot(item, out _)) return false;

        var containers = new[]
        {
            pouch,
            GetContainer(EquipmentSlot.Belt),
            GetContainer(EquipmentSlot.Backpack),
            GetContainer(EquipmentSlot.SidePouch)
        };
        foreach (var cont in containers)
        {
            if (cont == null) continue;
            if (cont.TryFindSpot(item, out var section, out var pos, out var rot) && PlaceInGrid(item, cont, section, pos, rot))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Places the item at a grid spot (hidden, as stored items are), taking it out of its slot if
    /// it was equipped. A wearable never goes into its own container or one inside it.
    /// </summary>
    public bool PlaceInGrid(Item item, GridContainer container, string section, Vector2Int pos, bool rotated)
    {
        if (item == null || container == null || container.transform.IsChildOf(item.transform)) return false;
        if (!container.TryPlace(item, section, pos, rotated)) return false;

        item.gameObject.SetActive(false);
        if (TryGetSlot(item, out var slot))
        {
            equipped.Remove(slot);
            ContainerSwapped(slot, item, false);
            OnInventoryChanged?.Invoke();
        }
        return true;
    }

    /// <summary>
    /// Takes the item out of its slot or container and puts it into the world in front of the
    /// player. Items the player does not hold are refused.
    /// </summary>
    public bool Drop(Item item)
    {
        if (item == null) return false;

        bool wasEquipped = TryGetSlot(item, out var slot);
        if (!wasEquipped && item.Container == null) return false;

        if (wasEquipped) equipped.Remove(slot);
        item.Place(transform.position + transform.forward * dropDistance, transform.rotation);

        if (wasEquipped)
        {
            ContainerSwapped(slot, item, false);
            OnInventoryChanged?.Invoke();
        }
        return true;
    }

    private bool TryGetSlot(Item item, out EquipmentSlot slot)
    {
        foreach (var kv in equipped)
        {
            if (kv.Value == item)
            {
                slot = kv.Key;
                return true;
            }
        }
        slot = EquipmentSlot.Head;
        return false;
    }

    /// <summary>
    /// Follows the container a wearable brings to (or takes from) a slot and tells the views.
    /// </summary>
    private void ContainerSwapped(EquipmentSlot slot, Item item, bool equippedNow)
    {
        var wearable = item.GetComponent<Wearable>();
        var cont = wearable != null ? wearable.RuntimeContainer : null;
        if (cont == null) return;

        cont.Changed -= OnGridChanged;
        if (equippedNow) cont.Changed += OnGridChanged;
        OnContainerReplaced?.Invoke(slot);
    }

    private void OnGridChanged(GridContainer cont)
    {
        if (cont == pouch)
        {
            OnPouchChanged?.Invoke();
            return;
        }

        foreach (var kv in equipped)
        {
            if (GetContainer(kv.Key) == cont)
            {
                OnContainerContentsChanged?.Invoke(kv.Key);
                return;
            }
        }
    }
}
