// Stand-in for Unity's Input System (engine host): PlayerInput in "Invoke Unity Events" mode, forwarding each action's phases to its ActionEvent.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.InputSystem
{
    public partial class PlayerInput : MonoBehaviour
    {
        [SerializeField] private InputActionAsset m_Actions;
        private readonly List<ActionEvent> m_Events = new List<ActionEvent>();
        private InputActionAsset m_Wired;

        public InputActionAsset actions
        {
            get => m_Actions;
            set { var on = m_Wired != null; Unwire(); m_Actions = value; if (on) Wire(); }
        }

        /// <summary>Host-only: the event of an action ("Action" or "Map/Action"), created on first use; wire it with AddListener.</summary>
        public ActionEvent GetEvent(string actionName)
        {
            var e = m_Events.Find(x => string.Equals(x.actionName, actionName, StringComparison.OrdinalIgnoreCase));
            if (e == null) m_Events.Add(e = new ActionEvent(actionName));
            return e;
        }

        private void OnEnable() => Wire();
        private void OnDisable() => Unwire();

        void Wire()
        {
            if (m_Actions == null || m_Wired != null) return;
            m_Wired = m_Actions;
            foreach (var a in m_Wired.AllActions()) { a.started += Forward; a.performed += Forward; a.canceled += Forward; }
            // Every map of the asset is enabled here, whereas Unity's PlayerInput enables only its
            // default action map when one is set.
            m_Wired.Enable();
        }

        void Unwire()
        {
            if (m_Wired == null) return;
            m_Wired.Disable();
            foreach (var a in m_Wired.AllActions()) { a.started -= Forward; a.performed -= Forward; a.canceled -= Forward; }
            m_Wired = null;
        }

        void Forward(InputAction.CallbackContext ctx)
        {
            var a = ctx.action;
            foreach (var e in m_Events.ToArray())
                if (string.Equals(e.actionName, a.name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(e.actionName, a.actionMap?.name + "/" + a.name, StringComparison.OrdinalIgnoreCase))
                    e.Invoke(ctx);
        }

        [Serializable]
        public partial class ActionEvent : UnityEvent<InputAction.CallbackContext>
        {
            public string actionName { get; }
            public ActionEvent(string actionName) { this.actionName = actionName; }
        }
    }
}
