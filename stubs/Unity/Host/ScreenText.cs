// Stand-in for Unity's screen (engine host): a text dump of what is shown: visible UI documents' texts and OnGUI labels.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Host
{
    public static partial class ScreenText
    {
        public static void Reset()
        {
            GUI.labels.Clear();
            Panel.Reset();
            Devices.ResetPointer();
        }

        public static void BeginGui() => GUI.labels.Clear();

        // One line per text: "<document GameObject>: <text>", then "OnGUI: <label>".
        // Documents moved into another document's tree show under that document.
        public static string Dump()
        {
            var lines = new List<string>();
            foreach (var doc in Player.Components<UIDocument>())
            {
                var root = doc.rootVisualElement;
                if (root != null && root.parent == Panel.Shared.visualTree) root.DumpInto(lines, doc.gameObject.name + ": ");
            }
            foreach (var l in GUI.labels) lines.Add("OnGUI: " + l);
            return string.Join("\n", lines);
        }
    }
}
