/*
 * Each frame, every living enemy's EntityTracking is pointed at a unit or a base target point, and
 * the target's position and distance are refreshed. OnUpdate snapshots the entities of the unit
 * query and the base query into arrays, then runs AssignTargetJob in parallel and waits for it
 * before freeing the arrays. Per enemy, the job keeps a current target that still has a
 * LocalTransform or BaseTargetPoint. Otherwise it takes the nearest unit, possibly swapped for a
 * random unit or overridden by a random base by separate 10% rolls. It falls back to a random base
 * when no unit is found.
 */
using Unity.Entities;
using Unity.Transforms;
using Unity.Mathematics;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;

/// <summary>
/// Assigns targets to enemies by writing into existing EntityTracking slots.
/// EntityTracking.sourceEntity remains stable; this system only updates target fields.
/// </summary>
[UpdateInGroup(typeof(SimulationSystemGroup))]
public partial class EnemyTargetingSystem : SystemBase
{
    EntityQuery _unitQuery;
    EntityQuery _baseQuery;

    protected override void OnCreate()
    {
        // Units must hold all three components. The snapshot is taken on the main thread, so units
        // created later in the frame are not seen until the next update.
        _unitQuery = GetEntityQuery(
            ComponentType.ReadOnly<LocalTransform>(),
            ComponentType.ReadOnly<Alive>(),
            ComponentType.ReadOnly<Unit>());

        _baseQuery = GetEntityQuery(
            ComponentType.ReadOnly<BaseTargetPoint>());
    }

    protected override void OnUpdate()
    {
        // Extract target arrays (ephemeral)
        var unitEntities = _unitQuery.ToEntityArray(Allocator.TempJob);
        var baseEntities = _baseQuery.ToEntityArray(Allocator.TempJob);

        // Capture lookups by value
        var unitTransformLookup = GetComponentLookup<LocalTransform>(isReadOnly: true);
        var basePointLookup = GetComponentLookup<BaseTargetPoint>(isReadOnly: true);

        // The int overload of Range excludes its upper bound, so the seed lies in 1 to
        // int.MaxValue - 1. It changes each frame, so the random rolls differ between frames for
        // the same enemy.
        uint seed = (uint)UnityEngine.Random.Range(1, int.MaxValue);

        var job = new AssignTargetJob
        {
            UnitEntities = unitEntities,
            BaseEntities = baseEntities,
            UnitTransformLookup = unitTransformLookup,
            BasePointLookup = basePointLookup,
            Seed = seed
        };

        Dependency = job.ScheduleParallel(Dependency);
        // Completing here makes it possible to dispose the two arrays on the next lines while no
        // job still reads them.
        Dependency.Complete();

        unitEntities.Dispose();
        baseEntities.Dispose();
    }

    [BurstCompile]
    [WithAll(typeof(Enemy), typeof(Alive))]
    partial struct AssignTargetJob : IJobEntity
    {
        /// <summary>
        /// All inputs are marked ReadOnly so parallel workers may share them. The job only writes
        /// the enemy's own EntityTracking.
        /// </summary>
        [ReadOnly] public NativeArray<Entity> UnitEntities;
        [ReadOnly] public NativeArray<Entity> BaseEntities;
        [ReadOnly] public ComponentLookup<LocalTransform> UnitTransformLookup;
        [ReadOnly] public ComponentLookup<BaseTargetPoint> BasePointLookup;
        public uint Seed;

        // IMPORTANT:
        // IJobEntity supplies the enemy entity and then your component references
        // in the same order as your method parameters *after* the entity.
        public void Execute(
            Entity entity,
            ref EntityTracking tracking,
            in LocalTransform enemyTransform)
        {
            float3 mePos = enemyTransform.Position;

            // -------------------------
            // 1) Preserve existing valid targets
            // -------------------------
            if (tracking.target != Entity.Null)
            {
                // A kept target needs only a LocalTransform, not Alive, so it is held while its
                // transform exists. Only position and distance are refreshed, and the random steps
                // below are skipped.
                if (UnitTransformLookup.HasComponent(tracking.target))
                {
                    float3 p = UnitTransformLookup[tracking.target].Position;
                    tracking.targetPosition = p;
                    tracking.distance = math.distance(mePos, p);
                    return;
                }

                if (BasePointLookup.HasComponent(tracking.target))
                {
                    float3 p = BasePointLookup[tracking.target].Position;
                    tracking.targetPosition = p;
                    tracking.distance = math.distance(mePos, p);
                    return;
                }
            }

            // -------------------------
            // 2) Find nearest unit
            // -------------------------
            Entity bestEnt = Entity.Null;
            float3 bestPos = float3.zero;
            float bestDist = float.MaxValue;

            // Every enemy scans every unit, so cost grows with enemies times units. Ties keep the
            // earlier entry because the comparison is strict.
            for (int i = 0; i < UnitEntities.Length; i++)
            {
                Entity candidate = UnitEntities[i];

                if (!UnitTransformLookup.HasComponent(candidate))
                    continue;

                float3 candidatePos = UnitTransformLookup[candidate].Position;
                float dist = math.distance(mePos, candidatePos);

                if (dist < bestDist)
                {
                    bestEnt = candidate;
                    bestPos = candidatePos;
                    bestDist = dist;
                }
            }

            // -------------------------
            // 3) Occasionally pick random non-nearest unit
            // -------------------------
            if (bestEnt != Entity.Null && UnitEntities.Length > 1)
            {
                // The multiplier 37 differs from the 59 and 1 used later, so each step draws from
                // a different stream for the same enemy and frame.
                Random rng = new Random(Seed + (uint)(entity.Index * 37));

                if (rng.NextFloat() < 0.10f)
                {
                    // Five tries bound the work. With two units, each try picks the non-nearest
                    // one half the time. If every try misses, the nearest unit stays.
                    for (int attempt = 0; attempt < 5; attempt++)
                    {
                        int idx = rng.NextInt(UnitEntities.Length);
                        Entity candidate = UnitEntities[idx];

                        if (candidate != bestEnt && UnitTransformLookup.HasComponent(candidate))
                        {
                            bestEnt = candidate;
                            bestPos = UnitTransformLookup[candidate].Position;
                            bestDist = math.distance(mePos, bestPos);
                            break;
                        }
                    }
                }
            }

            // -------------------------
            // 4) Occasionally attack a random base instead
            // -------------------------
            if (BaseEntities.Length > 0)
            {
                // This roll is independent of step 3 and can override any unit choice, including
                // the random one, and returns early.
                Random rng = new Random(Seed + (uint)(entity.Index * 59));

                if (rng.NextFloat() < 0.10f)
                {
                    // NextInt(min, max) excludes max, so idx ranges over 0 to Length - 1.
                    int idx = rng.NextInt(0, BaseEntities.Length);
                    Entity baseEnt = BaseEntities[idx];

                    if (BasePointLookup.HasComponent(baseEnt))
                    {
                        float3 pos = BasePointLookup[baseEnt].Position;

                        tracking.target = baseEnt;
                        tracking.targetPosition = pos;
                        tracking.distance = math.distance(mePos, pos);
                        return;
                    }
                }
            }

            // -------------------------
            // 5) Fallback to a random base if no unit exists
            // -------------------------
            if (bestEnt == Entity.Null && BaseEntities.Length > 0)
            {
                Random rng = new Random(Seed + (uint)entity.Index);
                int idx = rng.NextInt(0, BaseEntities.Length);
                Entity baseEnt = BaseEntities[idx];

                if (BasePointLookup.HasComponent(baseEnt))
                {
                    bestEnt = baseEnt;
                    bestPos = BasePointLookup[baseEnt].Position;
                    bestDist = math.distance(mePos, bestPos);
                }
            }

            // -------------------------
            // 6) Write result into existing tracking slot
            // -------------------------
            tracking.target = bestEnt;
            tracking.targetPosition = bestPos;
            tracking.distance = bestDist;
        }
    }
}
