/*
 * Builds the player's container view as a scroll view holding one foldout per configured key,
 * where each foldout shows a container's sections as fixed-size grid boxes with items placed
 * absolutely by grid position. On enable it finds or creates the scroll view, renders everything,
 * and then subscribes to four inventory events. A general change rebuilds all foldouts and a
 * replaced container rebuilds its own foldout. Content or pouch changes only redraw the item tiles
 * inside existing grid boxes while the number of sections still matches. The foldouts map, keyed
 * by the same trimmed lower-case key, is how handlers find what was drawn. Grid boxes and tiles
 * are registered with the drag-drop component.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using System;

[RequireComponent(typeof(UIDocument))]
public class UIPlayerInventory : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private UIDocument uiDocument;
    [SerializeField] private UIPlayerInventoryDragDrop dragDrop;
    [SerializeField] private PlayerInventory playerInventory;

    [Header("UXML Query Names")]
    [SerializeField] private string containerRootName = "Container";
    [SerializeField] private string scrollViewName = "ContainerList";

    [Header("Order & Labels")]
    [SerializeField] private bool startExpanded = true;

    /// <summary>
    /// Keys are matched after trimming and lower-casing, and unknown keys are skipped. A repeated
    /// key adds a second foldout, but the map keeps only the later one, so refreshes reach only
    /// that one.
    /// </summary>
    [SerializeField] private string[] order = new[] { "pouch", "vest", "belt", "backpack", "sidepouch" };
    [SerializeField] private string pouchLabel = "Pouch";
    [SerializeField] private string vestLabel = "Vest";
    [SerializeField] private string beltLabel = "Belt";
    [SerializeField] private string backpackLabel = "Backpack";
    [SerializeField] private string sidePouchLabel = "Side Pouch";

    [Header("Grid Metrics")]
    [SerializeField, Min(8)] private int cellSizePx = 40;
    [SerializeField, Min(0)] private int itemInsetPx = 1;
    /// <summary>
    /// Added to the grid box's width and height but not to the canvas, so it only pads the box
    /// beyond the drawn lines.
    /// </summary>
    [SerializeField, Min(0)] private int boxCorrector = 0;
    /// <summary>
    /// Keyed by normalized container key; RefreshFoldout ignores keys that are not present here.
    /// </summary>
    private readonly Dictionary<string, Foldout> foldouts = new();

    private ScrollView list;

    public int CellSizePx => cellSizePx;
    public int ItemInsetPx => itemInsetPx;
    /// <summary>
    /// The value is clamped to 8 like the inspector minimum, so 4 becomes 8; with rebuild false the
    /// current view keeps its old size until the next RenderAll.
    /// </summary>
    public void SetCellSize(int newPx, bool rebuild = true)
    {
        cellSizePx = Mathf.Max(8, newPx);
        if (rebuild) RenderAll();
    }

    /// <summary>
    /// Draws cell lines and an outer border for one section, sized exactly to its cells.
    /// </summary>
    private sealed class GridCanvas : VisualElement
    {
        private int cols, rows, cellPx;

        // Hairline settings
        private const float pixelSnap = 0.5f;

        // Colors (tweak if you like)
        private float lineWidth = 1.0f;
        private Color lineColor = new Color(1, 1, 1, 0.08f);   // grid lines
        private Color borderColor = new Color(1, 1, 1, 0.18f);   // outer border

        /// <summary>
        /// Negative counts become 0, which gives a zero-size canvas; the cell size is clamped to at
        /// least 8 as elsewhere.
        /// </summary>
        public GridCanvas(int cols, int rows, int cellPx)
        {
            this.cols = Mathf.Max(0, cols);
            this.rows = Mathf.Max(0, rows);
            this.cellPx = Mathf.Max(8, cellPx);

            // Ignoring picking lets pointer events reach the grid box and the tiles beneath the
            // lines.
            pickingMode = PickingMode.Ignore;

            // Positionieren/stretchen
            style.position = Position.Absolute;
            style.width = this.cols * this.cellPx;
            style.height = this.rows * this.cellPx;

            // OnGenerate runs whenever UI Toolkit regenerates this element's mesh.
            generateVisualContent += OnGenerate;
        }

        private void OnGenerate(MeshGenerationContext mgc)
        {
            var p = mgc.painter2D;
            p.lineWidth = lineWidth;

            float w = cols * cellPx;
            float h = rows * cellPx;

            // Inner content (pixel-snapped)
            p.strokeColor = lineColor;

            // Vertical lines at every cell boundary
            for (int c = 0; c <= cols; c++)
            {
                // The half-pixel offset centres a 1px line on a pixel row; with cellPx 40 the line
                // for c = 2 lands at 80.5. A grid of n columns gets n + 1 lines.
                float x = c * cellPx + pixelSnap;
                p.BeginPath();
                p.MoveTo(new Vector2(x, 0));
                p.LineTo(new Vector2(x, h));
                p.Stroke();
            }

            // Horizontal lines at every cell boundary
            for (int r = 0; r <= rows; r++)
            {
                float y = r * cellPx + pixelSnap;
                p.BeginPath();
                p.MoveTo(new Vector2(0, y));
                p.LineTo(new Vector2(w, y));
                p.Stroke();
            }

            // Outer border box (with pixel-snap offset)
            p.strokeColor = borderColor;
            p.BeginPath();
            // The border is inset by half a pixel on every side so it stays inside the canvas.
            p.MoveTo(new Vector2(pixelSnap, pixelSnap));
            p.LineTo(new Vector2(w - pixelSnap, pixelSnap));
            p.LineTo(new Vector2(w - pixelSnap, h - pixelSnap));
            p.LineTo(new Vector2(pixelSnap, h - pixelSnap));
            p.ClosePath();
            p.Stroke();
        }
    }

        /// <summary>
        /// Only the document is looked up; playerInventory and dragDrop must be assigned, and
        /// dragDrop is called without a null check while sections and tiles render.
        /// </summary>
        private void Awake()
    {
        if (!uiDocument) uiDocument = GetComponent<UIDocument>();
    }

    private void OnEnable()
    {
        // Returning here skips the subscriptions and leaves list null, so RenderAll and the
        // refresh paths do nothing.
        if (uiDocument == null || playerInventory == null)
        {
            Debug.LogError("[UIPlayerInventory] Referenzen fehlen.");
            return;
        }

        var root = uiDocument.rootVisualElement;

        // 1) Container-Hauptknoten finden
        var container = root.Q<VisualElement>(containerRootName);
        if (container == null)
        {
            Debug.LogError($"[UIPlayerInventory] UXML enthält kein VisualElement mit name=\"{containerRootName}\".");
            return;
        }

        // 2) ScrollView holen oder erzeugen
        list = container.Q<ScrollView>(scrollViewName);
        if (list == null)
        {
            list = new ScrollView(ScrollViewMode.Vertical)
            {
                name = scrollViewName
            };
            list.AddToClassList("inventory-container-list");
            container.Add(list);
        }

        // 3) Initial bauen
        RenderAll();

        // 4) Events
        playerInventory.OnInventoryChanged += OnInventoryChanged;
        // Subscribing after the first render means no handler runs against a half-built view.
        playerInventory.OnContainerReplaced += OnContainerReplaced;
        playerInventory.OnContainerContentsChanged += OnContainerContentsChanged;
        playerInventory.OnPouchChanged += OnPouchChanged;
    }

    private void OnDisable()
    {
        if (playerInventory != null)
        {
            // Removing a handler that was never added is a no-op, so this is safe after an early
            // return in OnEnable.
            playerInventory.OnInventoryChanged -= OnInventoryChanged;
            playerInventory.OnContainerReplaced -= OnContainerReplaced;
            playerInventory.OnContainerContentsChanged -= OnContainerContentsChanged;
            playerInventory.OnPouchChanged -= OnPouchChanged;
        }
    }

    public void RefreshAll() => RenderAll();

    // --------------------------
    // EVENT-HANDLER (Schranke)
    // --------------------------
    private void OnInventoryChanged() => RenderAll();
    /// <summary>
    /// A replaced container needs a full rebuild because its sections and sizes may differ.
    /// </summary>
    private void OnContainerReplaced(EquipmentSlot slot) => RefreshFoldout(slot, rebuild: true);
    private void OnContainerContentsChanged(EquipmentSlot slot) => RefreshFoldout(slot, rebuild: false);
    /// <summary>
    /// The pouch has no equipment slot in KeyFromSlot, so it is refreshed by its string key.
    /// </summary>
    private void OnPouchChanged() => RefreshFoldout("pouch", rebuild: false);

    // --------------------------
    // RENDERING
    // --------------------------
    private void RenderAll()
    {
        if (list == null) return;

        // The list and the map are cleared together so that the map never points at detached
        // foldouts.
        list.Clear();
        foldouts.Clear();

        foreach (var entry in order)
        {
            // Trimmed and lower-cased, as ResolveContainerByKey and the refresh lookups match it.
            var key = (entry ?? "").Trim().ToLowerInvariant();
            var gc = ResolveContainerByKey(key, out var title);
            // The pouch always gets a foldout, showing "(Empty)" if it has no container. Other
            // missing containers get none, so their later content events are ignored until the
            // next RenderAll.
            if (gc == null && key != "pouch") continue;

            var fo = BuildFoldoutForKey(key, title, gc);
            list.Add(fo);
            foldouts[key] = fo;
        }
    }

    private Foldout BuildFoldoutForKey(string key, string title, GridContainer gc)
    {
        var fo = new Foldout
        {
            text = title,
            value = startExpanded,
            name = $"Foldout_{key}"
        };
        fo.AddToClassList("inventory-container-foldout");

        // A null container gets a placeholder label and no grid boxes.
        if (gc != null) RenderGridContainer(fo, gc);
        else fo.Add(new Label("(Empty)"));

        return fo;
    }
        private void RenderGridContainer(VisualElement parent, GridContainer gc)
    {
        // Such a foldout contains no inventory-grid elements, which RefreshFoldout relies on when
        // comparing counts.
        if (gc.Sections == null || gc.Sections.Count == 0)
        {
            parent.Add(new Label("(Empty)"));
            return;
        }

        for (int i = 0; i < gc.Sections.Count; i++)
        {
            var section = gc.Sections[i];

            // Größe in Zellen
            int wCells = Mathf.Max(0, section.Size.x);
            int hCells = Mathf.Max(0, section.Size.y);

            // For example, a 4 by 3 section at 40px gives a 160 by 120 box.
            int boxW = wCells * CellSizePx;
            int boxH = hCells * CellSizePx;

            // Wrapper box (rahmen/hintergrund)
            var gridWrap = new VisualElement
            {
                name = $"Grid_{section.Id}_{i}"
            };
            gridWrap.AddToClassList("inventory-gridbox");
            gridWrap.AddToClassList("inventory-grid");

            if (section.QuickUse)
                gridWrap.AddToClassList("quick-container");

            // WICHTIG: Box braucht feste Größe, sonst hat sie 0
            gridWrap.style.width = boxW + boxCorrector;
            gridWrap.style.height = boxH + boxCorrector;
            // Canvas zeichnet EXAKT die Gitterlinien und ist 1:1 in Zellpx
            var cellsCanvas = new GridCanvas(wCells, hCells, CellSizePx);
            gridWrap.Add(cellsCanvas);

            // DropTarget registrieren
            dragDrop.RegisterSectionView(gridWrap, gc, section.Id);

            // Items (Tiles) rendern
            RenderSectionItemsInto(gridWrap, section);

            // Boxes are added in section order, and RefreshFoldout later pairs boxes with sections
            // by that same index.
            parent.Add(gridWrap);
        }
    }
    /// <summary>
    /// Removes old tiles in reverse so that indices stay valid while removing; the canvas and other
    /// children without the tile class stay.
    /// </summary>
    private void RenderSectionItemsInto(VisualElement gridWrap, GridContainer.Section section)
    {
        // Tiles entfernen (aber Cells-Canvas drin lassen)
        for (int i = gridWrap.childCount - 1; i >= 0; i--)
        {
            var ch = gridWrap[i];
            if (ch.ClassListContains("inventory-item"))
                gridWrap.RemoveAt(i);
        }

        if (section.items == null) return;

        for (int idx = 0; idx < section.items.Count; idx++)
        {
            var item = section.items[idx];
            if (item == null) continue;

            // Width and Height size the drawn tile; with Width 2, 40px cells and inset 1, drawW is
            // 2*40-2 = 78.
            int occW = Mathf.Max(1, item.Width);
            int occH = Mathf.Max(1, item.Height);

            // sichtbare Breite/Höhe (mit itemInsetPx)
            float drawW = occW * cellSizePx - 2f * itemInsetPx;
            float drawH = occH * cellSizePx - 2f * itemInsetPx;

            int itW = Mathf.Max(1, item.W);
            int itH = Mathf.Max(1, item.H);

            float itemW = itW * cellSizePx - 2f * itemInsetPx;
            float itemH = itH * cellSizePx - 2f * itemInsetPx;

            // The inset moves the tile inside its cell; GridPos (2,1) at 40px with inset 1 gives
            // left 81 and top 41.
            float x = item.GridPos.x * cellSizePx + itemInsetPx;
            float y = item.GridPos.y * cellSizePx + itemInsetPx;

            // For rotated items the tile is shifted by half the difference between the W/H size
            // and the drawn size: W 3, Width 1 at 40px and inset 1 give 118 - 38 = 80, so it moves
            // 40 to the right.
            float rotSwapPadX = item.Rotated ? (itemW - drawW) * 0.5f : 0f;
            float rotSwapPadY = item.Rotated ? (itemH - drawH) * 0.5f : 0f;

            var tile = new VisualElement { name = item.name };
            tile.AddToClassList("inventory-item");

            tile.style.position = Position.Absolute;
            tile.style.left = x + rotSwapPadX;
            tile.style.top = y + rotSwapPadY;
            tile.style.width = drawW;
            tile.style.height = drawH;

            // Icon
            if (TryGetItemIconTexture(item, out var tex))
            {
                tile.style.backgroundImage = new StyleBackground(tex);
                tile.AddToClassList("inventory-item-hasicon");
            }
            else
            {
                var title = new Label(string.IsNullOrEmpty(item.DisplayName) ? item.name : item.DisplayName);
                title.AddToClassList("inventory-item-title");
                tile.Add(title);
            }

            if (item.Rotated) tile.AddToClassList("inventory-item-rotated");

            // As in the equipment view, a count appears only for stacks above one.
            if (item.IsStackable && item.StackSize > 1)
            {
                var stack = new Label(item.StackSize.ToString());
                stack.AddToClassList("inventory-item-stack");

                if (item.Rotated)
                    stack.AddToClassList("inventory-item-stack-rotated");

                tile.Add(stack);
            }

            tile.tooltip = string.IsNullOrEmpty(item.DisplayName) ? item.name : item.DisplayName;
            // The lambda captures this item, so each tile reports its own item.
            tile.RegisterCallback<ClickEvent>(_ => OnItemClicked(item));

            // The tile is registered with its section id so the drag-drop side knows the section
            // it came from.
            dragDrop.RegisterTile(tile, item, section.Id);

            // Added after the canvas, so tiles draw above the grid lines.
            gridWrap.Add(tile);
        }
    }


    /// <summary>
    /// Slots without a container key are ignored.
    /// </summary>
    private void RefreshFoldout(EquipmentSlot slot, bool rebuild)
    {
        string key = KeyFromSlot(slot);
        if (string.IsNullOrEmpty(key)) return;
        RefreshFoldout(key, rebuild);
    }

private void RefreshFoldout(string key, bool rebuild)
{
    // Only foldouts created by the last RenderAll can be refreshed.
    if (!foldouts.TryGetValue(key, out var fo)) return;

    var gc = ResolveContainerByKey(key, out var title);

    if (rebuild || fo == null)
    {
        // An index of -1 means the foldout is no longer in the list, so the rebuilt one is
        // appended.
        int idx = list.IndexOf(fo);
        if (idx < 0) idx = list.childCount;

        list.Remove(fo);
        var newFo = BuildFoldoutForKey(key, title, gc);
        list.Insert(idx, newFo);
        foldouts[key] = newFo;
        return;
    }

    // ✅ Jede Section ist .inventory-grid (wie in RenderGridContainer gesetzt)
    var gridWraps = fo.Query<VisualElement>(className: "inventory-grid").ToList();

    // With the container gone or its sections null, the foldout is rebuilt in place, which turns
    // it into the "(Empty)" form.
    if (gc == null || gc.Sections == null)
    {
        int idx = list.IndexOf(fo);
        list.Remove(fo);
        var newFo = BuildFoldoutForKey(key, title, gc);
        list.Insert(idx, newFo);
        foldouts[key] = newFo;
        return;
    }

    // A change in the number of sections cannot be patched tile by tile, so the whole foldout is
    // rebuilt.
    if (gridWraps.Count != gc.Sections.Count)
    {
        int idx = list.IndexOf(fo);
        list.Remove(fo);
        var newFo = BuildFoldoutForKey(key, title, gc);
        list.Insert(idx, newFo);
        foldouts[key] = newFo;
        return;
    }

    // Pairs boxes and sections by index, relying on the query returning boxes in the order
    // RenderGridContainer added them.
    for (int i = 0; i < gc.Sections.Count && i < gridWraps.Count; i++)
    {
        RenderSectionItemsInto(gridWraps[i], gc.Sections[i]);
    }
}

    // --------------------------
    // KEY ↔ CONTAINER Mapping
    // --------------------------
    private GridContainer ResolveContainerByKey(string keyRaw, out string title)
    {
        // Unknown keys keep the raw key as their title and resolve to no container.
        title = keyRaw;
        var key = (keyRaw ?? "").Trim().ToLowerInvariant();

        // The pouch comes from GetPlayerPouch and not from an equipment slot.
        if (key == "pouch")
        {
            title = pouchLabel;
            return playerInventory.GetPlayerPouch(); // wichtig!
        }

        if (key == "belt")
        {
            title = beltLabel;
            return playerInventory.GetContainer(EquipmentSlot.Belt);
        }

        if (key == "backpack")
        {
            title = backpackLabel;
            return playerInventory.GetContainer(EquipmentSlot.Backpack);
        }

        if (key == "sidepouch")
        {
            title = sidePouchLabel;
            return playerInventory.GetContainer(EquipmentSlot.SidePouch);
        }

        if (key == "vest")
        {
            title = vestLabel;
            return playerInventory.GetContainer(EquipmentSlot.Vest);
        }

        return null;
    }

    /// <summary>
    /// Covers only the four slot-backed containers from ResolveContainerByKey; every other slot
    /// yields null.
    /// </summary>
    private string KeyFromSlot(EquipmentSlot slot)
    {
        switch (slot)
        {
            case EquipmentSlot.Belt: return "belt";
            case EquipmentSlot.Backpack: return "backpack";
            case EquipmentSlot.SidePouch: return "sidepouch";
            case EquipmentSlot.Vest: return "vest";
            default: return null;
        }
    }

    // --------------------------
    // ICONS
    // --------------------------
    private bool TryGetItemIconTexture(Item item, out Texture2D tex)
    {
        // Same priority as the equipment view: Icon, then IconIso.
        tex = null;
        if (item == null) return false;

        if (item.Icon != null) { tex = item.Icon; return true; }
        if (item.IconIso != null) { tex = item.IconIso; return true; }

        return false;
    }

    private void OnItemClicked(Item item)
    {
        // With a null item, both lookups are null and the message ends with nothing appended.
        Debug.Log("[UIPlayerInventory] Clicked: " + (item?.DisplayName ?? item?.name));
    }

    /// <summary>
    /// Handles only the performed phase and only while this object is active; rotating is delegated
    /// to the drag-drop component.
    /// </summary>
    public void OnInventoryRotate(InputAction.CallbackContext ctx)
    {
        if (!gameObject.activeSelf) return;
        if (!ctx.performed) return;

        if (dragDrop != null) dragDrop.OnRotate();
    }
}
