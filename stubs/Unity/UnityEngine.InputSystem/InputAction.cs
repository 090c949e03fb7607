// Stand-in for Unity's Input System (engine host): actions, bindings and callback contexts fed by Host.Devices.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public partial struct InputBinding
    {
        public string name, path, overridePath, action;
        public bool isComposite, isPartOfComposite;
        public string effectivePath => overridePath ?? path;

        /// <summary>
        /// Unity builds display names from the device's control layouts, but this stub uses only
        /// the path's last segment. It gives fixed short forms for five names and otherwise puts a
        /// space before each capital, so "&lt;Gamepad&gt;/buttonSouth" gives "Button South".
        /// </summary>
        public string ToDisplayString()
        {
            string p = effectivePath;
            if (isComposite || string.IsNullOrEmpty(p)) return name ?? p ?? "";
            string c = p.Substring(p.LastIndexOf('/') + 1).Trim('{', '}');
            switch (c)
            {
                case "leftButton": return "LMB";
                case "rightButton": return "RMB";
                case "middleButton": return "MMB";
                case "leftCtrl": return "Left Control";
                case "rightCtrl": return "Right Control";
            }
            var sb = new StringBuilder();
            for (int i = 0; i < c.Length; i++)
            {
                if (i > 0 && char.IsUpper(c[i])) sb.Append(' ');
                sb.Append(i == 0 ? char.ToUpperInvariant(c[i]) : c[i]);
            }
            return sb.ToString();
        }
    }

    public partial class InputAction
    {
        public string name, id;
        public InputActionType type;
        public InputActionMap actionMap { get; internal set; }
        internal InputBinding[] m_Bindings = new InputBinding[0];
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(m_Bindings);
        public bool enabled { get; private set; }
        public event Action<CallbackContext> started, performed, canceled;
        Vector2 m_Value;
        bool m_Active;

        public void Enable()
        {
            if (enabled) return;
            enabled = true; m_Value = new Vector2(0, 0); m_Active = false;
            Host.InputRuntime.live.Add(this);
        }

        public void Disable()
        {
            if (!enabled) return;
            Host.InputRuntime.live.Remove(this);
            if (m_Active) { m_Active = false; m_Value = new Vector2(0, 0); Fire(InputActionPhase.Canceled); }
            enabled = false;
        }

        /// <summary>
        /// Unity's ReadValue throws when TValue does not match the action's value type, but this
        /// stub converts any type. A float takes x, a bool is true for any non-zero vector, and any
        /// other type gives its default.
        /// </summary>
        internal static TValue Convert<TValue>(Vector2 v)
        {
            object o = default(TValue);
            if (typeof(TValue) == typeof(Vector2)) o = v;
            else if (typeof(TValue) == typeof(float)) o = v.x;
            else if (typeof(TValue) == typeof(bool)) o = v.x != 0 || v.y != 0;
            return (TValue)o;
        }

        internal bool Binds(string key)
        {
            foreach (var b in m_Bindings)
                if (!b.isComposite && Host.InputRuntime.Key(b.effectivePath) == key) return true;
            return false;
        }

        /// <summary>Re-reads the bound controls and fires the phase changes (force: the control was touched).</summary>
        internal void Refresh(bool force)
        {
            Vector2 v = Compute(), old = m_Value;
            m_Value = v;
            bool changed = v.x != old.x || v.y != old.y, on = v.x != 0 || v.y != 0;
            if (type == InputActionType.PassThrough) { if (force || changed) Fire(InputActionPhase.Performed); return; }
            if (on && !m_Active) { m_Active = true; Fire(InputActionPhase.Started); Fire(InputActionPhase.Performed); }
            else if (on && changed && type == InputActionType.Value) Fire(InputActionPhase.Performed);
            else if (!on && m_Active) { m_Active = false; Fire(InputActionPhase.Canceled); }
        }

        Vector2 Compute()
        {
            Vector2 best = new Vector2(0, 0);
            for (int i = 0; i < m_Bindings.Length; i++)
            {
                var b = m_Bindings[i];
                if (b.isPartOfComposite) continue;
                Vector2 v;
                if (!b.isComposite) v = Host.InputRuntime.Read(b.effectivePath);
                else
                {
                    var parts = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                    for (int j = i + 1; j < m_Bindings.Length && m_Bindings[j].isPartOfComposite; j++)
                    {
                        var pv = Host.InputRuntime.Read(m_Bindings[j].effectivePath);
                        float m = (float)Math.Sqrt(pv.x * pv.x + pv.y * pv.y);
                        parts[m_Bindings[j].name] = Math.Max(m, parts.GetValueOrDefault(m_Bindings[j].name));
                    }
                    float P(string n) => parts.GetValueOrDefault(n);
                    // Parameters in parentheses after the composite name, such as 2DVector's mode,
                    // are dropped here, while Unity applies them.
                    string kind = (b.path ?? "").Split('(')[0].Trim().ToLowerInvariant();
                    if (kind == "2dvector" || kind == "dpad")
                    {
                        float x = P("right") - P("left"), y = P("up") - P("down");
                        float len = (float)Math.Sqrt(x * x + y * y);
                        v = len > 1 ? new Vector2(x / len, y / len) : new Vector2(x, y);
                    }
                    else if (kind == "1daxis" || kind == "axis") v = new Vector2(Math.Clamp(P("positive") - P("negative"), -1f, 1f), 0);
                    else v = new Vector2(0, 0);
                }
                if (v.x * v.x + v.y * v.y > best.x * best.x + best.y * best.y) best = v;
            }
            return best;
        }

        void Fire(InputActionPhase p)
        {
            var ctx = new CallbackContext(this, p, m_Value);
            var handler = p == InputActionPhase.Started ? started : p == InputActionPhase.Performed ? performed : canceled;
            try { handler?.Invoke(ctx); }
            catch (Exception e) { Debug.LogError(e); }
        }

        public partial struct CallbackContext
        {
            readonly Vector2 m_Value;
            public InputAction action { get; }
            public InputActionPhase phase { get; }
            public bool performed => phase == InputActionPhase.Performed;
            public bool canceled => phase == InputActionPhase.Canceled;
            internal CallbackContext(InputAction a, InputActionPhase p, Vector2 v) { action = a; phase = p; m_Value = v; }
            public TValue ReadValue<TValue>() => Convert<TValue>(m_Value);
        }
    }
}
