/*
 * Spawns each spawner's remaining units in one update, placing each at a random point within its
 * radius of the spawner's position. Instantiations are recorded in a temporary command buffer and
 * applied after the query loop, so entities are not created mid-iteration.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Unity.Collections;
using UnityEngine;

[UpdateInGroup(typeof(InitializationSystemGroup))]
public partial struct UnitSpawnerSystem : ISystem
{
    public void OnUpdate(ref SystemState state)
    {
        var ecb = new EntityCommandBuffer(Allocator.Temp);
        
        foreach (var (spawner, entity) in SystemAPI.Query<RefRW<UnitSpawner>>().WithEntityAccess())
        {
            if (spawner.ValueRO.spawned >= spawner.ValueRO.spawnCount)
                continue;

            var prefab = spawner.ValueRO.prefab;
            var pos = spawner.ValueRO.position;
            // For example, spawnCount 10 with spawned 4 gives 6 instantiations this update.
            var remaining = spawner.ValueRO.spawnCount - spawner.ValueRO.spawned;

            for (int i = 0; i < remaining; i++)
            {
                var unit = ecb.Instantiate(prefab);
                // Allow offset positions based on configured spawn radius
                float angle = UnityEngine.Random.value * math.PI * 2f;
                float len = UnityEngine.Random.value * spawner.ValueRO.radius;
                float3 offset = new float3( math.cos(angle), 0f, math.sin(angle) ) * len;
                ecb.SetComponent(unit, new LocalTransform
                {
                    Position = pos + offset,
                    Rotation = spawner.ValueRO.rotation,
                    Scale = 1f
                });
                
                // Writing through ValueRW updates the component in place, so the ValueRO read
                // below sees the new count.
                spawner.ValueRW.spawned++;
                
                if (spawner.ValueRW.spawned >= spawner.ValueRO.spawnCount)
                    break;
            }
        }
        
        // Entities are created only here, after the loop.
        ecb.Playback(state.EntityManager);
        ecb.Dispose();
    }
}
