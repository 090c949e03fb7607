/*
 * Drives the game's core managers through their public calls and simulated keyboard and mouse
 * input, then checks the rules they keep. It covers menu stacking and pause, the day clock and day
 * waits, the text printer's modes and pre-delay, control rebinding and its save file, video
 * settings, the file manager, the FPS counter, dialogs and player movement. Each test steps frames
 * on the booted player and reads state back from the managers, the screen text or save files under
 * the test's data folder. Some tests boot again on the same folder to check that saved state is
 * loaded at the next start.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UIElements;
using Xunit;

/// <summary>Rules, branches and error paths of the core parts the jobs rest on.</summary>
public class CoreRulesTests : CoreTestBase
{
    /// <summary>
    /// A condition that never holds makes Until step exactly the given number of frames, paced in
    /// real time, so timers and delays can run out. Its false result is dropped.
    /// </summary>
    static void Pause(int frames) => Until(() => false, frames);

    [Fact]
    public void UIManagerKeepsOneMenuAndBlocksPauseOverOthers()
    {
        // One frame first, so the game's awaits resume on the player's frames before any menu
        // call.
        Frames(1);
        var ui = UIManager.instance;
        var states = new List<bool>();
        ui.OnMenuStateChanged += states.Add;

        // A null menu is ignored and the fullscreen inspector is refused here. The main menu stays
        // the one open menu, and no state change is raised.
        ui.OpenMenu(null);
        ui.OpenMenu(Menu("InspectorFullscreen")); // only UI_Inspector opens it
        Assert.True(Menu("MainMenu").activeSelf);
        Assert.False(Menu("InspectorFullscreen").activeSelf);
        Assert.Empty(states);

        // Pause cannot be toggled over an open menu, other overlays can.
        ui.Toggle(Menu("Pause"));
        Assert.False(Menu("Pause").activeSelf);
        ui.CloseMenu();
        ui.Toggle(Menu("Pause"));
        Assert.True(Menu("Pause").activeSelf);
        ui.Toggle(Menu("Pause"));
        Assert.False(Menu("Pause").activeSelf);
        // Toggling Pause on and off raises no menu-state event, so the only entry is the false
        // from CloseMenu.
        Assert.Equal(new[] { false }, states);

        // Without a remembered menu CloseMenuOpenLast only closes.
        ui.OpenResearch();
        // Reset is what leaves CloseMenuOpenLast with no menu to reopen. Together the three calls
        // add false, true, false to the events.
        ui.Reset();
        ui.CloseMenuOpenLast();
        Assert.False(ui.InUse());
        Assert.Equal(new[] { false, false, true, false }, states);

        // A pop-up counts as in use; Esc closes it instead of pausing, then pauses.
        GameManager.instance.SetMainMenu(false);
        ui.OpenResearchPopUp();
        Assert.True(ui.InUse());
        Devices.Tap("<Keyboard>/escape");
        Assert.False(ui.InUse());
        Devices.Tap("<Keyboard>/escape");
        Assert.True(Menu("Pause").activeSelf);

        // The cursor is hidden once when leaving the menus; code may show it again afterwards.
        ui.CloseMenu();
        // One frame after leaving the menus hides the cursor. The three frames after
        // EnsureMouseVisible show it is not hidden again on each frame.
        Frames(1);
        Assert.False(Cursor.visible);
        MouseUtility.EnsureMouseVisible();
        Frames(3);
        Assert.True(Cursor.visible);
    }

    [Fact]
    public void ClockDropsTheOvershootAtMidnightAndKeepsItsPace()
    {
        var time = TimeManager.instance;
        float atNewDay = -1f;
        // The handler records timeOfDay at the moment OnNewDay fires; -1 means it has not fired
        // yet.
        time.OnNewDay += () => atNewDay = time.timeOfDay;
        time.dayLengthInSeconds = 0.8f; // half an hour a frame
        time.timeOfDay = 23.9f;
        // From 23.9 the next step would reach 24.4. The test expects the new day to start at
        // exactly 0, not 0.4.
        Assert.True(Until(() => atNewDay >= 0f));
        Assert.Equal(0f, atNewDay);

        time.PauseTime(true);
        time.timeOfDay = 6f;
        time.dayLengthInSeconds = 240f; // 0.1 h a second
        // Doubled, the clock runs 0.2 h per second, and the 60 frames are expected to add one
        // second of it, so 6 becomes 6.2.
        time.timeScale = 2f;
        time.PauseTime(false);
        Frames(60);
        Assert.Equal(6.2f, time.timeOfDay, 3);

        // Paused, so the clock holds each set value while it is read.
        time.PauseTime(true);
        // Night is before 6:00 and from 20:00 on. Minutes are cut, not rounded: 5.99 h is 5 h 59.4
        // min, shown as 05:59.
        foreach (var (at, night, clock) in new[] { (5.99f, true, "05:59"), (6f, false, "06:00"),
                     (19.99f, false, "19:59"), (20f, true, "20:00") })
        {
            time.timeOfDay = at;
            Assert.Equal((night, clock), (TimeManager.IsNight(at), time.GetDigitalClockTime()));
        }
    }

    [Fact]
    public void WaitDaysPassesThatManyDaysAndNotWhilePaused()
    {
        Frames(1);
        var time = TimeManager.instance;
        int raised = 0;
        time.OnNewDay += () => raised++;
        int day = time.currentDay;
        // The task from WaitDays is expected to finish within 60 frames, after exactly two
        // OnNewDay events and two more days on currentDay.
        var wait = time.WaitDays(2);
        Assert.True(Wait(wait, 60));
        Assert.Equal((day + 2, 2), (time.currentDay, raised));

        // With time paused, 15 frames pass without a new day and the one-day wait stays open.
        time.PauseTime(true);
        raised = 0;
        wait = time.WaitDays(1);
        Pause(15);
        Assert.Equal(0, raised);
        Assert.False(wait.IsCompleted);
    }

    [Fact]
    public void PrinterModesBuildTheirTextAndAppendKeepsTheOld()
    {
        // Instant and ByChar write the text as given, while ByLine and Smart close every line with
        // a newline, so "c" gains one too. With append the label's "> " stays in front; without it
        // the text replaces it.
        foreach (var (mode, append, expected) in new[]
                 {
                     (StringPrintMode.Instant, false, "ab\nc"), (StringPrintMode.ByChar, false, "ab\nc"),
                     (StringPrintMode.ByLine, false, "ab\nc\n"), (StringPrintMode.Smart, false, "ab\nc\n"),
                     (StringPrintMode.Instant, true, "> ab\nc"), (StringPrintMode.ByChar, true, "> ab\nc"),
                     (StringPrintMode.ByLine, true, "> ab\nc\n"), (StringPrintMode.Smart, true, "> ab\nc\n"),
                 })
        {
            var label = new Label("> ");
            var config = PrintConfig.Default;
            config.mode = mode;
            config.append = append;
            // Zero delays let each print finish within a few frames.
            config.delayPerCharMs = config.delayPerLineMs = 0;
            Assert.True(Wait(StringPrinter.Print(label, "ab\nc", config)));
            Assert.Equal(expected, label.text);
        }

        // Empty text changes nothing, not even a pre-delay.
        var kept = new Label("kept");
        var pre = PrintConfig.Default;
        pre.preDelayMinMs = pre.preDelayMaxMs = 100;
        pre.preDelayMode = PreDelayProgressMode.Dots;
        // The print is not awaited: the label is read straight after the call and still holds its
        // old text, so empty text does not start the dots.
        StringPrinter.Print(kept, "", pre);
        Assert.Equal("kept", kept.text);

        // An intensity of 0 returns the input unchanged.
        Assert.Equal("a b\n", StringPrinter.ApplyGlitch("a b\n", 0f));
        // With every factor at 1 the 13-character text grows, yet removing the combining marks
        // U+0300–U+036F gives it back, so only such marks are added. No word after a space starts
        // with one, so marks follow a letter and never lead a word.
        var glitched = StringPrinter.ApplyGlitch("glitch me now", 1f, 1f, 1f, 1f);
        Assert.True(glitched.Length > 13);
        Assert.Equal("glitch me now", new string(glitched.Where(c => c < '\u0300' || c > '\u036F').ToArray()));
        Assert.DoesNotContain(glitched.Split(' ').Skip(1), w => w.Length > 0 && w[0] >= '\u0300' && w[0] <= '\u036F');
    }

    [Fact]
    public void PrinterPreDelayShowsDotsOrPercentAndCancelStopsIt()
    {
        Frames(1);
        PrintConfig Pre(PreDelayProgressMode mode)
        {
            var c = PrintConfig.Default;
            c.mode = StringPrintMode.Instant;
            c.append = true;
            c.preDelayMinMs = c.preDelayMaxMs = 100;
            c.preDelayTickMinMs = c.preDelayTickMaxMs = 40; // ticks at 0, 40 and 80 ms
            c.preDelayMode = mode;
            return c;
        }
        var label = new Label();
        // Dots mode with append writes one dot per tick, three here, then the text on a new line.
        Assert.True(Wait(StringPrinter.Print(label, "go", Pre(PreDelayProgressMode.Dots))));
        Assert.Equal("...\ngo", label.text);

        label.text = "";
        // Percent mode writes one line per tick with the elapsed share of the 100 ms, then 100%
        // and the text.
        Assert.True(Wait(StringPrinter.Print(label, "go", Pre(PreDelayProgressMode.Percent))));
        Assert.Equal("0%\n40%\n80%\n100%\ngo", label.text);

        label.text = "";
        var bars = Pre(PreDelayProgressMode.Percent);
        bars.percentStyle = PercentStyle.NumberAndBars;
        bars.percentBarChar = '#';
        bars.append = false;
        bars.mode = StringPrintMode.ByChar;
        bars.delayPerCharMs = 0;
        // The check turns true once the 40% line shows, with forty '#' characters at 40%. The
        // print then ends without writing "never", and with append off the label holds only that
        // line.
        bars.cancelCheck = () => label.text.StartsWith("[" + new string('#', 40) + "] 40%");
        Assert.True(Wait(StringPrinter.Print(label, "never", bars)));
        Assert.Equal("[" + new string('#', 40) + "] 40%", label.text);

        // Without append the dots cycle up to dotsCount and the text replaces them.
        var cycle = Pre(PreDelayProgressMode.Dots);
        cycle.append = false;
        cycle.dotsCount = 2;
        // At 200 ms with 40 ms ticks there are five ticks. The seen set shows the dots reach two
        // and never three.
        cycle.preDelayMinMs = cycle.preDelayMaxMs = 200;
        var seen = new HashSet<string>();
        var print = StringPrinter.Print(label, "done", cycle);
        // Each stepped frame records the label text until the print finishes.
        Assert.True(Until(() => { seen.Add(label.text); return print.IsCompleted; }));
        Assert.Contains("..", seen);
        Assert.DoesNotContain("...", seen);
        Assert.Equal("done", label.text);
    }

    [Fact]
    public void CompositePartRebindIsSavedAndLoadedOnItsOwnBinding()
    {
        Frames(1);
        Devices.Click("Options");
        Devices.Click("Controls");
        // Lean is a composite, so rebinding its LeanLeft part to G leaves the other part on E.
        Assert.Equal("Q", El<Label>("KeyDisplayLeanLeft").text);
        Assert.True(Saves("controls_custom", () => { Devices.Click("RebindLeanLeft"); Devices.Tap("<Keyboard>/g"); }));
        Assert.Equal("G", El<Label>("KeyDisplayLeanLeft").text);
        Assert.Equal("E", El<Label>("KeyDisplayLeanRight").text);

        // The file: count, both sensitivities, then one record per listed binding (empty path: none).
        using (var r = new BinaryReader(File.OpenRead(SaveFile("controls_custom"))))
        {
            // The header is a UInt16 count of 17, then two floats, both 1. Each record holds the
            // action name, the BindingPart as an Int32 and the override path.
            Assert.Equal((17, 1f, 1f), ((int)r.ReadUInt16(), r.ReadSingle(), r.ReadSingle()));
            var records = Enumerable.Range(0, 17).Select(_ => (r.ReadString(), (BindingPart)r.ReadInt32(), r.ReadString())).ToList();
            Assert.Contains(("Lean", BindingPart.Negative, "<Keyboard>/g"), records);
            Assert.Contains(("Lean", BindingPart.Positive, ""), records);
            Assert.Contains(("Jump", BindingPart.None, ""), records);
        }

        // A new boot reads the custom file back: only the negative part gets the override, and the
        // positive keeps none.
        Boot();
        var lean = ControlManager.instance.PlayerInput.actions.FindAction("Lean");
        Assert.True(Until(() => lean.bindings.Any(b => b.name == "negative" && b.overridePath == "<Keyboard>/g")), "override not loaded");
        Assert.Null(lean.bindings.First(b => b.name == "positive").overridePath);
        UIManager.instance.CloseMenu(); // the main menu holds the player
        Devices.Press("<Keyboard>/g");
        Frames(30);
        // Holding G for 30 frames drives the Lean parameter to -1, so the loaded override works in
        // play.
        Assert.Equal(-1f, Control.GetComponent<Animator>().GetFloat("Lean"));
        Devices.Release("<Keyboard>/g");

        // Without a default file the reset only drops the overrides.
        File.Delete(SaveFile("controls_default"));
        // Reset also deletes the custom file, as the File.Exists check shows.
        ControlManager.instance.ResetToDefault();
        Assert.All(lean.bindings, b => Assert.Null(b.overridePath));
        Assert.False(File.Exists(SaveFile("controls_custom")));

        // Unknown actions or parts start no rebind.
        ControlManager.instance.RebindAction("Fly", null);
        ControlManager.instance.RebindAction("Lean", "sideways");
        Devices.Tap("<Keyboard>/k");
        Frames(5);
        Assert.All(lean.bindings, b => Assert.Null(b.overridePath));
        Assert.False(File.Exists(SaveFile("controls_custom")));
    }

    [Fact]
    public void VideoManagerDefaultsKeepsUnknownValuesAndStoresWithoutVolume()
    {
        var video = VideoManager.Instance;
        // Defaults before any change.
        Assert.Equal(("1920x1080 @60Hz", "High", true, true), (video.GetResolution(), video.GetQuality(), video.GetFullscreen(), video.GetVSync()));
        Assert.Equal(new[] { "1280x720 @60Hz", "1600x900 @60Hz", "1920x1080 @60Hz", "2560x1440 @60Hz" }, video.Resolutions);

        // Unknown quality names and unreadable resolutions are stored but change nothing, also after a load.
        video.SetQuality("Epic");
        video.SetResolution("big");
        video.SetVSync(false);
        // Only vsync is applied: the quality level stays 2, the width stays 1920, and vSyncCount
        // drops to 0.
        Assert.Equal((2, 1920, 0), (QualitySettings.GetQualityLevel(), UnityEngine.Screen.width, QualitySettings.vSyncCount));
        Assert.True(Saves("video", video.SaveVideoSettings));
        // After a new boot the stored names come back as set, while the applied settings still
        // match.
        Boot();
        video = VideoManager.Instance;
        Assert.Equal(("Epic", "big", false), (video.GetQuality(), video.GetResolution(), video.GetVSync()));
        Assert.Equal((2, 1920, 0), (QualitySettings.GetQualityLevel(), UnityEngine.Screen.width, QualitySettings.vSyncCount));

        // Without a volume the setters keep the value only.
        GameManager.instance.GetGlobalVolume().profile.TryGet<Bloom>(out var bloom);
        bool active = bloom.active;
        // With the private globalVolume field cleared, the setters store their value for the
        // getters but leave the profile's Bloom as it was.
        Serializer.Set(video, "globalVolume", null);
        video.SetBloom(!active);
        video.SetBrightness(0.3f);
        Assert.Equal((!active, 0.3f, active), (video.GetBloom(), video.GetBrightness(), bloom.active));
    }

    [Fact]
    public void FileManagerReportsMissingFilesAndPassesReadErrorsOn()
    {
        Frames(1);
        var file = new FileManager();
        // Serializer.Set fills private fields, making the target folder Deep/Slot1 under the data
        // folder.
        Serializer.Set(file, "relativePath", Path.Combine("Deep", "Slot1"));
        Serializer.Set(file, "fileName", "save");
        bool called = false;
        // A missing file ends the load with false and never calls the reader. Delete on it returns
        // false as well.
        var missing = file.LoadAsync(r => called = true);
        Assert.True(Wait(missing));
        Assert.False(missing.Result || called);
        Assert.False(file.Delete());

        // Saving creates the nested folders. Write(1) writes a 4-byte int.
        Assert.True(Wait(file.SaveAsync(w => w.Write(1))));
        Assert.True(File.Exists(Path.Combine(dataDir, "Deep", "Slot1", "save.ledzip")));
        // Reading 8 bytes from 4 faults the task, with EndOfStreamException as its inner
        // exception.
        var bad = file.LoadAsync(r => r.ReadInt64()); // the file holds 4 bytes
        Assert.True(Wait(bad));
        Assert.IsType<EndOfStreamException>(bad.Exception?.InnerException);
        // An exception thrown by the writer faults the save task the same way and keeps its
        // message.
        var failing = file.SaveAsync(w => throw new IOException("disk full"));
        Assert.True(Wait(failing));
        Assert.Equal("disk full", failing.Exception?.InnerException?.Message);
    }

    [Fact]
    public void FpsLowsNeed64SamplesAndForgetOldFrames()
    {
        FpsCounter Counter(int size)
        {
            var go = new GameObject("Fps");
            // A component on an inactive object runs Awake only once the object is activated, so
            // bufferSize is set before the counter first uses it.
            go.SetActive(false);
            var counter = go.AddComponent<FpsCounter>();
            Serializer.Set(counter, "bufferSize", size);
            go.SetActive(true);
            return counter;
        }
        var fps = Counter(100);
        var small = Counter(10); // raised to 32 slots: never 64 samples
        // 63 samples at 60 fps keep the lows at 0; the 64th sample makes them 60.
        Player.Run(63, 1f / 60f);
        Assert.Equal(0f, fps.OnePercentLowFps);
        Player.Run(1, 1f / 60f);
        Assert.Equal(60f, fps.OnePercentLowFps, 1);

        Player.Run(2, 0.1f); // 66 samples: the two slow ones fill the 1% and 0.1%
        Assert.Equal((10f, 10f), (System.MathF.Round(fps.OnePercentLowFps), System.MathF.Round(fps.PointOnePercentLowFps)));
        // 100 more samples fill the whole 100-slot ring, so the two 0.1 s frames are overwritten.
        Player.Run(100, 1f / 60f); // the 100-slot ring has forgotten them
        Assert.Equal(60f, fps.OnePercentLowFps, 1);

        float current = fps.CurrentFps;
        // A zero frame time is skipped, so CurrentFps keeps its value.
        Player.Step(0f);
        Assert.Equal(current, fps.CurrentFps);
        // ResetStats sets min to float.MaxValue and max to 0 but keeps the samples, so the 1% low
        // stays 60.
        fps.ResetStats();
        Assert.Equal((float.MaxValue, 0f), (fps.MinFps, fps.MaxFps));
        Assert.Equal(60f, fps.OnePercentLowFps, 1);
        // After 166 samples the small counter still reports 0.
        Assert.Equal(0f, small.OnePercentLowFps);
    }

    [Fact]
    public void NewerPopUpsAreNotHiddenByOlderTimers()
    {
        Frames(1);
        // After 120 frames a second dialog replaces the first, and the pop-up carries only the
        // error class. The 90 frames that follow outlast the first dialog's time, yet the second
        // stays and goes by itself within 200 frames.
        DialogSystem.instance.SendDialog("first", Dialog_Type.info);
        Pause(120);
        DialogSystem.instance.SendDialog("second", Dialog_Type.error);
        var popup = El<VisualElement>("Dialog");
        Assert.True(popup.ClassListContains("error") && !popup.ClassListContains("info"));
        Pause(90); // the first one's time is over
        Assert.Contains("Dialog: second", Screen);
        Assert.True(Until(() => !Screen.Contains("Dialog:"), 200));

        var dialogs = DialogSystem.instance;
        dialogs.ShowProgressDialog("A", "A done", "", "");
        // The hide of A is still running when B is shown. Once it completes, B is still on screen,
        // so the older hide does not close it.
        var hide = dialogs.HideProgressDialog(true);
        dialogs.ShowProgressDialog("B");
        Assert.True(Wait(hide));
        Assert.Contains("ProgressBar: B", Screen);
        // A max of 0 is taken as 1, so 5 of 1 is 500%, shown as 100%.
        dialogs.UpdateProgress(5, 0); // no max counts as 1
        Assert.Contains("ProgressBar: 100%", Screen);
        // -20 is shown as 0%.
        dialogs.UpdateProgressUI(-20);
        Assert.Contains("ProgressBar: 0%", Screen);
        dialogs.HideProgressDialog(false); // no cancel text: hides at once
        Assert.DoesNotContain("ProgressBar:", Screen);
    }

    [Fact]
    public void PoseSetsTheSpeedAndSprintScalesIt()
    {
        LoadLevel();
        UIManager.instance.CloseMenu();
        Physics(20);
        // Sprint multiplies the speed by 1.5 in each pose: 4 to 6, 2 to 3 and 1.5 to 2.25, each
        // checked within 0.05 m/s. Crouch with leftCtrl keeps the crouch speed of 1.5 rather than
        // halving it.
        foreach (var (expected, keys) in new[]
                 {
                     (4f, new[] { "<Keyboard>/w" }), (6f, new[] { "<Keyboard>/w", "<Keyboard>/leftShift" }),
                     (2f, new[] { "<Keyboard>/w", "<Keyboard>/leftCtrl" }),
                     (3f, new[] { "<Keyboard>/w", "<Keyboard>/leftCtrl", "<Keyboard>/leftShift" }),
                     (1.5f, new[] { "<Keyboard>/w", "<Keyboard>/c" }), (0.75f, new[] { "<Keyboard>/w", "<Keyboard>/z" }),
                     (2.25f, new[] { "<Keyboard>/w", "<Keyboard>/c", "<Keyboard>/leftShift" }),
                 })
            Assert.InRange(MetresPerSecond(keys), expected - 0.05f, expected + 0.05f);

        // Walk is not added while crouching.
        Assert.InRange(MetresPerSecond("<Keyboard>/w", "<Keyboard>/c", "<Keyboard>/leftCtrl"), 1.45f, 1.55f);
    }

    [Fact]
    public void LockAndFreeCursorStopTheirInputs()
    {
        LoadLevel();
        UIManager.instance.CloseMenu();
        Physics(20);
        var animator = Control.GetComponent<Animator>();
        var camY = PlayerT; // the yaw pivot

        // Holding Q leans to -1, and releasing it returns to 0.
        Devices.Press("<Keyboard>/q");
        Frames(20);
        Assert.Equal(-1f, animator.GetFloat("Lean"));
        Devices.Release("<Keyboard>/q");
        Frames(20);
        Assert.Equal(0f, animator.GetFloat("Lean"));

        // Alt frees the cursor and ignores looking while held.
        Devices.Press("<Keyboard>/leftAlt");
        // The cursor shows while Alt is held, and the 20-unit mouse delta leaves the yaw pivot
        // unturned.
        Assert.True(Cursor.visible);
        float yaw = camY.localEulerAngles.y;
        Devices.SetValue("<Mouse>/delta", 20, 0);
        Devices.SetValue("<Mouse>/delta", 0, 0);
        Assert.Equal(yaw, camY.localEulerAngles.y);
        Devices.Release("<Keyboard>/leftAlt");
        Assert.False(Cursor.visible);

        Devices.Press("<Keyboard>/w"); // released during the lock: it stops
        // The W release during the lock still stops the walk, so the speed is 0. Under the lock a
        // jump keeps the height, mouse motion keeps the yaw, and holding E leaves Lean at 0.
        GameManager.instance.Locked = true;
        Devices.Release("<Keyboard>/w");
        float y = PlayerT.position.y;
        Assert.Equal(0f, MetresPerSecond("<Keyboard>/w"));
        Devices.Tap("<Keyboard>/space");
        Physics(10);
        Assert.Equal(y, PlayerT.position.y, 3);
        Devices.SetValue("<Mouse>/delta", 20, 0);
        Assert.Equal(yaw, camY.localEulerAngles.y);
        Devices.Press("<Keyboard>/e");
        Frames(20);
        Assert.Equal(0f, animator.GetFloat("Lean"));
    }

    [Fact]
    public void CrouchDepthStaysWithinTheLayerWeight()
    {
        LoadLevel();
        UIManager.instance.CloseMenu();
        Physics(20);
        var animator = Control.GetComponent<Animator>();
        Devices.Press("<Keyboard>/c");
        Frames(20);
        // Crouching sets animator layer 1 to a weight above 0.01 and at most 1.
        Assert.InRange(animator.GetLayerWeight(1), 0.01f, 1f);
        float crouched = animator.GetLayerWeight(1);
        // One scroll notch up lowers the weight by exactly 0.1, and releasing C returns it to 0.
        Devices.SetValue("<Mouse>/scroll", 0, 1); // one notch up: one step less deep
        Devices.SetValue("<Mouse>/scroll", 0, 0);
        Frames(20);
        Assert.Equal(crouched - 0.1f, animator.GetLayerWeight(1), 3);
        Devices.Release("<Keyboard>/c");
        Frames(20);
        Assert.Equal(0f, animator.GetLayerWeight(1));
    }
}
