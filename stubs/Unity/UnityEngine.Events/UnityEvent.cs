// Stand-in for Unity's UnityEvents (engine host): persistent listeners (wired by the start, as the scene was) and runtime listeners, invoked in that order.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    [Serializable]
    public abstract partial class UnityEventBase
    {
        List<Delegate> persistent, runtime;

        public int GetPersistentEventCount() => persistent?.Count ?? 0;

        /// <summary>Host-only: a listener as the editor's scene wired it (static arguments captured in the lambda).</summary>
        public void AddPersistentListener(Action call) => AddPersistent(call);
        protected void AddPersistent(Delegate call) { if (call != null) (persistent ??= new List<Delegate>()).Add(call); }
        protected void AddCall(Delegate call) { if (call != null) (runtime ??= new List<Delegate>()).Add(call); }

        protected Delegate[] Calls()
        {
            var all = new List<Delegate>();
            if (persistent != null) all.AddRange(persistent);
            if (runtime != null) all.AddRange(runtime);
            return all.ToArray();
        }

        /// <summary>Instantiate's copy: persistent listeners stay, aimed at the clone's objects where their target was cloned; runtime listeners do not.</summary>
        internal UnityEventBase CloneEvent(Func<object, object> remap)
        {
            var c = (UnityEventBase)MemberwiseClone();
            c.persistent = persistent?.ConvertAll(d => d.Target is Object o && remap(o) is object t && !ReferenceEquals(t, o)
                ? Delegate.CreateDelegate(d.GetType(), t, d.Method) : d);
            c.runtime = null;
            return c;
        }
    }

    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call);
        public void Invoke()
        {
            foreach (var d in Calls())
                if (d is UnityAction u) u(); else ((Action)d)();
        }
    }

    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        public void AddPersistentListener(Action<T0> call) => AddPersistent(call);
        public void Invoke(T0 arg0)
        {
            foreach (var d in Calls())
                if (d is Action<T0> a) a(arg0); else ((Action)d)();
        }
    }

    [Serializable]
    public partial class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => AddCall(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2)
        {
            foreach (var d in Calls())
                if (d is UnityAction<T0, T1, T2> u) u(arg0, arg1, arg2); else ((Action)d)();
        }
    }

    [Serializable]
    public partial class UnityEvent<T0, T1, T2, T3> : UnityEventBase
    {
        public void AddPersistentListener(Action<T0, T1, T2, T3> call) => AddPersistent(call);
        public void AddListener(UnityAction<T0, T1, T2, T3> call) => AddCall(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2, T3 arg3)
        {
            foreach (var d in Calls())
                if (d is UnityAction<T0, T1, T2, T3> u) u(arg0, arg1, arg2, arg3); else if (d is Action<T0, T1, T2, T3> a) a(arg0, arg1, arg2, arg3); else ((Action)d)();
        }
    }
}
