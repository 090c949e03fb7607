// Stand-in for Unity's Transforms (engine host): LocalTransform/LocalToWorld/Parent and the system that keeps LocalToWorld in step each frame.
using System.Collections.Generic;
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Transforms
{
    /// <summary>Position, rotation and uniform scale relative to the Parent (or the world without one).</summary>
    public partial struct LocalTransform : IComponentData
    {
        public float3 Position;
        public float Scale;
        public quaternion Rotation;

        public static LocalTransform FromPosition(float3 position) => FromPositionRotationScale(position, quaternion.identity, 1f);
        public static LocalTransform FromPositionRotation(float3 position, quaternion rotation) => FromPositionRotationScale(position, rotation, 1f);

        public static LocalTransform FromPositionRotationScale(float3 position, quaternion rotation, float scale) =>
            new LocalTransform { Position = position, Rotation = rotation, Scale = scale };
    }

    /// <summary>World matrix; the axes and position are read from its columns.</summary>
    public partial struct LocalToWorld : IComponentData
    {
        public float4x4 Value;

        public float3 Up => math.normalizesafe(new float3(Value.c1.x, Value.c1.y, Value.c1.z));
        public float3 Forward => math.normalizesafe(new float3(Value.c2.x, Value.c2.y, Value.c2.z));
        public float3 Position => new float3(Value.c3.x, Value.c3.y, Value.c3.z);
        public quaternion Rotation => quaternion.LookRotationSafe(Forward, Up);

        internal static float4x4 TRS(float3 p, quaternion q, float s)
        {
            float x = q.value.x, y = q.value.y, z = q.value.z, w = q.value.w;
            var m = default(float4x4);
            m.c0 = new float4((1 - 2 * (y * y + z * z)) * s, 2 * (x * y + w * z) * s, 2 * (x * z - w * y) * s, 0);
            m.c1 = new float4(2 * (x * y - w * z) * s, (1 - 2 * (x * x + z * z)) * s, 2 * (y * z + w * x) * s, 0);
            m.c2 = new float4(2 * (x * z + w * y) * s, 2 * (y * z - w * x) * s, (1 - 2 * (x * x + y * y)) * s, 0);
            m.c3 = new float4(p.x, p.y, p.z, 1);
            return m;
        }
    }

    public partial struct Parent : IComponentData
    {
        public Entity Value;
    }

    /// <summary>
    /// Late in Simulation (before the end-of-simulation command buffers): LocalToWorld of every entity that has
    /// it and a LocalTransform = parent chain composed with the LocalTransform; companion objects follow.
    /// </summary>
    [UpdateInGroup(typeof(SimulationSystemGroup), OrderLast = true)]
    [UpdateBefore(typeof(EndSimulationEntityCommandBufferSystem))]
    public partial struct LocalToWorldSystem : ISystem
    {
        public void OnUpdate(ref SystemState state)
        {
            var em = state.EntityManager;
            var done = new Dictionary<Entity, (float3 p, quaternion r, float s)>();
            foreach (var e in em.Match(new QueryDesc(new[] { typeof(LocalTransform), typeof(LocalToWorld) }, System.Type.EmptyTypes)))
            {
                var w = WorldOf(em, e, done, 0);
                em.SetComponentData(e, new LocalToWorld { Value = LocalToWorld.TRS(w.p, w.r, w.s) });
            }
            foreach (var store in em.Stores)
            {
                if (!typeof(UnityEngine.Component).IsAssignableFrom(store.Type)) continue;
                foreach (int i in store.Sorted())
                {
                    var e = new Entity(i, 1);
                    if (!em.HasComponent<LocalToWorld>(e) || em.HasComponent<Prefab>(e)) continue;
                    var c = (UnityEngine.Component)store.GetBoxed(i);
                    if (c == null) continue;
                    var ltw = em.GetComponentData<LocalToWorld>(e);
                    c.transform.position = ltw.Position;
                    c.transform.rotation = ltw.Rotation;
                }
            }
        }

        static (float3 p, quaternion r, float s) WorldOf(EntityManager em, Entity e, Dictionary<Entity, (float3, quaternion, float)> done, int depth)
        {
            if (done.TryGetValue(e, out var w)) return w;
            if (!em.HasComponent<LocalTransform>(e))
            {
                if (!em.HasComponent<LocalToWorld>(e)) return (default, quaternion.identity, 1f);
                var l = em.GetComponentData<LocalToWorld>(e);
                // A parent that has a LocalToWorld but no LocalTransform contributes only its
                // position and rotation, with scale taken as 1. Unity multiplies by the parent's
                // full matrix, scale included.
                return (l.Position, l.Rotation, 1f);
            }
            var t = em.GetComponentData<LocalTransform>(e);
            w = (t.Position, t.Rotation, t.Scale);
            // At 32 levels of Parent the chain is cut, and that entity's LocalTransform is used as
            // if it had no parent. Unity's transform system composes the whole hierarchy, with no
            // such depth limit.
            if (depth < 32 && em.HasComponent<Parent>(e))
            {
                var pw = WorldOf(em, em.GetComponentData<Parent>(e).Value, done, depth + 1);
                w = (pw.p + math.rotate(pw.r, t.Position * pw.s), math.mul(pw.r, t.Rotation), pw.s * t.Scale);
            }
            return done[e] = w;
        }
    }
}
