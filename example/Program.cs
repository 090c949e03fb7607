// The short host program: boots the stand-in player with the game's Bootstrap, steps frames in real
// time while idle and feeds typed device lines from stdin. The game's log goes to stdout.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Host;

static class Program
{
    const float Dt = 1f / 60f;

    static void Main()
    {
        // Stdin is read on a background thread so the main loop can keep stepping frames while no
        // line arrives; CompleteAdding at end of input lets the loop end once the queue is
        // drained.
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        Bootstrap.Boot();
        while (true)
        {
            // Waits at most one frame's time for a line and steps the game by Dt on a timeout, so
            // frames advance only while input is idle and a burst of lines runs with no frames
            // between them.
            if (!lines.TryTake(out var line, TimeSpan.FromSeconds(Dt)))
            {
                if (lines.IsCompleted) return;
                Player.Step(Dt);
                continue;
            }
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            // Invariant culture makes "0.5" parse the same way on any locale; Rest joins the words
            // from index i with single spaces, so element and option names may contain spaces.
            float F(int i) => float.Parse(parts[i], CultureInfo.InvariantCulture);
            string Rest(int i) => string.Join(" ", parts.Skip(i));
            switch (parts[0])
            {
                case "press": Devices.Press(parts[1]); break;
                case "release": Devices.Release(parts[1]); break;
                case "tap": Devices.Tap(parts[1]); break;
                // A missing fourth word gives a second value of 0.
                case "value": Devices.SetValue(parts[1], F(2), parts.Length > 3 ? F(3) : 0f); break;
                case "point": Devices.Point(F(1), F(2)); break;
                case "click": if (!Devices.Click(Rest(1))) Console.WriteLine($"no element '{Rest(1)}' on screen"); break;
                case "set": if (!Devices.Set(parts[1], Rest(2))) Console.WriteLine($"no slider or dropdown '{parts[1]}' on screen taking '{Rest(2)}'"); break;
                // Seconds become frames by truncation: "wait 2" runs 120 frames of 1/60 s, and
                // because the condition never holds, all of them run.
                case "wait": Player.RunUntil(() => false, (int)(F(1) / Dt), Dt); break;
                case "frames": Player.Run(int.Parse(parts[1]), Dt); break;
                case "screen": Console.WriteLine(ScreenText.Dump()); break;
                case "menu": ContextMenu(parts[1], Rest(2)); break;
                case "quit": return;
                default: Console.WriteLine($"unknown line: {line}"); break;
            }
        }
    }

    /// <summary>The editor's component context menu: runs the [ContextMenu] item on the named object.</summary>
    static void ContextMenu(string objectName, string item)
    {
        // Inactive objects are searched too; the first behaviour on an object of that name with a
        // matching [ContextMenu] method runs, and any later ones are skipped.
        foreach (var behaviour in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (behaviour.gameObject.name != objectName) continue;
            var method = behaviour.GetType()
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.GetCustomAttribute<UnityEngine.ContextMenu>()?.menuItem == item);
            if (method == null) continue;
            method.Invoke(behaviour, null);
            return;
        }
        Console.WriteLine($"no context menu '{item}' on '{objectName}'");
    }
}
