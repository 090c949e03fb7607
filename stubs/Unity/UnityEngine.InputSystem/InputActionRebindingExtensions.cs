// Stand-in for Unity's Input System (engine host): binding overrides and interactive rebinding completed by the next Host.Devices.Press.
using System;

namespace UnityEngine.InputSystem
{
    public static partial class InputActionRebindingExtensions
    {
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            action.m_Bindings[bindingIndex].overridePath = path;
        }

        public static void RemoveAllBindingOverrides(this InputActionAsset asset)
        {
            foreach (var a in asset.AllActions())
                for (int i = 0; i < a.m_Bindings.Length; i++) a.m_Bindings[i].overridePath = null;
        }

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1)
            => new RebindingOperation { action = action, m_Index = bindingIndex };

        public partial class RebindingOperation : IDisposable
        {
            public InputAction action { get; internal set; }
            internal int m_Index;
            Action<RebindingOperation> m_OnComplete;

            public RebindingOperation WithTargetBinding(int bindingIndex) { m_Index = bindingIndex; return this; }
            public RebindingOperation OnComplete(Action<RebindingOperation> callback) { m_OnComplete = callback; return this; }
            /// <summary>
            /// Unity throws when Start is called while the action is enabled, but this stub does
            /// not check, and a new Start replaces any rebind already waiting.
            /// </summary>
            public RebindingOperation Start() { Host.InputRuntime.pendingRebind = this; return this; }
            public void Dispose() { if (Host.InputRuntime.pendingRebind == this) Host.InputRuntime.pendingRebind = null; }

            internal void Complete(string controlPath)
            {
                Host.InputRuntime.pendingRebind = null;
                if (m_Index >= 0 && m_Index < action.m_Bindings.Length) action.ApplyBindingOverride(m_Index, controlPath);
                m_OnComplete?.Invoke(this);
            }
        }
    }
}
