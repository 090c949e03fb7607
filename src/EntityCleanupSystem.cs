/*
 * Each simulation frame, after the base damage detection system, this removes combat entities and
 * explosions that lack the Alive component. Both jobs record into one parallel command buffer from
 * the end-of-simulation barrier, so spawns and destructions only take effect when that barrier
 * plays back. A dead combat entity may spawn an explosion, and always emits one kill score event
 * and one scavenge score event before it is destroyed.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Unity.Transforms;
using Unity.Collections;
[UpdateInGroup(typeof(SimulationSystemGroup))]
[UpdateAfter(typeof(BaseDamageDetectionSystem))]
[BurstCompile]
public partial struct EntityCleanupSystem : ISystem
{
    public void OnCreate(ref SystemState state)
    {
        // GetSingleton in OnUpdate needs this barrier singleton, so updates are skipped until it
        // exists.
        state.RequireForUpdate<EndSimulationEntityCommandBufferSystem.Singleton>();
    }
    
    [BurstCompile]
    public void OnUpdate(ref SystemState state)
    {
        var singleton = SystemAPI.GetSingleton<EndSimulationEntityCommandBufferSystem.Singleton>();
        var ecb = singleton.CreateCommandBuffer(state.WorldUnmanaged).AsParallelWriter();

        new CleanupDeadEntitiesJob
        {
            ECB = ecb
        }.ScheduleParallel();
        new CleanupExplosionsJob
        {
            ECB = ecb
        }.ScheduleParallel();
    }

    [WithAll(typeof(CombatEntity))]
    [WithNone(typeof(Alive))]
    [BurstCompile]
    partial struct CleanupDeadEntitiesJob : IJobEntity
    {
        public EntityCommandBuffer.ParallelWriter ECB;
     
        /// <summary>
        /// The in parameter adds EntityWeapon to the query, so dead combat entities without a
        /// weapon are never cleaned up here. The entity's query index serves as the sort key, which
        /// keeps playback order deterministic across worker threads.
        /// </summary>
        public void Execute(Entity entity, in CombatEntity ce, in EntityWeapon weapon, [EntityIndexInQuery] int sortKey)
        {
       
            if (ce.explodeOnDestroy)
            {
                ExplosionCreator.CreateParallel(ECB, sortKey, ce.position, weapon.damage.explosive);
            }
            
            // Créer une entité pour l'événement de kill
            Entity killEventEntity = ECB.CreateEntity(sortKey);
            ECB.AddComponent(sortKey, killEventEntity, new KillScoreEvent
            {
                value = ce.score
            });

            // The scavenge event gets its own new entity, separate from the kill event entity.
            ECB.AddComponent(sortKey, ECB.CreateEntity(sortKey), new ScavengeScoreEvent
            {
                value = ce.score
            });

            ECB.DestroyEntity(sortKey, entity);
        }
    }
    [WithAll(typeof(Explosion))]
    [WithNone(typeof(Alive))]
    [BurstCompile]
    partial struct CleanupExplosionsJob : IJobEntity
    {
        public EntityCommandBuffer.ParallelWriter ECB;
     
        public void Execute(Entity entity,[EntityIndexInQuery] int sortKey)
        {
            // Explosions have no event or spawn step and are simply destroyed at playback.
            ECB.DestroyEntity(sortKey, entity);
        }
    }
}
