/*
 * Draws the player's equipped items into named slot elements of a UI Toolkit document and keeps
 * them in step with the inventory. On enable it subscribes to the inventory's change event and
 * builds a map from equipment slot to the slot element found under the equipment root. It
 * registers each found element with the drag-drop component and then redraws every slot. Each
 * redraw clears the slot, then either marks it empty or adds one item tile showing an icon or a
 * title and an optional stack count, and passes that tile to the drag-drop component.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

[RequireComponent(typeof(UIDocument))]
public class UIPlayerEquipment : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private UIDocument uiDocument;
    [SerializeField] private PlayerInventory playerInventory;
    [SerializeField] private UIPlayerInventoryDragDrop dragDrop;

    [Header("Root element that contains ALL equipment slots")]
    [SerializeField] private string equipmentRootName = "Equipment";

    [Header("Slot Names (exact child names under Equipment root)")]
    [SerializeField] private string helmet = "Helmet";
    [SerializeField] private string goggles = "GogglesMask";
    [SerializeField] private string vest = "Vest";
    [SerializeField] private string suit = "Suit";
    [SerializeField] private string gloves = "Gloves";
    [SerializeField] private string pants = "Pants";
    [SerializeField] private string shoes = "Shoes";
    [Header("Gear With Container")]
    [SerializeField] private string belt = "Belt";
    [SerializeField] private string backpack = "Backpack";
    [SerializeField] private string sidePouch = "SidePouch";
    [Header("Weapon Slots")]
    [SerializeField] private string primaryA = "PrimaryA";
    [SerializeField] private string primaryB = "PrimaryB";
    [SerializeField] private string secondaryA = "SecondaryA";
    [SerializeField] private string secondaryB = "SecondaryB";

    private Dictionary<EquipmentSlot, VisualElement> slotElements;


    private void Awake()
    {
        if (!uiDocument) uiDocument = GetComponent<UIDocument>();
        // Falls back to the first PlayerInventory in the scene; if there is none, the slot cache
        // is still built but RenderAll draws nothing.
        if (!playerInventory) playerInventory = FindFirstObjectByType<PlayerInventory>();
        if (!dragDrop) dragDrop = FindFirstObjectByType<UIPlayerInventoryDragDrop>();
    }
    private void OnEnable()
    {
        if (playerInventory != null)
            playerInventory.OnInventoryChanged += OnInventoryChanged;

        // BuildSlotCache must run before RenderAll, which returns early while slotElements is
        // null.
        BuildSlotCache();
        RenderAll();
    }

    private void OnDisable()
    {
        if (playerInventory != null)
            playerInventory.OnInventoryChanged -= OnInventoryChanged;
    }

    private void OnInventoryChanged()
    {
        RenderAll();
    }

    private void BuildSlotCache()
    {
        // A fresh map on every enable; if the equipment root is missing it stays empty, so nothing
        // is registered or drawn.
        slotElements = new Dictionary<EquipmentSlot, VisualElement>();

        var root = uiDocument.rootVisualElement;

        // Find the big Equipment root
        var equipmentRoot = root.Q<VisualElement>(equipmentRootName);
        if (equipmentRoot == null)
        {
            Debug.LogError($"Equipment root not found: {equipmentRootName}");
            return;
        }

        // Light gear
        AddSlot(EquipmentSlot.Helmet, equipmentRoot.Q<VisualElement>(helmet));
        // Each Q call searches all descendants of the equipment root by name, so a slot element
        // may sit at any depth and the first match wins.
        AddSlot(EquipmentSlot.GogglesMask, equipmentRoot.Q<VisualElement>(goggles));
        AddSlot(EquipmentSlot.Vest, equipmentRoot.Q<VisualElement>(vest));
        AddSlot(EquipmentSlot.Suit, equipmentRoot.Q<VisualElement>(suit));
        AddSlot(EquipmentSlot.Gloves, equipmentRoot.Q<VisualElement>(gloves));
        AddSlot(EquipmentSlot.Pants, equipmentRoot.Q<VisualElement>(pants));
        AddSlot(EquipmentSlot.Shoes, equipmentRoot.Q<VisualElement>(shoes));

        // Gear with internal container
        AddSlot(EquipmentSlot.Belt, equipmentRoot.Q<VisualElement>(belt));
        AddSlot(EquipmentSlot.Backpack, equipmentRoot.Q<VisualElement>(backpack));
        AddSlot(EquipmentSlot.SidePouch, equipmentRoot.Q<VisualElement>(sidePouch));

        // Weapon slots
        AddSlot(EquipmentSlot.PrimaryA, equipmentRoot.Q<VisualElement>(primaryA));
        AddSlot(EquipmentSlot.PrimaryB, equipmentRoot.Q<VisualElement>(primaryB));
        AddSlot(EquipmentSlot.SecondaryA, equipmentRoot.Q<VisualElement>(secondaryA));
        AddSlot(EquipmentSlot.SecondaryB, equipmentRoot.Q<VisualElement>(secondaryB));
        
        // drop targets (leere Slots zählen auch)
        foreach (var kv in slotElements)
        {
            // Without a drag-drop component the slots are drawn but accept no drops, as in RenderSlot.
            if (kv.Value != null && dragDrop != null)
                dragDrop.RegisterEquipmentSlot(kv.Value, kv.Key);
        }

    }

    private void AddSlot(EquipmentSlot slot, VisualElement element)
    {
        // Slots whose element is not in the document are left out of the map, so neither drop
        // registration nor rendering ever visits them.
        if (element == null) return;
        // Assigning through the indexer means a repeated slot replaces its earlier element instead
        // of throwing.
        slotElements[slot] = element;
    }

    public void RenderAll()
    {
        // Rendering needs both the cache and the inventory; either one missing makes this a no-op.
        if (slotElements == null || playerInventory == null) return;

        foreach (var kv in slotElements)
        {
            RenderSlot(kv.Key, kv.Value);
        }
    }

    private void RenderSlot(EquipmentSlot slot, VisualElement slotRoot)
    {
        if (slotRoot == null) return;

        // immer clear (damit alte Icons weg sind)
        slotRoot.Clear();

        // A null item means the slot is drawn as empty.
        var item = playerInventory.Get(slot);
        if (item == null)
        {
            slotRoot.AddToClassList("equipment-slot-empty");
            return;
        }

        // The empty class must be removed explicitly, because it persists from an earlier render
        // in which this slot had no item.
        slotRoot.RemoveFromClassList("equipment-slot-empty");

        var container = new VisualElement();
        container.AddToClassList("equipment-item");

        // ICON
        if (TryGetItemIconTexture(item, out var tex))
        {
            container.style.backgroundImage = new StyleBackground(tex);
            container.AddToClassList("equipment-hasicon");
        }
        else
        {
            // Only reached when the item has no icon; the object name stands in when DisplayName
            // is null or empty.
            var title = new Label(string.IsNullOrEmpty(item.DisplayName) ? item.name : item.DisplayName);
            title.AddToClassList("equipment-title");
            container.Add(title);
        }

        // A count label appears only above one: a stack of 1 shows nothing, and a stack of 5 shows
        // "5".
        if (item.IsStackable && item.StackSize > 1)
        {
            var stack = new Label(item.StackSize.ToString());
            stack.AddToClassList("equipment-stack");
            container.Add(stack);
        }
        slotRoot.Add(container);
        // The tile is registered after it is added, and a new tile is created on every render
        // because Clear dropped the old one.
        if (dragDrop != null) dragDrop.RegisterEquipmentTile(container, item, slot);
    }

    /// <summary>
    /// Prefers Icon, then IconIso; returns false with tex null when both are missing or item is
    /// null.
    /// </summary>
    private bool TryGetItemIconTexture(Item item, out Texture2D tex)
    {
        tex = null;
        if (item == null) return false;

        // Priority: Icon -> IconIso -> none
        if (item.Icon != null) { tex = item.Icon; return true; }
        if (item.IconIso != null) { tex = item.IconIso; return true; }

        return false;
    }
}
