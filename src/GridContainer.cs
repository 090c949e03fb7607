using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Grid storage of one or more named sections. An item covers W x H cells from its GridPos;
/// TryPlace checks bounds and overlap, then writes the grid state into the item.
/// </summary>
public class GridContainer : MonoBehaviour
{
    [Serializable]
    public class Section
    {
        [SerializeField] private string id;
        [SerializeField] private Vector2Int size;
        [SerializeField] private bool quickUse;
        public List<Item> items = new List<Item>();

        public string Id => id;
        public Vector2Int Size => size;
        public bool QuickUse => quickUse;

        public Section(string id, Vector2Int size, bool quickUse)
        {
            this.id = string.IsNullOrEmpty(id) ? "Main" : id;
            this.size = size;
            this.quickUse = quickUse;
        }

        /// <summary>
        /// True if a w x h footprint at pos lies inside the grid and overlaps no item except ignore.
        /// </summary>
        public bool IsFree(Vector2Int pos, int w, int h, Item ignore)
        {
            if (pos.x < 0 || pos.y < 0 || pos.x + w > size.x || pos.y + h > size.y) return false;

            foreach (var other in items)
            {
                if (other == null || other == ignore) continue;
                var o = other.GridPos;
                if (pos.x < o.x + other.W && o.x < pos.x + w && pos.y < o.y + other.H && o.y < pos.y + h)
                    return false;
            }
            return true;
        }
    }

    [SerializeField] private string containerId;
    [SerializeField] private List<Section> sections = new List<Section>();

    public string ID => containerId;
    public IReadOnlyList<Section> Sections => sections;

    /// <summary>
    /// Raised after an item was placed in or removed from this container.
    /// </summary>
    public event Action<GridContainer> Changed;

    public void Initialize(ContainerProfile profile, string id)
    {
        if (profile == null)
        {
            Initialize((ContainerDefinition)null, id);
            return;
        }

        containerId = id;
        sections = new List<Section>();
        foreach (var s in profile.Sections)
            sections.Add(new Section(s.id, new Vector2Int(Mathf.Max(1, s.width), Mathf.Max(1, s.height)), s.quickUse));
    }

    /// <summary>
    /// One section "Main"; without a definition it is a 4x4 grid.
    /// </summary>
    public void Initialize(ContainerDefinition definition, string id)
    {
        containerId = id;
        var size = definition != null ? definition.Size : new Vector2Int(4, 4);
        sections = new List<Section> { new Section("Main", size, false) };
    }

    public Section GetSection(string id) => sections.Find(s => s.Id == id);

    /// <summary>
    /// First free spot, section by section, scanning rows top to bottom; the item's upright
    /// footprint is tried in a section before its rotated one.
    /// </summary>
    public bool TryFindSpot(Item item, out string section, out Vector2Int pos, out bool rotated)
    {
        foreach (var s in sections)
        {
            for (int r = 0; r < 2; r++)
            {
                rotated = r == 1;
                if (rotated && item.Width == item.Height) break;

                int w = rotated ? item.Height : item.Width;
                int h = rotated ? item.Width : item.Height;
                for (int y = 0; y + h <= s.Size.y; y++)
                    for (int x = 0; x + w <= s.Size.x; x++)
                        if (s.IsFree(new Vector2Int(x, y), w, h, item))
                        {
                            section = s.Id;
                            pos = new Vector2Int(x, y);
                            return true;
                        }
            }
        }

        section = null;
        pos = default;
        rotated = false;
        return false;
    }

    public bool TryPlace(Item item, string section, Vector2Int pos, bool rotated)
    {
        var s = GetSection(section);
        if (item == null || s == null) return false;

        int w = rotated ? item.Height : item.Width;
        int h = rotated ? item.Width : item.Height;
        if (!s.IsFree(pos, w, h, item)) return false;

        // Leaves its old spot: another container through its Remove, this one by the lists only.
        if (item.Container != null && item.Container != this)
            item.Container.Remove(item);
        foreach (var other in sections)
            other.items.Remove(item);

        s.items.Add(item);
        item.SetGridState(this, pos, rotated, s.Id);
        Changed?.Invoke(this);
        return true;
    }

    public void Remove(Item item)
    {
        if (item == null) return;

        foreach (var s in sections)
            s.items.Remove(item);
        if (item.Container == this)
            item.ClearGridState();
        Changed?.Invoke(this);
    }
}
