/*
 * Each update collects the positions of base target points, then runs a parallel job that computes
 * each Alive enemy's distance to the nearest of them and appends it to a preallocated buffer. Once
 * the job completes on the main thread, the buffer is sorted nearest first and its entities are
 * copied into SortedEnemies for other systems to read. Both lists persist across updates and are
 * freed on destroy.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;

/// <summary>
/// Gathers alive enemies, sorts them by distance to nearest base point, and
/// stores a sorted list in SortedEnemies (read by other systems).
/// </summary>
[BurstCompile]
[UpdateInGroup(typeof(SimulationSystemGroup))]
public partial class EnemySortingSystem : SystemBase
{
    /// <summary>
    /// Rebuilt on every update in ascending distance order, so index 0 holds the nearest enemy.
    /// </summary>
    public NativeList<Entity> SortedEnemies;
    private NativeList<SortableEnemy> _enemyBuffer;

    protected override void OnCreate()
    {
        SortedEnemies = new NativeList<Entity>(Allocator.Persistent);
        _enemyBuffer = new NativeList<SortableEnemy>(Allocator.Persistent);
        // The system updates only while some Enemy entity exists; the Alive filter is applied
        // later by the query.
        RequireForUpdate<Enemy>();
    }

    /// <summary>
    /// With the last enemy gone the system stops updating; the list is emptied then, so readers
    /// find no destroyed entities in it.
    /// </summary>
    protected override void OnStopRunning() => SortedEnemies.Clear();

    protected override void OnDestroy()
    {
        if (SortedEnemies.IsCreated) SortedEnemies.Dispose();
        if (_enemyBuffer.IsCreated) _enemyBuffer.Dispose();
    }

    [BurstCompile]
    [WithAll(typeof(Enemy), typeof(Alive))]
    partial struct GatherEnemiesJob : IJobEntity
    {
        [ReadOnly] public NativeArray<float3> BasePoints;
        public NativeList<SortableEnemy>.ParallelWriter SortableEnemies;

        public void Execute(Entity entity, in LocalTransform xform)
        {
            float3 position = xform.Position;
            // With no base points, the distance is measured from the world origin instead.
            float dist = BasePoints.Length == 0
                ? math.length(position)
                : DistanceToNearestBasePoint(position);
            // AddNoResize cannot grow the list, so OnUpdate must raise the buffer's capacity to
            // the enemy count before scheduling.
            SortableEnemies.AddNoResize(new SortableEnemy { Entity = entity, Distance = dist });
        }

        private float DistanceToNearestBasePoint(float3 position)
        {
            // Requires at least one base point. Squared distances are compared and the root is
            // taken once: for squared distances 25 and 100, it returns sqrt(25) = 5.
            float nearestSq = math.distancesq(position, BasePoints[0]);
            for (int i = 1; i < BasePoints.Length; ++i)
            {
                float d = math.distancesq(position, BasePoints[i]);
                if (d < nearestSq) nearestSq = d;
            }
            return math.sqrt(nearestSq);
        }
    }

    private struct EnemyDistanceComparer : System.Collections.Generic.IComparer<SortableEnemy>
    {
        public int Compare(SortableEnemy x, SortableEnemy y) => x.Distance.CompareTo(y.Distance);
    }

    protected override void OnUpdate()
    {
        _enemyBuffer.Clear();

        var nativeBasePoints = new NativeList<float3>(Allocator.TempJob);
        foreach (var xform in SystemAPI.Query<RefRO<LocalTransform>>().WithAll<BaseTargetPoint>())
            nativeBasePoints.Add(xform.ValueRO.Position);

        var enemyQuery = SystemAPI.QueryBuilder().WithAll<Enemy, Alive, LocalTransform>().Build();
        int enemyCount = enemyQuery.CalculateEntityCount();
        // This query matches the entities the job visits, so the capacity covers every append.
        if (_enemyBuffer.Capacity < enemyCount) _enemyBuffer.Capacity = enemyCount;

        var gatherJob = new GatherEnemiesJob
        {
            BasePoints = nativeBasePoints.AsArray(),
            SortableEnemies = _enemyBuffer.AsParallelWriter()
        };

        Dependency = gatherJob.ScheduleParallel(enemyQuery, Dependency);
        // The job must complete before the base points are disposed and before the buffer is
        // sorted on the main thread.
        Dependency.Complete();
        nativeBasePoints.Dispose();

        // Parallel appends arrive in no fixed order, and this sort puts the nearest enemy first.
        _enemyBuffer.Sort(new EnemyDistanceComparer());

        // Reset and repopulate the sorted list
        SortedEnemies.Clear();

        if (SortedEnemies.Capacity < _enemyBuffer.Length) SortedEnemies.Capacity = _enemyBuffer.Length;
        foreach (var enemy in _enemyBuffer) SortedEnemies.Add(enemy.Entity);
    }

    private struct SortableEnemy
    {
        public Entity Entity;
        public float Distance;
    }
}
