// Stand-in for Unity's colliders, rigidbodies and character controller (engine host): shapes as oriented boxes, no simulation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public partial class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        /// <summary>World-space axis-aligned box around the collider's oriented box.</summary>
        public Bounds bounds
        {
            get
            {
                // This box is measured even when the collider is disabled or its object is
                // inactive, while Unity's bounds is empty in those cases.
                Obb b = Box();
                var e = new Vector3(b.Radius(new Vector3(1, 0, 0)), b.Radius(new Vector3(0, 1, 0)), b.Radius(new Vector3(0, 0, 1)));
                return new Bounds(b.c, e * 2f);
            }
        }

        /// <summary>The shape in local space: centre and half extents (before the transform's scale).</summary>
        internal virtual void Shape(out Vector3 center, out Vector3 half) { center = Vector3.zero; half = new Vector3(0.5f, 0.5f, 0.5f); }

        internal virtual Obb Box()
        {
            Shape(out Vector3 c, out Vector3 h);
            Vector3 s = transform.lossyScale;
            Quaternion r = transform.rotation;
            return new Obb(transform.position + Geo.Rot(r, Geo.Mul(c, s)), Geo.Mul(h, s), r);
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = new Vector3(1, 1, 1);
        internal override void Shape(out Vector3 c, out Vector3 h) { c = center; h = size * 0.5f; }
    }

    /// <summary>No meshes here: the shape is the unit box under the transform (its scale gives the size).</summary>
    public partial class MeshCollider : Collider
    {
        public bool convex;
    }

    public partial class Rigidbody : Component
    {
        public float mass = 1f;
        public bool isKinematic;
        public bool useGravity = true;
        public RigidbodyConstraints constraints;
        /// <summary>Changed by AddForce only; nothing integrates it (no physics engine).</summary>
        public Vector3 velocity;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            // Unity applies a force during the next physics step; here velocity changes at once,
            // scaled by whatever Time.deltaTime returns at the time of the call.
            float dt = Time.deltaTime;
            Vector3 dv = mode switch
            {
                ForceMode.Force => force * (dt / mass),
                ForceMode.Acceleration => force * dt,
                ForceMode.Impulse => force * (1f / mass),
                _ => force
            };
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) dv.x = 0;
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) dv.y = 0;
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) dv.z = 0;
            velocity = velocity + dv;
        }
    }

    public partial class ControllerColliderHit
    {
        public Collider collider { get; internal set; }
        public Vector3 moveDirection { get; internal set; }
    }

    /// <summary>A capsule kept as the box radius x height x radius at center; Move slides it along what it meets.</summary>
    public partial class CharacterController : Collider
    {
        public Vector3 center = Vector3.zero;
        public float height = 2f;
        public float radius = 0.5f;

        const float Contact = 0.001f;

        internal override void Shape(out Vector3 c, out Vector3 h) { c = center; h = new Vector3(radius, Math.Max(height * 0.5f, radius), radius); }

        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || !gameObject.activeInHierarchy) return CollisionFlags.None;
            var flags = CollisionFlags.None;
            var hits = new List<ControllerColliderHit>();
            var blockers = Physics.Live().Where(c => !c.isTrigger && !Own(c)).ToList();
            Vector3 start = transform.position, pos = start, rem = motion;
            Obb me = Box();
            Vector3 c0 = me.c;
            // Up to four slide passes, each stopping Contact short of the hit surface; unlike
            // Unity's Move, there is no stepOffset climbing, slopeLimit or skinWidth, so every
            // surface met is slid along.
            for (int i = 0; i < 4; i++)
            {
                float len = MathF.Sqrt(Geo.Dot(rem, rem));
                if (len < 1e-6f) break;
                Vector3 dir = rem * (1f / len);
                me.c = c0 + (pos - start);
                if (!Physics.Cast(me, dir, len + Contact, blockers, false, out RaycastHit hit)) { pos = pos + rem; break; }
                float go = Math.Max(0f, hit.distance - Contact);
                pos = pos + dir * go;
                flags |= hit.normal.y > 0.5f ? CollisionFlags.Below : hit.normal.y < -0.5f ? CollisionFlags.Above : CollisionFlags.Sides;
                hits.Add(new ControllerColliderHit { collider = hit.collider, moveDirection = Geo.Norm(motion) });
                rem = dir * (len - go);
                rem = rem - hit.normal * Geo.Dot(rem, hit.normal);
            }
            transform.position = pos;
            foreach (var h in hits)
                foreach (var mb in GetComponents<MonoBehaviour>())
                    Host.Player.SendMessageTo(mb, "OnControllerColliderHit", h);
            return flags;
        }

        bool Own(Collider c)
        {
            for (Transform t = c.transform; t != null; t = t.parent)
                if (t == transform) return true;
            return false;
        }
    }
}
