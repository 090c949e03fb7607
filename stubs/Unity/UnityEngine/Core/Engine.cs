// Stand-in for Unity's engine statics (engine host): Time, Debug (to the console), Application, Screen, QualitySettings, Cursor and AsyncOperation.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static partial class Time
    {
        static float dt, udt, t, fixedDt = 0.02f;
        internal static bool inFixed;

        /// <summary>The frame's step; the fixed step inside FixedUpdate.</summary>
        public static float deltaTime => inFixed ? fixedDt : dt;
        public static float unscaledDeltaTime => udt;
        /// <summary>
        /// Always the frame clock, even inside FixedUpdate, whereas Unity returns fixedTime there.
        /// </summary>
        public static float time => t;
        public static float fixedDeltaTime { get => fixedDt; set => fixedDt = value; }
        public static int frameCount { get; private set; }

        internal static void Reset() { frameCount = 0; dt = udt = t = 0f; fixedDt = 0.02f; inFixed = false; }
        internal static void BeginFrame(float step) { frameCount++; udt = step; dt = step; t += dt; }
    }

    public static partial class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    public static partial class Application
    {
        /// <summary>$GAME_DATA_DIR, else ./userdata; created on first use.</summary>
        public static string persistentDataPath
        {
            get
            {
                var p = Environment.GetEnvironmentVariable("GAME_DATA_DIR");
                p = Path.GetFullPath(string.IsNullOrEmpty(p) ? "userdata" : p);
                Directory.CreateDirectory(p);
                return p;
            }
        }
    }

    public partial struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
        public override string ToString() => value.ToString(CultureInfo.InvariantCulture);
    }

    public partial struct Resolution
    {
        public int width, height;
        public RefreshRate refreshRateRatio;
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio}Hz";
    }

    /// <summary>A 1920x1080 display with a few modes; SetResolution changes what is reported.</summary>
    public static partial class Screen
    {
        static Resolution R(int w, int h) => new Resolution { width = w, height = h, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; } = true;
        /// <summary>
        /// Reports the size last given to SetResolution, whereas Unity's currentResolution in
        /// windowed mode is the desktop's resolution.
        /// </summary>
        public static Resolution currentResolution => R(width, height);
        public static Resolution[] resolutions => new[] { R(1280, 720), R(1600, 900), R(1920, 1080), R(2560, 1440) };
        /// <summary>
        /// The new size is reported at once here, whereas Unity applies it when the current frame
        /// ends.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; fullScreen = fullscreen; }
        internal static void Reset() { width = 1920; height = 1080; fullScreen = true; }
    }

    public static partial class QualitySettings
    {
        static readonly string[] levels = { "Low", "Medium", "High", "Ultra" };
        static int level = 2;
        public static string[] names => (string[])levels.Clone();
        public static int GetQualityLevel() => level;
        /// <summary>
        /// applyExpensiveChanges is ignored here, whereas Unity uses it to decide whether expensive
        /// changes such as anti-aliasing are applied.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) { if (index >= 0 && index < levels.Length) level = index; }
        public static int vSyncCount { get; set; } = 1;
        internal static void Reset() { level = 2; vSyncCount = 1; }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static partial class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        internal static void Reset() { visible = true; lockState = CursorLockMode.None; }
    }

    /// <summary>Advanced by the player each frame; awaitable (continues on the main thread when done).</summary>
    public partial class AsyncOperation
    {
        internal Action<AsyncOperation> tick;
        List<Action> waiters;

        public bool isDone { get; private set; }
        public float progress { get; internal set; }

        internal void Complete()
        {
            progress = 1f;
            isDone = true;
            var w = waiters;
            waiters = null;
            if (w != null) foreach (var a in w) a();
        }

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly partial struct Awaiter : INotifyCompletion
        {
            readonly AsyncOperation op;
            public Awaiter(AsyncOperation op) { this.op = op; }
            public bool IsCompleted => op.isDone;
            public void OnCompleted(Action continuation)
            {
                if (op.isDone) continuation();
                else (op.waiters ??= new List<Action>()).Add(continuation);
            }
            public void GetResult() { }
        }
    }
}
