/*
 * Copies each living enemy's transform into its collision shapes on each update, before the unit
 * and enemy movement systems run. Two parallel jobs are chained through state.Dependency: the
 * first sets sphere centers, the second sets box position, rotation and inverse rotation.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

// Runs before enemy & unit movement so collider snapshots match transforms.
[UpdateInGroup(typeof(SimulationSystemGroup))]
[UpdateBefore(typeof(UnitMovementSystem))]
[UpdateBefore(typeof(EnemyMovementSystem))]
[BurstCompile]
public partial struct DynamicEnemyBoxSyncSystem : ISystem
{
    public void OnCreate(ref SystemState state)
    {
        // The system skips updating until at least one entity has a LocalTransform.
        state.RequireForUpdate<LocalTransform>();
    }

    [BurstCompile]
    public void OnUpdate(ref SystemState state)
    {
        // Sphere sync
        var sphereSyncJob = new SphereSyncJob();
        state.Dependency = sphereSyncJob.ScheduleParallel(state.Dependency);

        // Box sync
        var boxSyncJob = new BoxSyncJob();
        // Passing the sphere job's handle makes the box job wait for it.
        state.Dependency = boxSyncJob.ScheduleParallel(state.Dependency);
    }

    [WithAll(typeof(Enemy))]
    [WithAll(typeof(Alive))]
    [BurstCompile]
    partial struct SphereSyncJob : IJobEntity
    {
        private void Execute(
            ref Sphere sphere,
            in LocalTransform tx)
        {
            sphere.position = tx.Position;
        }
    }

    [WithAll(typeof(Enemy))]
    [WithAll(typeof(Alive))]
    [BurstCompile]
    partial struct BoxSyncJob : IJobEntity
    {
        private void Execute(
            ref Box box,
            in LocalTransform tx)
        {
            box.position = tx.Position;
            box.rotation = tx.Rotation;
            // The inverse is refreshed together with the rotation, so the two always match.
            box.inverseRotation = math.inverse(tx.Rotation);
        }
    }
}
