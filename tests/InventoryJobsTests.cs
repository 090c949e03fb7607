using System;
using System.Linq;
using Host;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using Xunit;

/// <summary>Shared steps of the inventory, interaction and world-object tests.</summary>
public abstract class InventoryTestBase : GameTest
{
    protected static PlayerInventory Inv => GameManager.instance.defaultInventory;

    /// <summary>A copy of one of the start's item prefabs, active in the world.</summary>
    protected static Item Spawn(GameObject prefab, int stack = 0)
    {
        var item = UnityEngine.Object.Instantiate(prefab).GetComponent<Item>();
        if (stack > 0) Serializer.Set(item, "stackSize", stack);
        return item;
    }

    /// <summary>The root of the shown document on the GameObject of that name.</summary>
    protected static VisualElement Doc(string name) => UnityEngine.Object
        .FindObjectsByType<UIDocument>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
        .FirstOrDefault(d => d.name == name)?.rootVisualElement;

    protected static string Screen => ScreenText.Dump();
    protected static string DialogClass => Enum.GetNames(typeof(Dialog_Type)).FirstOrDefault(Doc("Dialog").Q("Dialog").ClassListContains);

    /// <summary>
    /// xunit installs its own SynchronizationContext after the constructor booted the game; the first
    /// frame puts the player's main-thread context back, so the game's awaits resume in frames.
    /// </summary>
    protected static void Begin() => Frames(1);

    protected static void PointAt(VisualElement e) => Devices.Point(e.worldBound.center.x, e.worldBound.center.y);

    protected static void ClickOn(VisualElement e)
    {
        PointAt(e);
        Devices.Tap("<Mouse>/leftButton");
    }

    /// <summary>UI sounds played so far (the AudioManager's first source is the UI source).</summary>
    protected static string LastUiSound => AudioManager.Instance.GetComponents<AudioSource>()[0].OneShots.LastOrDefault()?.name;

    protected static Transform Anchor(string name) => Inv.transform.Find("Anchors/" + name);

    /// <summary>Clicks Play on the main menu and waits until the level is there and no menu is in use.</summary>
    protected static void Play()
    {
        Assert.True(Devices.Click("Play"));
        Assert.True(Until(() => !UIManager.instance.InUse() && UnityEngine.SceneManagement.SceneManager.GetSceneByName(Bootstrap.LevelName).isLoaded),
            "level did not load");
    }

    /// <summary>A copy of that item still lying in the level.</summary>
    protected static Item Lying(string name) => UnityEngine.Object.FindObjectsByType<Item>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
        .First(i => i.name == name && i.transform.parent?.name == "Level");

    /// <summary>
    /// Turns the view with the mouse until the camera looks at the point, then lets the interactor
    /// cast.
    /// </summary>
    protected static void LookAt(Vector3 point)
    {
        static float Angle(float y, float x) => MathF.Atan2(y, x) * 180f / MathF.PI;
        static float Wrap(float a) => ((a % 360f) + 540f) % 360f - 180f;
        Vector3 f = Camera.main.transform.forward, to = point - Camera.main.transform.position;
        float yaw = Wrap(Angle(to.x, to.z) - Angle(f.x, f.z));
        float up = Angle(to.y, MathF.Sqrt(to.x * to.x + to.z * to.z)) - Angle(f.y, MathF.Sqrt(f.x * f.x + f.z * f.z));
        Devices.SetValue("<Mouse>/delta", yaw, up);
        Devices.SetValue("<Mouse>/delta", 0, 0);
        Frames(1);
    }

    /// <summary>Turns to the item and presses F, as the player picks it up.</summary>
    protected static void PickUp(Item item)
    {
        LookAt(item.GetComponent<Collider>().bounds.center);
        Devices.Tap("<Keyboard>/f");
    }
}

/// <summary>
/// The jobs of items and the world: picking up, the inventory screen and its context menu,
/// interactions, inspecting, icons, placement, weapons, camera glitch, control panel, siren,
/// resources and visibility, each started as the player or a caller starts it.
/// </summary>
public class InventoryJobsTests : InventoryTestBase
{
    [Fact]
    public void Job09_PickingUpItems_WearablesEquipStackablesStackOthersTakeAFreeSpot()
    {
        Begin();
        Play();
        Item ammo = Lying("Ammo Box"), pistol = Lying("Pistol"), crate = Lying("Supply Crate"), rifle = Lying("Rifle");

        // Not wearable: first free spot, pouch first; stored items are hidden; stackables join.
        PickUp(ammo);
        Assert.Equal((Inv.GetPlayerPouch(), new Vector2Int(0, 0)), (ammo.Container, ammo.GridPos));
        Assert.False(ammo.gameObject.activeSelf);
        Assert.Contains("Picking up 30 Ammo Box", Screen);
        var ammo2 = Lying("Ammo Box");
        Serializer.Set(ammo2, "stackSize", 40);
        Vector3 ammoSpot = ammo2.transform.position;
        PickUp(ammo2); // 30 + 40 of 60: 30 join the stack, the other 10 take the next free spot
        Frames(1);
        Assert.Equal(60, ammo.StackSize);
        Assert.Equal((Inv.GetPlayerPouch(), new Vector2Int(1, 0), 10), (ammo2.Container, ammo2.GridPos, ammo2.StackSize));
        PickUp(pistol);
        PickUp(crate);
        Assert.Equal((new Vector2Int(2, 0), new Vector2Int(0, 1)), (pistol.GridPos, crate.GridPos));

        // Full inventory: the 4x2 rifle fits nowhere, stays lying, the player is told.
        PickUp(rifle);
        Assert.Null(rifle.Container);
        Assert.True(rifle.gameObject.activeSelf);
        Assert.Contains("Not enough space in Inventory", Screen);
        Assert.Equal("error", DialogClass);

        // With no free cell left, a stack that only partly fits moves what fits, the rest lies on and
        // the player is told both.
        for (int i = 0; i < 4; i++) Spawn(Bootstrap.PistolPrefab).Take();
        var rest = Spawn(Bootstrap.AmmoPrefab, 60);
        rest.transform.position = ammoSpot;
        PickUp(rest);
        Assert.Equal((60, 10, null, true), (ammo2.StackSize, rest.StackSize, rest.Container, rest.gameObject.activeSelf));
        Assert.Contains("Picking up 50 Ammo Box", Screen);
        Assert.True(Until(() => Screen.Contains("Not enough space in Inventory")), "the rest was not reported");

        // Wearables go to their free slot with their containers.
        var belt = Lying("Belt");
        PickUp(belt);
        Assert.Same(belt, Inv.Get(EquipmentSlot.Belt));
        Assert.Equal(new[] { "Main", "Quick" }, Inv.GetContainer(EquipmentSlot.Belt).Sections.Select(s => s.Id));
        // A same-named belt with its own id suffix has its own container id.
        var held = new GameObject("Held");
        held.SetActive(false);
        var spare = UnityEngine.Object.Instantiate(Bootstrap.BeltPrefab, held.transform).GetComponent<Wearable>();
        Serializer.Set(spare, "containerIdSuffix", ".Spare");
        held.SetActive(true);
        Assert.Equal(Inv.GetContainer(EquipmentSlot.Belt).ID + ".Spare", spare.GetContainer().ID);
        var backpack = Lying("Backpack");
        Vector3 spot = backpack.transform.position;
        PickUp(backpack);
        Assert.Same(backpack, Inv.Get(EquipmentSlot.Backpack));
        var pack = Inv.GetContainer(EquipmentSlot.Backpack);
        Assert.Equal(new Vector2Int(5, 6), pack.Sections.Single().Size);
        Assert.Contains("Picking up 1 Backpack", Screen);
        // Neither pouch nor belt holds the rifle: the backpack does.
        PickUp(rifle);
        Assert.Equal((pack, new Vector2Int(0, 0)), (rifle.Container, rifle.GridPos));
        // A wearable whose slot is taken is stored like any item.
        var backpack2 = Spawn(Bootstrap.BackpackPrefab);
        backpack2.transform.position = spot;
        PickUp(backpack2);
        Assert.Equal((pack, new Vector2Int(0, 2)), (backpack2.Container, backpack2.GridPos));
    }

    [Fact]
    public void Job10_InventoryScreen_ShowsContainersRedrawsAndDragsWithRotation()
    {
        Begin();
        var backpack = Spawn(Bootstrap.BackpackPrefab);
        var rifle = Spawn(Bootstrap.RiflePrefab);
        var ammo = Spawn(Bootstrap.AmmoPrefab);
        Frames(1);
        backpack.Take();
        rifle.Take();
        LoadLevel();

        Devices.Tap("<Keyboard>/tab");
        Frames(1);
        var root = Doc("Inventory");
        Assert.Equal(new[] { "Foldout_pouch", "Foldout_backpack" }, root.Query<Foldout>().ToList().Select(f => f.name));
        VisualElement Grid(string key) => root.Q<Foldout>("Foldout_" + key).Q(className: "inventory-grid");
        Assert.Equal((160f, 160f), (Grid("pouch").worldBound.width, Grid("pouch").worldBound.height));
        Assert.Equal((200f, 240f), (Grid("backpack").worldBound.width, Grid("backpack").worldBound.height));
        Assert.NotNull(Grid("pouch").Q("Rifle"));
        Assert.NotNull(Doc("Inventory").Q("Equipment").Q("Backpack").Q(className: "equipment-item"));

        ammo.Take(); // a change while open is drawn
        Assert.NotNull(Grid("pouch").Q("Ammo Box"));

        // Drag the rifle by its first cell, turn it with R, drop it on the backpack's cell (1,0).
        var tile = Grid("pouch").Q("Rifle");
        Devices.Point(tile.worldBound.x + 5, tile.worldBound.y + 5);
        Devices.Press("<Mouse>/leftButton");
        Devices.Tap("<Keyboard>/r");
        var bag = Grid("backpack");
        Devices.Point(bag.worldBound.x + 45, bag.worldBound.y + 5);
        Devices.Release("<Mouse>/leftButton");
        Assert.Same(Inv.GetContainer(EquipmentSlot.Backpack), rifle.Container);
        Assert.Equal((new Vector2Int(1, 0), true, 2, 4), (rifle.GridPos, rifle.Rotated, rifle.W, rifle.H));
        Assert.Null(Grid("pouch").Q("Rifle"));
        // The turned tile lies over exactly its 2x4 cells.
        var turned = Grid("backpack").Q("Rifle").worldBound;
        Assert.Equal((bag.worldBound.x + 41, bag.worldBound.y + 1, 78f, 158f), (turned.x, turned.y, turned.width, turned.height));

        // Drag it by its lowest cell onto an equipment slot.
        Devices.Point(bag.worldBound.x + 45, bag.worldBound.y + 155);
        Devices.Press("<Mouse>/leftButton");
        PointAt(Doc("Inventory").Q("Equipment").Q("PrimaryA"));
        Devices.Release("<Mouse>/leftButton");
        Assert.Same(rifle, Inv.Get(EquipmentSlot.PrimaryA));
        Assert.NotNull(Doc("Inventory").Q("Equipment").Q("PrimaryA").Q(className: "equipment-item"));

        Devices.Tap("<Keyboard>/tab");
        Assert.Null(Doc("Inventory"));
    }

    [Fact]
    public void Job11_ItemContextMenu_FOverATileListsInteractionsAndDropRuns()
    {
        Begin();
        var rifle = Spawn(Bootstrap.RiflePrefab);
        Frames(1);
        var pouch = Inv.GetPlayerPouch();
        Inv.PlaceInGrid(rifle, pouch, pouch.Sections[0].Id, new Vector2Int(2, 0), true); // turned: cells x2-3, y0-3
        LoadLevel();
        Devices.Tap("<Keyboard>/tab");
        Frames(1);
        var root = Doc("Inventory");
        var grid = root.Q(className: "inventory-grid").worldBound;

        // F over a cell beside the turned tile opens nothing; over its lowest cell, the rifle's menu.
        Devices.Point(grid.x + 60, grid.y + 60);
        Devices.Tap("<Keyboard>/f");
        Assert.Null(root.Q("InventoryPopup"));
        Devices.Point(grid.x + 100, grid.y + 150);
        Devices.Tap("<Keyboard>/f");
        var popup = root.Q("InventoryPopup");
        Assert.NotNull(popup);
        Assert.Equal("Rifle", popup.Q<Label>("Title").text);
        Assert.Equal((grid.x + 104, grid.y + 154), (popup.worldBound.x, popup.worldBound.y));
        Assert.Equal(new[] { "Inspect", "Drop" }, popup.Q("Container").Query<Button>().ToList().Select(b => b.text));

        ClickOn(popup.Q("Container").Query<Button>().ToList().Last());
        Assert.Null(root.Q("InventoryPopup"));
        Assert.Null(rifle.Container);
        Assert.True(rifle.gameObject.activeSelf);
        Assert.Null(root.Q("Rifle"));
    }

    [Fact]
    public void Job12_Interactions_QuickTimedLockedDisabledAndPreset()
    {
        Begin();
        Play();
        var ammo = Lying("Ammo Box");
        var interactable = ammo.GetComponent<Interactable>();
        int selected = 0;
        interactable.OnSelected.AddListener(() => selected++);
        interactable.OnDeselected.AddListener(() => selected += 10);
        Vector3 aim = ammo.GetComponent<Collider>().bounds.center;
        LookAt(aim);
        Assert.Equal(1, selected);
        LookAt(aim + Vector3.up * 2); // looking away deselects
        Assert.Equal(11, selected);

        // A collider with a bridge selects its target; F runs nothing while a menu is in use.
        var bridge = new GameObject("Bridge");
        bridge.AddComponent<BoxCollider>();
        bridge.transform.position = new Vector3(0, 1, 1.5f);
        Serializer.Set(bridge.AddComponent<InteractableBridge>(), "target", interactable);
        LookAt(bridge.transform.position);
        Assert.Equal(12, selected);
        Devices.Tap("<Keyboard>/tab");
        Devices.Tap("<Keyboard>/f");
        Assert.Null(ammo.Container);
        Devices.Tap("<Keyboard>/tab");

        // F runs the quick interaction (the first entry): the item is taken.
        Devices.Tap("<Keyboard>/f");
        Assert.Same(Inv.GetPlayerPouch(), ammo.Container);

        // Timed: the progress pop-up counts to 100 and ends with the completion text; when it is gone the
        // event runs, and until then it cannot run again.
        int ran = 0;
        Interaction Make(Inter_State state, float time = 0f)
        {
            var i = new Interaction
            {
                Title = "Repair", state = state, time = time, Interact = new UnityEvent<int, float, string>(),
                info_text = new InteractionInfo { tooltip = "Tip " + state, progressBar = "Repairing", completion = "Repaired" }
            };
            i.Interact.AddListener((a, b, c) => ran++);
            return i;
        }
        var timed = Make(Inter_State.none, 0.5f);
        timed.Execute(1, 0f, "");
        Frames(2);
        timed.Execute(1, 0f, "");
        Assert.Contains("Repairing", Screen);
        Assert.InRange(timed.GetProgress(), 1f, 99f);
        Assert.Equal(0, ran);
        Assert.True(Until(() => Screen.Contains("Repaired")));
        Assert.Equal(100f, timed.GetProgress());
        Assert.Contains("100%", Screen);
        Assert.True(Until(() => !Screen.Contains("Repaired")));
        Assert.True(Until(() => ran == 1, 2));

        // Locked and disabled show their tooltip as error / warning and skip the event; unlocked, it runs.
        var locked = Make(Inter_State.locked);
        locked.Execute(0, 0, "");
        Assert.Contains("Tip locked", Screen);
        Assert.Equal("error", DialogClass);
        Make(Inter_State.disabled).Execute(0, 0, "");
        Assert.Contains("Tip disabled", Screen);
        Assert.Equal("warning", DialogClass);
        Assert.Equal(1, ran);
        locked.RemoveState(Inter_State.locked);
        locked.Execute(0, 0, "");
        Assert.Equal(2, ran);

        // Preset data copied over the interaction.
        var preset = ScriptableObject.CreateInstance<Interaction_ScriptObj>();
        preset.Title = "Open";
        preset.state = Inter_State.locked;
        preset.time = 2f;
        preset.key_id = 7;
        preset.progress_set = Progress_Setting.lockPlayer;
        preset.info_text.tooltip = "Needs a key";
        var fromPreset = new Interaction();
        Serializer.Set(fromPreset, "scriptObj", preset);
        var task = fromPreset.SetDataAsync();
        Assert.True(Until(() => task.IsCompleted));
        Assert.Equal(("Open", Inter_State.locked, 2f, 7, Progress_Setting.lockPlayer, "Needs a key"),
            (fromPreset.Title, fromPreset.state, fromPreset.time, fromPreset.key_id, fromPreset.progress_set, fromPreset.info_text.tooltip));
    }

    [Fact]
    public void Job13_InspectingAnItem_SnapshotSizedThenMovedTurnedZoomedWhileBusy()
    {
        Begin();
        var rifle = Spawn(Bootstrap.RiflePrefab);
        Frames(1);
        var inspector = Inspector.Instance;
        var data = rifle.GetComponent<snapshot_data>();
        Vector3 size = data.Size, offset = data.Offset;

        rifle.OnInspect();
        Assert.True(inspector.busy);
        Assert.Same(rifle.gameObject, inspector.GetItem());
        var pos = inspector.transform.Find("Pos");
        var snapshot = pos.GetChild(0);
        var cam = inspector.transform.Find("InspectorCamera").GetComponent<Camera>();
        Assert.True(cam.gameObject.activeSelf);
        float half = cam.fieldOfView * Mathf.Deg2Rad / 2;
        float horizontal = size.x * 1.2f * 0.5f / Mathf.Tan(Mathf.Atan(Mathf.Tan(half) * cam.aspect));
        float vertical = size.y * 0.5f / Mathf.Tan(half);
        Assert.Equal(Mathf.Max(horizontal, vertical) - 2 + size.z / 2, snapshot.localPosition.x, 3);
        Assert.Equal(-offset.y / 2, snapshot.localPosition.y, 3);

        // While busy: keys move it, a held click with pointer motion turns it, the wheel zooms it.
        var start = snapshot.position;
        Devices.Press("<Keyboard>/d");
        Frames(3);
        Devices.Release("<Keyboard>/d");
        Assert.Equal(start.z - 10f * 3 / 60, snapshot.position.z, 3); // moveSpeed 10 a second
        var turned = snapshot.rotation;
        Devices.Press("<Mouse>/leftButton");
        Devices.SetValue("<Mouse>/delta", 40, 0);
        Devices.SetValue("<Mouse>/delta", 0, 0);
        Devices.Release("<Mouse>/leftButton");
        Assert.NotEqual(turned, snapshot.rotation);
        float x = snapshot.position.x;
        Devices.SetValue("<Mouse>/scroll", 0, 1);
        Assert.NotEqual(x, snapshot.position.x, 4);

        inspector.Clear();
        Frames(1);
        Assert.Equal(0, pos.childCount);
        Assert.False(cam.gameObject.activeSelf);
        Assert.False(inspector.busy);
    }

    [Fact]
    public void Job13_InspectingAnItem_UiShowsTitleAndCloses()
    {
        Begin();
        var rifle = Spawn(Bootstrap.RiflePrefab);
        Frames(1);
        rifle.GetComponent<Interactable>().Inspect();
        Frames(2);
        Assert.Equal("Rifle", Doc("InspectorFullscreen")?.Q<Label>("Title").text);
        Assert.True(Devices.Click("Close"));
        Frames(1);
        Assert.Null(Doc("InspectorFullscreen"));
        Assert.False(Inspector.Instance.busy);
        Assert.Equal(0, Inspector.Instance.transform.Find("Pos").childCount);

        // Esc over it closes it too, and the inspector with it; a D or click held through the
        // closing leaves the next inspected item still.
        GameManager.instance.SetMainMenu(false);
        rifle.GetComponent<Interactable>().Inspect();
        Devices.Press("<Keyboard>/d");
        Devices.Press("<Mouse>/leftButton");
        Devices.Tap("<Keyboard>/escape");
        Assert.Null(Doc("InspectorFullscreen"));
        Assert.False(Inspector.Instance.busy);
        Devices.Release("<Keyboard>/d");
        Devices.Release("<Mouse>/leftButton");
        rifle.GetComponent<Interactable>().Inspect();
        Frames(2);
        var snapshot = Inspector.Instance.transform.Find("Pos").GetChild(0);
        var still = snapshot.position;
        Frames(6);
        Assert.Equal(still, snapshot.position);
        var turned = snapshot.rotation;
        Devices.SetValue("<Mouse>/delta", 40, 0);
        Devices.SetValue("<Mouse>/delta", 0, 0);
        Assert.Equal(turned, snapshot.rotation);
    }

    [Fact]
    public void Job14_ItemIcons_CaptureAtRenderSizeStoredAsIsoIconThenCleared()
    {
        Begin();
        var rifle = Spawn(Bootstrap.RiflePrefab);
        Frames(1);
        var inspector = Inspector.Instance;
        var iconCam = inspector.transform.Find("IconCamera").GetComponent<Camera>();
        var pos = inspector.transform.Find("Pos");

        var hdCam = iconCam.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
        rifle.GenerateIcon(); // transparent: through the HDRP camera data, set back to sky after
        Assert.True(inspector.busy);
        Assert.Equal(UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData.ClearColorMode.Color, hdCam.clearColorMode);
        Assert.Equal(1, pos.childCount);
        Assert.True(Until(() => rifle.IconIso != null));
        Assert.Equal((256, 256), (rifle.IconIso.width, rifle.IconIso.height));
        Assert.Equal(1, iconCam.RenderCount);
        Assert.True(Until(() => pos.childCount == 0));
        Assert.False(inspector.busy);
        Assert.False(iconCam.gameObject.activeSelf);
        Assert.Null(iconCam.targetTexture);
        Assert.Equal(UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData.ClearColorMode.Sky, hdCam.clearColorMode);

        var iso = inspector.CaptureIso(rifle.gameObject);
        Assert.Equal((UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData.ClearColorMode.Color, 0f),
            (hdCam.clearColorMode, hdCam.backgroundColorHDR.a));
        Assert.True(Until(() => iso.IsCompleted));
#pragma warning disable xUnit1031 // completed above
        Assert.Equal((256, 256), (iso.Result.width, iso.Result.height));
#pragma warning restore xUnit1031
        Assert.Equal(2, iconCam.RenderCount);
        Frames(1);
        Assert.Equal(0, pos.childCount);
        Assert.False(inspector.busy);
    }

    [Fact]
    public void Job15_Placement_MenuAndKeys_GhostConfirmCancelUndoClearSaveLoad()
    {
        Begin();
        LoadLevel();
        var pm = PlacementManager.Instance;
        GameObject[] Placed(string name) => Player.Components<BoxCollider>()
            .Where(c => c.name == name && c.GetComponent<PlacementTriggerReporter>() == null).Select(c => c.gameObject).ToArray();
        GameObject Ghost() => Player.Components<PlacementTriggerReporter>().SingleOrDefault()?.gameObject;
        void Key(string path) { Devices.Tap(path); Frames(3); }
        UIManager.instance.CloseMenu(); // the level's load leaves a menu open, which holds the view
        Devices.SetValue("<Mouse>/delta", 0, -45); // looking down: the ghost still stands 3 m ahead
        Devices.SetValue("<Mouse>/delta", 0, 0);

        // B opens the menu, one button per placeable; a button starts its ghost and closes the menu.
        Key("<Keyboard>/b");
        Assert.Equal(new[] { "Sandbags", "Supply Crate" }, Doc("Placement").Query<Button>().ToList().Select(b => b.text).OrderBy(t => t));
        Assert.True(Devices.Click("Sandbags"));
        Frames(2);
        Assert.Null(Doc("Placement"));
        var ghost = Ghost();
        var start = ghost.transform.position;
        Devices.Press("<Keyboard>/w");
        Frames(30);
        Devices.Release("<Keyboard>/w");
        Key("<Keyboard>/r");
        var origin = pm.placementOrigin.position;
        Assert.NotEqual(start, ghost.transform.position);
        Assert.Equal((origin.x, 0f, origin.z), (ghost.transform.position.x, (float)Math.Round(ghost.transform.position.y, 3), ghost.transform.position.z));
        var player = Inv.transform.position;
        Assert.Equal(3f, Vector3.Distance(new Vector3(origin.x, 0, origin.z), new Vector3(player.x, 0, player.z)), 3);
        Assert.Equal(45f, ghost.transform.eulerAngles.y, 2);
        Assert.True(pm.IsValidPlacement);
        Assert.Equal("Valid", ghost.GetComponent<MeshRenderer>().sharedMaterial.name);
        var spot = ghost.transform.position;
        Key("<Mouse>/leftButton");
        Assert.Equal("Placed", LastUiSound);
        Assert.Null(Ghost());
        Assert.Equal(spot, Placed("Sandbags(Clone)").Single().transform.position);

        // A second ghost on the placed sandbags is invalid: a click only errs; a right click cancels.
        Key("<Keyboard>/b");
        Devices.Click("Sandbags");
        Frames(3);
        Assert.False(pm.IsValidPlacement);
        Assert.Equal("Invalid", Ghost().GetComponent<MeshRenderer>().sharedMaterial.name);
        Key("<Mouse>/leftButton");
        Assert.Equal("Error", LastUiSound);
        Assert.Single(Placed("Sandbags(Clone)"));
        Key("<Mouse>/rightButton");
        Assert.Equal("Cancel", LastUiSound);
        Assert.Null(Ghost());

        // An item placed from its item menu: its ghost is blocked there too until the sandbags are
        // undone, then the item itself is moved out and set down.
        var crate = Lying("Supply Crate");
        Frames(1);
        crate.Take();
        Key("<Keyboard>/tab");
        PointAt(Doc("Inventory").Q("Supply Crate"));
        Key("<Keyboard>/f");
        ClickOn(Doc("Inventory").Q("InventoryPopup").Query<Button>().ToList().Single(b => b.text == "Place"));
        Key("<Keyboard>/tab");
        Assert.False(pm.IsValidPlacement);
        pm.RemoveLastPlaced();
        Frames(3);
        Assert.Empty(Placed("Sandbags(Clone)"));
        Assert.True(pm.IsValidPlacement);
        Key("<Mouse>/leftButton");
        Assert.Null(crate.Container);
        Assert.True(crate.gameObject.activeSelf);
        Assert.Equal(spot.ToString(), crate.transform.position.ToString());

        // Save, then load twice: the placement comes back from the label's prefabs, once.
        Assert.True(Saves("placements", pm.TestSave));
        pm.TestLoad();
        Assert.True(Until(() => crate == null && Placed("Supply Crate").Length == 1));
        var first = Placed("Supply Crate").Single();
        pm.TestLoad();
        Assert.True(Until(() => first == null && Placed("Supply Crate").Length > 0));
        Frames(5);
        Assert.Equal(spot.ToString(), Placed("Supply Crate").Single().transform.position.ToString());
        pm.ClearAllPlacements();
        Frames(1);
        Assert.Empty(Placed("Supply Crate"));
    }

    [Fact]
    public void Job16_Keys1To4_DrawAndHolsterWeapons()
    {
        Begin();
        var rifle = Spawn(Bootstrap.RiflePrefab);
        var pistol = Spawn(Bootstrap.PistolPrefab);
        var rifle2 = Spawn(Bootstrap.RiflePrefab);
        Frames(1);
        Assert.True(Inv.EquipAtSlot(EquipmentSlot.PrimaryB, rifle2));
        Assert.True(Inv.EquipAtSlot(EquipmentSlot.PrimaryA, rifle));
        Assert.True(Inv.EquipAtSlot(EquipmentSlot.SecondaryA, pistol));
        Assert.Same(Anchor("primaryA"), rifle.transform.parent);
        Vector3 holster = rifle.transform.position, hand = Anchor("handSlotR").position;

        Devices.Tap("<Keyboard>/1");
        Frames(4);
        float way = Vector3.Distance(holster, hand);
        Assert.InRange(Vector3.Distance(rifle.transform.position, holster), 0.01f, way - 0.01f); // on its way
        Frames(12);
        Assert.Same(Anchor("handSlotR"), rifle.transform.parent);
        Assert.Equal((Vector3.zero, hand.ToString()), (rifle.transform.localPosition, rifle.transform.position.ToString()));

        // A secondary: the primary is holstered first, then the secondary drawn.
        Devices.Tap("<Keyboard>/3");
        Frames(30);
        Assert.Same(Anchor("primaryA"), rifle.transform.parent);
        Assert.Equal(holster.ToString(), rifle.transform.position.ToString());
        Assert.Same(Anchor("handSlotR"), pistol.transform.parent);
        Devices.Tap("<Keyboard>/3");
        Frames(15);
        Assert.Same(Anchor("secondaryA"), pistol.transform.parent);

        // Switching primaries holsters the first once and draws the second; a press during a move is ignored.
        Devices.Tap("<Keyboard>/1");
        Devices.Tap("<Keyboard>/2");
        Frames(15);
        Devices.Tap("<Keyboard>/2");
        Frames(22);
        Assert.Same(Anchor("primaryA"), rifle.transform.parent);
        Assert.Same(Anchor("handSlotR"), rifle2.transform.parent);
    }

    [Fact]
    public void Job22_CameraGlitch_RisesResetsAndRenders()
    {
        Begin();
        GameManager.instance.GetGlobalVolume().profile.TryGet(out GlitchPostProcess glitch);
        var controller = UnityEngine.Object.FindFirstObjectByType<CameraGlitchController>();

        controller.TriggerGlitch();
        Frames(20);
        Assert.Equal(1f, glitch.intensity.value, 3);
        Assert.Equal(1.4f, glitch.scanlines.value, 3);
        Assert.Equal(1.8f, glitch.chromaSplit.value, 3);
        Assert.True(Until(() => glitch.intensity.value == 0f, 60));
        Assert.Equal(0f, glitch.exposureFlash.value);

        var cam = Camera.main;
        glitch.intensity.value = 0.5f;
        cam.Render();
        var blit = cam.LastCommands.Blits.Single();
        Assert.Equal(0.5f, blit.material.GetFloat("_Intensity"));
        Assert.Equal(1.4f, blit.material.GetFloat("_Scanlines"), 3);
        Assert.Same(Texture2D.whiteTexture, blit.material.GetTexture("_NoiseTex"));
        glitch.intensity.value = 0f; // inactive: the pass is skipped
        cam.Render();
        Assert.Empty(cam.LastCommands.Blits);

        // Without its material the pass copies the image through.
        var bare = ScriptableObject.CreateInstance<GlitchPostProcess>();
        var cmd = new CommandBuffer();
        bare.Render(cmd, null, null, null);
        Assert.Null(cmd.Blits.Single().material);
    }

    [Fact]
    public void Job23_ControlPanel_LightsFollowStateTriggerOnlyReadyAndPowered()
    {
        Begin();
        LoadLevel();
        var panel = UnityEngine.Object.FindFirstObjectByType<ControlPanel>();
        var lamps = Enum.GetValues<PanelLightState>().Where(s => s != PanelLightState.None)
            .ToDictionary(s => s, s => panel.transform.Find(s + "Lamp").GetComponent<MeshRenderer>());
        PanelLightState Lit() => lamps.Where(l => l.Value.sharedMaterial.name == "Emissioned" && l.Value.sharedMaterial.IsKeywordEnabled("_EMISSION"))
            .Aggregate(PanelLightState.None, (lit, l) => lit | l.Key);
        // The panel's quick interaction (F at it) triggers the siren beside it.
        var source = UnityEngine.Object.FindFirstObjectByType<SirenGenerator>().GetComponent<AudioSource>();
        int fired = 0;
        void Use() { source.clip = null; panel.GetComponent<Interactable>().quickInteract.Execute(0, 0, null); if (source.clip != null) fired++; }

        Assert.Equal(PanelLightState.Ready | PanelLightState.Powered, panel.State);
        Assert.Equal(PanelLightState.Ready | PanelLightState.Powered, Lit());
        Assert.DoesNotContain(lamps.Values, l => l.sharedMaterial.HasProperty("_On")); // plain lamp materials get no "_On"

        Use();
        panel.AddFlag(PanelLightState.InUse);
        Use();
        panel.RemoveFlag(PanelLightState.InUse);
        Use();
        panel.RemoveFlag(PanelLightState.Powered);
        Use();
        Assert.Equal(2, fired);

        panel.Offline();
        Assert.Equal(PanelLightState.Offline, Lit());
    }

    [Fact]
    public void Job24_Siren_GeneratesATwoSecondLoopAndPlaysIt()
    {
        Begin();
        LoadLevel();
        var source = UnityEngine.Object.FindFirstObjectByType<SirenGenerator>().GetComponent<AudioSource>();

        UnityEngine.Object.FindFirstObjectByType<ControlPanel>().Trigger(); // at its start state, Ready + Powered
        Assert.True(source.loop);
        Assert.True(source.isPlaying);
        Assert.Equal((88200, 1, 44100), (source.clip.samples, source.clip.channels, source.clip.frequency));
        Assert.Equal(2f, source.clip.length, 3);
        var samples = new float[88200];
        source.clip.GetData(samples, 0);
        Assert.Equal(0f, samples[0]);
        Assert.InRange(Math.Abs(samples[^1]), 0f, 0.001f);
        Assert.InRange(samples.Max(Math.Abs), 0.2f, 0.26f);
        // The pitch rises to 800 Hz at 1 s: about 156 zero crossings over 0.9–1 s.
        Assert.InRange(Enumerable.Range(39691, 4409).Count(i => Math.Sign(samples[i]) != Math.Sign(samples[i - 1])), 148, 164);
    }

    [Fact]
    public void Job26_ResourcesAndMissions_Arithmetic()
    {
        Begin();
        var stock = new ResourceBundle { metal = 10, food = 5, ammoSmall = 20, people = 2 };
        var cost = new ResourceBundle { metal = 3, food = 7 };
        var sum = stock + cost;
        var rest = stock - cost;
        Assert.Equal((13, 12, 20), (sum.metal, sum.food, sum.ammoSmall));
        Assert.Equal((7, -2, 20), (rest.metal, rest.food, rest.ammoSmall));
        Assert.True(stock.HasEnough(new ResourceBundle { metal = 10, people = 2, fuel = -1 }));
        Assert.False(stock.HasEnough(cost));
        Assert.Equal(37, stock.Total());

        var mission = new ScavengeMissionResult { lootValue = 5, rarityScore = 2, peopleStarted = 4, peopleLost = 1, peopleSurvived = 3 };
        Assert.True(mission.IsSuccess);
        Assert.Equal(0.25f, mission.LossRatio);
        Assert.Equal("Loot: 5, Rare: 2, Lost: 1/4", mission.ToString());
        var empty = new ScavengeMissionResult();
        Assert.False(empty.IsSuccess);
        Assert.Equal(1f, empty.LossRatio);
    }

    [Fact]
    public void Job28_VisibilityQueries_FromCameraAndFromAPoint()
    {
        Begin();
        var cam = Camera.main.transform;
        GameObject Box(string name, Vector3 at, Vector3 size)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            go.transform.rotation = cam.rotation;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }
        var ahead = Box("Ahead", cam.position + cam.forward * 6, Vector3.one);
        var behind = Box("Behind", cam.position - cam.forward * 6, Vector3.one);
        Frames(1);
        Assert.True(ahead.IsVisible());
        Assert.Equal(100f, ahead.IsPercentage());
        Assert.False(behind.IsVisible());
        Assert.Equal(0f, behind.IsPercentage());

        // A wall hides the left half of the corners but not the centre: 5 of 9 points.
        Box("Wall", cam.position + cam.forward * 3 - cam.right * 1.05f, new Vector3(1.9f, 4f, 0.2f));
        Frames(1);
        Assert.Equal(500f / 9f, ahead.IsPercentage(), 2);

        var pov = new GameObject("Eye");
        pov.transform.position = cam.position + cam.right * 4 + cam.forward * 6;
        pov.transform.rotation = cam.rotation * Quaternion.Euler(0, -90, 0);
        Assert.True(ahead.IsVisible(pov, 10f, 60f));
        Assert.Equal(100f, ahead.IsPercentage(pov, 10f, 60f));
        Assert.False(ahead.IsVisible(pov, 2f, 60f));
        pov.transform.rotation = cam.rotation;
        Assert.False(ahead.IsVisible(pov, 10f, 60f));
    }
}
