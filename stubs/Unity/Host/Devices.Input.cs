// Stand-in for the engine's input devices (engine host): press/release buttons and set value controls by control path, e.g. "<Keyboard>/tab", "<Mouse>/delta"; the left mouse button also presses the UI at the pointer.
using UnityEngine;

namespace Host
{
    public static partial class Devices
    {
        // As Unity's UI input module, the left mouse button gives UI Toolkit a pointer down/up at the pointer, after the actions.
        public static void Press(string controlPath)
        {
            InputRuntime.Set(controlPath, new Vector2(1, 0), true);
            if (InputRuntime.Key(controlPath) == "<mouse>/leftbutton") PointerDownOn(PointerPicked);
        }

        public static void Release(string controlPath)
        {
            InputRuntime.Set(controlPath, new Vector2(0, 0), false);
            if (InputRuntime.Key(controlPath) == "<mouse>/leftbutton") PointerUpOn(PointerPicked);
        }

        public static void Tap(string controlPath) { Press(controlPath); Release(controlPath); }
        public static void SetValue(string controlPath, float x, float y = 0) => InputRuntime.Set(controlPath, new Vector2(x, y), false);
    }
}
