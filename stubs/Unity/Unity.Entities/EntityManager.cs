// Stand-in for Unity's EntityManager (engine host): per-type component stores, structural changes, prefab instantiation, queries, buffers, lookups.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Collections;

namespace Unity.Entities
{
    public partial class EntityManager
    {
        readonly Dictionary<Type, ComponentStore> stores = new Dictionary<Type, ComponentStore>();
        bool[] alive = new bool[256];
        int[] section = new int[256];
        int next = 1;
        /// <summary>Scene section that entities created now belong to (set while a SubScene streams in).</summary>
        internal int CurrentSection;
        /// <summary>Companion objects cloned for prefab instances; destroyed with their entity.</summary>
        readonly HashSet<object> owned = new HashSet<object>();
        static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal EntityManager() { }

        // ---------- stores ----------

        internal ComponentStore StoreOf(Type t, bool create)
        {
            if (stores.TryGetValue(t, out var s) || !create) return s;
            var kind = typeof(IBufferElementData).IsAssignableFrom(t) ? typeof(BufferStore<>) : typeof(Store<>);
            s = (ComponentStore)Activator.CreateInstance(kind.MakeGenericType(t));
            stores[t] = s;
            return s;
        }

        internal IEnumerable<ComponentStore> Stores => stores.Values;

        Store<T> Need<T>(Entity e)
        {
            if (!Has(typeof(T), e)) throw new ArgumentException($"{e} does not have a component of type {typeof(T).Name}.");
            return (Store<T>)stores[typeof(T)];
        }

        List<T> NeedBuffer<T>(Entity e)
        {
            if (!Has(typeof(T), e)) throw new ArgumentException($"{e} does not have a buffer of type {typeof(T).Name}.");
            return ((Store<List<T>>)stores[typeof(T)]).Ref(e.Index);
        }

        void CheckExists(Entity e)
        {
            if (!Exists(e)) throw new ArgumentException($"{e} does not exist.");
        }

        internal bool Has(Type t, Entity e) => Exists(e) && stores.TryGetValue(t, out var s) && s.Has(e.Index);

        // ---------- entities ----------

        Entity NewEntity(int sec)
        {
            if (next >= alive.Length)
            {
                Array.Resize(ref alive, alive.Length * 2);
                Array.Resize(ref section, alive.Length);
            }
            int i = next++;
            alive[i] = true;
            section[i] = sec;
            // Every entity gets version 1, and indices are never reused because next only grows.
            // Unity recycles the indices of destroyed entities and raises their version.
            return new Entity(i, 1);
        }

        public Entity CreateEntity(params ComponentType[] types)
        {
            var e = NewEntity(CurrentSection);
            foreach (var t in types) StoreOf(t.Type, true).Add(e.Index);
            return e;
        }

        /// <summary>
        /// An Entity whose version is not 1 never exists here. In Unity, versions above 1 are
        /// normal once indices are reused.
        /// </summary>
        public bool Exists(Entity e) => e.Index > 0 && e.Index < next && e.Version == 1 && alive[e.Index];

        /// <summary>Copies the prefab (and every entity of its LinkedEntityGroup) without the Prefab tag; Entity fields pointing into the group point to the copies.</summary>
        public Entity Instantiate(Entity prefab)
        {
            CheckExists(prefab);
            var group = new List<Entity> { prefab };
            if (Has(typeof(LinkedEntityGroup), prefab))
                foreach (var l in NeedBuffer<LinkedEntityGroup>(prefab))
                    if (Exists(l.Value) && !group.Contains(l.Value)) group.Add(l.Value);
            var map = new Dictionary<Entity, Entity>();
            foreach (var src in group) map[src] = NewEntity(CurrentSection != 0 ? CurrentSection : section[src.Index]);
            Func<Entity, Entity> remap = x => map.TryGetValue(x, out var y) ? y : x;
            foreach (var s in stores.Values.ToArray())
            {
                if (s.Type == typeof(Prefab)) continue;
                foreach (var src in group)
                    if (s.Has(src.Index)) s.Copy(src.Index, map[src].Index, remap, this);
            }
            return map[prefab];
        }

        /// <summary>Destroys the entity and the entities of its LinkedEntityGroup; unknown entities are ignored.</summary>
        public void DestroyEntity(Entity e)
        {
            if (!Exists(e)) return;
            Entity[] group = Has(typeof(LinkedEntityGroup), e)
                ? NeedBuffer<LinkedEntityGroup>(e).Select(l => l.Value).ToArray()
                : Array.Empty<Entity>();
            alive[e.Index] = false;
            foreach (var s in stores.Values) s.Remove(e.Index, this);
            foreach (var g in group) DestroyEntity(g);
        }

        public void DestroyEntity(EntityQuery query)
        {
            foreach (var e in query.Match()) DestroyEntity(e);
        }

        internal void DestroySection(int sec)
        {
            for (int i = 1; i < next; i++)
                if (alive[i] && section[i] == sec) DestroyEntity(new Entity(i, 1));
        }

        // ---------- components ----------

        public bool HasComponent<T>(Entity entity) => Has(typeof(T), entity);
        public bool HasBuffer<T>(Entity entity) => Has(typeof(T), entity);

        public T GetComponentData<T>(Entity entity) => Need<T>(entity).Ref(entity.Index);
        public void SetComponentData<T>(Entity entity, T componentData) => Need<T>(entity).Ref(entity.Index) = componentData;

        public bool AddComponent<T>(Entity entity)
        {
            CheckExists(entity);
            var s = StoreOf(typeof(T), true);
            if (s.Has(entity.Index)) return false;
            s.Add(entity.Index);
            return true;
        }

        /// <summary>Adds the component, or sets it when the entity already has it.</summary>
        public bool AddComponentData<T>(Entity entity, T componentData)
        {
            CheckExists(entity);
            var s = (Store<T>)StoreOf(typeof(T), true);
            bool added = !s.Has(entity.Index);
            s.Add(entity.Index);
            s.Ref(entity.Index) = componentData;
            return added;
        }

        public bool RemoveComponent<T>(Entity entity)
        {
            if (!Has(typeof(T), entity)) return false;
            stores[typeof(T)].Remove(entity.Index, this);
            return true;
        }

        public DynamicBuffer<T> AddBuffer<T>(Entity entity)
        {
            CheckExists(entity);
            StoreOf(typeof(T), true).Add(entity.Index);
            return new DynamicBuffer<T>(NeedBuffer<T>(entity));
        }

        public DynamicBuffer<T> GetBuffer<T>(Entity entity) => new DynamicBuffer<T>(NeedBuffer<T>(entity));

        /// <summary>Attaches a managed object (e.g. a VisualEffect) as a component of its own type.</summary>
        public void AddComponentObject(Entity entity, object componentData)
        {
            CheckExists(entity);
            var s = StoreOf(componentData.GetType(), true);
            s.Add(entity.Index);
            s.SetBoxed(entity.Index, componentData);
        }

        public T GetComponentObject<T>(Entity entity) => Need<T>(entity).Ref(entity.Index);

        public EntityQuery CreateEntityQuery(params ComponentType[] requiredComponents) => new EntityQuery(this, QueryDesc.Of(requiredComponents));

        internal RefRW<T> RefRWOf<T>(Entity e) => new RefRW<T>(Need<T>(e), e.Index);
        internal RefRO<T> RefROOf<T>(Entity e) => new RefRO<T>(Need<T>(e), e.Index);

        // ---------- queries ----------

        /// <summary>Entities having every All type and no None type, by index; Prefab/Disabled entities only when asked for.</summary>
        internal List<Entity> Match(QueryDesc d)
        {
            var res = new List<Entity>();
            ComponentStore best = null;
            var all = new ComponentStore[d.All.Length];
            for (int k = 0; k < all.Length; k++)
            {
                if (!stores.TryGetValue(d.All[k], out all[k])) return res;
                if (best == null || all[k].Count < best.Count) best = all[k];
            }
            var none = d.None.Select(t => StoreOf(t, false)).Where(s => s != null).ToList();
            if (!d.All.Contains(typeof(Prefab)) && stores.TryGetValue(typeof(Prefab), out var p)) none.Add(p);
            if (!d.All.Contains(typeof(Disabled)) && stores.TryGetValue(typeof(Disabled), out var q)) none.Add(q);
            // Matches come out in ascending entity index order, taken from the smallest required
            // store. Unity returns them in chunk order instead.
            IEnumerable<int> candidates = best != null ? best.Sorted() : Enumerable.Range(1, next - 1).Where(i => alive[i]);
            foreach (int i in candidates)
            {
                bool ok = true;
                foreach (var s in all) if (!s.Has(i)) { ok = false; break; }
                if (ok) foreach (var s in none) if (s.Has(i)) { ok = false; break; }
                if (ok) res.Add(new Entity(i, 1));
            }
            return res;
        }

        // ---------- managed companions ----------

        internal T Clone<T>(T value, Func<Entity, Entity> remap)
        {
            if (typeof(T).IsValueType) return EntityRemap.Apply(value, remap);
            if (value is UnityEngine.Object uo)
            {
                if (uo == null) return value;
                var copy = UnityEngine.Object.Instantiate(uo);
                owned.Add(copy);
                return (T)(object)copy;
            }
            return value == null ? value : (T)memberwiseClone.Invoke(value, null);
        }

        internal void Release(object value)
        {
            if (value == null || !owned.Remove(value)) return;
            var uo = (UnityEngine.Object)value;
            if (uo != null) UnityEngine.Object.Destroy(uo is UnityEngine.Component c ? c.gameObject : uo);
        }
    }

    // ---------- component storage ----------

    internal abstract partial class ComponentStore
    {
        protected readonly Dictionary<int, int> Slots = new Dictionary<int, int>();
        int[] sorted;

        public abstract Type Type { get; }
        public int Count => Slots.Count;
        public bool Has(int e) => Slots.ContainsKey(e);

        /// <summary>Entity indices holding the component, ascending.</summary>
        public int[] Sorted()
        {
            if (sorted == null)
            {
                sorted = new int[Slots.Count];
                Slots.Keys.CopyTo(sorted, 0);
                Array.Sort(sorted);
            }
            return sorted;
        }

        protected void Changed() => sorted = null;

        public abstract void Add(int e);
        public abstract void Remove(int e, EntityManager em);
        public abstract object GetBoxed(int e);
        public abstract void SetBoxed(int e, object value);
        public abstract void Copy(int src, int dst, Func<Entity, Entity> remap, EntityManager em);
    }

    /// <summary>Values in an array with a slot per entity, so refs point into live data.</summary>
    internal partial class Store<T> : ComponentStore
    {
        T[] data = new T[16];
        readonly Stack<int> free = new Stack<int>();
        int used;

        public override Type Type => typeof(T);

        public ref T Ref(int e)
        {
            if (!Slots.TryGetValue(e, out int s)) throw new ArgumentException($"Entity {e} does not have a component of type {typeof(T).Name}.");
            return ref data[s];
        }

        protected virtual T New() => default;

        public override void Add(int e)
        {
            if (Slots.ContainsKey(e)) return;
            int s = free.Count > 0 ? free.Pop() : used++;
            if (s >= data.Length) Array.Resize(ref data, data.Length * 2);
            data[s] = New();
            Slots[e] = s;
            Changed();
        }

        public override void Remove(int e, EntityManager em)
        {
            if (!Slots.Remove(e, out int s)) return;
            if (!typeof(T).IsValueType) em.Release(data[s]);
            data[s] = default;
            free.Push(s);
            Changed();
        }

        public override object GetBoxed(int e) => Ref(e);
        public override void SetBoxed(int e, object value) => Ref(e) = (T)value;

        public override void Copy(int src, int dst, Func<Entity, Entity> remap, EntityManager em)
        {
            var v = CopyValue(Ref(src), remap, em);
            Add(dst);
            Ref(dst) = v;
        }

        protected virtual T CopyValue(T v, Func<Entity, Entity> remap, EntityManager em) => em.Clone(v, remap);
    }

    /// <summary>Dynamic buffers: one list per entity, keyed by the element type.</summary>
    internal sealed partial class BufferStore<T> : Store<List<T>>
    {
        public override Type Type => typeof(T);
        protected override List<T> New() => new List<T>();
        public override object GetBoxed(int e) => new DynamicBuffer<T>(Ref(e));
        public override void SetBoxed(int e, object value) => Ref(e) = value is DynamicBuffer<T> b ? b.list : (List<T>)value;
        protected override List<T> CopyValue(List<T> v, Func<Entity, Entity> remap, EntityManager em) => v.ConvertAll(x => EntityRemap.Apply(x, remap));
    }

    /// <summary>Rewrites Entity fields (also inside nested structs) of component values.</summary>
    internal static partial class EntityRemap
    {
        static readonly Dictionary<Type, FieldInfo[]> cache = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] Fields(Type t)
        {
            if (cache.TryGetValue(t, out var f)) return f;
            cache[t] = Array.Empty<FieldInfo>();
            var list = new List<FieldInfo>();
            if (t.IsValueType && !t.IsPrimitive && !t.IsEnum && t != typeof(Entity))
                foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (fi.FieldType == typeof(Entity) || (fi.FieldType.IsValueType && Fields(fi.FieldType).Length > 0)) list.Add(fi);
            return cache[t] = list.ToArray();
        }

        public static T Apply<T>(T value, Func<Entity, Entity> remap)
        {
            if (remap == null) return value;
            if (value is Entity e) return (T)(object)remap(e);
            if (Fields(typeof(T)).Length == 0) return value;
            object box = value;
            Walk(box, typeof(T), remap);
            return (T)box;
        }

        static void Walk(object box, Type t, Func<Entity, Entity> remap)
        {
            foreach (var fi in Fields(t))
            {
                if (fi.FieldType == typeof(Entity)) { fi.SetValue(box, remap((Entity)fi.GetValue(box))); continue; }
                object inner = fi.GetValue(box);
                Walk(inner, fi.FieldType, remap);
                fi.SetValue(box, inner);
            }
        }
    }

    // ---------- data access types ----------

    public partial struct DynamicBuffer<T>
    {
        /// <summary>
        /// The buffer wraps the entity's own list, so it stays usable after structural changes. A
        /// Unity DynamicBuffer is invalidated by such changes.
        /// </summary>
        internal readonly List<T> list;

        internal DynamicBuffer(List<T> list) { this.list = list; }

        public int Length => list.Count;

        public T this[int index]
        {
            get => list[index];
            set => list[index] = value;
        }

        public int Add(T elem)
        {
            list.Add(elem);
            return list.Count - 1;
        }

        public List<T>.Enumerator GetEnumerator() => list.GetEnumerator();
    }

    /// <summary>Read-write handle of one entity's component; ValueRW is a ref into the live store.</summary>
    public partial struct RefRW<T>
    {
        readonly Store<T> store;
        readonly int entity;

        internal RefRW(Store<T> store, int entity) { this.store = store; this.entity = entity; }

        /// <summary>
        /// The ref is looked up each time ValueRW is read, so a kept RefRW keeps working across
        /// structural changes as long as the component stays. Unity invalidates it on structural
        /// changes.
        /// </summary>
        public ref T ValueRW => ref store.Ref(entity);
        public ref readonly T ValueRO => ref store.Ref(entity);
    }

    public partial struct RefRO<T>
    {
        readonly Store<T> store;
        readonly int entity;

        internal RefRO(Store<T> store, int entity) { this.store = store; this.entity = entity; }

        public ref readonly T ValueRO => ref store.Ref(entity);
    }

    /// <summary>Random access to one component type of any entity (prefabs included).</summary>
    public partial struct ComponentLookup<T>
    {
        EntityManager em;

        internal ComponentLookup(EntityManager em) { this.em = em; }

        public T this[Entity entity]
        {
            get => em.GetComponentData<T>(entity);
            set => em.SetComponentData(entity, value);
        }

        public bool HasComponent(Entity entity) => em.HasComponent<T>(entity);

        public RefRW<T> GetRefRW(Entity entity) => em.RefRWOf<T>(entity);

        public void Update(ref SystemState state) => em = state.EntityManager;
    }

    internal sealed partial class QueryDesc
    {
        public readonly Type[] All;
        public readonly Type[] None;

        public QueryDesc(IEnumerable<Type> all, IEnumerable<Type> none)
        {
            All = all.Distinct().ToArray();
            None = none.Distinct().ToArray();
        }

        public static QueryDesc Of(params ComponentType[] types) => new QueryDesc(types.Select(t => t.Type), Type.EmptyTypes);

        public QueryDesc With(Type[] all = null, Type[] none = null) =>
            new QueryDesc(All.Concat(all ?? Type.EmptyTypes), None.Concat(none ?? Type.EmptyTypes));
    }

    public partial class EntityQuery : IDisposable
    {
        internal readonly EntityManager em;
        internal readonly QueryDesc desc;

        internal EntityQuery(EntityManager em, QueryDesc desc) { this.em = em; this.desc = desc; }

        internal List<Entity> Match() => em.Match(desc);

        public int CalculateEntityCount() => Match().Count;
        public bool IsEmpty => Match().Count == 0;
        /// <summary>
        /// This stub has no query filters, so this equals IsEmpty. In Unity the two differ once
        /// change or shared-component filters are set.
        /// </summary>
        public bool IsEmptyIgnoreFilter => IsEmpty;

        public NativeArray<Entity> ToEntityArray(Allocator allocator)
        {
            var l = Match();
            var arr = new NativeArray<Entity>(l.Count, allocator);
            for (int i = 0; i < l.Count; i++) arr[i] = l[i];
            return arr;
        }

        public NativeArray<T> ToComponentDataArray<T>(Allocator allocator) where T : struct
        {
            var l = Match();
            var arr = new NativeArray<T>(l.Count, allocator);
            for (int i = 0; i < l.Count; i++) arr[i] = em.GetComponentData<T>(l[i]);
            return arr;
        }

        public Entity GetSingletonEntity()
        {
            var l = Match();
            if (l.Count != 1)
                throw new InvalidOperationException($"GetSingleton requires exactly one entity matching the query ({string.Join(", ", desc.All.Select(t => t.Name))}), but there are {l.Count}.");
            return l[0];
        }

        public T GetSingleton<T>() => em.GetComponentData<T>(GetSingletonEntity());

        /// <summary>
        /// Dispose does nothing here, while Unity's EntityQuery.Dispose releases the query.
        /// </summary>
        public void Dispose() { }
    }
}
