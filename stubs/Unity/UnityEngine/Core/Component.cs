// Stand-in for Unity's components (engine host): Component, Behaviour (enabled), MonoBehaviour (messages, Invoke), ScriptableObject, Animator.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject m_Go;
        internal bool m_Awoken, m_Live, m_Started;

        public GameObject gameObject => m_Destroyed ? throw new MissingReferenceException($"The object of type '{GetType().Name}' has been m_Destroyed but you are still trying to access it.") : m_Go;
        public Transform transform => gameObject?.transform;
        internal override string GetName() => m_Go?.name;
        internal override void SetName(string value) { if (m_Go != null) m_Go.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_Go != null) Runtime.Refresh(this);
            }
        }
    }

    /// <summary>Player messages (Awake, OnEnable, Start, Update, ...) are found by name on subclasses, private too.</summary>
    public partial class MonoBehaviour : Behaviour
    {
        /// <summary>Calls the method by name after time seconds of game time.</summary>
        public void Invoke(string methodName, float time) => Runtime.invokes.Add((this, methodName, Time.time + time));
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            // No Awake or OnEnable is sent to the new object here, whereas Unity calls both on a
            // ScriptableObject made by CreateInstance.
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Runtime.FillSerialized(so);
            return so;
        }
    }

    /// <summary>No animation plays; the parameters and layer weights the game sets are kept.</summary>
    public partial class Animator : Behaviour
    {
        readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public void SetLayerWeight(int layerIndex, float weight) => layerWeights[layerIndex] = weight;
        /// <summary>
        /// A weight set for layer 0 is stored and returned here, whereas Unity keeps the base
        /// layer's weight at 1.
        /// </summary>
        public float GetLayerWeight(int layerIndex) => layerWeights.TryGetValue(layerIndex, out var w) ? w : layerIndex == 0 ? 1f : 0f;
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out var v) ? v : 0f;
    }
}
