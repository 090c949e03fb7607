/*
 * Each update, tests every enemy that has Alive against a set of rotated trigger boxes. For each
 * enemy inside a box, it subtracts that enemy weapon's explosive damage from the single Base
 * entity's health and queues removal of its Alive component. OnUpdate copies the boxes into a
 * temporary array and hands them, the Base lookup and a parallel command buffer to a job that runs
 * over enemies in parallel.
 */
using System.Threading;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

[UpdateInGroup(typeof(SimulationSystemGroup))]
[UpdateBefore(typeof(EntityCleanupSystem))]
[BurstCompile]
public partial struct BaseDamageDetectionSystem : ISystem
{
    private ComponentLookup<Base> baseLookup;
    private EntityQuery triggerBoxQuery;

    public void OnCreate(ref SystemState state)
    {
        // Writable lookup, because the job changes the Base health.
        baseLookup = state.GetComponentLookup<Base>(false);

        // Query for trigger boxes
        triggerBoxQuery = state.GetEntityQuery(
            ComponentType.ReadOnly<Box>(),
            ComponentType.ReadOnly<BaseDamageTrigger>()
        );

        // Skips updates unless trigger boxes, a Base and the command buffer singleton all exist.
        state.RequireForUpdate(triggerBoxQuery);
        state.RequireForUpdate<Base>();
        state.RequireForUpdate<EndSimulationEntityCommandBufferSystem.Singleton>();
    }

    [BurstCompile]
    public void OnUpdate(ref SystemState state)
    {
        baseLookup.Update(ref state);

        // Throws unless exactly one entity has Base.
        Entity baseEntity = SystemAPI.GetSingletonEntity<Base>();

        // The job frees this copy through DeallocateOnJobCompletion.
        var triggerBoxes = triggerBoxQuery.ToComponentDataArray<Box>(Allocator.TempJob);

        var ecb = SystemAPI.GetSingleton<EndSimulationEntityCommandBufferSystem.Singleton>()
                           .CreateCommandBuffer(state.WorldUnmanaged)
                           .AsParallelWriter();

        var job = new BaseDamageJob
        {
            BaseEntity = baseEntity,
            ECB = ecb,
            BaseLookup = baseLookup,
            TriggerBoxes = triggerBoxes
        };

        state.Dependency = job.ScheduleParallel(state.Dependency);
    }

    [BurstCompile]
    [WithAll(typeof(Enemy), typeof(Alive))]
    private partial struct BaseDamageJob : IJobEntity
    {
        public Entity BaseEntity;
        public EntityCommandBuffer.ParallelWriter ECB;
        /// <summary>
        /// Every enemy writes the same Base entity, so the write is made atomic instead.
        /// </summary>
        [NativeDisableParallelForRestriction]
        public ComponentLookup<Base> BaseLookup;

        // Freed automatically when the job completes
        [ReadOnly][DeallocateOnJobCompletion] public NativeArray<Box> TriggerBoxes;

        public void Execute([EntityIndexInQuery] int sortKey, 
                            Entity entity, 
                            in LocalTransform transform, 
                            in CombatEntity enemy,
                            in EntityWeapon weapon)
        {
            float3 pos = transform.Position;
            bool damaged = false;

            // Use NativeArray for trigger boxes
            for (int i = 0; i < TriggerBoxes.Length; i++)
            {
                var box = TriggerBoxes[i];
                // Moves the enemy into the box's local frame so the test is axis-aligned; at box
                // centre (0,0,0) with half-extents (1,1,1) and no rotation, (0.5,0,2) fails on z.
                float3 localPos = math.rotate(box.inverseRotation, pos - box.position);
                float3 extents = box.halfExtents;

                bool inside = math.abs(localPos.x) <= extents.x &&
                              math.abs(localPos.y) <= extents.y &&
                              math.abs(localPos.z) <= extents.z;

                if (inside)
                {
                    damaged = true;
                    // An enemy in overlapping boxes still deals damage once.
                    break;
                }
            }

            if (!damaged)
                return;

            // Get the base component via lookup and modify health safely
            var baseRW = BaseLookup.GetRefRW(BaseEntity);
            // Atomic, so hits from parallel threads add up; health 100 hit by two enemies with
            // explosive damage 10 becomes 80.
            Interlocked.Add(ref baseRW.ValueRW.health, -weapon.damage.explosive);

            // Once this plays back, the enemy no longer has Alive, so it is not matched again.
            ECB.RemoveComponent<Alive>(sortKey, entity);
        }
    }
}
