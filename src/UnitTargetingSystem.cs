/*
 * Each simulation frame, after the enemy grid is built, gives every alive unit a target enemy
 * whose distance lies within the unit's min–max range band. The job keeps the current target while
 * it stays in that band. Once the cooldown has elapsed, a random roll can force a retarget when
 * the target is out of the band; otherwise the target is kept. When a retarget happens, the job
 * first tries the unit's cached candidates. If none is in the band, it refills the candidate list
 * with up to five of the closest enemies in the band found in nearby grid cells, and leaves the
 * choice of target to a later frame.
 */
using Unity.Entities;
using Unity.Jobs;
using Unity.Collections;
using Unity.Transforms;
using Unity.Mathematics;
using Unity.Burst;
using Unity.Burst.Intrinsics;

[UpdateAfter(typeof(EnemyGridBuilderSystem))]
[UpdateInGroup(typeof(SimulationSystemGroup))]
public partial struct UnitTargetingSystem : ISystem
{
    /// <summary>
    /// Used here only to skip scheduling when no unit exists.
    /// </summary>
    private EntityQuery _unitQuery;
    private ComponentLookup<LocalTransform> _enemyTransformLookup;

    public void OnCreate(ref SystemState state)
    {
        _unitQuery = state.GetEntityQuery(
            ComponentType.ReadOnly<CombatEntity>(),
            ComponentType.ReadWrite<EntityTracking>(), 
            ComponentType.ReadOnly<Unit>(), 
            ComponentType.ReadOnly<Alive>()
        );
        _enemyTransformLookup = state.GetComponentLookup<LocalTransform>(true);
    }

    public void OnUpdate(ref SystemState state)
    {
        // EnemyGrid holds the shared grid. Without created cells there is nothing to search.
        if (_unitQuery.IsEmptyIgnoreFilter || !EnemyGrid.Cells.IsCreated) return;
        var enemyBuilderHandle = state.WorldUnmanaged.GetExistingUnmanagedSystem<EnemyGridBuilderSystem>();
        // Chaining on the grid builder's dependency makes the job read the grid only after the
        // jobs writing it have finished.
        var enemyBuilderDep = state.WorldUnmanaged.ResolveSystemStateRef(enemyBuilderHandle).Dependency;

        // The lookup must be refreshed every frame before the job uses it.
        _enemyTransformLookup.Update(ref state);

        var job = new AssignTargetJob
        {
            EnemyTransformLookup = _enemyTransformLookup,
            Grid = EnemyGrid.Cells,
            CellSize = EnemyGrid.CellSize,
            DeltaTime = state.WorldUnmanaged.Time.DeltaTime,
            Seed = (uint)UnityEngine.Random.Range(1, int.MaxValue)
        };
        state.Dependency = job.ScheduleParallel(enemyBuilderDep);
    }

    [BurstCompile]
    [WithAll(typeof(Unit), typeof(Alive))]
    private partial struct AssignTargetJob : IJobEntity
    {
        [ReadOnly] public NativeParallelMultiHashMap<int2, Entity> Grid;
        [ReadOnly] public ComponentLookup<LocalTransform> EnemyTransformLookup;
        public float2 CellSize;
        public float DeltaTime;
        public uint Seed;

        public void Execute(
            Entity entity, 
            ref EntityTracking tracking, 
            in LocalTransform unitTransform, 
            [ReadOnly] in CombatEntity unit)
        {
            // Each entity gets its own stream. For example, Seed 1000 and index 3 give 1051.
            var random = new Random(Seed + (uint)entity.Index * 17);
            tracking.lastRetargetTime += DeltaTime;

            // Squared bounds avoid square roots in the comparisons. A range of 2..10 becomes
            // 4..100.
            float minRangeSq = unit.stats.range.min * unit.stats.range.min;
            float maxRangeSq = unit.stats.range.max * unit.stats.range.max;

            var needsFreshRetarget = tracking.target == Entity.Null
                || !EnemyTransformLookup.HasComponent(tracking.target);
            bool forcedRetarget = false;

            if (!needsFreshRetarget)
            {
                var pos = EnemyTransformLookup[tracking.target].Position;
                float sqrDist = math.distancesq(unitTransform.Position, pos);
                if (sqrDist >= minRangeSq && sqrDist <= maxRangeSq)
                {
                    tracking.targetPosition = pos;
                    tracking.distance = math.sqrt(sqrDist);
                    return;
                }

                // The chance to drop an out-of-band target is rolled only after the cooldown has
                // passed.
                if (tracking.lastRetargetTime >= tracking.retargetCooldown)
                {
                    forcedRetarget = random.NextFloat() < tracking.ForceRetargetChance;
                }

                // The target is kept, and its position and distance are updated even though it is
                // out of the band.
                if (!forcedRetarget)
                {
                    tracking.targetPosition = pos;
                    tracking.distance = math.sqrt(sqrDist);
                    return;
                }
            }

            // The timer restarts whenever the code reaches target selection.
            tracking.lastRetargetTime = 0;

            // The first candidate in the band, in list order, wins; it is not necessarily the
            // nearest.
            for (int i = 0; i < tracking.candidateTargets.Length; i++)
            {
                Entity candidate = tracking.candidateTargets[i];
                if (candidate == Entity.Null || !EnemyTransformLookup.HasComponent(candidate)) continue;

                var pos = EnemyTransformLookup[candidate].Position;
                float sqrDist = math.distancesq(unitTransform.Position, pos);
                if (sqrDist >= minRangeSq && sqrDist <= maxRangeSq)
                {
                    tracking.target = candidate;
                    tracking.targetPosition = pos;
                    tracking.distance = math.sqrt(sqrDist);
                    return;
                }
            }

            // If this point is reached, no target is set this frame. The refilled list is tried on
            // the next update.
            tracking.candidateTargets.Clear();

            FixedList128Bytes<(Entity enemy, float dist)> bestCandidates = default;

            float3 unitPosition = unitTransform.Position;
            float2 unit2D = unitPosition.xz;
            // Cell coordinates are taken from x and z. For example, x = -0.5 with a cell width of
            // 2 gives floor(-0.25) = -1.
            int2 centerCell = new((int)math.floor(unitPosition.x / CellSize.x),
                                    (int)math.floor(unitPosition.z / CellSize.y));

            // The search radius is in cells. A range of 10 with a cell size of 4 gives ceil(2.5) =
            // 3, so a 7×7 block is searched.
            int searchX = (int)math.ceil(unit.stats.range.max / CellSize.x);
            int searchY = (int)math.ceil(unit.stats.range.max / CellSize.y);

            for (int x = -searchX; x <= searchX; x++)
            for (int y = -searchY; y <= searchY; y++)
            {
                int2 cell = centerCell + new int2(x, y);
                var cellWorldMin = new float2(cell.x, cell.y) * CellSize;
                // Clamping the unit into the cell rectangle gives the point of the cell nearest to
                // it.
                float2 toNearestPoint = math.clamp(unit2D, cellWorldMin, cellWorldMin + CellSize) - unit2D;

                // Cells are skipped by the distance to their nearest point.
                if (math.lengthsq(toNearestPoint) > maxRangeSq) continue;

                if (!Grid.TryGetFirstValue(cell, out Entity enemy, out var it)) continue;
                do
                {
                    // Inside a do-while, continue jumps to the loop condition, so iteration still
                    // moves to the next entry.
                    if (!EnemyTransformLookup.HasComponent(enemy)) continue;

                    float3 enemyPos = EnemyTransformLookup[enemy].Position;
                    float sqrDist = math.distancesq(unitPosition, enemyPos);

                    if (sqrDist < minRangeSq || sqrDist > maxRangeSq) continue;

                    // Keeps at most five candidates. Once full, a new candidate replaces the
                    // farthest one.
                    if (bestCandidates.Length < 5)
                    {
                        bestCandidates.Add((enemy, sqrDist));
                    }
                    else
                    {
                        int worstIdx = 0;
                        float worstDist = bestCandidates[0].dist;
                        for (int i = 1; i < bestCandidates.Length; i++)
                        {
                            if (bestCandidates[i].dist > worstDist)
                            {
                                worstDist = bestCandidates[i].dist;
                                worstIdx = i;
                            }
                        }

                        // The comparison is strict, so on a tie the existing candidate is kept.
                        if (sqrDist < worstDist)
                        {
                            bestCandidates[worstIdx] = (enemy, sqrDist);
                        }
                    }
                }
                while (Grid.TryGetNextValue(out enemy, ref it));
            }

            // Candidates are stored in slot order, not sorted by distance.
            for (int i = 0; i < bestCandidates.Length; i++)
            {
                tracking.candidateTargets.Add(bestCandidates[i].enemy);
            }
        }
    }
}
