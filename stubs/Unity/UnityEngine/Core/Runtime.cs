// Stand-in for Unity's object runtime (engine host): the m_Live objects, lifecycle messages by name, deferred destroys, serialized-field defaults and cloning.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static partial class Runtime
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<(Object obj, float at)> destroys = new List<(Object, float)>();
        internal static readonly List<(MonoBehaviour mb, string method, float at)> invokes = new List<(MonoBehaviour, string, float)>();
        internal static SceneData creating;
        static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>Drops every object of a previous boot without messages (they compare == null after).</summary>
        internal static void Reset()
        {
            foreach (var c in components) c.m_Destroyed = true;
            foreach (var g in objects) g.m_Destroyed = true;
            components.Clear(); objects.Clear(); destroys.Clear(); invokes.Clear();
        }

        internal static void Attach(GameObject go, Component c)
        {
            c.m_Go = go;
            go.comps.Add(c);
            components.Add(c);
        }

        // ---------- messages ----------
        static MethodInfo Method(Type type, string name, int argc)
        {
            if (methods.TryGetValue((type, name, argc), out var m)) return m;
            for (int pass = 0; pass < 2 && m == null; pass++)
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethods(Fields).FirstOrDefault(x => x.Name == name && !x.IsGenericMethodDefinition
                        && x.GetParameters().Length == (pass == 0 ? argc : 0));
            return methods[(type, name, argc)] = m;
        }

        internal static void Send(Component c, string message, object[] args = null)
        {
            if (!(c is MonoBehaviour) || c.m_Destroyed) return;
            var m = Method(c.GetType(), message, args?.Length ?? 0);
            if (m == null) return;
            try { m.Invoke(c, m.GetParameters().Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        /// <summary>Awake on first activation, then OnEnable/OnDisable when active-and-enabled changes.</summary>
        internal static void Refresh(Component c)
        {
            if (c.m_Destroyed) return;
            bool active = c.m_Go.activeInHierarchy;
            if (active && !c.m_Awoken)
            {
                c.m_Awoken = true;
                Send(c, "Awake");
                if (c.m_Destroyed) return;
            }
            bool want = c.m_Go.activeInHierarchy && (!(c is Behaviour b) || b.m_Enabled);
            if (want == c.m_Live) return;
            c.m_Live = want;
            Send(c, want ? "OnEnable" : "OnDisable");
        }

        /// <summary>Activation wakes a parent before its children; deactivation disables the children first, so their OnDisable still finds the parent intact.</summary>
        internal static void RefreshTree(GameObject g)
        {
            bool active = g.activeInHierarchy;
            if (active) foreach (var c in g.comps.ToArray()) Refresh(c);
            foreach (var ch in g.tr.m_Children.ToArray()) RefreshTree(ch.m_Go);
            if (!active) foreach (var c in g.comps.ToArray()) Refresh(c);
        }

        static int Order(Type t)
        {
            if (!orders.TryGetValue(t, out var o))
                orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        static MonoBehaviour[] Behaviours() =>
            components.OfType<MonoBehaviour>().OrderBy(c => Order(c.GetType())).ToArray();

        internal static void RunStarts()
        {
            foreach (var c in Behaviours())
                if (c.m_Live && !c.m_Started && !c.m_Destroyed) { c.m_Started = true; Send(c, "Start"); }
        }

        internal static void Call(string message)
        {
            foreach (var c in Behaviours())
                if (c.m_Live && c.m_Started && !c.m_Destroyed) Send(c, message);
        }

        internal static void RunInvokes()
        {
            var due = invokes.FindAll(i => i.at <= Time.time);
            invokes.RemoveAll(i => i.at <= Time.time);
            foreach (var i in due) Send(i.mb, i.method);
        }

        // ---------- destroy ----------
        internal static void ProcessDestroys()
        {
            while (true)
            {
                var due = destroys.FindAll(d => d.at <= Time.time);
                if (due.Count == 0) break;
                destroys.RemoveAll(d => d.at <= Time.time);
                foreach (var d in due) DestroyNow(d.obj);
            }
            components.RemoveAll(c => c.m_Destroyed);
            objects.RemoveAll(g => g.m_Destroyed);
        }

        /// <summary>
        /// A Transform passed in is skipped without a message here, whereas Unity logs an error
        /// that destroying the transform component is not permitted.
        /// </summary>
        internal static void DestroyNow(Object o)
        {
            if (Object.Dead(o)) return;
            if (o is GameObject g)
            {
                var all = new List<GameObject>();
                Gather(g, all);
                foreach (var x in all) foreach (var c in x.comps.ToArray())
                    if (c.m_Live) { c.m_Live = false; Send(c, "OnDisable"); }
                foreach (var x in all) foreach (var c in x.comps.ToArray())
                    if (c.m_Awoken) Send(c, "OnDestroy");
                g.tr.m_Parent?.m_Children.Remove(g.tr);
                foreach (var x in all)
                {
                    x.m_Destroyed = true;
                    foreach (var c in x.comps) c.m_Destroyed = true;
                }
            }
            else if (o is Transform) { }
            else if (o is Component c)
            {
                if (c.m_Live) { c.m_Live = false; Send(c, "OnDisable"); }
                if (c.m_Awoken) Send(c, "OnDestroy");
                c.m_Destroyed = true;
                c.m_Go.comps.Remove(c);
            }
            else o.m_Destroyed = true;
        }

        static void Gather(GameObject g, List<GameObject> all)
        {
            all.Add(g);
            foreach (var ch in g.tr.m_Children) Gather(ch.m_Go, all);
        }

        // ---------- find ----------
        internal static IEnumerable<T> Find<T>(bool includeInactive) where T : Object
        {
            foreach (var g in objects.ToArray())
                if (!g.m_Destroyed && g is T t && (includeInactive || g.activeInHierarchy)) yield return t;
            foreach (var c in components.ToArray())
                if (!c.m_Destroyed && c is T t && (includeInactive || c.m_Go.activeInHierarchy)) yield return t;
        }

        // ---------- serialized fields ----------
        static bool IsBase(Type t) => t == typeof(object) || t == typeof(Object) || t == typeof(Component)
            || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject);

        internal static bool Serialized(FieldInfo f) => !f.IsStatic && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false)
            && (f.IsPublic || f.IsDefined(typeof(SerializeField), true));

        static bool SerializableClass(Type t) => t.IsClass && !t.IsAbstract && t != typeof(string)
            && !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t)
            && t.IsDefined(typeof(SerializableAttribute), false)
            && t.Assembly != typeof(object).Assembly && !(t.Namespace ?? "").StartsWith("System");

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static object New(Type t) => t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
            ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);

        /// <summary>What Unity's serializer does: serialized strings, arrays, lists, UnityEvents and [Serializable] classes are never null.</summary>
        internal static void FillSerialized(object o, int depth = 0)
        {
            // Fields nested deeper than 7 levels are left null here, while Unity's serializer goes
            // down to a depth of 10.
            if (depth > 7) return;
            for (var t = o.GetType(); t != null && !IsBase(t); t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                {
                    if (!Serialized(f)) continue;
                    var ft = f.FieldType;
                    var v = f.GetValue(o);
                    if (v == null)
                    {
                        if (ft == typeof(string)) v = "";
                        else if (ft.IsArray) v = Array.CreateInstance(ft.GetElementType(), 0);
                        else if (ft.IsAbstract || ft.IsInterface) continue;
                        else if (IsList(ft) || typeof(UnityEventBase).IsAssignableFrom(ft) || SerializableClass(ft)) v = New(ft);
                        else continue;
                        f.SetValue(o, v);
                    }
                    if (SerializableClass(v.GetType()) && !(v is UnityEventBase)) FillSerialized(v, depth + 1);
                }
        }

        // ---------- instantiate ----------
        internal static T Clone<T>(T original, Transform parent, bool place, Vector3 pos, Quaternion rot) where T : Object
        {
            if (Object.Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(original is GameObject) && !(original is Component))
            {
                // Other objects, such as a ScriptableObject, get a shallow memberwise copy that
                // shares its lists, arrays and nested objects with the original and gets no Awake
                // or OnEnable, whereas Unity copies the serialized data and calls those messages.
                var copy = original.CloneRaw();
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var src = original as GameObject ?? ((Component)(Object)original).m_Go;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = CopyTree(src, map, null);
            root.name = src.name + "(Clone)";
            var rt = root.tr;
            if (parent is null) { rt.localPosition = src.tr.position; rt.localRotation = src.tr.rotation; rt.localScale = src.tr.lossyScale; }
            else { rt.m_Parent = parent; parent.m_Children.Add(rt); }
            if (place) { rt.position = pos; rt.rotation = rot; }
            foreach (var k in map.Values)
                if (k is Component c && !(c is Transform)) Remap(c, map, 0);
            root.activeSelfField = src.activeSelfField;
            RefreshTree(root);
            return (T)map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map, Transform parent)
        {
            var g = new GameObject(src.name) { layer = src.layer, activeSelfField = parent is not null && src.activeSelfField };
            map[src] = g;
            map[src.tr] = g.tr;
            g.tr.localPosition = src.tr.localPosition;
            g.tr.localRotation = src.tr.localRotation;
            g.tr.localScale = src.tr.localScale;
            if (parent is not null) { g.tr.m_Parent = parent; parent.m_Children.Add(g.tr); }
            foreach (var c in src.comps)
            {
                if (c is Transform || c.m_Destroyed) continue;
                // Every field, non-serialized ones too, keeps the original's value, whereas Unity
                // copies only serialized fields and gives the others their initial values.
                var k = (Component)c.CloneRaw();
                k.m_Awoken = k.m_Live = k.m_Started = false;
                Attach(g, k);
                map[c] = k;
            }
            foreach (var ch in src.tr.m_Children) CopyTree(ch.m_Go, map, g.tr);
            return g;
        }

        /// <summary>Fields are copied memberwise; references into the cloned hierarchy point to the clones; serialized lists, arrays, classes and events are copied.</summary>
        static void Remap(object o, Dictionary<Object, Object> map, int depth)
        {
            for (var t = o.GetType(); t != null && !IsBase(t); t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                {
                    if (f.IsLiteral || f.IsStatic) continue;
                    var v = f.GetValue(o);
                    var n = Copy(v, Serialized(f), map, depth);
                    if (!ReferenceEquals(v, n)) f.SetValue(o, n);
                }
        }

        static object Copy(object v, bool serialized, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object uo) return map.TryGetValue(uo, out var m) ? m : v;
            if (!serialized || depth > 7) return v;
            if (v is UnityEventBase ev) return ev.CloneEvent(o => o is Object x && map.TryGetValue(x, out var y) ? y : o);
            if (v is Array a)
            {
                var b = (Array)a.Clone();
                if (!a.GetType().GetElementType().IsPrimitive)
                    for (int i = 0; i < a.Length; i++) b.SetValue(Copy(a.GetValue(i), true, map, depth + 1), i);
                return b;
            }
            if (IsList(v.GetType()))
            {
                var l = (IList)Activator.CreateInstance(v.GetType());
                foreach (var x in (IList)v) l.Add(Copy(x, true, map, depth + 1));
                return l;
            }
            if (SerializableClass(v.GetType()))
            {
                var c = MemberwiseCloneOf(v);
                Remap(c, map, depth + 1);
                return c;
            }
            return v;
        }

        static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static object MemberwiseCloneOf(object v) => memberwiseClone.Invoke(v, null);
    }
}
