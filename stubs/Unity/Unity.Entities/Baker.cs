// Stand-in for Unity's baking (engine host): runs the Baker of each authoring MonoBehaviour under a SubScene into the world.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Transforms;
using UnityEngine;

namespace Unity.Entities
{
    public abstract partial class IBaker
    {
        EntityManager em;
        GameObject current;
        Dictionary<GameObject, Entity> primary;

        internal abstract void BakeObject(Component authoring);

        /// <summary>The primary entity of the GameObject being baked (one per GameObject).</summary>
        public Entity GetEntity(TransformUsageFlags flags) => GetEntity(current, flags);

        public Entity GetEntity(GameObject gameObject, TransformUsageFlags flags)
        {
            if (!primary.TryGetValue(gameObject, out var e)) primary[gameObject] = e = em.CreateEntity();
            // Any flag other than None adds both LocalTransform and LocalToWorld, taken from world
            // position and rotation with scale 1. In Unity, which components are added depends on
            // the flags, and the GameObject's scale is kept.
            if (flags != TransformUsageFlags.None && !em.HasComponent<LocalTransform>(e))
            {
                var t = gameObject.transform;
                var lt = LocalTransform.FromPositionRotation(t.position, t.rotation);
                em.AddComponentData(e, lt);
                em.AddComponentData(e, new LocalToWorld { Value = LocalToWorld.TRS(lt.Position, lt.Rotation, 1f) });
            }
            return e;
        }

        public void AddComponent<T>(Entity entity) => em.AddComponent<T>(entity);
        public DynamicBuffer<T> AddBuffer<T>(Entity entity) => em.AddBuffer<T>(entity);

        /// <summary>Runs every baker whose authoring type is a MonoBehaviour under root (root included, inactive too).</summary>
        internal static void BakeHierarchy(EntityManager em, GameObject root)
        {
            var bakers = TypeScan.Types()
                .Where(t => !t.IsAbstract && !t.ContainsGenericParameters && AuthoringType(t) != null)
                .ToLookup(AuthoringType);
            var primary = new Dictionary<GameObject, Entity>();
            // Inactive GameObjects are baked like active ones, whereas Unity also tags their
            // entities Disabled.
            foreach (var c in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (c == null) continue;
                foreach (var bt in bakers[c.GetType()])
                {
                    var b = (IBaker)Activator.CreateInstance(bt, true);
                    b.em = em;
                    b.current = c.gameObject;
                    b.primary = primary;
                    b.BakeObject(c);
                }
            }
        }

        static Type AuthoringType(Type t)
        {
            for (var b = t.BaseType; b != null; b = b.BaseType)
                if (b.IsGenericType && b.GetGenericTypeDefinition() == typeof(Baker<>)) return b.GetGenericArguments()[0];
            return null;
        }
    }

    public abstract partial class Baker<TAuthoring> : IBaker where TAuthoring : Component
    {
        public abstract void Bake(TAuthoring authoring);

        internal override void BakeObject(Component authoring) => Bake((TAuthoring)authoring);
    }
}
