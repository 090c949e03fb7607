/*
 * Drives the running game from tests and checks what it shows, plays, saves and simulates.
 * CoreTestBase gathers the shared lookups: the core scene object, menus, a text dump of the
 * screen, UI elements, the player, fixed-step physics and ECS entity counts. CoreJobsTests feeds
 * input through Devices, advances the game with Frames, Physics, Player.Run and Until, then
 * asserts on manager singletons, scene objects, screen text and save files. Boot() restarts the
 * game so saved settings are read back. Several tests then read managers and profiles again,
 * because references taken before the restart belong to the previous run.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Host;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UIElements;
using Xunit;

/// <summary>
/// Lookups on the running core scene shared by the Core tests. Tests that act before stepping start
/// with Frames(1): the game's async calls then post to the player's context, not the test runner's
/// (whose pending calls would hold the runner once the player boots again).
/// </summary>
public abstract class CoreTestBase : GameTest
{
    /// <summary>
    /// Core is read from the current GameManager.instance on each access, so after a restart it
    /// points at the new core object rather than a stale one.
    /// </summary>
    protected static GameObject Core => GameManager.instance.transform.parent.gameObject;
    /// <summary>
    /// Transform.Find returns null for a missing path, so a wrong menu name fails here with a
    /// NullReferenceException instead of returning null.
    /// </summary>
    protected static GameObject Menu(string name) => UIManager.instance.transform.Find("Menus/" + name).gameObject;
    /// <summary>
    /// A fresh dump is taken on each read; assertions match lines with prefixes such as "Dialog:",
    /// "ProgressBar:", "OnGUI:" and "Timer:".
    /// </summary>
    protected static string Screen => ScreenText.Dump();

    /// <summary>The named element on any shown document (pages moved into the options document included).</summary>
    protected static T El<T>(string name) where T : VisualElement =>
        Player.Components<UIDocument>().Select(d => d.rootVisualElement?.Q<T>(name)).FirstOrDefault(e => e != null);

    /// <summary>
    /// Both player lookups search for the child named "Player" on every access, so they follow a
    /// rebooted core.
    /// </summary>
    protected static PlayerControl Control => Core.FindInChildrenByName("Player").GetComponent<PlayerControl>();
    protected static Transform PlayerT => Core.FindInChildrenByName("Player").transform;

    /// <summary>Runs fixed steps only (one 0.02 s physics step a frame).</summary>
    protected static void Physics(int steps) => Player.Run(steps, UnityEngine.Time.fixedDeltaTime);

    /// <summary>Horizontal metres the player covers in one second with the given keys held.</summary>
    protected static float MetresPerSecond(params string[] keys)
    {
        // The keys are held and 5 steps run before measuring, so start-up acceleration stays out
        // of the sample.
        foreach (var k in keys) Devices.Press(k);
        Physics(5);
        // The 50 steps of 0.02 s each cover exactly one second, so the distance equals the speed:
        // at a run speed of 4 the result is about 4.
        Vector3 start = PlayerT.position;
        Physics(50);
        Vector3 d = PlayerT.position - start;
        // Releasing the keys and running 5 more steps lets the player stop before the next
        // measurement or assertion.
        foreach (var k in keys) Devices.Release(k);
        Physics(5);
        // Only x and z count, so jumping or falling does not change the result; a move of (3, y,
        // 4) gives 5 whatever y is.
        return (float)System.Math.Sqrt(d.x * d.x + d.z * d.z);
    }

    /// <summary>
    /// The default world's EntityManager is read on each access, so it serves whichever world is
    /// current after a restart.
    /// </summary>
    protected static EntityManager Em => World.DefaultGameObjectInjectionWorld.EntityManager;
    protected static int Count<T>() where T : unmanaged, IComponentData
    {
        // The query is disposed at the end of the method by the using declaration.
        using var q = Em.CreateEntityQuery(ComponentType.ReadOnly<T>());
        // Counts every entity in the world that has T at the moment of the call, so tests can
        // watch SubScene content stream in and out.
        return q.CalculateEntityCount();
    }

    /// <summary>
    /// Returns false if the task is still running after the given number of frames (600 by
    /// default). A faulted or cancelled task also counts as completed.
    /// </summary>
    protected static bool Wait(Task t, int frames = 600) => Until(() => t.IsCompleted, frames);
}

/// <summary>One test per job of the core parts: start-up, levels, menus, pop-ups, options, movement, clock, FPS, typed text, pipeline check, helpers.</summary>
public class CoreJobsTests : CoreTestBase
{
    // Job 1
    [Fact]
    public void StartUpShowsLoadingThenMainMenuAtDay28Morning()
    {
        Bootstrap.Boot();
        // A single step is enough for the loading screen and its progress dialog to appear, before
        // the level has finished loading.
        Player.Step();
        Assert.True(Core.FindInChildrenByName("LoadingScreen").activeSelf);
        Assert.Contains("ProgressBar: Loading current Level", Screen);

        // Waiting on the main menu alone is not enough; the OnStartUp object must also be gone, so
        // start-up has fully finished.
        Assert.True(Until(() => GameManager.instance.IsMainMenu() && Object.FindFirstObjectByType<OnStartUp>() == null));
        Assert.False(Core.FindInChildrenByName("LoadingScreen").activeSelf);
        Assert.True(Menu("MainMenu").activeSelf);
        Assert.True(UIManager.instance.OnMainMenu);
        Assert.Equal(28, TimeManager.instance.currentDay);
        // The prefix "06:0" accepts any time from 06:00 to 06:09, which allows for minutes passing
        // during boot.
        Assert.StartsWith("06:0", TimeManager.instance.GetDigitalClockTime());
        Assert.False(EconomyManager.Instance.gameObject.activeSelf);
        // The progress dialog is allowed to hide after the loading screen, so it is polled rather
        // than checked at once.
        Assert.True(Until(() => !Screen.Contains("ProgressBar:")), "progress dialog stays shown");
        Assert.Contains("MainMenu: Play", Screen);
        Assert.DoesNotContain("Timer:", Screen);
    }

    // Job 2
    [Fact]
    public void PlayLoadsLevelWithSubSceneAndUnloadRemovesIt()
    {
        Frames(1);
        // Counts SceneLoaded events, so the test can show that Play and the later reload each
        // raise exactly one.
        int loadedEvents = 0;
        GameManager.instance.SceneLoaded.AddListener(() => loadedEvents++);
        var progress = new List<float>();
        Assert.True(Devices.Click("Play"));
        Assert.True(Until(() =>
        {
            float p = LevelManager.instance.SubSceneLoadProgress;
            // A value is appended only when it differs from the last one, so the list holds the
            // distinct progress readings in order, for example 0, 0.5, 1.
            if (progress.Count == 0 || progress[^1] != p) progress.Add(p);
            return loadedEvents > 0;
        }), "level did not load");

        Assert.True(UnityEngine.SceneManagement.SceneManager.GetSceneByName(Bootstrap.LevelName).isLoaded);
        Assert.False(GameManager.instance.IsMainMenu());
        Assert.Equal(1f, LevelManager.instance.SubSceneLoadProgress);
        // 0.5 must be seen before 1; a jump straight to 1 would fail here.
        Assert.Contains(0.5f, progress);
        Assert.True(progress.IndexOf(0.5f) < progress.IndexOf(1f));
        // OrderBy is a stable sort, so the sorted copy equals the list only if the readings never
        // decrease.
        Assert.Equal(progress.OrderBy(p => p), progress);
        Assert.Equal(1, Count<Base>());

        // A further copy of the outpost SubScene (with its unit spawner) streams in on request.
        int spawners = Count<UnitSpawner>();
        // Asks the level's AssignSubScene to stream in one more copy. The wait below allows at
        // most 60 frames for the extra UnitSpawner to appear.
        Object.FindFirstObjectByType<AssignSubScene>().LoadSubScene();
        Assert.True(Until(() => Count<UnitSpawner>() == spawners + 1, 60), "LoadSubScene added no copy");

        // Loading again unloads the previous level first.
        LoadLevel();
        // After the reload there is one AssignSubScene and the base and spawner counts are back to
        // their values before the extra copy. This shows the previous level and its streamed copy
        // were removed.
        Assert.Single(Object.FindObjectsByType<AssignSubScene>(FindObjectsSortMode.None));
        Assert.Equal((1, spawners), (Count<Base>(), Count<UnitSpawner>()));
        // Two events: one from Play and one from LoadLevel.
        Assert.Equal(2, loadedEvents);

        // Unloading clears the scene, its AssignSubScene and the entities it brought in, and
        // resets the progress to 0.
        LevelManager.instance.UnloadCurrentLevel();
        Assert.True(Until(() => !UnityEngine.SceneManagement.SceneManager.GetSceneByName(Bootstrap.LevelName).isLoaded));
        Assert.True(Until(() => Object.FindFirstObjectByType<AssignSubScene>() == null && Count<Base>() == 0 && Count<UnitSpawner>() == 0));
        Assert.Equal(0f, LevelManager.instance.SubSceneLoadProgress);
    }

    // Job 3
    [Fact]
    public void MenusOpenOneAtATimeRememberTheLastAndDriveTheCursor()
    {
        Frames(1);
        // On the main menu neither pause nor inventory open.
        Devices.Tap("<Keyboard>/escape");
        Devices.Tap("<Keyboard>/tab");
        Assert.False(Menu("Pause").activeSelf);
        Assert.False(Menu("Inventory").activeSelf);

        // Research from the main menu; Back returns to the main menu.
        Assert.True(Devices.Click("Research"));
        Assert.True(Menu("Research").activeSelf);
        Assert.False(Menu("MainMenu").activeSelf);
        Assert.True(Devices.Click("Back"));
        Assert.True(Menu("MainMenu").activeSelf);
        Assert.False(Menu("Research").activeSelf);

        // Loading a level and closing its menu leaves play mode. Two frames pass before the cursor
        // is checked, so it must then be hidden and locked.
        LoadLevel();
        UIManager.instance.CloseMenu();
        Frames(2);
        Assert.False(Cursor.visible);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

        Devices.Tap("<Keyboard>/escape");
        Frames(1);
        Assert.True(Menu("Pause").activeSelf);
        // An open menu shows the cursor again.
        Assert.True(UIManager.instance.IsMenuOpen);
        Assert.True(Cursor.visible);

        // Options from pause, Back reopens pause; the page shown in the options is there again
        // when they reopen.
        Assert.True(Devices.Click("Options"));
        Assert.True(Menu("Options").activeSelf);
        Assert.False(Menu("Pause").activeSelf);
        // Selecting Audio before leaving lets the reopened Options show whether the page was kept.
        Assert.True(Devices.Click("Audio"));
        Assert.True(Devices.Click("Back"));
        Assert.True(Menu("Pause").activeSelf);
        Assert.True(Devices.Click("Options"));
        // The Master slider belongs to the Audio page, so finding it after reopening shows the
        // options came back on that page.
        Assert.NotNull(El<Slider>("Master"));
        Assert.True(Devices.Click("Back"));

        // Tab swaps pause for the inventory; Esc closes it.
        Devices.Tap("<Keyboard>/tab");
        Assert.True(Menu("Inventory").activeSelf);
        Assert.False(Menu("Pause").activeSelf);
        // An open menu holds the player: W and the mouse do nothing until it closes.
        float yaw = PlayerT.eulerAngles.y;
        // The delta is set back to zero straight away, so later reads see no further mouse motion.
        Devices.SetValue("<Mouse>/delta", 20, 0);
        Devices.SetValue("<Mouse>/delta", 0, 0);
        // With the inventory open, one second of W covers 0 m and the yaw is unchanged.
        Assert.Equal((0f, yaw), (MetresPerSecond("<Keyboard>/w"), PlayerT.eulerAngles.y));
        Devices.Tap("<Keyboard>/escape");
        Assert.False(Menu("Inventory").activeSelf);
        Assert.False(UIManager.instance.IsMenuOpen);
        Frames(1);
        Assert.False(Cursor.visible);
        Devices.SetValue("<Mouse>/delta", 5, 0); // a small turn: the level's items lie around the player
        // Once the menu closes, the same mouse input turns the player and W gives the normal run
        // speed again.
        Assert.NotEqual(yaw, PlayerT.eulerAngles.y);
        Assert.InRange(MetresPerSecond("<Keyboard>/w"), 3.7f, 4.1f);

        // OpenLast brings back the inventory; Tab closes it again.
        UIManager.instance.OpenLast();
        Assert.True(Menu("Inventory").activeSelf);
        Devices.Tap("<Keyboard>/tab");
        Assert.False(Menu("Inventory").activeSelf);

        // ToggleDebug flips an OnGUI movement panel. A frame is run after each call so the screen
        // dump reflects the new state.
        UIManager.instance.ToggleDebug();
        Frames(1);
        Assert.Contains("OnGUI: <b>Movement Debug</b>", Screen);
        UIManager.instance.ToggleDebug();
        Frames(1);
        Assert.DoesNotContain("Movement Debug", Screen);
    }

    // Job 4
    [Fact]
    public void DialogAndProgressPopUpsShowUpdateAndHide()
    {
        Frames(1);
        // The Dialog element gets the "warning" class for this type. The wait below allows 400
        // frames for the message to hide after its display time.
        DialogSystem.instance.SendDialog("Low power", Dialog_Type.warning);
        Frames(1);
        Assert.Contains("Dialog: Low power", Screen);
        Assert.True(El<VisualElement>("Dialog").ClassListContains("warning"));
        Assert.True(Until(() => !Screen.Contains("Low power"), 400), "dialog not hidden after its time");

        // The four texts are used in turn: progressBar while running, completion on success,
        // canceling while a cancel is pending, and cancel once it is done.
        var interaction = new Interaction();
        interaction.info_text.progressBar = "Repairing";
        interaction.info_text.completion = "Repaired";
        interaction.info_text.cancel = "Aborted";
        interaction.info_text.canceling = "Aborting";
        DialogSystem.instance.ShowProgressDialog(interaction);
        // 30 of 120 is shown as 25%.
        DialogSystem.instance.UpdateProgress(30, 120);
        Assert.Contains("ProgressBar: Repairing", Screen);
        Assert.Contains("ProgressBar: 25%", Screen);

        // Hiding with success shows the completion text at 100% at once. The returned task
        // finishes when the dialog has gone, which the wait below relies on.
        var hide = DialogSystem.instance.HideProgressDialog(true);
        Assert.Contains("ProgressBar: Repaired", Screen);
        Assert.Contains("ProgressBar: 100%", Screen);
        Assert.True(Wait(hide));
        Assert.DoesNotContain("ProgressBar:", Screen);

        DialogSystem.instance.ShowProgressDialog(interaction);
        // Cancelling first shows the canceling text, then the cancel text, and then the dialog
        // hides.
        DialogSystem.instance.CancelProgress();
        Assert.Contains("ProgressBar: Aborting", Screen);
        Assert.True(Until(() => Screen.Contains("ProgressBar: Aborted")));
        Assert.True(Until(() => !Screen.Contains("ProgressBar:")));
    }

    // Job 5
    [Fact]
    public void AudioOptionsSetVolumesSaveOnCloseAndLoadNextStart()
    {
        Frames(1);
        // The first AudioSource is the UI source; its OneShots record the clips played on it. The
        // list is cleared so only clips from the next clicks are counted.
        var ui = AudioManager.Instance.GetComponents<AudioSource>()[0];
        ui.OneShots.Clear();
        Assert.True(Devices.Click("Options"));
        // Opening Options plays the hover sound and then the click sound, in that order.
        Assert.Equal(new[] { "ButtonHover", "ButtonClick" }, ui.OneShots.Select(c => c.name));
        Assert.True(Devices.Click("Audio"));
        Assert.Equal(1f, El<Slider>("Master").value);

        // Slider changes apply at once, without a confirm step.
        El<Slider>("Master").value = 0.5f;
        El<Slider>("UI").value = 0.4f;
        El<Slider>("Music").value = 0.3f;
        Assert.Equal(0.5f, AudioManager.Instance.GetSavedMasterVolume());
        // The UI source volume is master times UI: 0.5 × 0.4 = 0.2.
        Assert.Equal(0.2f, ui.volume, 3);
        // Nothing is written while the page is open; the save happens when it closes.
        Assert.False(File.Exists(SaveFile("audio")));

        ui.OneShots.Clear();
        // Saves returns true only if the "audio" file is written during the action, here the Back
        // click.
        Assert.True(Saves("audio", () => Devices.Click("Back")), "audio settings not saved on close");
        Assert.Contains("Cancel", ui.OneShots.Select(c => c.name));

        Boot();
        Assert.Equal(0.5f, AudioManager.Instance.GetSavedMasterVolume());
        Assert.Equal(0.3f, AudioManager.Instance.GetSavedMusicVolume());
        // The music source is the second AudioSource: 0.5 master × 0.3 music = 0.15.
        Assert.Equal(0.15f, AudioManager.Instance.GetComponents<AudioSource>()[1].volume, 3);
        Devices.Click("Options");
        Devices.Click("Audio");
        Assert.Equal(0.5f, El<Slider>("Master").value);
        Assert.Equal(0.4f, El<Slider>("UI").value);

        // The source is fetched again because Boot created a new AudioManager.
        ui = AudioManager.Instance.GetComponents<AudioSource>()[0];
        Devices.Click("Back");
        ui.OneShots.Clear();
        Devices.Click("Play");
        // Play sounds the Confirm clip on the UI source.
        Assert.Contains("Confirm", ui.OneShots.Select(c => c.name));
    }

    // Job 6
    [Fact]
    public void VideoOptionsApplySaveOnCloseAndLoadNextStart()
    {
        Frames(1);
        Devices.Click("Options");
        Assert.True(Devices.Click("Video"));
        var video = VideoManager.Instance;
        Assert.Equal("1920x1080 @60Hz", El<DropdownField>("Resolution").value);
        Assert.Equal("High", El<DropdownField>("Quality").value);
        // Bloom and MotionBlur are overrides on the global volume profile. TryGet hands them out
        // so their active flags can be compared with the page.
        var profile = GameManager.instance.GetGlobalVolume().profile;
        profile.TryGet<Bloom>(out var bloom);
        profile.TryGet<MotionBlur>(out var blur);
        Assert.Equal((false, false), (El<Toggle>("Bloom").value, bloom.active)); // a first start: page and volume agree
        Assert.Equal((false, false), (El<Toggle>("MotionBlur").value, blur.active));

        Assert.True(Devices.Click("Bloom"));
        // Clicking Fullscreen toggles the mode, and the screen is windowed afterwards.
        Assert.True(Devices.Click("Fullscreen"));
        El<Slider>("Brightness").value = 0.4f;
        El<Slider>("Gamma").value = -0.2f;
        El<Slider>("FOV").value = 90f;
        El<DropdownField>("Resolution").value = "1280x720 @60Hz";
        El<DropdownField>("Quality").value = "Low";

        profile.TryGet<LiftGammaGain>(out var lgg);
        Assert.True(video.GetBloom() && bloom.active);
        Assert.False(UnityEngine.Screen.fullScreen);
        // LiftGammaGain holds gain and gamma as Vector4 values. The slider value goes into w, the
        // overall component, so 0.4 and -0.2 appear there.
        Assert.Equal(0.4f, lgg.gain.value.w);
        Assert.Equal(-0.2f, lgg.gamma.value.w);
        Assert.Equal(90f, Camera.main.fieldOfView);
        Assert.Equal(1280, UnityEngine.Screen.width);
        // The quality name "Low" maps to quality level 0.
        Assert.Equal(0, QualitySettings.GetQualityLevel());

        Assert.True(Saves("video", () => Devices.Click("Back")), "video settings not saved on close");

        Boot();
        // Read again after Boot, since the restart brings a new global volume profile.
        profile = GameManager.instance.GetGlobalVolume().profile;
        profile.TryGet<Bloom>(out bloom);
        profile.TryGet<LiftGammaGain>(out lgg);
        Assert.True(VideoManager.Instance.GetBloom() && bloom.active);
        Assert.False(UnityEngine.Screen.fullScreen);
        Assert.Equal(0.4f, lgg.gain.value.w);
        Assert.Equal(-0.2f, lgg.gamma.value.w);
        Assert.Equal(90f, Camera.main.fieldOfView);
        Assert.Equal(1280, UnityEngine.Screen.width);
        Assert.Equal("Low", VideoManager.Instance.GetQuality());
        Assert.Equal(0, QualitySettings.GetQualityLevel());
        Devices.Click("Options");
        Devices.Click("Video");
        // Each setting reaches the page after a restart too, not only the volume and screen.
        Assert.Equal(90f, El<Slider>("FOV").value);
        Assert.True(El<Toggle>("Bloom").value);
        Assert.Equal("1280x720 @60Hz", El<DropdownField>("Resolution").value);
    }

    // Job 7
    [Fact]
    public void RebindAndSensitivityAreSavedLoadedAndReset()
    {
        Frames(1);
        Devices.Click("Options");
        Assert.True(Devices.Click("Controls"));
        // The child counts of the menus, movement and weapon sections pin the number of entries
        // listed on each.
        Assert.Equal(5, El<VisualElement>("menus").childCount);
        Assert.Equal(8, El<VisualElement>("movement").childCount);
        Assert.Equal(4, El<VisualElement>("weapon").childCount);
        Assert.Equal("Space", El<Label>("KeyDisplayJump").text);
        Assert.Equal("Left Control", El<Label>("KeyDisplayWalk").text);

        // RebindJump starts an interactive rebind and shows the prompt. The next key pressed
        // becomes the binding and is saved to "controls_custom".
        Assert.True(Devices.Click("RebindJump"));
        Assert.True(Core.FindInChildrenByName("RebindPrompt").activeSelf);
        Assert.True(Saves("controls_custom", () => Devices.Tap("<Keyboard>/j")), "rebind not saved");
        var jump = ControlManager.instance.PlayerInput.actions.FindAction("Jump");
        // The new key is stored as an override on the first Jump binding, so the default path
        // stays underneath.
        Assert.Equal("<Keyboard>/j", jump.bindings[0].overridePath);
        Assert.Equal("J", El<Label>("KeyDisplayJump").text);
        Assert.False(Core.FindInChildrenByName("RebindPrompt").activeSelf);
        Assert.True(Core.FindInChildrenByName("RebindSuccess").activeSelf);
        // The success prompt must hide by itself within 120 frames.
        Assert.True(Until(() => !Core.FindInChildrenByName("RebindSuccess").activeSelf, 120), "success prompt stays");
        // A sensitivity change is written straight away, unlike the audio and video pages, which
        // save on close.
        Assert.True(Saves("controls_custom", () => El<Slider>("CameraSensitivityX").value = 2.5f), "sensitivity not saved");
        Assert.Equal(2.5f, ControlManager.instance.Settings.CameraSensX);

        Boot();
        // Polled, since the saved override may be applied some frames into the new start.
        Assert.True(Until(() => ControlManager.instance.PlayerInput.actions.FindAction("Jump").bindings[0].overridePath == "<Keyboard>/j"),
            "override not loaded at next start");
        Assert.Equal(2.5f, ControlManager.instance.Settings.CameraSensX);
        // Only X was changed, so Y keeps its default of 1.
        Assert.Equal(1f, ControlManager.instance.Settings.CameraSensY);
        Devices.Click("Options");
        Devices.Click("Controls");
        Assert.Equal("J", El<Label>("KeyDisplayJump").text);
        Assert.Equal(2.5f, El<Slider>("CameraSensitivityX").value);

        // A reset deletes the save file, clears the override to null and sets the X sensitivity
        // back to 1.
        ControlManager.instance.ResetToDefault();
        Assert.False(File.Exists(SaveFile("controls_custom")));
        jump = ControlManager.instance.PlayerInput.actions.FindAction("Jump");
        Assert.True(Until(() => jump.bindings[0].overridePath == null), "reset kept the override");
        Assert.Equal(1f, ControlManager.instance.Settings.CameraSensX);
    }

    // Job 8
    [Fact]
    public void PlayerWalksJumpsAndLooksThroughInput()
    {
        LoadLevel();
        UIManager.instance.CloseMenu();
        // Twenty steps let the player settle, then twenty more show the height no longer changes.
        Physics(20);
        float y = PlayerT.position.y, z = PlayerT.position.z;
        Physics(20);
        Assert.Equal(y, PlayerT.position.y, 3); // stands on the ground

        Devices.Press("<Keyboard>/w");
        Physics(50); // one second at the run speed of 4
        Assert.InRange(PlayerT.position.z - z, 3.7f, 4.1f);
        Devices.Release("<Keyboard>/w");
        // Two steps after release let the player stop. The next ten steps must then leave z
        // unchanged, so the player does not slide.
        Physics(2);
        z = PlayerT.position.z;
        Physics(10);
        Assert.Equal(z, PlayerT.position.z, 3);

        Devices.Press("<Keyboard>/leftCtrl");
        Devices.Press("<Keyboard>/w");
        Devices.Tap("<Keyboard>/space");
        // Ten steps are 0.2 s. At the noted 2 + 4 = 6 m/s this gives 6 × 0.2 = 1.2 m, inside the
        // 1.15 to 1.25 range.
        Physics(10);
        Assert.True(PlayerT.position.y > y + 0.3f, "no jump");
        Assert.InRange(PlayerT.position.z - z, 1.15f, 1.25f); // walk 2 + jump 4 m/s, kept in the air
        Devices.Release("<Keyboard>/leftCtrl"); // in the air: walking still ends (Pose: Run below)
        Devices.Release("<Keyboard>/w");
        // Two seconds are allowed for landing; the height must come back to the ground level taken
        // at the start.
        Physics(100);
        Assert.Equal(y, PlayerT.position.y, 2);

        var camX = Core.FindInChildrenByName("Camera_X").transform;
        float yaw = PlayerT.localEulerAngles.y;
        ControlManager.instance.SetMouseSensitivity(2f, 1f);
        // With sensitivity (2, 1), a delta of (31, 10) turns the yaw by 31 × 2 = 62 degrees. It
        // pitches the camera up by 10, which localEulerAngles reports as 360 − 10 = 350.
        Devices.SetValue("<Mouse>/delta", 31, 10);
        Assert.Equal(yaw + 62f, PlayerT.localEulerAngles.y, 1);
        Assert.Equal(350f, camX.localEulerAngles.x, 1);

        // The walk follows the view.
        Vector3 from = PlayerT.position, view = camX.forward;
        MetresPerSecond("<Keyboard>/w");
        Vector3 walked = PlayerT.position - from;
        // Only the horizontal parts are compared; walk and view must differ by less than one
        // degree.
        Assert.True(Vector3.Angle(new Vector3(walked.x, 0, walked.z), new Vector3(view.x, 0, view.z)) < 1f, walked.ToString());

        UIManager.instance.ToggleDebug();
        Devices.Press("<Keyboard>/leftShift");
        Devices.Press("<Keyboard>/w");
        Physics(3);
        // Shift with W shows the Run pose with sprint on and a final speed of 6.00 in the debug
        // panel.
        Assert.Contains("OnGUI: Pose: Run", Screen);
        Assert.Contains("OnGUI: Sprint: ON", Screen);
        Assert.Contains("OnGUI: FinalSpeed: 6.00", Screen);
    }

    // Job 17
    [Fact]
    public void ClockRunsIntoNightAndNextDay()
    {
        var time = TimeManager.instance;
        var changes = new List<bool>();
        int newDays = 0;
        time.OnDayNightChange += changes.Add;
        time.OnNewDay += () => newDays++;
        time.dayLengthInSeconds = 2.4f; // 10 in-game hours a second

        // Starting at 19.5 puts the switch at 20 a fraction of a second away. The handler records
        // true when night begins and false when day begins.
        time.timeOfDay = 19.5f;
        Assert.True(Until(() => time.timeOfDay >= 20f));
        Assert.Equal(new[] { true }, changes);
        Assert.True(time.IsNightNow());
        Assert.StartsWith("20:", time.GetDigitalClockTime());

        // Passing midnight raises OnNewDay once and moves day 28 to 29; at 6 the clock returns to
        // day and raises false.
        Assert.True(Until(() => newDays == 1));
        Assert.Equal(29, time.currentDay);
        Assert.True(Until(() => time.timeOfDay >= 6f));
        Assert.Equal(new[] { true, false }, changes);
        Assert.True(time.IsDayNow());

        // SkipToNextDay moves to day 30 at 0 hours and also raises OnNewDay, so the count reaches
        // 2.
        time.SkipToNextDay();
        Assert.Equal((30, 0f, 2), (time.currentDay, time.timeOfDay, newDays));

        // While paused, a set time is kept exactly: after 10 frames the clock still reads 12:00.
        time.PauseTime(true);
        time.timeOfDay = 12f;
        Frames(10);
        Assert.Equal("12:00", time.GetDigitalClockTime());

        // Shown in a level, running on with the time.
        LoadLevel();
        Frames(1);
        // The level's timer shows the day and the clock separated by two spaces.
        Assert.Contains("Timer: Day 30  12:00", Screen);
        time.PauseTime(false);
        Frames(30);
        string clock = time.GetDigitalClockTime(); // the clock's loop runs after Update: shown a frame later
        Frames(1);
        // Past 16 means more than four in-game hours ran in those frames once the pause ended.
        Assert.True(time.timeOfDay > 16f);
        Assert.Contains("Timer: Day 30  " + clock, Screen);

        // A destroyed clock stands still.
        UnityEngine.Object.Destroy(time.gameObject);
        // Destroy takes effect at the end of the frame, so two frames pass before the stopped
        // value is sampled.
        Frames(2);
        float stopped = time.timeOfDay;
        Frames(10);
        Assert.Equal(stopped, time.timeOfDay);
    }

    // Job 25
    [Fact]
    public void FpsCounterReportsCurrentAverageMinMaxAndLows()
    {
        var fps = Object.FindFirstObjectByType<FpsCounter>();
        fps.ResetStats();
        // 512 frames at 60 fps are followed by 3 frames at 20 fps, so the last frame is a slow
        // one.
        Player.Run(512, 1f / 60f);
        Player.Run(3, 1f / 20f);
        // Current figures come from the last frame: 1 / (1/20) = 20 fps and 50 ms.
        Assert.Equal(20f, fps.CurrentFps, 2);
        Assert.Equal(50f, fps.CurrentMs, 2);
        Assert.Equal(20f, fps.MinFps, 2);
        Assert.Equal(60f, fps.MaxFps, 2);
        Assert.InRange(fps.AvgFps, 20.5f, 59.5f);
        // The 3 slow frames are about 0.6% of the 515, fewer than 1%. The expected 1% low
        // therefore stays at 60, while the 0.1% low reaches the slow frames and reads 20.
        Assert.Equal(60f, fps.OnePercentLowFps, 1);
        Assert.Equal(20f, fps.PointOnePercentLowFps, 1);
        // The OnGUI lines show current fps with ms, then the lows, rounded to whole frames per
        // second.
        Assert.Contains("OnGUI: FPS 20 (50.0 ms)  avg", Screen);
        Assert.Contains("OnGUI: 1% low 60  0.1% low 20", Screen);

        fps.ResetStats();
        // After a reset a single frame at 30 fps must set both min and max, so no value survives
        // the reset.
        Player.Run(1, 1f / 30f);
        Assert.Equal((30f, 30f), (System.MathF.Round(fps.MinFps), System.MathF.Round(fps.MaxFps)));
    }

    // Job 27
    [Fact]
    public void PrinterBuildsTheLabelTextCharByChar()
    {
        Frames(1);
        var label = new Label("old");
        var config = PrintConfig.Default;
        config.delayPerCharMs = 30;
        // Print returns a task and writes the first character before returning, so "old" is
        // replaced by "H" at once.
        var print = StringPrinter.Print(label, "Hello", config);
        Assert.Equal("H", label.text);
        var seen = new HashSet<string>();
        // Each frame's text is recorded until the task completes; every longer prefix must have
        // been seen.
        Assert.True(Until(() => { seen.Add(label.text); return print.IsCompleted; }));
        Assert.Equal("Hello", label.text);
        Assert.Superset(new HashSet<string> { "He", "Hel", "Hell", "Hello" }, seen);

        bool stop = false;
        // cancelCheck is polled between characters. Once it turns true, printing stops on the
        // current text and the task still completes.
        config.cancelCheck = () => stop;
        print = StringPrinter.Print(label, "World", config);
        Assert.True(Until(() => label.text == "Wo"));
        stop = true;
        Assert.True(Wait(print));
        Assert.Equal("Wo", label.text);
    }

    // Job 29
    [Fact]
    public void RenderPipelineIsHdrpFromTheStartAndBuiltInWithoutAsset()
    {
        // Get reports HDRP while a pipeline asset is set, and BuiltIn once the default asset is
        // cleared.
        Assert.Equal(RenderPipelineType.HDRP, RenderPipelineChecker.Get());
        GraphicsSettings.defaultRenderPipeline = null;
        Assert.Equal(RenderPipelineType.BuiltIn, RenderPipelineChecker.Get());
    }

    // Job 30
    [Fact]
    public void HelpersFindSetPickAndHoldData()
    {
        // The name search reaches nested children and returns the same object as the full path
        // lookup.
        Assert.Same(Core.transform.Find("Player/Camera_X/MainCamera").gameObject, Core.FindInChildrenByName("MainCamera"));
        Assert.False(Core.FindInChildrenByName("Audio").activeInHierarchy); // inactive options page found too
        // The search includes the root itself and returns null for a name that is not there.
        Assert.Same(Core, Core.FindInChildrenByName("Core"));
        Assert.Null(Core.FindInChildrenByName("Nope"));

        UnityEngine.UI.Text none = null;
        // SetTextSafely on a null Text returns without throwing.
        none.SetTextSafely("x");
        var text = new GameObject("T").AddComponent<UnityEngine.UI.Text>();
        text.SetTextSafely("set");
        Assert.Equal("set", text.text);

        // Makes a tiny mono clip (10 samples at 44100 Hz) named n, enough for the picks to compare
        // by reference.
        AudioClip Clip(string n) => AudioClip.Create(n, 10, 1, 44100, false);
        var a = Clip("a"); var b = Clip("b"); var c = Clip("c");
        var sound = ScriptableObject.CreateInstance<SoundObject>();
        // Serializer.Set writes the named field, here the near and far clip lists.
        Serializer.Set(sound, "nearClips", new List<AudioClip> { a, b, c });
        Serializer.Set(sound, "farClips", new List<AudioClip> { a });
        var last = a;
        // Sixty picks from three clips must each differ from the one before, so a repeat is never
        // returned while another clip exists.
        for (int i = 0; i < 60; i++)
        {
            var pick = sound.GetRandomNearClip(last);
            Assert.NotSame(last, pick);
            last = pick;
        }
        // With a single far clip, that clip is returned even when it equals the last one.
        Assert.Same(a, sound.GetRandomFarClip(a));
        // A SoundObject with no clips set returns null.
        Assert.Null(ScriptableObject.CreateInstance<SoundObject>().GetRandomNearClip());
    }

    // Job 30: GetSize measures through snapshot_data.
    [Fact]
    public void GetSizeMeasuresTheObjectsColliders()
    {
        var go = new GameObject("Box");
        // The object is built inactive and only activated once its collider and snapshot_data are
        // in place.
        go.SetActive(false);
        go.transform.position = new Vector3(50, 50, 50);
        go.AddComponent<BoxCollider>().size = new Vector3(0.6f, 0.4f, 1.0f);
        var data = go.AddComponent<snapshot_data>();
        go.SetActive(true);
        Frames(1);
        // Size is cleared, so any nonzero value afterwards comes from GetSize.
        data.Size = Vector3.zero;
        go.GetSize();
        Frames(1);
        Assert.True(data.sizing);
        // Sizing runs over many frames; up to 40 × 50 = 2000 frames are allowed for it to finish.
        for (int i = 0; i < 40 && data.sizing; i++) Frames(50);
        Assert.False(data.sizing);
        // Forward/back steps give x, up/down y, right/left z.
        Assert.Equal(1.0f, data.Size.x, 1);
        Assert.Equal(0.4f, data.Size.y, 1);
        Assert.Equal(0.6f, data.Size.z, 1);
    }

    // Job 30: BasicRigidBodyPush pushes sideways only what it may.
    [Fact]
    public void RigidBodyPushMovesOnlyPushableBodies()
    {
        // Each crate sits 1.2 ahead of its pusher in z, on the given layer, optionally kinematic.
        Rigidbody Crate(float x, int layer, bool kinematic = false)
        {
            var go = new GameObject("Crate");
            go.transform.position = new Vector3(x, 100, 1.2f);
            go.layer = layer;
            go.AddComponent<BoxCollider>();
            var body = go.AddComponent<Rigidbody>();
            body.isKinematic = kinematic;
            return body;
        }
        CharacterController Pusher(float x, bool canPush)
        {
            var go = new GameObject("Pusher");
            go.transform.position = new Vector3(x, 100, 0);
            var cc = go.AddComponent<CharacterController>();
            var push = go.AddComponent<BasicRigidBodyPush>();
            push.canPush = canPush;
            // The mask 1 << 3 = 8 selects layer 3 only.
            push.pushLayers = 1 << 3;
            return cc;
        }
        var pushed = Crate(0, 3);
        // A 1 m move along z runs the controller into the crate. The push must give the crate a
        // velocity of exactly (0, 0, 1.1).
        Pusher(0, true).Move(new Vector3(0, 0, 1));
        Assert.Equal(new Vector3(0, 0, 1.1f), pushed.velocity);

        // Each case stands 10 apart in x so the pairs do not touch. The cases are a crate on layer
        // 4, outside the mask; a kinematic crate; and a pusher with canPush off.
        var other = Crate(10, 4);
        Pusher(10, true).Move(new Vector3(0, 0, 1));
        var kinematic = Crate(20, 3, true);
        Pusher(20, true).Move(new Vector3(0, 0, 1));
        var off = Crate(30, 3);
        Pusher(30, false).Move(new Vector3(0, 0, 1));
        // The three velocities are summed, and the sum must be zero.
        Assert.Equal(Vector3.zero, other.velocity + kinematic.velocity + off.velocity);
    }

    // Job 30: FileManager round trip under the save folder.
    [Fact]
    public void FileManagerSavesLoadsAndDeletes()
    {
        Frames(1);
        var file = new FileManager();
        // The file name is written straight into the field, so the path must be the save file for
        // "probe".
        Serializer.Set(file, "fileName", "probe");
        Assert.Equal(SaveFile("probe"), file.GetPath());
        Assert.False(file.Exists);
        Assert.True(Wait(file.SaveAsync(w => { w.Write(42); w.Write("long text"); })));
        // A save that starts while another is still writing waits for it: both complete, the last whole.
        var started = new System.Threading.ManualResetEventSlim();
        var second = new TaskCompletionSource<Task>();
        // The first save writes 1 and signals that it has started. It then waits up to 1 s for the
        // second save to finish before writing 2. If the second did not wait, its 7 would be
        // replaced by the first's 1 and 2.
        var first = file.SaveAsync(w => { w.Write(1); started.Set(); second.Task.Result.Wait(1000); w.Write(2); });
        started.Wait();
        // The second save starts while the first is blocked in the middle of writing.
        second.SetResult(file.SaveAsync(w => w.Write(7)));
        Assert.True(Wait(Task.WhenAll(first, second.Task.Result)) && first.IsCompletedSuccessfully && second.Task.Result.IsCompletedSuccessfully);
        // A writer that throws still lets the returned task complete within the wait, and the
        // earlier file content stays in place.
        Assert.True(Wait(file.SaveAsync(w => { w.Write(9); throw new IOException("disk full"); }))); // keeps the 7
        Assert.True(file.Exists);
        // Four bytes is one Int32, the 7 of the second save. The first save's two ints would be 8
        // bytes.
        Assert.Equal(4, new FileInfo(file.GetPath()).Length);
        int read = 0;
        // LoadAsync completes with true when the file was read; the reader gets the 7 written
        // last.
        var load = file.LoadAsync(r => read = r.ReadInt32());
        Assert.True(Wait(load) && load.Result);
        Assert.Equal(7, read);
        // Delete returns true and the file no longer exists afterwards.
        Assert.True(file.Delete());
        Assert.False(file.Exists);
    }

    // Job 30: TryGetComponentObjectSafe.
    [Fact]
    public void TryGetComponentObjectSafeOnlyReturnsLiveObjects()
    {
        var camera = new GameObject("Cam").AddComponent<Camera>();
        // A fresh entity has no Camera, so the lookup is false and the out value is null.
        var e = Em.CreateEntity();
        Assert.False(Em.TryGetComponentObjectSafe(e, out Camera none));
        Assert.Null(none);
        // The camera is attached as a managed component object and is then returned as the same
        // instance.
        Em.AddComponentObject(e, camera);
        Assert.True(Em.TryGetComponentObjectSafe(e, out Camera found));
        Assert.Same(camera, found);
        // After the destroy takes effect a frame later, the entity still holds the component. The
        // safe lookup reports false for the destroyed camera.
        Object.Destroy(camera.gameObject);
        Frames(1);
        Assert.False(Em.TryGetComponentObjectSafe(e, out Camera gone));
    }
}
