// Stand-in for Unity's Input System runtime (engine host): device control state, the enabled actions, the pending interactive rebind.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Host
{
    public static partial class InputRuntime
    {
        internal static readonly Dictionary<string, Vector2> controls = new Dictionary<string, Vector2>();
        internal static readonly List<InputAction> live = new List<InputAction>();
        internal static InputActionRebindingExtensions.RebindingOperation pendingRebind;

        public static void Reset()
        {
            controls.Clear();
            live.Clear();
            pendingRebind = null;
        }

        /// <summary>Normalised control path: lower case, a Pointer binding reads the mouse.</summary>
        internal static string Key(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            string k = path.Trim().ToLowerInvariant();
            return k.StartsWith("<pointer>/") ? "<mouse>/" + k.Substring(10) : k;
        }

        internal static Vector2 Read(string path) => controls.TryGetValue(Key(path), out var v) ? v : new Vector2(0, 0);

        internal static void Set(string path, Vector2 v, bool press)
        {
            string key = Key(path);
            controls[key] = v;
            foreach (var a in live.ToArray())
                if (a.enabled && a.Binds(key)) a.Refresh(true);
            // An exception in the completion callback is logged and the game goes on, as in Unity.
            if (press && pendingRebind != null)
                try { pendingRebind.Complete(path); }
                catch (Exception e) { Debug.LogException(e); }
        }
    }
}
