using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the player with Bootstrap exactly as the example host does, with its own save folder,
/// and waits until start-up has reached the main menu.
/// </summary>
public abstract class GameTest : IDisposable
{
    protected readonly string dataDir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));

    protected GameTest()
    {
        Environment.SetEnvironmentVariable("GAME_DATA_DIR", dataDir);
        Boot();
    }

    /// <summary>Boots (again) on the same save folder, as a next start of the game.</summary>
    protected void Boot()
    {
        Bootstrap.Boot();
        RefreshSceneCaches();
        Assert.True(Until(() => GameManager.instance != null && GameManager.instance.IsMainMenu()
            && UnityEngine.Object.FindFirstObjectByType<OnStartUp>() == null), "start-up did not reach the main menu");
    }

    /// <summary>
    /// Each boot stands for a new start of the game, but the process stays: static readonly caches
    /// of scene objects (InspectorExtension, VisibilityCheckExtension) read in an earlier boot would
    /// still hold that boot's destroyed objects, so they are pointed at this boot's objects.
    /// </summary>
    private static void RefreshSceneCaches()
    {
        const BindingFlags statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        foreach (var type in typeof(Bootstrap).Assembly.GetTypes())
        foreach (var field in type.GetFields(statics))
        {
            if (!field.IsInitOnly || !typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType)) continue;
            if (field.GetValue(null) is not UnityEngine.Object cached || cached) continue;
            var find = typeof(UnityEngine.Object).GetMethod(nameof(UnityEngine.Object.FindFirstObjectByType), Type.EmptyTypes)
                .MakeGenericMethod(field.FieldType);
            var store = new DynamicMethod("Store", null, new[] { typeof(object) }, typeof(GameTest).Module, true);
            var il = store.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Castclass, field.FieldType);
            il.Emit(OpCodes.Stsfld, field);
            il.Emit(OpCodes.Ret);
            store.Invoke(null, new[] { find.Invoke(null, null) });
        }
    }

    protected string SaveFile(string name) => Path.Combine(dataDir, "Saves", name + ".ledzip");

    /// <summary>Runs the change, then waits until it has rewritten the save file and the writer let go of it.</summary>
    protected bool Saves(string name, Action change)
    {
        string path = SaveFile(name);
        var before = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        change();
        bool done = Until(() =>
        {
            if (!File.Exists(path) || File.GetLastWriteTimeUtc(path) == before) return false;
            try { using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None); return f.Length > 0; }
            catch (IOException) { return false; }
        });
        Frames(2);
        return done;
    }

    protected static void Frames(int n) => Player.Run(n);

    /// <summary>Steps frames (paced in real time, so Task.Delay can pass) until the condition holds.</summary>
    protected static bool Until(Func<bool> condition, int maxFrames = 900) => Player.RunUntil(condition, maxFrames);

    /// <summary>Loads the level through LevelManager and waits until it and its SubScene are ready.</summary>
    protected static void LoadLevel()
    {
        bool done = false;
        LevelManager.instance.LoadLevel(Bootstrap.LevelName, () => done = true);
        Assert.True(Until(() => done), "level did not load");
    }

    public void Dispose()
    {
        try { Directory.Delete(dataDir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
