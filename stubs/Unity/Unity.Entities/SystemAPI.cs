// Stand-in for Unity's SystemAPI and IJobEntity (engine host): queries and singletons of the running system's world; jobs run at once through reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Unity.Jobs;

namespace Unity.Entities
{
    public static partial class SystemAPI
    {
        /// <summary>
        /// SystemAPI members here resolve the world at run time, falling back to the default world,
        /// so they also work outside a system. In Unity they are source-generated and allowed only
        /// inside system code.
        /// </summary>
        static EntityManager Em => (SystemState.Current?.World ?? World.DefaultGameObjectInjectionWorld).EntityManager;

        /// <summary>Iterates the matching entities by index; T1 is RefRW&lt;C&gt;, RefRO&lt;C&gt;, DynamicBuffer&lt;C&gt;, a component value or a managed component.</summary>
        public static QueryEnumerable<T1> Query<T1>() => new QueryEnumerable<T1>(Em, new QueryDesc(new[] { Access<T1>.Component }, Type.EmptyTypes));

        public static T GetSingleton<T>() => Em.CreateEntityQuery(typeof(T)).GetSingleton<T>();
        public static Entity GetSingletonEntity<T>() => Em.CreateEntityQuery(typeof(T)).GetSingletonEntity();
        public static bool HasSingleton<T>() => Em.CreateEntityQuery(typeof(T)).CalculateEntityCount() == 1;
        public static SystemAPIQueryBuilder QueryBuilder() => new SystemAPIQueryBuilder(Em, new QueryDesc(Type.EmptyTypes, Type.EmptyTypes));
    }

    public partial struct SystemAPIQueryBuilder
    {
        readonly EntityManager em;
        readonly QueryDesc desc;

        internal SystemAPIQueryBuilder(EntityManager em, QueryDesc desc) { this.em = em; this.desc = desc; }

        public SystemAPIQueryBuilder WithAll<T1, T2>() => new SystemAPIQueryBuilder(em, desc.With(all: new[] { typeof(T1), typeof(T2) }));
        public SystemAPIQueryBuilder WithAll<T1, T2, T3>() => new SystemAPIQueryBuilder(em, desc.With(all: new[] { typeof(T1), typeof(T2), typeof(T3) }));
        public EntityQuery Build() => new EntityQuery(em, desc);
    }

    public partial class QueryEnumerable<T1> : IEnumerable<T1>
    {
        internal readonly EntityManager em;
        internal readonly QueryDesc desc;

        internal QueryEnumerable(EntityManager em, QueryDesc desc) { this.em = em; this.desc = desc; }

        public QueryEnumerable<T1> WithAll<T>() => new QueryEnumerable<T1>(em, desc.With(all: new[] { typeof(T) }));
        public QueryEnumerableWithEntity<T1> WithEntityAccess() => new QueryEnumerableWithEntity<T1>(em, desc);

        public IEnumerator<T1> GetEnumerator()
        {
            foreach (var e in em.Match(desc)) yield return Access<T1>.Get(em, e);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class QueryEnumerableWithEntity<T1> : IEnumerable<(T1, Entity)>
    {
        readonly EntityManager em;
        readonly QueryDesc desc;

        internal QueryEnumerableWithEntity(EntityManager em, QueryDesc desc) { this.em = em; this.desc = desc; }

        public IEnumerator<(T1, Entity)> GetEnumerator()
        {
            foreach (var e in em.Match(desc)) yield return (Access<T1>.Get(em, e), e);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>How a query item type reads an entity: the component type it needs and the getter.</summary>
    internal static partial class Access<T>
    {
        public static readonly Type Component;
        static readonly Func<EntityManager, Entity, T> get;

        static Access()
        {
            var t = typeof(T);
            var def = t.IsGenericType ? t.GetGenericTypeDefinition() : null;
            string method;
            if (def == typeof(RefRW<>)) method = nameof(EntityManager.RefRWOf);
            else if (def == typeof(RefRO<>)) method = nameof(EntityManager.RefROOf);
            else if (def == typeof(DynamicBuffer<>)) method = nameof(EntityManager.GetBuffer);
            else method = t.IsValueType ? nameof(EntityManager.GetComponentData) : nameof(EntityManager.GetComponentObject);
            Component = method.StartsWith("Ref") || def == typeof(DynamicBuffer<>) ? t.GetGenericArguments()[0] : t;
            var mi = typeof(EntityManager).GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).MakeGenericMethod(Component);
            get = (Func<EntityManager, Entity, T>)Delegate.CreateDelegate(typeof(Func<EntityManager, Entity, T>), mi);
        }

        public static T Get(EntityManager em, Entity e) => get(em, e);
    }

    public partial interface IJobEntity { }

    /// <summary>Scheduling an IJobEntity runs its Execute at once, on the main thread, over the matching entities; the handle is complete.</summary>
    public static partial class IJobEntityExtensions
    {
        /// <summary>
        /// Every overload runs Execute at once on the calling thread and returns a default handle.
        /// dependsOn is ignored. Unity instead schedules the job on worker threads after its
        /// dependency.
        /// </summary>
        public static JobHandle Schedule<T>(this T job) where T : struct, IJobEntity => JobEntityRunner.Run(job, null);
        public static JobHandle Schedule<T>(this T job, JobHandle dependsOn) where T : struct, IJobEntity => JobEntityRunner.Run(job, null);
        public static JobHandle ScheduleParallel<T>(this T job) where T : struct, IJobEntity => JobEntityRunner.Run(job, null);
        public static JobHandle ScheduleParallel<T>(this T job, JobHandle dependsOn) where T : struct, IJobEntity => JobEntityRunner.Run(job, null);
        public static JobHandle ScheduleParallel<T>(this T job, EntityQuery query, JobHandle dependsOn) where T : struct, IJobEntity => JobEntityRunner.Run(job, query);
    }

    internal static partial class JobEntityRunner
    {
        enum Kind { Entity, Index, Component }

        sealed partial class Plan
        {
            public MethodInfo Execute;
            public Kind[] Kinds;
            public Type[] Types;
            public bool[] WriteBack;
            public QueryDesc Desc;
        }

        static readonly Dictionary<Type, Plan> plans = new Dictionary<Type, Plan>();

        /// <summary>Execute's parameters decide the query: Entity, [EntityIndexInQuery] int, ref/in/value components, DynamicBuffer; plus the struct's WithAll/WithNone/WithAbsent.</summary>
        static Plan PlanOf(Type t)
        {
            if (plans.TryGetValue(t, out var plan)) return plan;
            var m = t.GetMethod("Execute", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? throw new InvalidOperationException($"{t.Name} has no Execute method.");
            var ps = m.GetParameters();
            plan = new Plan { Execute = m, Kinds = new Kind[ps.Length], Types = new Type[ps.Length], WriteBack = new bool[ps.Length] };
            var all = new List<Type>();
            var none = new List<Type>();
            foreach (var a in t.GetCustomAttributes<WithAllAttribute>()) all.AddRange(a.Types);
            foreach (var a in t.GetCustomAttributes<WithNoneAttribute>()) none.AddRange(a.Types);
            foreach (var a in t.GetCustomAttributes<WithAbsentAttribute>()) none.AddRange(a.Types);
            for (int i = 0; i < ps.Length; i++)
            {
                var pt = ps[i].ParameterType.IsByRef ? ps[i].ParameterType.GetElementType() : ps[i].ParameterType;
                if (pt == typeof(Entity)) plan.Kinds[i] = Kind.Entity;
                else if (ps[i].IsDefined(typeof(EntityIndexInQueryAttribute))) plan.Kinds[i] = Kind.Index;
                else
                {
                    bool buffer = pt.IsGenericType && pt.GetGenericTypeDefinition() == typeof(DynamicBuffer<>);
                    plan.Kinds[i] = Kind.Component;
                    plan.Types[i] = buffer ? pt.GetGenericArguments()[0] : pt;
                    plan.WriteBack[i] = ps[i].ParameterType.IsByRef && !ps[i].IsIn && !buffer;
                    all.Add(plan.Types[i]);
                }
            }
            plan.Desc = new QueryDesc(all, none);
            return plans[t] = plan;
        }

        public static JobHandle Run(object job, EntityQuery query)
        {
            var plan = PlanOf(job.GetType());
            var em = query?.em ?? (SystemState.Current?.World ?? World.DefaultGameObjectInjectionWorld).EntityManager;
            var entities = em.Match(query?.desc ?? plan.Desc);
            var args = new object[plan.Kinds.Length];
            var stores = new ComponentStore[args.Length];
            for (int p = 0; p < args.Length; p++)
                if (plan.Kinds[p] == Kind.Component) stores[p] = em.StoreOf(plan.Types[p], true);
            for (int i = 0; i < entities.Count; i++)
            {
                var e = entities[i];
                for (int p = 0; p < args.Length; p++)
                    args[p] = plan.Kinds[p] == Kind.Entity ? e : plan.Kinds[p] == Kind.Index ? i : stores[p].GetBoxed(e.Index);
                try { plan.Execute.Invoke(job, args); }
                catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); }
                for (int p = 0; p < args.Length; p++)
                    if (plan.WriteBack[p] && stores[p].Has(e.Index)) stores[p].SetBoxed(e.Index, args[p]);
            }
            return default;
        }
    }
}
