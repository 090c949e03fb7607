using System.Collections.Generic;
using System.Linq;
using Host;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UIElements;
using Xunit;

/// <summary>
/// The rules the inventory, interaction, inspector and placement jobs rest on: grid spot finding,
/// stacking limits, equip/unequip/drop refusals, drag-and-drop refusals, interaction states and the
/// context menu's filter.
/// </summary>
public class InventoryRulesTests : InventoryTestBase
{
    /// <summary>
    /// A bare Item with its id and size set through the serializer, no prefab.
    /// </summary>
    static Item Thing(int w, int h, string id = "thing")
    {
        var item = new GameObject(id).AddComponent<Item>();
        Serializer.Set(item, "id", id);
        Serializer.Set(item, "width", w);
        Serializer.Set(item, "height", h);
        return item;
    }

    /// <summary>
    /// No sections: Initialize with no definition. Otherwise one section per entry, kept in order.
    /// </summary>
    static GridContainer Grid(params (string id, int w, int h)[] sections)
    {
        var grid = new GameObject("Grid").AddComponent<GridContainer>();
        if (sections.Length == 0)
        {
            grid.Initialize((ContainerDefinition)null, "Test");
            return grid;
        }
        var profile = ScriptableObject.CreateInstance<ContainerProfile>();
        Serializer.Set(profile, "sections", sections.Select(s => new ContainerProfile.SectionDef { id = s.id, width = s.w, height = s.h }).ToList());
        grid.Initialize(profile, "Test");
        return grid;
    }

    static Vector2Int At(int x, int y) => new Vector2Int(x, y);

    [Fact]
    public void GridContainer_FirstSpotRowByRow_UprightBeforeRotated_NoOverlapNoOverhang()
    {
        Begin();
        var grid = Grid(); // no definition: 4x4 "Main"
        int changes = 0;
        grid.Changed += _ => changes++;
        var block = Thing(4, 3);
        // The first free cell is (0,0), tried upright first.
        Assert.True(grid.TryFindSpot(block, out var section, out var pos, out var rotated));
        Assert.Equal(("Main", At(0, 0), false), (section, pos, rotated));
        Assert.True(grid.TryPlace(block, section, pos, rotated));

        // 1x2 fits the last row only turned.
        var bar = Thing(1, 2);
        // Only row 3 is free, 4x1, so the upright 1x2 cannot fit; turned it is 2x1 at (0,3).
        Assert.True(grid.TryFindSpot(bar, out section, out pos, out rotated));
        Assert.Equal(("Main", At(0, 3), true), (section, pos, rotated));
        Assert.True(grid.TryPlace(bar, section, pos, rotated));
        // W and H report the turned size.
        Assert.Equal((2, 1), (bar.W, bar.H));
        var tile = Thing(1, 1);
        Assert.True(grid.TryFindSpot(tile, out _, out pos, out _));
        // The bar covers (0,3) and (1,3), so the next free cell is (2,3).
        Assert.Equal(At(2, 3), pos);

        Assert.False(grid.TryPlace(tile, "Main", At(1, 3), false)); // on the bar
        Assert.False(grid.TryPlace(tile, "Main", At(4, 0), false)); // past the edge
        Assert.False(grid.TryPlace(tile, "Main", At(-1, 3), false));
        Assert.False(grid.TryPlace(tile, "Side", At(3, 3), false)); // no such section
        // Refused places leave the item without a container.
        Assert.Null(tile.Container);
        // Only (2,3) and (3,3) are free: no room for 2x2.
        Assert.False(grid.TryFindSpot(Thing(2, 2), out _, out _, out _));
        // Only the two successful places raised Changed.
        Assert.Equal(2, changes);

        // An item may move over cells it covers itself, and stays listed once.
        Assert.True(grid.TryPlace(bar, "Main", At(1, 3), true));
        Assert.Single(grid.Sections[0].items, bar);
        grid.Remove(block);
        Assert.Null(block.Container);
        // With the block removed, (0,0) is free again.
        Assert.True(grid.TryFindSpot(Thing(2, 2), out _, out pos, out _));
        Assert.Equal(At(0, 0), pos);

        // Sections are tried in order, and an item moving between them leaves the first.
        var belt = Grid(("Main", 2, 1), ("Quick", 2, 1));
        var wide = Thing(2, 1);
        Assert.True(belt.TryPlace(wide, "Main", At(0, 0), false));
        var other = Thing(1, 1);
        // Main is full, so the next section in order is used.
        Assert.True(belt.TryFindSpot(other, out section, out _, out _));
        Assert.Equal("Quick", section);
        Assert.True(belt.TryPlace(wide, "Quick", At(0, 0), false));
        Assert.Empty(belt.GetSection("Main").items);
        Assert.Equal("Quick", wide.SectionId);
        // Placing into another container takes it out of the first.
        Assert.True(grid.TryPlace(wide, "Main", At(2, 0), false));
        Assert.Empty(belt.GetSection("Quick").items);
        Assert.Same(grid, wide.Container);
    }

    [Fact]
    public void Take_StacksOnlySameIdUpToMax_ThenNeedsAFreeCell()
    {
        Begin();
        var pouch = Inv.GetPlayerPouch();
        var first = Spawn(Bootstrap.AmmoPrefab, 50);
        var second = Spawn(Bootstrap.AmmoPrefab, 10);
        var third = Spawn(Bootstrap.AmmoPrefab, 30);
        var otherKind = Spawn(Bootstrap.AmmoPrefab, 10);
        Serializer.Set(otherKind, "id", "ammo_762");
        Frames(1);

        Assert.True(first.Take());
        Assert.True(second.Take()); // 50 + 10 = 60, the maximum
        Frames(1);
        Assert.Equal(60, first.StackSize);
        Assert.True(second == null);
        Assert.True(third.Take()); // the full stack is passed over
        // A stack at 60 is passed over; the new one takes the next free cell.
        Assert.Equal((At(1, 0), 30), (third.GridPos, third.StackSize));
        Assert.True(otherKind.Take()); // another id never joins
        // Another id takes (2,0) and leaves third at 30.
        Assert.Equal((At(2, 0), 30), (otherKind.GridPos, third.StackSize));

        // Fill every other cell: only a stack with room still lets ammo in.
        Assert.True(pouch.TryPlace(Thing(1, 1), "Main", At(3, 0), false));
        Assert.True(pouch.TryPlace(Thing(4, 3), "Main", At(0, 1), false));
        var more = Spawn(Bootstrap.AmmoPrefab, 30);
        var last = Spawn(Bootstrap.AmmoPrefab, 5);
        var rifle = Spawn(Bootstrap.RiflePrefab);
        Frames(1);
        Assert.False(rifle.TryTake(Inv));
        Assert.False(rifle.Take());
        // TryTake only checks. The 30 join third, bringing it from 30 to 60.
        Assert.True(more.TryTake(Inv));
        Assert.True(more.Take());
        Assert.Equal((60, 60), (first.StackSize, third.StackSize));
        // Both stacks are full and no cell is free.
        Assert.False(last.TryTake(Inv));
        // A refused take leaves the item in the world at its size and reports the lack of space.
        last.OnTake();
        Assert.Null(last.Container);
        Assert.True(last.gameObject.activeSelf);
        Assert.Equal(5, last.StackSize);
        Assert.Contains("Not enough space in Inventory", Screen);
    }

    [Fact]
    public void PlayerInventory_RefusesWrongSlotsTakenSlotsOwnContainerAndItemsNotHeld()
    {
        Begin();
        var pack = Spawn(Bootstrap.BackpackPrefab);
        var pack2 = Spawn(Bootstrap.BackpackPrefab);
        var rifle = Spawn(Bootstrap.RiflePrefab);
        var pistol = Spawn(Bootstrap.PistolPrefab);
        var box = Spawn(Bootstrap.AmmoPrefab);
        Frames(1);
        int changed = 0;
        Inv.OnInventoryChanged += () => changed++;

        Assert.False(Inv.EquipAtSlot(EquipmentSlot.Belt, pack));      // not its slot
        Assert.False(Inv.EquipAtSlot(EquipmentSlot.Head, pack));      // the "no slot" marker
        Assert.False(Inv.EquipAtSlot(EquipmentSlot.PrimaryA, box));   // neither wearable nor weapon
        Assert.False(Inv.EquipAtSlot(EquipmentSlot.SecondaryA, rifle)); // two-handed
        Assert.False(Inv.EquipAtSlot(EquipmentSlot.PrimaryA, pistol)); // one-handed
        // Refused equips raise no change event.
        Assert.Equal(0, changed);
        Assert.True(Inv.EquipAtSlot(EquipmentSlot.PrimaryA, rifle));
        Assert.True(Inv.EquipAtSlot(EquipmentSlot.PrimaryB, rifle));   // moves between slots
        Assert.Null(Inv.Get(EquipmentSlot.PrimaryA));
        Assert.Same(Anchor("primaryB"), rifle.transform.parent);
        Assert.True(Inv.EquipAtSlot(EquipmentSlot.Backpack, pack));
        Assert.False(Inv.EquipAtSlot(EquipmentSlot.Backpack, pack2)); // taken
        Assert.True(Inv.EquipAtSlot(EquipmentSlot.Backpack, pack));   // already there
        // Two rifle equips and one pack equip; the repeat in its own slot is accepted without an
        // event.
        Assert.Equal(3, changed);

        // A wearable never goes into its own container, so with the pouch full it cannot be unequipped.
        var own = Inv.GetContainer(EquipmentSlot.Backpack);
        Assert.False(Inv.PlaceInGrid(pack, own, "Main", At(0, 0), false));
        // The 4x4 fills the whole pouch.
        Assert.True(Inv.GetPlayerPouch().TryPlace(Thing(4, 4), "Main", At(0, 0), false));
        Assert.False(Inv.UnequipToInventory(pack));
        Assert.False(Inv.UnequipToInventory(box)); // not equipped
        Assert.Same(pack, Inv.Get(EquipmentSlot.Backpack));

        // Drop: only what the player holds, out of a slot or a container, into the world in front.
        Assert.False(Inv.Drop(box));
        Assert.True(Inv.Drop(rifle));
        Assert.Null(Inv.Get(EquipmentSlot.PrimaryB));
        Assert.Null(rifle.transform.parent);
        // One metre ahead; compared through ToString, which rounds the components.
        Assert.Equal((Inv.transform.position + Inv.transform.forward).ToString(), rifle.transform.position.ToString());
        Assert.True(Inv.PlaceInGrid(box, own, "Main", At(0, 0), false));
        // An item inside a container is inactive.
        Assert.False(box.gameObject.activeSelf);
        Assert.True(Inv.Drop(box));
        Assert.Empty(own.Sections[0].items);
        Assert.True(box.gameObject.activeSelf);
        Assert.False(Inv.Drop(box)); // lies in the world now
    }

    [Fact]
    public void DragDrop_OntoTakenOrOverhangingCells_OrReleasedOutside_KeepsTheItem()
    {
        Begin();
        var rifle = Spawn(Bootstrap.RiflePrefab);
        var ammo = Spawn(Bootstrap.AmmoPrefab);
        Frames(1);
        rifle.Take(); // (0,0), 4x2
        ammo.Take();  // (0,2)
        LoadLevel();
        Devices.Tap("<Keyboard>/tab");
        Frames(1);
        VisualElement grid = Doc("Inventory").Q<Foldout>("Foldout_pouch").Q(className: "inventory-grid");
        // Cells are 40 px; +5 puts the pointer inside the cell.
        void Cell(int x, int y) => Devices.Point(grid.worldBound.x + x * 40 + 5, grid.worldBound.y + y * 40 + 5);

        Devices.Tap("<Keyboard>/r"); // nothing carried: no effect
        PointAt(grid.Q("Ammo Box"));
        Devices.Press("<Mouse>/leftButton");
        Cell(1, 0); // on the rifle
        Devices.Release("<Mouse>/leftButton");
        Assert.Equal(At(0, 2), ammo.GridPos);

        Cell(0, 0);
        Devices.Press("<Mouse>/leftButton");
        Devices.Tap("<Keyboard>/r"); // 2x4 would overhang from (3,0)
        Cell(3, 0);
        Devices.Release("<Mouse>/leftButton");
        // The refused drop also drops the rotation.
        Assert.Equal((At(0, 0), false), (rifle.GridPos, rifle.Rotated));

        // Released over nothing, then a new press elsewhere: the drag is over.
        PointAt(grid.Q("Ammo Box"));
        Devices.Press("<Mouse>/leftButton");
        // Released outside the grid.
        Devices.Point(900, 900);
        Devices.Release("<Mouse>/leftButton");
        Cell(3, 3);
        Devices.Tap("<Mouse>/leftButton");
        Assert.Equal(At(0, 2), ammo.GridPos);

        // A drop on a free cell still moves it.
        PointAt(grid.Q("Ammo Box"));
        Devices.Press("<Mouse>/leftButton");
        Cell(3, 3);
        Devices.Release("<Mouse>/leftButton");
        Assert.Equal(At(3, 3), ammo.GridPos);
    }

    [Fact]
    public void Interaction_StatesPriorityHiddenRunsAndQuietLockingProgress()
    {
        Begin();
        int ran = 0;
        Interaction Make(Inter_State state)
        {
            var i = new Interaction { state = state, Interact = new UnityEvent<int, float, string>(), info_text = new InteractionInfo { tooltip = "Tip " + state } };
            i.Interact.AddListener((a, b, c) => ran++);
            return i;
        }
        // locked|disabled shows the tooltip as an error and runs nothing.
        Make(Inter_State.locked | Inter_State.disabled).Execute(0, 0, "");
        Assert.Contains("Tip locked, disabled", Screen);
        Assert.Equal("error", DialogClass);
        var hidden = Make(Inter_State.hidden); // hidden only keeps it out of menus
        // A hidden interaction still runs when executed directly.
        hidden.Execute(3, 0.5f, "x");
        Assert.Equal(1, ran);
        // With no time set it ends at once.
        Assert.False(hidden.busy);
        var silent = Make(Inter_State.locked);
        silent.info_text.tooltip = "";
        // With an empty tooltip a refusal shows nothing.
        silent.Execute(0, 0, "");
        Assert.Contains("Tip locked, disabled", Screen); // nothing new shown
        Assert.Equal(1, ran);

        // No pop-up, the player held until it ends (the main menu's hold let go first).
        UIManager.instance.CloseMenu();
        var quiet = Make(Inter_State.none);
        quiet.time = 0.25f;
        quiet.progress_set = Progress_Setting.hideProgressBar | Progress_Setting.lockPlayer;
        quiet.info_text.progressBar = "Quietly";
        quiet.Execute(0, 0, "");
        Assert.True(GameManager.instance.Locked);
        Frames(3);
        // hideProgressBar keeps the bar text off screen.
        Assert.DoesNotContain("Quietly", Screen);
        UIManager.instance.OpenResearch();
        UIManager.instance.CloseMenu(); // a menu closed meanwhile keeps the interaction's hold
        Assert.True(GameManager.instance.Locked);
        Assert.True(Until(() => !GameManager.instance.Locked, 60));
        // At the end progress is 100 and the listener runs once.
        Assert.Equal(100f, quiet.GetProgress());
        Assert.Equal(2, ran);
    }

    [Fact]
    public void ContextMenu_HidesHiddenDisablesLockedOrDisabled_AddsUnequipFromEquipment()
    {
        Begin();
        var pack = Spawn(Bootstrap.BackpackPrefab);
        Frames(2);
        pack.Take();
        var list = pack.GetComponent<Interactable>().Interactions;
        list.Add(new Interaction { Title = "Hidden", state = Inter_State.hidden });
        list[1].state = Inter_State.disabled | Inter_State.locked;
        var used = new Interaction { Title = "Use", Interact = new UnityEvent<int, float, string>() };
        int uses = 0;
        used.Interact.AddListener((a, b, c) => uses++);
        list.Add(used);
        UIManager.instance.OpenMenu(UIManager.instance.transform.Find("Menus/Inventory").gameObject);
        var menu = UnityEngine.Object.FindFirstObjectByType<UIInventoryInteract>();
        var root = Doc("Inventory");

        menu.ShowPopup(pack, false, new Vector2(100, 50));
        var buttons = root.Q("InventoryPopup").Query<Button>().ToList().Where(b => b.name != "Close").ToList();
        // The hidden entry is left out and the order is kept, with Drop last.
        Assert.Equal(new[] { "Inspect", "Use", "Drop" }, buttons.Select(b => b.text));
        // Disabled entries are shown but cannot be clicked, and carry one class per state.
        Assert.False(buttons[0].enabledSelf);
        Assert.True(buttons[0].ClassListContains("state-disabled") && buttons[0].ClassListContains("state-locked"));
        ClickOn(buttons[0]); // disabled: nothing runs, the menu stays
        Assert.NotNull(root.Q("InventoryPopup"));
        ClickOn(buttons[1]);
        Assert.Equal(1, uses);
        Assert.Null(root.Q("InventoryPopup"));

        menu.ShowPopup(pack, true, new Vector2(100, 50));
        buttons = root.Q("InventoryPopup").Query<Button>().ToList().Where(b => b.name != "Close").ToList();
        // From the equipment, Unequip is added before Drop.
        Assert.Equal(new[] { "Inspect", "Use", "Unequip", "Drop" }, buttons.Select(b => b.text));
        ClickOn(buttons[2]);
        Assert.Null(Inv.Get(EquipmentSlot.Backpack));
        Assert.Same(Inv.GetPlayerPouch(), pack.Container);
        menu.ShowPopup(pack, false, new Vector2(100, 50));
        Assert.True(Devices.Click("Close"));
        Assert.Null(root.Q("InventoryPopup"));
    }

    [Fact]
    public void ContextMenu_FOverAnEquipmentTile_OffersUnequip_AndAFailedUnequipReports()
    {
        Begin();
        var pack = Spawn(Bootstrap.BackpackPrefab);
        Frames(1);
        pack.Take();
        LoadLevel();
        Devices.Tap("<Keyboard>/tab");
        Frames(1);
        PointAt(Doc("Inventory").Q("Equipment").Q("Backpack").Q(className: "equipment-item"));
        Devices.Tap("<Keyboard>/f");
        var popup = Doc("Inventory").Q("InventoryPopup");
        Assert.NotNull(popup);
        Assert.Equal("Backpack", popup.Q<Label>("Title").text);
        var buttons = popup.Q("Container").Query<Button>().ToList();
        Assert.Equal(new[] { "Inspect", "Unequip", "Drop" }, buttons.Select(b => b.text));
        // With the pouch full the unequip must fail.
        Assert.True(Inv.GetPlayerPouch().TryPlace(Thing(4, 4), "Main", At(0, 0), false));
        ClickOn(buttons[1]);
        Assert.Same(pack, Inv.Get(EquipmentSlot.Backpack));
        // The failure shows a visible error dialog.
        Assert.Equal("error", DialogClass);
        Assert.Equal(DisplayStyle.Flex, Doc("Dialog").Q("Dialog").style.display.value);
    }

    [Fact]
    public void Placement_WithoutGroundInvalid_ConfirmErrs_NothingActiveIgnored()
    {
        Begin();
        var pm = PlacementManager.Instance;
        var shots = AudioManager.Instance.GetComponents<AudioSource>()[0].OneShots;
        int before = shots.Count;
        pm.Confirm();
        pm.Cancel();
        pm.RemoveLastPlaced();
        // With nothing being placed these do nothing and play no sound.
        Assert.Equal(before, shots.Count);

        pm.StartPlacing(Bootstrap.SandbagsPrefab); // main menu: no ground below
        Frames(2);
        Assert.False(pm.IsValidPlacement);
        pm.Confirm();
        Assert.Equal("Error", LastUiSound);
        Assert.Single(Player.Components<PlacementTriggerReporter>()); // the ghost stays for another try
        pm.RotatePreview(90f);
        // Rotating still works while the spot is invalid.
        Assert.Equal(90f, Player.Components<PlacementTriggerReporter>().Single().transform.eulerAngles.y, 2);
    }

    [Fact]
    public void InspectWindowed_RendersIntoATextureAndTellsTheUiWindowed()
    {
        Begin();
        var rifle = Spawn(Bootstrap.RiflePrefab);
        Frames(1);
        bool? windowed = null;
        Inspector.Instance.Inspecting.AddListener((a, b, c, w) => windowed = w);
        rifle.gameObject.Inspect_Windowed();
        Assert.True(windowed);
        var cam = Inspector.Instance.transform.Find("InspectorCamera").GetComponent<Camera>();
        Assert.NotNull(cam.targetTexture);
        UI_Inspector.instance.Close(); // the texture is released, and the next (fullscreen) inspect draws to the screen
        rifle.OnInspect();
        // The fullscreen inspect has no target texture.
        Assert.Null(cam.targetTexture);
        UI_Inspector.instance.Close();
        rifle.GetComponent<Interactable>().Inspect_Windowed(); // the Interactable's own object, here at the scene root
        Assert.Same(rifle.gameObject, Inspector.Instance.GetItem());
    }
}

/// <summary>ResourceBundle.ConvertAmmo: upward conversions pair units, downward ones split them; loss truncates.</summary>
public class InventoryAmmoRulesTests
{
    /// <summary>
    /// Up pairs two units, down splits into two; the lost share is truncated. BigToMedium: 5 big
    /// give 10, 10 * 0.25 = 2.5 lost, truncated to 2, so 1 + 8 = 9 medium. SmallToMedium: 7 small
    /// give 3 pairs with 1 left, and 0.75 lost truncates to 0. Metal is never touched.
    /// </summary>
    [Theory]
    [InlineData(AmmoConversion.SmallToMedium, 7, 0, 0, 0.25f, 1, 3, 0)]
    [InlineData(AmmoConversion.MediumToBig, 0, 9, 1, 0.5f, 0, 1, 3)]
    [InlineData(AmmoConversion.BigToMedium, 0, 1, 5, 0.25f, 0, 9, 0)]
    [InlineData(AmmoConversion.MediumToSmall, 2, 3, 0, 0f, 8, 0, 0)]
    public void ConvertAmmo(AmmoConversion conversion, int small, int medium, int big, float loss, int toSmall, int toMedium, int toBig)
    {
        var bundle = new ResourceBundle { ammoSmall = small, ammoMedium = medium, ammoBig = big, metal = 4 };
        bundle.ConvertAmmo(conversion, loss);
        Assert.Equal((toSmall, toMedium, toBig, 4), (bundle.ammoSmall, bundle.ammoMedium, bundle.ammoBig, bundle.metal));
    }
}
