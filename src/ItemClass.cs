using System.Collections.Generic;
using UnityEngine;


/// <summary>
/// Item: Daten, Grid-Zustand, Stackpräsenz UND Interaktion.
/// Inspector ist ausgelagert → Item ruft InspectorExtension.Inspect(gameObject).
/// </summary> 
public class Item : MonoBehaviour
{
    [Header("Meta")]
    [SerializeField] private string id;
    [SerializeField] private string displayName;
    [SerializeField, TextArea] private string description;
    [SerializeField] private Texture2D icon;      // 2D path
    [SerializeField] private Texture2D iconIso;   // iso path
    [SerializeField] private ItemCategory category;

    [Header("Inventory Settings")]
    [SerializeField] private int width = 1;       // 1x1
    [SerializeField] private int height = 1;
    [SerializeField] private int stackMax = 1;    // = MaxStackCount
    [SerializeField] private int stackSize = 1;   // = StackSize
    [SerializeField] private float weightPerUnit = 0f;
    [SerializeField] private string sectionId = "Main";

    [Header("Grid Runtime State")]
    [SerializeField] private Vector2Int gridPos;  // anchor
    [SerializeField] private bool rotated;        // 90°
    [SerializeField] private GridContainer currentContainer;

    // public getter
    public string ID => id;
    public string DisplayName => displayName;
    public string Description => description;
    public Texture2D Icon => icon;
    public Texture2D IconIso => iconIso;
    public ItemCategory Category => category;
    public int Width => Mathf.Max(1, width);
    public int Height => Mathf.Max(1, height);
    public int StackMax => Mathf.Max(1, stackMax);
    /// <summary>
    /// Example: stackMax 5 and stackSize 7 reads as 5; a negative size reads as 0.
    /// </summary>
    public int StackSize => Mathf.Clamp(stackSize, 0, StackMax);
    /// <summary>
    /// Negative per-unit weight counts as zero; 3 units at 0.5 give 1.5.
    /// </summary>
    public float WeightTotal => StackSize * Mathf.Max(0f, weightPerUnit);
    public bool IsStackable => StackMax > 1;
    public bool IsFull => StackSize >= StackMax;
    public bool IsEmpty => StackSize <= 0;
    /// <summary>
    /// Rotation swaps footprint axes: a 2x3 item rotated occupies 3 wide by 2 high.
    /// </summary>
    public int W => Rotated ? Height : Width;
    public int H => Rotated ? Width : Height;
    public Vector2Int GridPos => gridPos;
    public bool Rotated => rotated;
    public GridContainer Container => currentContainer;
    public string SectionId => string.IsNullOrEmpty(sectionId) ? "Main" : sectionId;
    public Interaction Taking => taking;
    public Interaction Inspect => inspect;
    public Interaction Placing => placing;

    [Space(20)]
    [Header("Basic Item Interaction")]
    [SerializeField] private Interaction inspect;
    [SerializeField] private Interaction placing;
    [SerializeField] private Interaction taking;

    // Mono
    private void Awake()
    {
        if (displayName == "" || displayName == null)
        {
            displayName = gameObject.name;
        }
    }

    // Mono
    private void OnEnable()
    {
        // Strips Unity's instantiate suffix so names used as display fallback and container ids
        // stay clean.
        gameObject.name = gameObject.name.Replace("(Clone)", "");

    }
    // Grid State Management
    public void SetGridState(GridContainer container, Vector2Int pos, bool rotated)
    {
        SetGridState(container, pos, rotated, sectionId);
    }

    public void SetGridState(GridContainer container, Vector2Int pos, bool rotated, string section)
    {
        // Reparent only on a container change, keeping local transform values; a null container
        // leaves the parent as it was.
        if (currentContainer != container)
        {
            currentContainer = container;
            if (currentContainer != null)
                transform.SetParent(currentContainer.transform, false);
        }

        gridPos = pos;
        this.rotated = rotated;
        sectionId = string.IsNullOrEmpty(section) ? "Main" : section;
    }

    // Grid Management
    public void ClearGridState()
    {
        currentContainer = null;
        gridPos = default;
        rotated = false;
        sectionId = "Main";
    }

    // Stack Management
    public int AddToStack(int amount)
    {
        if (!IsStackable || amount <= 0)
            return 0;

        // Adds only up to the free room and returns what was added; non-stackable items never
        // grow.
        int space = StackMax - StackSize;
        int add = Mathf.Min(amount, space);

        stackSize += add;
        return add;
    }

    // Stack Management
    public int RemoveFromStack(int amount)
    {
        if (amount <= 0)
            return 0;

        // Never removes more than present, so the stack cannot go below zero.
        int remove = Mathf.Min(amount, StackSize);
        stackSize -= remove;

        return remove;
    }

    // Icon Generation
    public async void GenerateIcon()
    {
        // async void: exceptions from CaptureIcon are not observable by callers.
        iconIso = await Inspector.Instance.CaptureIcon(this.gameObject, false, true);
    }

    public void SetIconIso(Texture2D icon) => iconIso = icon;
    public void SetIcon(Texture2D icon) => this.icon = icon;

    public string GetName()
    {
        if (displayName == null || displayName == "")
            return gameObject.name;

        return displayName;
    }

    // Placement
    public void Place(Vector3 position, Quaternion rotation)
    {
        if (Container != null)
        {
            Container.Remove(this);
        }

        // Aus Grid rausnehmen und in die Welt setzen
        transform.SetParent(null, true);
        transform.position = position;
        transform.rotation = rotation;

        if (!gameObject.activeSelf)
            gameObject.SetActive(true);

    }

    public void OnPlace()
    {
        var mgr = PlacementManager.Instance;
        if (mgr == null)
        {
            Debug.LogError("PlacementManager.Instance ist null – ist der Manager in der Szene?");
            return;
        }

        mgr.StartPlacing(this);
    }

    // Inspect: ruft nur den Inspector-System-Mechanismus auf
    public void OnInspect()
    {
        InspectorExtension.Inspect(gameObject);
    }

    public async void OnTake()
    {
        // Checks space first so the failure message is shown without side effects; the logged
        // count is what Take moved. A rest left lying is told after that message's time.
        int count = stackSize;
        if (TryTake(GameManager.instance.defaultInventory))
        {
            bool whole = Take();
            var shown = UIDialogSystem.Instance.ShowDialogAsync($"Picking up {(whole ? count : count - stackSize)} {displayName}", Dialog_Type.text);
            if (whole) return;
            await shown;
        }
        UIDialogSystem.Instance.SendDialog($"Not enough space in Inventory", Dialog_Type.error);
    }

    public bool Take()
    {
        PlayerInventory inv = GameManager.instance.defaultInventory;

        if (inv == null)
        {
            Debug.LogWarning("Take(): Kein PlayerInventory verfügbar!");
            return false;
        }

        // 1) Wearable → am passenden Slot ausrüsten
        var wearable = GetComponent<Wearable>();
        // A wearable is only auto-equipped into an empty matching slot; an occupied slot falls
        // through to grid storage.
        if (wearable != null)
        {
            var slot = wearable.Slot;
            if (inv.CanEquipAtSlot(slot, this))
            {
                var equipped = inv.Get(slot);
                if (equipped == null)
                {
                    // aus Container lösen, falls es in einem GridContainer liegt
                    if (Container != null)
                        Container.Remove(this);

                    // sichtbar schalten, falls es in der Welt unsichtbar gemacht wurde
                    if (!gameObject.activeSelf)
                        gameObject.SetActive(true);

                    if (inv.EquipAtSlot(slot, this))
                        return true;
                    // Falls EquipAtSlot aus irgendeinem Grund fehlschlägt, fällst du unten in den Grid/Stack-Fallback
                }
            }
        }

        // 2) Normaler Fall → Player-Container durchsuchen  
        GridContainer pouch = inv.GetPlayerPouch();

        GridContainer beltContainer = inv.GetContainer(EquipmentSlot.Belt);
        GridContainer backpackContainer = inv.GetContainer(EquipmentSlot.Backpack);
        GridContainer sidePouchContainer = inv.GetContainer(EquipmentSlot.SidePouch);

        GridContainer[] containers = new[]
        {
            pouch,
            beltContainer,
            backpackContainer,
            sidePouchContainer
        };

        // 2a) Stackable → zuerst versuchen, in bestehende Stacks zu packen
        if (IsStackable)
        {
            for (int i = 0; i < containers.Length; i++)
            {
                var cont = containers[i];
                if (cont == null) continue;

                var sections = cont.Sections;
                for (int s = 0; s < sections.Count; s++)
                {
                    var items = sections[s].items;
                    for (int j = 0; j < items.Count; j++)
                    {
                        var existing = items[j];
                        if (existing == null) continue;
                        if (existing.ID != ID) continue;       // gleicher Item-Typ
                        if (existing.IsFull) continue;         // Stack voll

                        // Only what fits moves; an emptied stack is destroyed, else the rest stays
                        // here and the search for room goes on.
                        int moved = RemoveFromStack(existing.AddToStack(StackSize));   // so viel wie passt
                        if (moved > 0 && IsEmpty)
                        {
                            UnityEngine.Object.Destroy(gameObject);
                            return true;
                        }
                    }
                }
            }
        }

        // 2b) Kein passender Stack → freien Platz irgendwo im Pouch / Gürtel / Backpack suchen
        for (int i = 0; i < containers.Length; i++)
        {
            var cont = containers[i];
            if (cont == null) continue;

            if (cont.TryFindSpot(this, out string section, out var pos, out bool rot))
            {
                // aus evtl. altem Container lösen
                if (Container != null)
                    Container.Remove(this);

                // Stored items are hidden; if placing fails the item is shown again and the next
                // container is tried.
                gameObject.SetActive(false);

                if (cont.TryPlace(this, section, pos, rot))
                    return true;

                Debug.LogWarning("Take(): Platz gefunden, aber TryPlace() schlug fehl.");
                gameObject.SetActive(true);
            }
        }

        Debug.Log("Take(): Kein Platz in den Player-Containern!");
        return false;
    }

    /// <summary>
    /// Side-effect free mirror of Take's checks, in the same order, used to decide before taking.
    /// </summary>
    public bool TryTake(PlayerInventory inv)
    {
        if (inv == null)
            return false;

        // 1) Wearable → am passenden Slot möglich?
        var wearable = GetComponent<Wearable>();
        if (wearable != null)
        {
            var slot = wearable.Slot;
            if (inv.CanEquipAtSlot(slot, this) && inv.Get(slot) == null)
            {
                // Es gibt einen freien, passenden Slot → Take() darf ausgeführt werden
                return true;
            }
        }

        // Player-Container wie im Take()
        GridContainer pouch = inv.GetPlayerPouch();
        GridContainer beltContainer = inv.GetContainer(EquipmentSlot.Belt);
        GridContainer backpackContainer = inv.GetContainer(EquipmentSlot.Backpack);
        GridContainer sidePouchContainer = inv.GetContainer(EquipmentSlot.SidePouch);

        GridContainer[] containers = new[]
        {
        pouch,
        beltContainer,
        backpackContainer,
        sidePouchContainer
    };

        // 2a) Stackable → passender Stack mit freiem Platz?
        if (IsStackable)
        {
            for (int i = 0; i < containers.Length; i++)
            {
                var cont = containers[i];
                if (cont == null) continue;

                var sections = cont.Sections;
                for (int s = 0; s < sections.Count; s++)
                {
                    var items = sections[s].items;
                    for (int j = 0; j < items.Count; j++)
                    {
                        var existing = items[j];
                        if (existing == null) continue;
                        if (existing.ID != ID) continue;
                        if (existing.IsFull) continue; // Stack schon voll

                        // irgendein passender, nicht voller Stack → Take darf ausgeführt werden
                        return true;
                    }
                }
            }
        }

        // 2b) Kein passender Stack → freien Grid-Platz finden
        for (int i = 0; i < containers.Length; i++)
        {
            var cont = containers[i];
            if (cont == null) continue;

            if (cont.TryFindSpot(this, out string _, out var _, out var _))
            {
                // mindestens ein Platz gefunden → Take ist möglich
                return true;
            }
        }

        // nichts gefunden → Take würde scheitern
        return false;
    }
}

[System.Serializable]
public class ItemCost : MonoBehaviour
{
    public ResourceBundle cost;
}

[System.Serializable]
public class ItemResearch : MonoBehaviour
{
    public ResearchRequirement[] requirements;
}
