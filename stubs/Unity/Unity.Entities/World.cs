// Stand-in for Unity's World and systems (engine host): system creation and ordering in groups, RequireForUpdate, end-of-simulation command buffers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Entities
{
    public partial struct TimeData
    {
        public readonly double ElapsedTime;
        public readonly float DeltaTime;

        public TimeData(double elapsedTime, float deltaTime) { ElapsedTime = elapsedTime; DeltaTime = deltaTime; }
    }

    public partial struct SystemHandle
    {
        internal readonly int Index;
        internal SystemHandle(int index) { Index = index; }
    }

    public partial class World : IDisposable
    {
        public static World DefaultGameObjectInjectionWorld { get; set; }

        public string Name { get; }
        public EntityManager EntityManager { get; }
        public WorldUnmanaged Unmanaged => new WorldUnmanaged(this);

        internal TimeData time;
        internal SystemState[] States = Array.Empty<SystemState>();
        internal readonly List<Unity.Scenes.SceneSystem.Entry> Scenes = new List<Unity.Scenes.SceneSystem.Entry>();
        internal int SectionCount;
        readonly List<SystemState> roots = new List<SystemState>();

        public World(string name)
        {
            Name = name;
            EntityManager = new EntityManager();
        }

        public T GetExistingSystemManaged<T>() where T : SystemBase
        {
            foreach (var s in States) if (s.System is T t) return t;
            return null;
        }

        internal int IndexOf(Type t) => Array.FindIndex(States, s => s.Type == t);

        /// <summary>Creates the systems in the three root groups (nested by UpdateInGroup, default Simulation), sorts each group, then runs every OnCreate.</summary>
        internal void CreateSystems(IEnumerable<Type> types)
        {
            Type[] rootTypes = { typeof(InitializationSystemGroup), typeof(SimulationSystemGroup), typeof(PresentationSystemGroup) };
            var list = types.Concat(rootTypes).Distinct().OrderBy(t => t.FullName, StringComparer.Ordinal).ToList();
            States = list.Select(t => new SystemState(this, t, Activator.CreateInstance(t, true))).ToArray();
            foreach (var s in States)
            {
                if (rootTypes.Contains(s.Type)) continue;
                var g = s.Type.GetCustomAttribute<UpdateInGroupAttribute>()?.GroupType;
                int gi = g == null || g == s.Type ? -1 : IndexOf(g);
                var group = gi >= 0 ? States[gi].System as ComponentSystemGroup : null;
                (group ?? (ComponentSystemGroup)States[IndexOf(typeof(SimulationSystemGroup))].System).Members.Add(s);
            }
            foreach (var s in States) (s.System as ComponentSystemGroup)?.SortMembers();
            roots.Clear();
            roots.AddRange(rootTypes.Select(t => States[IndexOf(t)]));
            foreach (var s in States) s.Call(SystemState.Phase.Create);
        }

        /// <summary>One frame: Initialization, Simulation, Presentation.</summary>
        public void Update()
        {
            time = new TimeData(UnityEngine.Time.time, UnityEngine.Time.deltaTime);
            foreach (var r in roots) r.Update();
        }

        public void Dispose()
        {
            // Systems are destroyed in reverse creation order, but the EntityManager and its
            // entities are left as they are. Disposing a Unity World also frees all its entities.
            for (int i = States.Length - 1; i >= 0; i--) States[i].Call(SystemState.Phase.Destroy);
            States = Array.Empty<SystemState>();
            roots.Clear();
            Scenes.Clear();
            if (DefaultGameObjectInjectionWorld == this) DefaultGameObjectInjectionWorld = null;
        }
    }

    public partial struct WorldUnmanaged
    {
        internal readonly World World;

        internal WorldUnmanaged(World world) { World = world; }

        public TimeData Time => World.time;

        public SystemHandle GetExistingUnmanagedSystem<T>() => new SystemHandle(World.IndexOf(typeof(T)));

        public ref SystemState ResolveSystemStateRef(SystemHandle system) => ref World.States[system.Index];
    }

    /// <summary>A system's bookkeeping: its world, required queries, dependency and enabled flag.</summary>
    public partial class SystemState
    {
        internal enum Phase { Create, Update, StopRunning, Destroy }

        /// <summary>The system being created/updated/destroyed now (what SystemAPI and IJobEntity use).</summary>
        internal static SystemState Current;

        internal readonly World World;
        internal readonly Type Type;
        internal readonly object System;
        readonly List<EntityQuery> required = new List<EntityQuery>();

        internal SystemState(World world, Type type, object system)
        {
            World = world;
            Type = type;
            System = system;
            if (system is SystemBase b) b.state = this;
        }

        public bool Enabled { get; set; } = true;
        public JobHandle Dependency { get; set; }
        public EntityManager EntityManager => World.EntityManager;
        public WorldUnmanaged WorldUnmanaged => World.Unmanaged;

        public EntityQuery GetEntityQuery(params ComponentType[] componentTypes) => new EntityQuery(EntityManager, QueryDesc.Of(componentTypes));
        public void RequireForUpdate<T>() => required.Add(GetEntityQuery(typeof(T)));
        public void RequireForUpdate(EntityQuery query) => required.Add(query);
        /// <summary>
        /// isReadOnly is ignored, so writes through a read-only lookup succeed here. In Unity, with
        /// safety checks on, such writes throw.
        /// </summary>
        public ComponentLookup<T> GetComponentLookup<T>(bool isReadOnly = false) => new ComponentLookup<T>(EntityManager);

        bool running;

        /// <summary>Updates while enabled and every required query matches; a system that ran and stops so is told once (OnStopRunning).</summary>
        internal void Update()
        {
            bool run = Enabled && required.All(q => !q.IsEmptyIgnoreFilter);
            if (running && !run) Call(Phase.StopRunning);
            running = run;
            if (run) Call(Phase.Update);
        }

        internal void Call(Phase phase)
        {
            var prev = Current;
            Current = this;
            try
            {
                if (System is SystemBase b) b.Call(phase);
                else
                {
                    var sys = (ISystem)System;
                    var self = this;
                    // No ISystem ever gets a stop-running callback here. In Unity, a system
                    // implementing ISystemStartStop gets OnStopRunning.
                    if (phase == Phase.Create) sys.OnCreate(ref self);
                    else if (phase == Phase.Update) sys.OnUpdate(ref self);
                    else if (phase == Phase.Destroy) sys.OnDestroy(ref self);
                }
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                UnityEngine.Debug.LogError($"{Type.Name}.On{phase}: {ex}");
            }
            finally { Current = prev; }
        }
    }

    /// <summary>Unmanaged-style system: a struct whose callbacks get the SystemState by ref.</summary>
    public partial interface ISystem
    {
        void OnCreate(ref SystemState state) { }
        void OnUpdate(ref SystemState state) { }
        void OnDestroy(ref SystemState state) { }
    }

    public abstract partial class SystemBase
    {
        internal SystemState state;

        public ref SystemState CheckedStateRef => ref state;
        public EntityManager EntityManager => state.EntityManager;

        public JobHandle Dependency
        {
            get => state.Dependency;
            set => state.Dependency = value;
        }

        protected virtual void OnCreate() { }
        protected abstract void OnUpdate();
        protected virtual void OnDestroy() { }
        /// <summary>
        /// SystemBase gets only OnStopRunning here. Unity also calls OnStartRunning when a system
        /// begins to run, which this stub never does.
        /// </summary>
        protected virtual void OnStopRunning() { }

        internal void Call(SystemState.Phase phase)
        {
            if (phase == SystemState.Phase.Create) OnCreate();
            else if (phase == SystemState.Phase.Update) OnUpdate();
            else if (phase == SystemState.Phase.StopRunning) OnStopRunning();
            else OnDestroy();
        }

        protected internal EntityQuery GetEntityQuery(params ComponentType[] componentTypes) => state.GetEntityQuery(componentTypes);
        public void RequireForUpdate<T>() => state.RequireForUpdate<T>();
        public void RequireForUpdate(EntityQuery query) => state.RequireForUpdate(query);
        public ComponentLookup<T> GetComponentLookup<T>(bool isReadOnly = false) => state.GetComponentLookup<T>(isReadOnly);
    }

    /// <summary>Updates its member systems in order: OrderFirst, then the rest, then OrderLast; each part sorted by UpdateBefore/UpdateAfter, ties by type name.</summary>
    public abstract partial class ComponentSystemGroup : SystemBase
    {
        internal readonly List<SystemState> Members = new List<SystemState>();

        protected override void OnUpdate()
        {
            foreach (var m in Members.ToArray()) m.Update();
        }

        internal void SortMembers()
        {
            int Part(SystemState s)
            {
                var a = s.Type.GetCustomAttribute<UpdateInGroupAttribute>();
                return a == null ? 1 : a.OrderFirst ? 0 : a.OrderLast ? 2 : 1;
            }
            var result = new List<SystemState>();
            for (int part = 0; part < 3; part++)
            {
                var nodes = Members.Where(m => Part(m) == part).OrderBy(m => m.Type.FullName, StringComparer.Ordinal).ToList();
                var preds = nodes.ToDictionary(n => n, n => new HashSet<SystemState>());
                foreach (var n in nodes)
                {
                    foreach (var a in n.Type.GetCustomAttributes<UpdateBeforeAttribute>())
                        foreach (var m in nodes.Where(m => m.Type == a.SystemType)) preds[m].Add(n);
                    foreach (var a in n.Type.GetCustomAttributes<UpdateAfterAttribute>())
                        foreach (var m in nodes.Where(m => m.Type == a.SystemType)) preds[n].Add(m);
                }
                while (nodes.Count > 0)
                {
                    // On a cycle of UpdateBefore/UpdateAfter attributes, the first remaining
                    // system by type name is taken and sorting goes on. Unity reports circular
                    // system dependencies as an error instead.
                    var pick = nodes.FirstOrDefault(n => !preds[n].Any(nodes.Contains)) ?? nodes[0];
                    nodes.Remove(pick);
                    result.Add(pick);
                }
            }
            Members.Clear();
            Members.AddRange(result);
        }
    }

    public partial class InitializationSystemGroup : ComponentSystemGroup { }
    public partial class SimulationSystemGroup : ComponentSystemGroup { }
    public partial class PresentationSystemGroup : ComponentSystemGroup { }

    /// <summary>Plays back, at the end of the Simulation group, every buffer made through its Singleton since its last update, in creation order.</summary>
    [UpdateInGroup(typeof(SimulationSystemGroup), OrderLast = true)]
    public partial class EndSimulationEntityCommandBufferSystem : SystemBase
    {
        readonly List<EntityCommandBuffer> pending = new List<EntityCommandBuffer>();

        public partial struct Singleton : IComponentData
        {
            internal List<EntityCommandBuffer> pending;

            public EntityCommandBuffer CreateCommandBuffer(WorldUnmanaged world)
            {
                var ecb = new EntityCommandBuffer(Allocator.TempJob);
                pending.Add(ecb);
                return ecb;
            }
        }

        protected override void OnCreate()
        {
            var e = EntityManager.CreateEntity();
            EntityManager.AddComponentData(e, new Singleton { pending = pending });
        }

        protected override void OnUpdate()
        {
            for (int i = 0; i < pending.Count; i++) pending[i].Playback(EntityManager);
            pending.Clear();
        }
    }

    /// <summary>Finds the system types (and bakers) in the loaded assemblies that reference the stand-in.</summary>
    internal static partial class TypeScan
    {
        static readonly Dictionary<Assembly, Type[]> cache = new Dictionary<Assembly, Type[]>();

        public static IEnumerable<Type> Types()
        {
            var mine = typeof(World).Assembly;
            string name = mine.GetName().Name;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.IsDynamic) continue;
                if (!cache.TryGetValue(a, out var ts))
                {
                    ts = Type.EmptyTypes;
                    if (a == mine || a.GetReferencedAssemblies().Any(r => r.Name == name))
                    {
                        try { ts = a.GetTypes(); }
                        catch (ReflectionTypeLoadException e) { ts = e.Types.Where(t => t != null).ToArray(); }
                    }
                    cache[a] = ts;
                }
                foreach (var t in ts) yield return t;
            }
        }

        public static IEnumerable<Type> Systems() => Types().Where(t =>
            !t.IsAbstract && !t.ContainsGenericParameters && !t.IsDefined(typeof(DisableAutoCreationAttribute), false) &&
            (typeof(SystemBase).IsAssignableFrom(t) || (t.IsValueType && typeof(ISystem).IsAssignableFrom(t))));
    }
}
