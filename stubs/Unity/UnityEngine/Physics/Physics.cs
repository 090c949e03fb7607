// Stand-in for Unity's physics queries (engine host): rays, box casts and overlaps against the colliders as oriented boxes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public partial struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        /// <summary>
        /// Always the collider's own transform; Unity returns the attached Rigidbody's transform
        /// when there is one, so a hit on a child collider under a Rigidbody gives a different
        /// transform.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2), AllLayers = -1;
        const float Inf = float.PositiveInfinity;

        /// <summary>
        /// UseGlobal is treated like Collide, so triggers are hit; Unity reads the
        /// Physics.queriesHitTriggers setting instead, which is true by default and has no
        /// counterpart here.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(new Obb(origin, Vector3.zero, default), direction, maxDistance, Live(layerMask, queryTriggerInteraction), true, out hitInfo);

        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation = default, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(new Obb(center, halfExtents, orientation), direction, maxDistance, Live(layerMask, queryTriggerInteraction), false, out hitInfo);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Obb(center, halfExtents, orientation);
            return Live(layerMask, queryTriggerInteraction).Where(c => Geo.Overlap(box, c.Box())).ToArray();
        }

        /// <summary>Enabled colliders of active objects on the mask's layers (triggers unless ignored).</summary>
        internal static IEnumerable<Collider> Live(int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Host.Player.Components<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0
                                                          && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        /// <summary>Nearest hit of box a swept along direction; colliders it starts inside are skipped, as in Unity.</summary>
        internal static bool Cast(Obb a, Vector3 direction, float maxDistance, IEnumerable<Collider> colliders, bool ray, out RaycastHit hit)
        {
            hit = default;
            Vector3 d = Geo.Norm(direction);
            if (Geo.Dot(d, d) < 0.5f) return false;
            float best = maxDistance;
            bool found = false;
            foreach (var c in colliders)
            {
                Obb b = c.Box();
                if (!Geo.Sweep(a, d, b, out float t, out Vector3 n) || t > best) continue;
                best = t; found = true;
                Vector3 at = a.c + d * t;
                // For box casts the point is the point on the hit box closest to the swept box's
                // centre at contact, not the true contact point Unity reports.
                hit = new RaycastHit { distance = t, normal = n, collider = c, point = ray ? at : Geo.Closest(b, at) };
            }
            return found;
        }
    }

    /// <summary>An oriented box in world space: centre, half extents, unit axes.</summary>
    internal struct Obb
    {
        public Vector3 c, h;
        public Vector3[] ax;
        public Obb(Vector3 center, Vector3 half, Quaternion rot)
        {
            c = center; h = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z));
            ax = new[] { Geo.Rot(rot, new Vector3(1, 0, 0)), Geo.Rot(rot, new Vector3(0, 1, 0)), Geo.Rot(rot, new Vector3(0, 0, 1)) };
        }
        public float Radius(Vector3 n) => h.x * Math.Abs(Geo.Dot(ax[0], n)) + h.y * Math.Abs(Geo.Dot(ax[1], n)) + h.z * Math.Abs(Geo.Dot(ax[2], n));
        public float H(int i) => i == 0 ? h.x : i == 1 ? h.y : h.z;
    }

    /// <summary>Plain vector and separating-axis helpers of the physics stand-in.</summary>
    internal static class Geo
    {
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Norm(Vector3 v) { float l = MathF.Sqrt(Dot(v, v)); return l > 1e-9f ? v * (1f / l) : Vector3.zero; }
        /// <summary>q * v; a zero (default) quaternion acts as identity.</summary>
        public static Vector3 Rot(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Cross(u, v) * 2f;
            return v + t * q.w + Cross(u, t);
        }

        static List<Vector3> Axes(Obb a, Obb b)
        {
            var list = new List<Vector3>(15);
            list.AddRange(a.ax); list.AddRange(b.ax);
            foreach (var x in a.ax)
                foreach (var y in b.ax)
                {
                    Vector3 n = Cross(x, y);
                    if (Dot(n, n) > 1e-10f) list.Add(Norm(n));
                }
            return list;
        }

        public static Vector3 Closest(Obb b, Vector3 p)
        {
            Vector3 q = b.c, d = p - b.c;
            for (int i = 0; i < 3; i++) q = q + b.ax[i] * Math.Clamp(Dot(d, b.ax[i]), -b.H(i), b.H(i));
            return q;
        }

        /// <summary>Overlap test of two boxes on the separating axes.</summary>
        public static bool Overlap(Obb a, Obb b)
        {
            Vector3 diff = b.c - a.c;
            foreach (var n in Axes(a, b))
                if (Math.Abs(Dot(diff, n)) > a.Radius(n) + b.Radius(n)) return false;
            return true;
        }

        /// <summary>Box a moving along unit d against static box b: time of first contact and b's normal there.
        /// False when they never touch or already overlap at the start.</summary>
        public static bool Sweep(Obb a, Vector3 d, Obb b, out float t, out Vector3 normal)
        {
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            t = 0; normal = Vector3.zero;
            Vector3 diff = b.c - a.c;
            foreach (var n in Axes(a, b))
            {
                float c = Dot(diff, n), r = a.Radius(n) + b.Radius(n), v = Dot(d, n);
                if (Math.Abs(v) < 1e-9f) { if (Math.Abs(c) > r) return false; continue; }
                float t1 = (c - r) / v, t2 = (c + r) / v;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; normal = v > 0 ? n * -1f : n; }
                if (t2 < exit) exit = t2;
                if (enter > exit) return false;
            }
            if (enter < 0) return false;
            t = enter;
            return true;
        }
    }
}
