// Stand-in for Unity's EntityCommandBuffer (engine host): records structural changes and plays them back in sort-key order, resolving deferred entities.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;

namespace Unity.Entities
{
    /// <summary>
    /// Entities made by CreateEntity/Instantiate are placeholders (negative index) until playback; a placeholder used
    /// as a target or inside a later component value of the same buffer resolves to the real entity. Commands on
    /// entities that no longer exist are skipped.
    /// </summary>
    public partial struct EntityCommandBuffer : IDisposable
    {
        readonly Data data;

        public EntityCommandBuffer(Allocator allocator) { data = new Data(); }

        public Entity CreateEntity() => data.Create(0);
        public Entity Instantiate(Entity e) => data.Instantiate(0, e);
        public void DestroyEntity(Entity e) => data.Destroy(0, e);
        public void AddComponent<T>(Entity e, T component) => data.Add(0, e, component);
        public void SetComponent<T>(Entity e, T component) => data.Set(0, e, component);
        public void RemoveComponent<T>(Entity e) => data.Remove<T>(0, e);

        public void Playback(EntityManager mgr) => data.Playback(mgr);
        public void Dispose() => data.Clear();

        public ParallelWriter AsParallelWriter() => new ParallelWriter(data);

        /// <summary>Commands carry the caller's sort key; playback orders by it (stable).</summary>
        public partial struct ParallelWriter
        {
            readonly Data data;

            internal ParallelWriter(Data data) { this.data = data; }

            public Entity CreateEntity(int sortKey) => data.Create(sortKey);
            public void DestroyEntity(int sortKey, Entity e) => data.Destroy(sortKey, e);
            public void AddComponent<T>(int sortKey, Entity e, T component) => data.Add(sortKey, e, component);
            public void RemoveComponent<T>(int sortKey, Entity e) => data.Remove<T>(sortKey, e);
        }

        internal sealed partial class Data
        {
            readonly List<(int key, Action<EntityManager, Dictionary<Entity, Entity>> run)> cmds = new List<(int, Action<EntityManager, Dictionary<Entity, Entity>>)>();
            int deferred;

            static Entity R(Dictionary<Entity, Entity> map, Entity e) => e.Index < 0 && map.TryGetValue(e, out var r) ? r : e;

            void On(int key, Entity target, Action<EntityManager, Entity, Dictionary<Entity, Entity>> act) =>
                cmds.Add((key, (em, map) =>
                {
                    var t = R(map, target);
                    // A command on an entity that no longer exists is dropped silently, whereas
                    // Unity's playback throws.
                    if (em.Exists(t)) act(em, t, map);
                }));

            public Entity Create(int key)
            {
                var p = new Entity(-++deferred, 0);
                cmds.Add((key, (em, map) => map[p] = em.CreateEntity()));
                return p;
            }

            public Entity Instantiate(int key, Entity prefab)
            {
                var p = new Entity(-++deferred, 0);
                On(key, prefab, (em, src, map) => map[p] = em.Instantiate(src));
                return p;
            }

            public void Destroy(int key, Entity e) => On(key, e, (em, t, map) => em.DestroyEntity(t));
            public void Add<T>(int key, Entity e, T v) => On(key, e, (em, t, map) => em.AddComponentData(t, EntityRemap.Apply(v, x => R(map, x))));
            public void Set<T>(int key, Entity e, T v) => On(key, e, (em, t, map) => em.SetComponentData(t, EntityRemap.Apply(v, x => R(map, x))));
            public void Remove<T>(int key, Entity e) => On(key, e, (em, t, map) => em.RemoveComponent<T>(t));

            public void Playback(EntityManager em)
            {
                var map = new Dictionary<Entity, Entity>();
                var list = cmds.OrderBy(c => c.key).ToList();
                // Clearing the commands makes a second Playback do nothing, whereas Unity throws
                // on a second playback under its default single-playback policy.
                cmds.Clear();
                foreach (var c in list)
                {
                    // An error is logged and playback goes on with the next command, whereas in
                    // Unity the exception ends playback.
                    try { c.run(em, map); }
                    catch (Exception ex) { UnityEngine.Debug.LogError($"EntityCommandBuffer playback: {ex.Message}"); }
                }
            }

            /// <summary>
            /// After Dispose the buffer can still record and play back, whereas Unity throws on use
            /// after Dispose.
            /// </summary>
            public void Clear() => cmds.Clear();
        }
    }
}
