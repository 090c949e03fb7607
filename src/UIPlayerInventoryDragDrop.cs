using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Drag and drop for the inventory and equipment views: pointer down on a tile picks its item up,
/// pointer up over a section cell places it there, over an equipment slot equips it; OnRotate
/// turns the carried item. A pointer up anywhere else ends the drag without a move.
/// </summary>
public class UIPlayerInventoryDragDrop : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private PlayerInventory playerInventory;
    [Tooltip("Gives the grids' cell size (40 px without it).")]
    [SerializeField] private UIPlayerInventory inventoryView;

    // userData of the views; UIInventoryInteract reads the fields "item" and "equipmentSlot" by name.
    private sealed class TileData { public Item item; public string sectionId; }
    private sealed class EquipmentTileData { public Item item; public EquipmentSlot equipmentSlot; }
    private sealed class SectionData { public GridContainer container; public string sectionId; }
    private sealed class SlotData { public EquipmentSlot slot; }

    // Drag state: the carried item, its rotation on drop and the cell of it the pointer holds.
    private Item dragItem;
    private bool dragRotated;
    private Vector2Int grabCell;

    private PlayerInventory Inventory => playerInventory != null ? playerInventory : PlayerInventory.instance;

    public void RegisterSectionView(VisualElement element, GridContainer container, string sectionId)
    {
        element.userData = new SectionData { container = container, sectionId = sectionId };
        element.RegisterCallback<PointerUpEvent>(OnSectionPointerUp);
    }

    public void RegisterTile(VisualElement tile, Item item, string sectionId)
    {
        tile.userData = new TileData { item = item, sectionId = sectionId };
        tile.RegisterCallback<PointerDownEvent>(OnTilePointerDown);
    }

    public void RegisterEquipmentSlot(VisualElement element, EquipmentSlot slot)
    {
        element.userData = new SlotData { slot = slot };
        element.RegisterCallback<PointerUpEvent>(OnSlotPointerUp);
    }

    public void RegisterEquipmentTile(VisualElement element, Item item, EquipmentSlot slot)
    {
        element.userData = new EquipmentTileData { item = item, equipmentSlot = slot };
        element.RegisterCallback<PointerDownEvent>(OnTilePointerDown);
    }

    /// <summary>
    /// Turns the carried item by 90°; does nothing while nothing is dragged.
    /// </summary>
    public void OnRotate()
    {
        if (dragItem == null) return;
        dragRotated = !dragRotated;
        grabCell = new Vector2Int(grabCell.y, grabCell.x);
    }

    private void OnTilePointerDown(PointerDownEvent evt)
    {
        if (evt.button != 0) return;

        var tile = (VisualElement)evt.currentTarget;
        if (tile.userData is TileData t && t.item != null)
        {
            // The tile sits in its section view, so the cell under the pointer minus the item's
            // anchor is the part of the item held.
            var cell = Cell(tile.parent, evt.position);
            dragItem = t.item;
            grabCell = new Vector2Int(cell.x - t.item.GridPos.x, cell.y - t.item.GridPos.y);
        }
        else if (tile.userData is EquipmentTileData e && e.item != null)
        {
            dragItem = e.item;
            grabCell = new Vector2Int(0, 0);
        }
        else return;

        dragRotated = dragItem.Rotated;
        // Drop targets handle the pointer up first, the panel root then ends any drag left over; a
        // later pointer down ends a drag whose pointer up hit nothing, before a tile starts a new one.
        var root = tile.panel?.visualTree;
        root?.RegisterCallback<PointerUpEvent>(OnAnyPointerUp);
        root?.RegisterCallback<PointerDownEvent>(OnAnyPointerDown, TrickleDown.TrickleDown);
    }

    private void OnSectionPointerUp(PointerUpEvent evt)
    {
        var view = (VisualElement)evt.currentTarget;
        if (dragItem == null || !(view.userData is SectionData s) || Inventory == null) return;

        int w = dragRotated ? dragItem.Height : dragItem.Width;
        int h = dragRotated ? dragItem.Width : dragItem.Height;
        var cell = Cell(view, evt.position);
        var pos = new Vector2Int(cell.x - Mathf.Clamp(grabCell.x, 0, w - 1), cell.y - Mathf.Clamp(grabCell.y, 0, h - 1));

        Inventory.PlaceInGrid(dragItem, s.container, s.sectionId, pos, dragRotated);
        dragItem = null;
    }

    private void OnSlotPointerUp(PointerUpEvent evt)
    {
        var view = (VisualElement)evt.currentTarget;
        if (dragItem == null || !(view.userData is SlotData s) || Inventory == null) return;

        Inventory.EquipAtSlot(s.slot, dragItem);
        dragItem = null;
    }

    private void OnAnyPointerUp(PointerUpEvent evt) => dragItem = null;
    private void OnAnyPointerDown(PointerDownEvent evt) => dragItem = null;

    /// <summary>
    /// The grid cell of a section view under a panel position.
    /// </summary>
    private Vector2Int Cell(VisualElement view, Vector3 panelPos)
    {
        if (!inventoryView) inventoryView = FindFirstObjectByType<UIPlayerInventory>();
        float px = inventoryView ? inventoryView.CellSizePx : 40f;

        var b = view.worldBound;
        return new Vector2Int(Mathf.FloorToInt((panelPos.x - b.x) / px), Mathf.FloorToInt((panelPos.y - b.y) / px));
    }
}
