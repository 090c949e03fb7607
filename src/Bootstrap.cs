/*
 * Player.Boot calls BuildCoreScene, which registers the scenes and assets first, then builds the
 * managers, the player rig, the input settings, the inspector and the menus under one inactive
 * "Core" object, and activates it last. Private serialized fields are filled by name through Set,
 * which wraps Serializer.Set, so each string must match a field of the target type. Menu buttons
 * are hooked up by DocumentWiring whenever their document is enabled. Those closures capture
 * objects such as the UIManager that are assigned only later, which works because the menus start
 * inactive and no wiring runs before the root is activated.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UIElements;
using Host;

/// <summary>
/// The start: builds the persistent core scene as the editor's scene held it (inactive, serialized
/// fields set, then activated, so Awake sees a filled scene), registers the scenes LevelManager
/// loads and the assets under their Addressables labels, and wires menu buttons and input actions
/// to the game's public handlers, as the scene's UnityEvents were.
/// </summary>
public static partial class Bootstrap
{
    /// <summary>
    /// Names the scene that is registered with BuildLevelScene and that the main menu's Play button
    /// loads.
    /// </summary>
    public const string LevelName = "Level01";
    /// <summary>
    /// The same label registers the placeables in RegisterAssets and is the placement manager's
    /// prefab label, so both uses must agree.
    /// </summary>
    public const string PlaceablesLabel = "Placeables";

    /// <summary>Boots the host player with the core scene; the game then runs frame by frame.</summary>
    public static void Boot() => Player.Boot(BuildCoreScene);

    // Runs the given wiring each time the object's UIDocument is enabled (its tree is new then).
    private class DocumentWiring : MonoBehaviour
    {
        public Action<VisualElement> wire;
        /// <summary>
        /// Because this runs on every enable, handlers attach to each new tree, and a menu that is
        /// closed and reopened is wired again.
        /// </summary>
        private void OnEnable() => wire?.Invoke(GetComponent<UIDocument>().rootVisualElement);
    }

    /// <summary>
    /// Parenting with worldPositionStays false keeps the new object at its parent's local origin;
    /// an inactive child stays asleep until it and all its parents are active.
    /// </summary>
    private static GameObject Child(GameObject parent, string name, bool active = true)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent.transform, false);
        go.SetActive(active);
        return go;
    }

    /// <summary>
    /// Writes each named field in turn and returns the target, so creating a component, setting its
    /// fields and keeping it fit in one expression.
    /// </summary>
    private static T Set<T>(T target, params (string field, object value)[] fields)
    {
        foreach (var (field, value) in fields)
            Serializer.Set(target, field, value);
        return target;
    }

    /// <summary>
    /// Only fileName is set; for example, File("audio") gives the file manager that the audio
    /// settings use.
    /// </summary>
    private static FileManager File(string name) => Set(new FileManager(), ("fileName", name));

    private static UIDocument Document(GameObject go, string view, Action<VisualElement> wire = null)
    {
        var doc = go.AddComponent<UIDocument>();
        // The view is loaded from the relative path UI/<view>.uxml; for example, "Options" reads
        // UI/Options.uxml.
        doc.visualTreeAsset = VisualTreeAsset.FromFile(Path.Combine("UI", view + ".uxml"));
        if (wire != null) go.AddComponent<DocumentWiring>().wire = wire;
        return doc;
    }

    /// <summary>
    /// The button must exist under that name in the tree. It gets the click handler and Hover, then
    /// exactly one of Confirm, Cancel or Click, with confirm taking precedence if both flags are
    /// set.
    /// </summary>
    private static void Wire(VisualElement root, string name, Action onClick, bool confirm = false, bool cancel = false)
    {
        var button = root.Q<Button>(name);
        button.clicked += onClick;
        button.Hover();
        if (confirm) button.Confirm();
        else if (cancel) button.Cancel();
        else button.Click();
    }

    private static void BuildCoreScene()
    {
        // MainMenu is registered with an empty builder; its menu object lives in the core scene.
        Scenes.Register("MainMenu", () => { });
        Scenes.Register(LevelName, BuildLevelScene);
        // Runs before the menus are built, since the inventory menu reads TakePreset, which
        // RegisterAssets creates.
        RegisterAssets();

        var core = new GameObject("Core");
        core.SetActive(false);

        // The project's graphics settings name an HDRP asset.
        GraphicsSettings.defaultRenderPipeline = ScriptableObject.CreateInstance<HDRenderPipelineAsset>();

        // --- Global volume with the overrides VideoManager and the glitch drive ---
        var volumeGo = Child(core, "Global Volume");
        var volume = volumeGo.AddComponent<Volume>();
        volume.isGlobal = true;
        volume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
        volume.profile.Add<LiftGammaGain>();
        volume.profile.Add<Bloom>().active = false; // off, as VideoManager's defaults say
        volume.profile.Add<MotionBlur>().active = false;
        volume.profile.Add<GlitchPostProcess>();

        // GameManager gets the global volume here and its defaultInventory later, in BuildPlayer.
        var gameManager = Set(Child(core, "GameManager").AddComponent<GameManager>(), ("globalVolume", volume));
        var time = Child(core, "TimeManager").AddComponent<TimeManager>();
        Child(core, "EconomyManager").AddComponent<EconomyManager>();

        // --- Audio ---
        var audioGo = Child(core, "AudioManager");
        var uiSounds = new System.Collections.Generic.List<AudioManager.UISound>();
        // One clip per UISoundType value, so Play finds an entry for every type.
        foreach (UISoundType type in Enum.GetValues(typeof(UISoundType)))
            uiSounds.Add(new AudioManager.UISound { type = type, clip = Blank(type.ToString()) });
        // Three separate AudioSources on one object let the UI, music and background volumes be
        // set independently.
        Set(audioGo.AddComponent<AudioManager>(),
            ("uiSource", audioGo.AddComponent<AudioSource>()),
            ("musicSource", audioGo.AddComponent<AudioSource>()),
            ("backgroundSource", audioGo.AddComponent<AudioSource>()),
            ("uiSounds", uiSounds),
            ("fileManager", File("audio")));

        // --- Dialog and progress pop-ups ---
        var dialogGo = Child(core, "DialogSystem");
        var dialogUi = Child(dialogGo, "Dialog").AddComponent<UIDialogSystem>();
        Set(dialogUi, ("document", Document(dialogUi.gameObject, "Dialog")));
        var progressUi = Child(dialogGo, "ProgressBar").AddComponent<UIProgressBarSystem>();
        Set(progressUi, ("document", Document(progressUi.gameObject, "ProgressBar")));
        // DialogSystem is given both pop-up systems, each already holding its own document.
        Set(dialogGo.AddComponent<DialogSystem>(), ("dialogSystem", dialogUi), ("progressBarSystem", progressUi));

        Child(core, "InteractionSystem").AddComponent<InteractionSystem>();
        Child(core, "VisibilityCheck").AddComponent<VisibilityCheck>();
        Child(core, "FpsCounter").AddComponent<FpsCounter>();

        var video = Child(core, "VideoManager").AddComponent<VideoManager>();
        Set(video, ("globalVolume", volume), ("fileManager", File("video")));

        // --- The floor the player stands on (top face at y = 0) and the player ---
        var ground = Child(core, "Ground");
        // A box 1 m high centred at y = -0.5 spans y = -1 to y = 0.
        ground.transform.position = new Vector3(0, -0.5f, 0);
        ground.AddComponent<BoxCollider>().size = new Vector3(400, 1, 400);
        // The player is built before AudioManager3D, which takes the player's camera as its
        // listener.
        var player = BuildPlayer(core, gameManager);
        Set(Child(core, "AudioManager3D").AddComponent<AudioManager3D>(),
            ("sounds", BuildSoundObjects()), ("listener", player.camera.transform));

        // --- Controls ---
        var controlGo = Child(core, "ControlManager");
        var input = controlGo.AddComponent<PlayerInput>();
        // The actions file must exist under Settings in the program's base directory, otherwise
        // ReadAllText throws.
        input.actions = InputActionAsset.FromJson(System.IO.File.ReadAllText(
            Path.Combine(AppContext.BaseDirectory, "Settings", "Controls.inputactions")));
        Set(controlGo.AddComponent<ControlManager>(),
            ("inputSettings", BuildInputSettings()),
            ("playerInput", input),
            ("defaultMapping", File("controls_default")),
            ("customMapping", File("controls_custom")));

        // --- Inspector ---
        var inspector = BuildInspector(core);

        // --- Placement, enemies, glitch ---
        var placement = Child(core, "PlacementManager").AddComponent<PlacementManager>();
        // ~0 sets every bit, so objects on any layer count as obstructions.
        Set(placement,
            ("validMaterial", new Material(Shader.Find("HDRP/Lit")) { name = "Valid" }),
            ("invalidMaterial", new Material(Shader.Find("HDRP/Lit")) { name = "Invalid" }),
            ("placementObstructionLayer", (LayerMask)(~0)),
            ("prefabLabel", new AssetLabelReference { labelString = PlaceablesLabel }),
            ("placementSaveFile", File("placements")));
        // placementOrigin is a public field and is assigned directly, not through Set.
        placement.placementOrigin = player.placementOrigin.transform;

        var director = Child(core, "EnemyDirector").AddComponent<EnemyDirector>();
        Set(director, ("timeManager", time));
        // The director is told, through a persistent listener, each time GameManager raises
        // SceneLoaded.
        gameManager.SceneLoaded.AddPersistentListener(director.SyncLevelLoaded);
        Child(core, "CameraGlitchController").AddComponent<CameraGlitchController>();

        // --- Menus (UIManager) ---
        var ui = BuildMenus(core, player, inspector);

        // Runs after BuildMenus, because it looks up the inventory menu under the UIManager's
        // transform.
        WireInput(input, player, ui, inspector);

        // The loading screen starts hidden; LevelManager receives the object.
        var loading = Child(core, "LoadingScreen", false);
        Document(loading, "Loading");
        var levelManager = Child(core, "LevelManager").AddComponent<LevelManager>();
        Set(levelManager, ("loadingScreen", loading));

        Child(core, "OnStartUp").AddComponent<OnStartUp>();
        // Activating the root wakes every child that is itself active; the inactive menus and
        // pop-ups wake later, when they are enabled.
        core.SetActive(true);
    }

    /// <summary>
    /// Holds the parts of the player that later builders need: the root, camera and placement
    /// origin, the control, the inventory and the weapon controller.
    /// </summary>
    private class PlayerRig
    {
        public GameObject root, camera, placementOrigin;
        public PlayerControl control;
        public PlayerInventory inventory;
        public WeaponSlotUseController weapons;
    }

    private static PlayerRig BuildPlayer(GameObject core, GameManager gameManager)
    {
        var rig = new PlayerRig { root = Child(core, "Player") };
        var controller = rig.root.AddComponent<CharacterController>();
        // Raises the capsule's centre to y = 1; with the default height of 2, its bottom sits at
        // the root's y.
        controller.center = new Vector3(0, 1, 0);
        var animator = rig.root.AddComponent<Animator>();
        rig.inventory = rig.root.AddComponent<PlayerInventory>();
        gameManager.defaultInventory = rig.inventory;

        // Yaw turns the player's root (so the walk follows the view), pitch the eye-height pivot.
        var cameraX = Child(rig.root, "Camera_X");
        // Places the pitch pivot 1.7 m above the root.
        cameraX.transform.localPosition = new Vector3(0, 1.7f, 0);
        rig.camera = Child(cameraX, "MainCamera");
        rig.camera.AddComponent<Camera>();
        rig.camera.AddComponent<HDAdditionalCameraData>(); // HDRP gives every camera its data
        // The placement origin turns with the root but not with the pitch: 3 m ahead at the feet, so
        // the ray down from it finds the ground (not the top of what stands there) however far the
        // player looks down.
        rig.placementOrigin = Child(rig.root, "PlacementOrigin");
        rig.placementOrigin.transform.localPosition = new Vector3(0, 0, 3f);

        // Equipment anchors: one per slot plus the hands, each at its place on the body (hands in
        // front, long guns on the back, pistols at the hips), registered with the inventory on Awake.
        var anchorsGo = Child(rig.root, "Anchors");
        var anchors = anchorsGo.AddComponent<EquipmentAnchorSet>();
        // Each tuple's first element is the name of an EquipmentAnchorSet field; each of the 16
        // anchors is created as a child with that name and stored in that field.
        foreach (var (field, x, y, z) in new[] { ("handSlotR", 0.25f, 1.3f, 0.45f), ("handSlotL", -0.25f, 1.3f, 0.45f),
                     ("helmet", 0f, 1.75f, 0f), ("gogglesMask", 0f, 1.65f, 0.1f), ("vest", 0f, 1.35f, 0.05f), ("suit", 0f, 1.2f, 0f),
                     ("gloves", 0.35f, 0.95f, 0f), ("pants", 0f, 0.8f, 0f), ("shoes", 0f, 0.05f, 0f), ("belt", 0f, 1f, 0.1f),
                     ("backpack", 0f, 1.35f, -0.25f), ("sidePouch", -0.25f, 1f, 0f), ("primaryA", 0.15f, 1.3f, -0.2f),
                     ("primaryB", -0.15f, 1.3f, -0.2f), ("secondaryA", 0.25f, 0.95f, 0f), ("secondaryB", -0.25f, 0.9f, 0.05f) })
        {
            var anchor = Child(anchorsGo, field).transform;
            anchor.localPosition = new Vector3(x, y, z);
            Serializer.Set(anchors, field, anchor);
        }
        // The same anchor set goes to the register, together with the inventory, and to the weapon
        // controller.
        Set(anchorsGo.AddComponent<EquipmentAnchorRegister>(), ("anchors", anchors), ("inventory", rig.inventory));
        rig.weapons = Set(rig.root.AddComponent<WeaponSlotUseController>(), ("playerInventory", rig.inventory), ("anchors", anchors));

        rig.control = rig.root.AddComponent<PlayerControl>();
        // Both curves rise from 0 to 1 over 0.2, with eased ends.
        Set(rig.control,
            ("crouchSpeedCurve", AnimationCurve.EaseInOut(0, 0, 0.2f, 1)),
            ("leanSpeedCurve", AnimationCurve.EaseInOut(0, 0, 0.2f, 1)));
        // The control gets its player, camera, placement and animator parts through its setters
        // rather than by field name.
        rig.control.SetPlayer(rig.root, ScriptableObject.CreateInstance<Player_Obj>(), rig.camera, controller);
        rig.control.SetCamera(rig.camera, cameraX, rig.root);
        rig.control.SetPlacement(rig.placementOrigin);
        rig.control.SetAnimator(animator);
        rig.camera.AddComponent<PlayerInteractor>();
        return rig;
    }

    private static InputSettings BuildInputSettings()
    {
        // Builds 17 entries: 5 menu, 8 movement and 4 weapon bindings, with Lean appearing twice,
        // once for each half of its axis.
        var settings = ScriptableObject.CreateInstance<InputSettings>();
        // Page order: menus, then movement, then weapons (the controls page's brackets).
        foreach (var (action, display, part) in new[]
                 {
                     ("Pause", "Pause", BindingPart.None), ("Inventory", "Inventory", BindingPart.None),
                     ("Interact", "Interact", BindingPart.None), ("InventoryRotate", "Rotate Item", BindingPart.None),
                     ("Placement", "Placement", BindingPart.None),
                     ("Jump", "Jump", BindingPart.None), ("Sprint", "Sprint", BindingPart.None),
                     ("Walk", "Walk", BindingPart.None), ("Crouch", "Crouch", BindingPart.None),
                     ("Crawl", "Crawl", BindingPart.None), ("Alt", "Free Cursor", BindingPart.None),
                     ("Lean", "Lean Left", BindingPart.Negative), ("Lean", "Lean Right", BindingPart.Positive),
                     ("Weapon1", "Primary A", BindingPart.None), ("Weapon2", "Primary B", BindingPart.None),
                     ("Weapon3", "Secondary A", BindingPart.None), ("Weapon4", "Secondary B", BindingPart.None),
                 })
            settings.buttonBindings.Add(new ButtonBinding { actionName = action, displayName = display, bindingPart = part });
        return settings;
    }

    private static Inspector BuildInspector(GameObject core)
    {
        var go = Child(core, "Inspector");
        var inspector = go.AddComponent<Inspector>();
        // Each camera starts inactive, 2 m along -x from the inspector and turned 90 degrees on Y,
        // so it looks along +x toward the inspector's origin.
        Camera Cam(string name)
        {
            var camera = Child(go, name, false).AddComponent<Camera>();
            camera.gameObject.AddComponent<HDAdditionalCameraData>();
            camera.transform.localPosition = new Vector3(-2, 0, 0);
            camera.transform.localRotation = Quaternion.Euler(0, 90, 0);
            return camera;
        }
        var pos = Child(go, "Pos");
        // The render texture is 256 by 256 with a 24-bit depth buffer, and RenderTextureSize is
        // set to the same size.
        Set(inspector,
            ("mask", 5),
            ("lighting", Child(go, "Lighting", false)),
            ("background", Child(go, "Background", false)),
            ("cam", Cam("InspectorCamera")),
            ("cam_icon", Cam("IconCamera")),
            ("cam_ortho", Cam("OrthoCamera")),
            ("Pos", pos),
            ("offset", 1.2f),
            ("render", new RenderTexture(256, 256, 24)),
            ("RenderTextureSize", new Vector2Int(256, 256)));
        inspector.properties = Inspector_Properties.light | Inspector_Properties.background;
        // Inspector_Handle sits on the same object, where WireInput finds it with GetComponent.
        go.AddComponent<Inspector_Handle>();
        return inspector;
    }

    private static UIManager BuildMenus(GameObject core, PlayerRig player, Inspector inspector)
    {
        var uiGo = Child(core, "UIManager");
        var menus = Child(uiGo, "Menus");
        var popUps = Child(uiGo, "PopUps");
        GameObject Menu(string name, string view, Action<VisualElement> wire = null)
        {
            var menu = Child(menus, name, false);
            Document(menu, view, wire);
            return menu;
        }
        // Declared null here and assigned near the end; the button closures read it only when a
        // menu is enabled, after the build.
        UIManager ui = null;

        var main = Menu("MainMenu", "MainMenu", root =>
        {
            Wire(root, "Play", () => { ui.CloseMenu(); LevelManager.instance.LoadLevel(LevelName); }, confirm: true);
            Wire(root, "Options", () => ui.OpenOptions());
            // SimpleResearchSetup is added to the UIManager's object below, so GetComponent on ui
            // finds it.
            Wire(root, "Research", () => ui.GetComponent<SimpleResearchSetup>().OnResearch());
        });

        // Options: the tab buttons switch the page objects; each page moves its document into the
        // options document's "Container" while enabled.
        var options = Child(menus, "Options", false);
        var pages = new System.Collections.Generic.List<GameObject>();
        // The wiring runs on enable, by which time Page has filled pages, so every page gets a tab
        // button; each button must be named like its page object (Audio, Video, Controls).
        var optionsDoc = Document(options, "Options", root =>
        {
            foreach (var page in pages)
            {
                var shown = page;
                // A tab shows its own page and hides the others; for example, Video turns Audio
                // and Controls off.
                Wire(root, page.name, () => { foreach (var p in pages) p.SetActive(p == shown); });
            }
            Wire(root, "Back", () => ui.CloseMenuOpenLast(), cancel: true);
        });
        GameObject Page(string name, string view)
        {
            var page = Child(options, name, false);
            pages.Add(page);
            Document(page, view);
            return page;
        }
        var audioPage = Page("Audio", "AudioOptions");
        Set(audioPage.AddComponent<UIAudioControl>(), ("parentDocument", optionsDoc), ("audioDocument", audioPage.GetComponent<UIDocument>()));
        var videoPage = Page("Video", "VideoOptions");
        Set(videoPage.AddComponent<UIVideoControl>(), ("parentDocument", optionsDoc), ("videoDocument", videoPage.GetComponent<UIDocument>()));
        var controlsPage = Page("Controls", "ControlOptions");
        // The rebind prompt and success documents live under core rather than under the options,
        // so the tab switching does not touch them.
        var prompt = Child(core, "RebindPrompt", false);
        Document(prompt, "RebindPrompt");
        var success = Child(core, "RebindSuccess", false);
        Document(success, "RebindSuccess");
        // The brackets 5, 13 and 17 are the running totals of BuildInputSettings' groups (5 menu,
        // 8 movement and 4 weapon entries), so changing that list means changing these.
        Set(controlsPage.AddComponent<UIControlOptions>(),
            ("parentDocument", optionsDoc), ("controlDocument", controlsPage.GetComponent<UIDocument>()),
            ("rebindPromptDocument", prompt), ("rebindSuccessDocument", success),
            ("brackets", new[] { 5, 13, 17 }));
        var loadingMenu = Menu("Loading", "Loading");
        var savingMenu = Menu("Saving", "Saving");
        var pause = Menu("Pause", "Pause", root =>
        {
            Wire(root, "Resume", () => ui.CloseMenu(), cancel: true);
            Wire(root, "Options", () => ui.OpenOptions());
        });
        var research = Menu("Research", "Research", root => Wire(root, "Back", () => ui.CloseMenuOpenLast(), cancel: true));
        // One button per placeable of the label: it starts placing that prefab and closes the menu.
        var placement = Menu("Placement", "Placement", root =>
        {
            // Each enable brings a fresh tree, so one button per entry of prefabLookup is added to
            // the "Placeables" element and wired by its name.
            foreach (var (name, prefab) in PlacementManager.Instance.prefabLookup)
            {
                root.Q("Placeables").Add(new Button { name = name, text = name });
                Wire(root, name, () => { ui.CloseMenu(); PlacementManager.Instance.StartPlacing(prefab); });
            }
        });
        var inventory = BuildInventoryMenu(menus, player);
        var fullscreen = Child(menus, "InspectorFullscreen", false);
        var windowed = Child(core, "InspectorWindowed", false);
        var uiInspector = Child(core, "UI_Inspector").AddComponent<UI_Inspector>();
        // Only the last argument, whether the view is windowed, is passed on; step, progress and
        // text are ignored.
        inspector.Inspecting.AddPersistentListener((step, progress, text, inWindow) => uiInspector.Inspect(inWindow));
        Set(uiInspector,
            ("Fullscreen", Document(fullscreen, "Inspector")), ("Windowed", Document(windowed, "Inspector")),
            ("texture", new RenderTexture(256, 256, 24)));

        var confirmPopUp = Child(popUps, "ConfirmPopUp", false).AddComponent<ConfirmPopUp>();
        var researchPopUp = Child(popUps, "ResearchPopUp", false).AddComponent<ResearchPopUp>();

        var debug = Child(core, "DebugMovement", false);
        Set(debug.AddComponent<UIDebugMovement>(), ("control", player.control));

        var timer = Child(core, "Timer");
        Set(timer.AddComponent<UITimer>(), ("document", Document(timer, "Timer")));

        // Added last, after all the objects its fields refer to exist.
        ui = uiGo.AddComponent<UIManager>();
        uiGo.AddComponent<SimpleResearchSetup>();
        Set(ui,
            ("timer", timer), ("Ressources", Child(core, "Ressources")), ("Debugging", Child(core, "Debugging")),
            ("menus", menus), ("debugMenu", debug),
            ("mainMenu", main), ("optionsMenu", options), ("loadingMenu", loadingMenu),
            ("savingMenu", savingMenu), ("pauseMenu", pause),
            ("inventoryMenu", inventory), ("researchMenu", research), ("placementMenu", placement),
            ("inspectorFullscreen", fullscreen), ("popUps", popUps),
            ("confirmPopUp", confirmPopUp), ("researchPopUp", researchPopUp),
            ("PlacementOverlay", Child(core, "PlacementOverlay", false)));
        return ui;
    }

    private static GameObject BuildInventoryMenu(GameObject menus, PlayerRig player)
    {
        var menu = Child(menus, "Inventory", false);
        var doc = Document(menu, "Inventory");
        var dragDrop = menu.AddComponent<UIPlayerInventoryDragDrop>();
        Set(menu.AddComponent<UIPlayerInventory>(), ("uiDocument", doc), ("dragDrop", dragDrop), ("playerInventory", player.inventory));

        // The equipment panel is part of the inventory document, so the item menu sees its tiles.
        Set(menu.AddComponent<UIPlayerEquipment>(),
            ("uiDocument", doc), ("playerInventory", player.inventory), ("dragDrop", dragDrop));

        // Created before its fields are set because the unequip and drop interactions call its own
        // methods.
        var interact = menu.AddComponent<UIInventoryInteract>();
        // Putting TakePreset in both exclusion lists keeps Take out of the item menu for carried
        // and equipped items.
        Set(interact,
            ("uiDocument", doc), ("playerInventory", player.inventory),
            ("popupTemplate", VisualTreeAsset.FromFile(Path.Combine("UI", "InventoryPopup.uxml"))),
            ("inventoryExclusions", new System.Collections.Generic.List<Interaction_ScriptObj> { TakePreset }),
            ("equipmentExclusions", new System.Collections.Generic.List<Interaction_ScriptObj> { TakePreset }),
            ("unequipInteraction", MakeInteraction("Unequip", "Item unequipped", interact.OnUnequip, "No room to unequip the item")),
            ("dropInteraction", MakeInteraction("Drop", "Item dropped", interact.OnDrop, "The item could not be dropped")));
        return menu;
    }

    private static void WireInput(PlayerInput input, PlayerRig player, UIManager ui, Inspector inspector)
    {
        // Adds a persistent listener to the PlayerInput event of the named action; an action may
        // get several, for example Move drives both the player and the inspector handle.
        void On(string action, Action<InputAction.CallbackContext> handler) => input.GetEvent(action).AddPersistentListener(handler);
        var pc = player.control;
        var handle = inspector.GetComponent<Inspector_Handle>();
        // Found by path, so the Menus and Inventory object names from BuildMenus must stay as they
        // are.
        var inventory = ui.transform.Find("Menus/Inventory");
        On("Move", pc.OnMove); On("Move", handle.OnMove);
        On("Look", pc.OnLook); On("Look", handle.OnPoint);
        On("Jump", pc.OnJump); On("Sprint", pc.OnSprint); On("Walk", pc.OnWalk);
        On("Crouch", pc.OnCrouch); On("Crawl", pc.OnCrawl); On("Lean", pc.OnLean); On("Alt", pc.OnAlt);
        On("CrouchAdjust", pc.OnCrouchAdjust); On("CrouchAdjust", handle.OnScrollWheel);
        On("Click", handle.OnClick);
        On("Pause", ui.OpenPause); On("Inventory", ui.OpenInventory);
        On("Interact", inventory.GetComponent<UIInventoryInteract>().OnInteract);
        On("Interact", player.camera.GetComponent<PlayerInteractor>().OnInteract);
        // Rotating reacts only to the performed phase, not to started or canceled.
        On("InventoryRotate", ctx => { if (ctx.performed) inventory.GetComponent<UIPlayerInventoryDragDrop>().OnRotate(); });
        for (int i = 1; i <= 4; i++)
        {
            // The for loop shares one i across iterations, so without this copy every listener
            // would see 5 after the loop.
            int index = i;
            On("Weapon" + i, ctx => { if (ctx.performed) player.weapons.OnUse(index); });
        }
        // Placement: B opens the menu (not on the main menu); the ghost's keys act only while no
        // menu is in use, so clicks and R in a menu stay with the menu.
        On("Placement", ctx => { if (ctx.performed && !GameManager.instance.IsMainMenu()) ui.OpenPlacementMenu(); });
        On("PlacementConfirm", ctx => { if (ctx.performed && !ui.InUse()) PlacementManager.Instance.Confirm(); });
        On("PlacementCancel", ctx => { if (ctx.performed && !ui.InUse()) PlacementManager.Instance.Cancel(); });
        // Each press turns the ghost 45 degrees, so eight presses make a full turn.
        On("PlacementRotate", ctx => { if (ctx.performed && !ui.InUse()) PlacementManager.Instance.RotatePreview(45f); });
    }

    /// <summary>A blank placeholder clip (missing art): a short silent clip with that name.</summary>
    internal static AudioClip Blank(string name) => AudioClip.Create(name, 4410, 1, 44100, false);
}
