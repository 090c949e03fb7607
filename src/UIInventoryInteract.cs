/*
 * Opens a context popup for the inventory or equipment item under the mouse when the interact
 * action fires. Pointer move and down events on the document root record the last panel position.
 * OnInteract picks the element at that position and resolves an Item by walking up the tree and
 * searching children under the pointer; ShowPopup then instantiates the template at that spot.
 * BuildTitle and BuildButtons fill the popup from the item's Interactable plus the global unequip
 * and drop interactions, filtered by the exclusion lists. The current item, its equipment flag and
 * the popup elements are shared state that ShowPopup sets and ClosePopup clears, so OnDrop and
 * OnUnequip only act while that state holds an item.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;

/// <summary>
/// Awake and OnEnable fall back to GetComponent&lt;UIDocument&gt; when no document is assigned,
/// which this attribute keeps available on the same GameObject.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class UIInventoryInteract : MonoBehaviour
{
    [Header("UI Refs")]
    [SerializeField] private UIDocument uiDocument;
    [SerializeField] private PlayerInventory playerInventory;

    /// <summary>
    /// If this is empty or matches no element, the whole instantiated template is used as the popup
    /// root and is what gets positioned.
    /// </summary>
    [Tooltip("Name des Root-Elements im Popup-Tree (kann leer bleiben).")]
    [SerializeField] private string popupRootName = "InventoryPopup";
    [Tooltip("Name des Title-Labels im Popup.")]
    [SerializeField] private string titleLabelName = "Title";
    /// <summary>
    /// When no element with this name is found, buttons are added straight to the popup root
    /// instead.
    /// </summary>
    [Tooltip("Name des Button-Containers im Popup (VisualElement).")]
    [SerializeField] private string buttonContainerName = "Container";
    [Tooltip("Name des Close-Buttons im Popup (Button).")]
    [SerializeField] private string closeButtonName = "Close";
    [Tooltip("UXML-Template für das Inventar-Kontextmenü.")]
    [SerializeField] private VisualTreeAsset popupTemplate;

    /// <summary>
    /// Each interaction is matched against these lists through its Interaction_ScriptObj reference:
    /// the equipment list applies when the popup was opened from an equipment slot, the inventory
    /// list otherwise.
    /// </summary>
    [Header("Exclusions (ScriptableObjects)")]
    [Tooltip("Interactions, die im normalen Inventar-Popup NICHT angezeigt werden sollen.")]
    [SerializeField] private List<Interaction_ScriptObj> inventoryExclusions = new List<Interaction_ScriptObj>();
    [Tooltip("Interactions, die im Equipment-Popup NICHT angezeigt werden sollen.")]
    [SerializeField] private List<Interaction_ScriptObj> equipmentExclusions = new List<Interaction_ScriptObj>();

    /// <summary>
    /// Unequip is only offered in popups opened from equipment, and drop in every popup; each is
    /// also passed to SendDialog after its inventory call.
    /// </summary>
    [Header("Globale Interactions")]
    [Tooltip("Interaction, die 'Unequip' repräsentiert (nur bei Equipment-Items).")]
    [SerializeField] private Interaction unequipInteraction;
    [Tooltip("Interaction, die 'Drop' repräsentiert (für alle Items).")]
    [SerializeField] private Interaction dropInteraction;

    /// <summary>
    /// Prefers the serialized reference and falls back to the static PlayerInventory.instance when
    /// none is assigned.
    /// </summary>
    private PlayerInventory Inventory => playerInventory != null ? playerInventory : PlayerInventory.instance;

    // Aktueller Kontext
    private Item currentItem;
    /// <summary>
    /// Set by ShowPopup; it selects the exclusion list and decides whether unequip is offered.
    /// ClosePopup does not reset it, but every ShowPopup overwrites it.
    /// </summary>
    private bool currentFromEquipment;
    /// <summary>
    /// Taken from the item's own GameObject and may be null, in which case the popup shows only the
    /// global interactions and falls back to the item name for its title.
    /// </summary>
    private Interactable currentInteractable;

    // UI-Refs
    private VisualElement popupInstance;
    /// <summary>
    /// popupInstance is what gets added to and removed from the document, while popupRoot is the
    /// element that is moved to the pointer.
    /// </summary>
    private VisualElement popupRoot;
    private Label titleLabel;
    private VisualElement buttonContainer;

    // Letzte Mausposition im Panel
    private Vector2 lastPointerPanelPos;
    /// <summary>
    /// Stays false until the first pointer event, and OnInteract does nothing before then.
    /// </summary>
    private bool hasPointerPos;

    // zum Herausholen der ScriptableObject-Referenz aus einer Interaction
    private static FieldInfo interactionScriptObjField;

    private void Awake()
    {
        if (uiDocument == null)
            uiDocument = GetComponent<UIDocument>();
    }

    /// <summary>
    /// Callbacks on the root run in the bubble phase for events from any descendant, so every
    /// pointer move or press over the document updates the stored position. SetDataAsync is started
    /// on both global interactions each time the component is enabled.
    /// </summary>
    private void OnEnable()
    {
        if (uiDocument == null)
            uiDocument = GetComponent<UIDocument>();

        var root = uiDocument.rootVisualElement;
        if (root != null)
        {
            root.RegisterCallback<PointerMoveEvent>(OnPointerMove, TrickleDown.NoTrickleDown);
            root.RegisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.NoTrickleDown);
        }

        dropInteraction.SetDataAsync();
        unequipInteraction.SetDataAsync();
    }

    /// <summary>
    /// Unregistering needs the same TrickleDown option as registration to match the callback.
    /// Closing the popup afterwards keeps it from staying in the tree while the component is off.
    /// </summary>
    private void OnDisable()
    {
        if (uiDocument != null && uiDocument.rootVisualElement != null)
        {
            uiDocument.rootVisualElement.UnregisterCallback<PointerMoveEvent>(OnPointerMove, TrickleDown.NoTrickleDown);
            uiDocument.rootVisualElement.UnregisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.NoTrickleDown);
        }

        ClosePopup();
    }

    // Mausposition im Panel tracken (Pixelkoordinaten!)
    private void OnPointerMove(PointerMoveEvent evt)
    {
        lastPointerPanelPos = evt.position; // schon panel-space
        hasPointerPos = true;
    }

    private void OnPointerDown(PointerDownEvent evt)
    {
        lastPointerPanelPos = evt.position;  // schon panel-space
        hasPointerPos = true;
    }

    // === F-/Interact-Input (New Input System, Action Event) ===
    public void OnInteract(InputAction.CallbackContext context)
    {
        // NUR beim Drücken reagieren, nicht bei Release/Hold
        if (!context.performed)
            return;

        if (uiDocument == null || popupTemplate == null)
            return;

        var root = uiDocument.rootVisualElement;
        // Pick needs a panel, and the root has none until the document is attached to one.
        if (root == null || root.panel == null)
            return;

        if (!hasPointerPos)
            return; // noch keine Mausposition bekannt

        // Maus-Position in Panel-Pixeln verwenden (statt rect.center!)
        var panelPos = lastPointerPanelPos;
        // Pick returns the topmost pickable element at the position, often a label or icon inside
        // a slot, so the item is looked up from there.
        var picked = root.panel.Pick(panelPos);
        if (picked == null)
            return;

        // Nach DraggableItem / Item im Element oder Parents suchen
        if (!TryResolveItemFromVisualTree(picked, panelPos, out var item, out var fromEquipment))
            return;

        ShowPopup(item, fromEquipment, panelPos);
    }

    // Versucht, von einem getroffenen VisualElement aus nach einem Item zu suchen
    private bool TryResolveItemFromVisualTree(VisualElement start, Vector2 panelPos, out Item item, out bool fromEquipment)
    {
        item = null;
        fromEquipment = false;

        // Checks each ancestor's own userData first, then searches that ancestor's descendants
        // under the pointer, so a slot element that sits beside the picked element is still found.
        for (var current = start; current != null; current = current.parent)
        {
            // 1) userData
            if (TryResolveFromUserData(current.userData, out item, out fromEquipment))
                return true;

            // 2) Nach Kindern unter der Maus mit passendem userData suchen (rekursiv)
            if (TryResolveFromChildren(current, panelPos, out item, out fromEquipment))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Checks in order: a direct Item, an Interactable or other Component carrying an Item, then by
    /// reflection a field or property named item. Only the reflection path can report an equipment
    /// origin; the component paths always return fromEquipment false.
    /// </summary>
    private bool TryResolveFromUserData(object ud, out Item item, out bool fromEquipment)
    {
        item = null;
        fromEquipment = false;

        if (ud == null)
            return false;

        // Direktes Item
        if (ud is Item directItem && directItem != null)
        {
            // Unity's overloaded != treats a destroyed object as null, so the pattern check above
            // only lets live Items through.
            item = directItem;
            return true;
        }

        // Interactable am Item
        if (ud is Interactable interactable && interactable != null)
        {
            // If the interactable has no Item, the checks continue with the Component and
            // reflection paths.
            item = interactable.GetComponent<Item>();
            if (item != null)
                return true;
        }

        // Irgendein anderes MonoBehaviour-/Component-UserData mit Item-Komponente
        if (ud is Component comp && comp != null)
        {
            item = comp.GetComponent<Item>();
            if (item != null)
                return true;
        }

        // Fallback: über Reflection mögliche Felder/Props "item" oder "equipmentSlot" holen
        var type = ud.GetType();

        // A field named item takes priority; the property is read only when there is no such field
        // or it holds null.
        FieldInfo fiItem = type.GetField("item", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (fiItem != null && typeof(Item).IsAssignableFrom(fiItem.FieldType))
        {
            item = fiItem.GetValue(ud) as Item;
        }

        if (item == null)
        {
            var piItem = type.GetProperty("item", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (piItem != null && typeof(Item).IsAssignableFrom(piItem.PropertyType))
            {
                item = piItem.GetValue(ud) as Item;
            }
        }

        if (item == null)
            return false;

        // Equipment-Info ermitteln
        var fiSlot = type.GetField("equipmentSlot", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        // Example: an equipmentSlot field holding a value gives true; the same field holding null
        // gives false, and a fromEquipment field is then not read at all. That bool field is used
        // only when the type has no equipmentSlot field.
        if (fiSlot != null)
        {
            var slotVal = fiSlot.GetValue(ud);
            if (slotVal != null)
                fromEquipment = true;
        }
        else
        {
            var fiFromEquip = type.GetField("fromEquipment", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (fiFromEquip != null && fiFromEquip.FieldType == typeof(bool))
            {
                fromEquipment = (bool)fiFromEquip.GetValue(ud);
            }
        }

        return true;
    }

    /// <summary>
    /// Depth-first search limited to children whose worldBound, in panel coordinates like the
    /// pointer, contains the pointer; the first match in child order wins.
    /// </summary>
    private bool TryResolveFromChildren(VisualElement root, Vector2 panelPos, out Item item, out bool fromEquipment)
    {
        item = null;
        fromEquipment = false;

        foreach (var child in root.Children())
        {
            // nur Kinder testen, deren Bounds die Maus enthalten
            if (!child.worldBound.Contains(panelPos))
                continue;

            if (TryResolveFromUserData(child.userData, out item, out fromEquipment))
                return true;

            if (TryResolveFromChildren(child, panelPos, out item, out fromEquipment))
                return true;
        }
        return false;
    }

    // Popup öffnen für ein Item an einer bestimmten Panel-Position
    public void ShowPopup(Item item, bool fromEquipment, Vector2 panelPos)
    {
        if (item == null || uiDocument == null || popupTemplate == null)
            return;

        var root = uiDocument.rootVisualElement;
        if (root == null)
            return;

        // Any earlier popup is removed and its state cleared, so only one popup exists and the
        // current-item fields describe it.
        ClosePopup();

        currentItem = item;
        currentFromEquipment = fromEquipment;
        currentInteractable = item.GetComponent<Interactable>();

        // Instantiate wraps the template tree in a new container, which is why a named inner root
        // may be looked up below.
        popupInstance = popupTemplate.Instantiate();

        // aus dem Template gezielt ein Wurzelelement holen, falls gewünscht
        popupRoot = popupInstance;
        if (!string.IsNullOrEmpty(popupRootName))
        {
            var q = popupInstance.Q<VisualElement>(popupRootName);
            if (q != null)
                popupRoot = q;
        }

        // Popup direkt an Mausposition; the added container leaves the layout flow too, so the
        // offsets count from the document's origin.
        popupInstance.style.position = Position.Absolute;
        popupRoot.style.position = Position.Absolute;
        // Example: a pointer at (100, 50) places the popup's top-left corner at (104, 54),
        // slightly offset from the cursor.
        popupRoot.style.left = panelPos.x + 4;
        popupRoot.style.top = panelPos.y + 4;

        // Added as the last child of the root, so it is drawn above the elements already there.
        root.Add(popupInstance);

        // ggf. weitere Teile holen
        titleLabel = popupInstance.Q<Label>(titleLabelName);
        buttonContainer = popupInstance.Q<VisualElement>(buttonContainerName);
        // Falling back to the popup root means buttons still appear in templates without a named
        // container.
        if (buttonContainer == null)
            buttonContainer = popupRoot;

        if (!string.IsNullOrEmpty(closeButtonName))
        {
            // Removing the instance from the hierarchy also drops this button, so the handler is
            // not added again for a later popup.
            var close = popupInstance.Q<Button>(closeButtonName);
            if (close != null)
                close.clicked += ClosePopup;
        }

        // Both builders read titleLabel, buttonContainer and the current-item fields set above, so
        // they must run after them.
        BuildTitle();
        BuildButtons();
    }

    /// <summary>
    /// Chooses the title in this order: the name of TitleItem, then TitleOverride if not blank,
    /// then the name of the Item on the interactable, then the name of currentItem, and finally the
    /// literal "Interaction".
    /// </summary>
    private void BuildTitle()
    {
        if (titleLabel == null)
            return;

        string title = null;

        if (currentInteractable != null && currentInteractable.TitleItem != null)
        {
            title = currentInteractable.TitleItem.GetName();
        }

        if (currentInteractable != null && string.IsNullOrEmpty(title) && !string.IsNullOrWhiteSpace(currentInteractable.TitleOverride))
        {
            title = currentInteractable.TitleOverride;
        }

        if (string.IsNullOrEmpty(title) && currentInteractable != null)
        {
                var itemComp = currentInteractable.GetComponent<Item>();
                if (itemComp != null)
                    title = itemComp.GetName();
        }

        if (string.IsNullOrEmpty(title) && currentItem != null)
        {
            title = currentItem.GetName();
        }

        if (string.IsNullOrEmpty(title))
            title = "Interaction";

        titleLabel.text = title;
    }

    private void BuildButtons()
    {
        if (buttonContainer == null)
            return;

        // Removes any placeholder children from the template so only generated buttons remain.
        buttonContainer.Clear();

        // 1) Interactions aus Interactable.Interactions
        var allInteractions = new List<Interaction>();

        // The list is built in a fixed order: the item's own interactions, then unequip when
        // opened from equipment, then drop, which decides the button order.
        if (currentInteractable != null && currentInteractable.Interactions != null && currentInteractable.Interactions.Count > 0)
        {
            allInteractions.AddRange(currentInteractable.Interactions);
        }

        // 2) Equipment-Interaction (falls vom Equipment-Slot aus geöffnet)
        if (currentFromEquipment && unequipInteraction != null)
        {
            allInteractions.Add(unequipInteraction);
        }

        // 3) Drop-Interaction immer
        if (dropInteraction != null)
        {
            allInteractions.Add(dropInteraction);
        }

        if (allInteractions.Count == 0)
            return;

        // Null entries, excluded interactions and those flagged hidden get no button; disabled or
        // locked ones get a greyed-out button with no click action.
        foreach (var inter in allInteractions)
        {
            if (inter == null)
                continue;

            // Exclusion prüfen (ScriptableObject basiert)
            if (IsExcluded(inter, currentFromEquipment))
                continue;

            // Hidden-Flag auswerten
            if (inter.state.HasFlag(Inter_State.hidden))
                continue;

            var button = new Button();
            // Falls back to ToString when the interaction has no title.
            button.text = string.IsNullOrEmpty(inter.Title) ? inter.ToString() : inter.Title;

            // State-Klassen hinzufügen
            if (inter.state != Inter_State.none)
                AddStateClasses(button, inter.state);

            bool enabled = !inter.state.HasFlag(Inter_State.disabled)
                           && !inter.state.HasFlag(Inter_State.locked);

            button.SetEnabled(enabled);

            if (enabled)
            {
                var captured = inter;
                // Execute runs before ClosePopup, so currentItem is still set during the call,
                // including if it reaches OnDrop or OnUnequip.
                button.clicked += () =>
                {
                    // UI-Interaction -> index = -1, wert = -1, datenfeld = ""
                    captured.Execute(-1, -1f, "");

                    // Popup nach Klick immer schließen
                    ClosePopup();
                };
            }

            buttonContainer.Add(button);
        }
    }

    /// <summary>
    /// Adds one USS class per set flag. Example: a state of disabled and locked adds
    /// "state-disabled" and "state-locked"; none is skipped.
    /// </summary>
    private void AddStateClasses(VisualElement element, Inter_State state)
    {
        // Enum-Namen -> in Klassen verwandeln
        var values = Enum.GetValues(typeof(Inter_State));
        foreach (var valueObj in values)
        {
            var flagValue = (Inter_State)valueObj;
            if (flagValue == Inter_State.none)
                continue;

            if (state.HasFlag(flagValue))
            {
                var className = "state-" + flagValue.ToString().ToLower();
                element.AddToClassList(className);
            }
        }
    }

    // Prüft, ob eine Interaction aufgrund von Exclusions nicht angezeigt werden soll
    private bool IsExcluded(Interaction interaction, bool fromEquipment)
    {
        if (interaction == null)
            return false;

        // An interaction without an Interaction_ScriptObj reference is never excluded.
        var so = GetInteractionScriptObj(interaction);
        if (so == null)
            return false;

        if (fromEquipment)
        {
            return equipmentExclusions != null && equipmentExclusions.Contains(so);
        }

        return inventoryExclusions != null && inventoryExclusions.Contains(so);
    }

    /// <summary>
    /// Looks up the field once and caches it in a static, so the field found on the first
    /// interaction type seen is reused for every later interaction and every component instance.
    /// </summary>
    private Interaction_ScriptObj GetInteractionScriptObj(Interaction interaction)
    {
        if (interaction == null)
            return null;

        if (interactionScriptObjField == null)
        {
            var type = interaction.GetType();
            var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (var f in fields)
            {
                if (typeof(Interaction_ScriptObj).IsAssignableFrom(f.FieldType))
                {
                    interactionScriptObjField = f;
                    break;
                }
            }
        }

        if (interactionScriptObjField == null)
            return null;

        return interactionScriptObjField.GetValue(interaction) as Interaction_ScriptObj;
    }

    /// <summary>
    /// Can be called repeatedly: removal only happens while the popup is still in the tree, and all
    /// references are then cleared.
    /// </summary>
    public void ClosePopup()
    {
        if (popupInstance != null && popupInstance.parent != null)
            popupInstance.RemoveFromHierarchy();

        popupInstance = null;
        popupRoot = null;
        titleLabel = null;
        buttonContainer = null;

        currentItem = null;
        currentInteractable = null;
    }

    // === Drop-/Unequip ===
    public void OnDrop()
    {
        HandleDrop();
    }

    /// <summary>
    /// Needs currentItem, so it only acts while a popup is open or during a button click before the
    /// popup closes.
    /// </summary>
    private void HandleDrop()
    {
        var inv = Inventory;
        if (inv == null || currentItem == null)
        {
            Debug.LogWarning("UIInventoryInteract: Drop ohne gültigen PlayerInventory oder Item.");
            return;
        }

        // The bool result of Drop is passed to SendDialog together with the drop interaction.
        BoolExtensions.SendDialog(inv.Drop(currentItem), dropInteraction);
    }

    public void OnUnequip()
    {
        HandleUnequip();
    }

    private void HandleUnequip()
    {
        var inv = Inventory;
        if (inv == null || currentItem == null)
        {
            Debug.LogWarning("UIInventoryInteract: Unequip ohne gültigen PlayerInventory oder Item.");
            return;
        }

        // The bool result of UnequipToInventory is passed to SendDialog together with the unequip
        // interaction.
        BoolExtensions.SendDialog(inv.UnequipToInventory(currentItem), unequipInteraction);
    }
}
