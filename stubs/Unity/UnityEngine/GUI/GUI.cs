// Stand-in for Unity's immediate-mode GUI (engine host): OnGUI labels are recorded for the screen text; gizmos draw nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
        public string text;
        public GUIContent(string text = "") { this.text = text; }
    }

    public static partial class GUI
    {
        /// <summary>
        /// Box and GUILayout.Label only append their text here and draw nothing, unlike Unity;
        /// empty Box text is skipped.
        /// </summary>
        internal static readonly List<string> labels = new List<string>();
        public static void Box(Rect position, GUIContent content) { if (!string.IsNullOrEmpty(content?.text)) labels.Add(content.text); }
    }

    public static partial class GUILayout
    {
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void Label(string text) => GUI.labels.Add(text);
    }

    public static partial class Gizmos
    {
        public static Color color { get; set; }
        public static Matrix4x4 matrix { get; set; }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }
}
