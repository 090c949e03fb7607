// Stand-in for Unity's GameObject (engine host): components, activation through the hierarchy, layer and scene.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public partial class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal readonly Transform tr;
        internal bool activeSelfField = true;
        internal SceneData sceneData;

        /// <summary>
        /// Any int is kept here, whereas Unity accepts only layers 0 to 31 and logs an error
        /// otherwise.
        /// </summary>
        public int layer { get; set; }

        public GameObject(string name)
        {
            this.name = name;
            sceneData = Runtime.creating;
            Runtime.objects.Add(this);
            tr = new Transform();
            Runtime.Attach(this, tr);
        }

        internal GameObject Alive() => m_Destroyed ? throw new MissingReferenceException("The GameObject has been m_Destroyed but you are still trying to access it.") : this;

        public Transform transform => Alive().tr;
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => !m_Destroyed && activeSelfField && (tr.m_Parent is null || tr.m_Parent.m_Go.activeInHierarchy);
        internal SceneData SceneOf() => tr.m_Parent is null ? sceneData : tr.m_Parent.m_Go.SceneOf();
        public Scene scene => new Scene(SceneOf());

        public void SetActive(bool value)
        {
            // A destroyed object returns silently here, whereas Unity throws
            // MissingReferenceException.
            if (m_Destroyed || activeSelfField == value) return;
            activeSelfField = value;
            Runtime.RefreshTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            Alive();
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (r.m_Type0 != null && GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(componentType, true);
            Runtime.Attach(this, c);
            Runtime.FillSerialized(c);
            Runtime.Refresh(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in comps) if (!c.m_Destroyed && c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in comps) if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => comps.FindAll(c => !c.m_Destroyed && c is T).ConvertAll(c => (T)(object)c).ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(GameObject g, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            foreach (var c in g.comps) if (!c.m_Destroyed && c is T t) list.Add(t);
            foreach (var ch in g.tr.m_Children) Collect(ch.m_Go, includeInactive, list);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var g = this; g != null; g = g.tr.m_Parent?.m_Go)
                if (includeInactive || g.activeInHierarchy)
                {
                    var c = g.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }
    }
}
