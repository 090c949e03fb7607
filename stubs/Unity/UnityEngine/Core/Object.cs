// Stand-in for Unity's core objects (engine host): Object identity (m_Destroyed objects compare == null), Destroy, Instantiate and the Find calls.
using System;
using System.Linq;

namespace UnityEngine
{
    public partial class Object
    {
        internal bool m_Destroyed;
        string objName = "";

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => objName;
        internal virtual void SetName(string value) => objName = value;
        internal Object CloneRaw() => (Object)MemberwiseClone();

        public override string ToString() => m_Destroyed ? "null" : $"{name} ({GetType().FullName})";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;
        public override int GetHashCode() => base.GetHashCode();

        internal static bool Dead(Object o) => o is null || o.m_Destroyed;
        public static bool operator ==(Object a, Object b) => a is null || b is null ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        /// <summary>Takes effect at the end of the frame (or after t seconds of game time).</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!Dead(obj)) Runtime.destroys.Add((obj, Time.time + Math.Max(0f, t)));
        }

        public static T Instantiate<T>(T original) where T : Object => Runtime.Clone(original, null, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Runtime.Clone(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Runtime.Clone(original, null, true, position, rotation);

        /// <summary>
        /// sortMode is ignored in this stub: results come in creation order, GameObjects before
        /// components, even for InstanceID, which Unity sorts by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Runtime.Find<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => Runtime.Find<T>(false).FirstOrDefault();
    }

    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public partial class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }
}
