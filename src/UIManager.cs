/*
 * Switches between menus and pop-ups kept as direct children of the menus and popUps containers.
 * Only one menu is open at a time, and the previous one is remembered for going back. Whether any
 * of them is active decides cursor visibility each frame, and every assignment to IsMenuOpen
 * raises OnMenuStateChanged. The pause and inventory input callbacks toggle their menus and do
 * nothing on the main menu.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class UIManager : MonoBehaviour
{
    [Header("Overlays")]
    [SerializeField] GameObject timer;
    [SerializeField] GameObject Ressources;

    [SerializeField] GameObject Debugging;

    [Space(20)]

    [Header("Menüs")]
    [Header("Container")]
    [SerializeField] GameObject menus;

    [Space(20)]
    [Header("Debug")]
    [SerializeField] GameObject debugMenu;

    [Space(20)]
    [Header("Mains")]
    [SerializeField] GameObject mainMenu;
    [SerializeField] GameObject optionsMenu;
    [SerializeField] GameObject loadingMenu;
    [SerializeField] GameObject savingMenu;
    [SerializeField] GameObject pauseMenu;

    [Space(20)]
    [Header("Playerside")]
    [SerializeField] GameObject inventoryMenu;
    [SerializeField] GameObject researchMenu;
    [SerializeField] GameObject placementMenu;
    [SerializeField] GameObject inspectorFullscreen;

    [Space(20)]
    [Header("PopUps")]
    [SerializeField] GameObject popUps;
    [SerializeField] public ConfirmPopUp confirmPopUp;
    [SerializeField] public ResearchPopUp researchPopUp;

    [Space(20)]

    [Header("Overlays")]
    [SerializeField] GameObject PlacementOverlay;

    /// <summary>
    /// Updated by every CloseMenu to whatever was current, so it holds the menu that was open
    /// before the latest close.
    /// </summary>
    GameObject lastMenu;
    GameObject currentMenu;
    /// <summary>
    /// True once the cursor has been shown for open UI, so it is hidden only once after the UI
    /// closes and not forced hidden on every later frame.
    /// </summary>
    bool cursor_reset;

    bool _MenuOpen;

    public static UIManager instance { get; private set; }

    public bool OnMainMenu
    {
        get
        {
            if (mainMenu.activeSelf) return true;
            else return false;
        }
    }

    public bool IsMenuOpen
    {
        get
        {
            return _MenuOpen;
        }
        // The event fires on every assignment, even when the value is unchanged.
        private set
        {
            _MenuOpen = value;
            OnMenuStateChanged?.Invoke(value);
        }
    }

    public event System.Action<bool> OnMenuStateChanged;
    private void Awake()
    {
        // Every Awake overwrites instance, so the last UIManager to wake is the one used.
        instance = this;

    }

    void Update()
    {
        if (InUse())
        {
            MouseUtility.EnsureMouseVisible();
            if (!cursor_reset)
                cursor_reset = true;
        }
        else if (cursor_reset)
        {
            MouseUtility.EnsureMouseHidden();
            cursor_reset = false;
        }
    }

    public void OpenMenu(GameObject menu)
    {
        if (menu == null) return;
        // The fullscreen inspector cannot be opened through this method.
        if (menu == inspectorFullscreen) return;

        // Closing first keeps at most one menu open and makes the replaced menu lastMenu.
        CloseMenu();

        menu.SetActive(true);
        currentMenu = menu;

        IsMenuOpen = true;


    }

    public void CloseAll(GameObject go)
    {
        if (inspectorFullscreen && inspectorFullscreen.activeSelf)
            UI_Inspector.instance.Close();

        // Only the direct menus are deactivated; what is nested in them keeps its state for the
        // next time the menu opens.
        foreach (Transform child in go.transform)
        {
            if (child.gameObject.activeSelf)
                child.gameObject.SetActive(false);
        }
    }

    public void CloseMenu()
    {
        lastMenu = currentMenu;

        CloseAll(menus);
        CloseAll(popUps);

        IsMenuOpen = false;
    }

    public void CloseMenuOpenLast()
    {
        // For example, with current A and last B: currentMenu becomes B, CloseMenu keeps lastMenu
        // at B and closes everything, then B opens again.
        if (lastMenu != null)
        {
            currentMenu = lastMenu;
            CloseMenu();
            OpenMenu(currentMenu);
        }
        else
            CloseMenu();
    }

    public void OpenLast()
    {
        if (lastMenu != null)
        {
            OpenMenu(lastMenu);
        }
    }
    public void SendDialog(string message)
    {
        DialogSystem.instance.SendDialog(message, Dialog_Type.info);
    }

    public void OpenMainMenu()
    {
        OpenMenu(mainMenu);

    }

    public void Toggle(GameObject overlay)
    {
        // While another menu is open, toggling the pause menu does nothing, so it cannot stack
        // over that menu; while the pause menu is the open one, it closes.
        if (overlay == pauseMenu && IsMenuOpen)
        {
            if (currentMenu == pauseMenu) CloseMenu();
            return;
        }

        if (overlay.activeSelf)
            overlay.SetActive(false);

        else
            overlay.SetActive(true);
    }

    public void OpenOptions()
    {
        OpenMenu(optionsMenu);
    }

    public void OpenPause(InputAction.CallbackContext ctx)
    {
        if (!ctx.performed)
            return;
        if (GameManager.instance.IsMainMenu())
            return;

        // When any menu or pop-up is open, the pause key closes it instead of opening the pause
        // menu over it.
        if (!InUse())
        {
            OpenMenu(pauseMenu);
        }
        else if (InUse())
        {
            CloseMenu();
        }
    }

    public void OpenInventory(InputAction.CallbackContext ctx)
    {
        if (!ctx.performed)
            return;

        if (GameManager.instance.IsMainMenu())
            return;

        // Opens the inventory when it is closed, closing any other menu first; when it is open,
        // closes all menus.
        if (!inventoryMenu.activeSelf)
            OpenMenu(inventoryMenu);
        else
            CloseMenu();

    }

    public void OpenResearch() => OpenMenu(researchMenu);
    public void OpenLoading() => OpenMenu(loadingMenu);
    public void OpenSaving() => OpenMenu(savingMenu);
    public void OpenResearchPopUp() => OpenMenu(researchPopUp.gameObject);
    public void OpenPlacementMenu() => OpenMenu(placementMenu);
    public void ToggleDebug()
    {
        debugMenu.SetActive(!debugMenu.activeSelf);
    }

    public bool InUse()
    {
        // Active children of either container count, including pop-ups shown without OpenMenu.
        if (CheckChilder(menus) || CheckChilder(popUps))
            return true;
        return false;
    }

    bool CheckChilder(GameObject go)
    {
        // Any active descendant at any depth counts; what stays active inside a closed menu is
        // skipped with it (GetComponentsInChildren leaves out inactive objects and their children).
        foreach (var t in go.transform.GetComponentsInChildren<Transform>())
        {
            if (t.gameObject.activeSelf && t.gameObject != go)
                return true;
        }

        return false;
    }

    public void Reset()
    {
        // Clears the history, so CloseMenuOpenLast and OpenLast have no menu to go back to.
        lastMenu = null;
        currentMenu = null;
    }
}
