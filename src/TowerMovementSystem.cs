using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

[UpdateInGroup(typeof(SimulationSystemGroup))]
[UpdateBefore(typeof(EntityRigSyncSystem))]
public partial struct TowerMovementSystem : ISystem
{
    private ComponentLookup<Alive> _aliveLookup;

    public void OnCreate(ref SystemState state)
    {
        // The lookup is read-only so the job can run in parallel and only check existence.
        _aliveLookup = state.GetComponentLookup<Alive>(true);
    }

    public void OnUpdate(ref SystemState state)
    {
        // Lookups must be refreshed every update before they are passed to a job.
        _aliveLookup.Update(ref state);

        state.Dependency = new TowerRotationJob
        {
            DeltaTime = state.WorldUnmanaged.Time.DeltaTime,
            AliveLookup = _aliveLookup,
        }.ScheduleParallel(state.Dependency);
    }

    [BurstCompile]
    [WithAll(typeof(Unit))]  // Solo per unità
    [WithAll(typeof(Tower))] // Solo per torrette
    [WithAll(typeof(Alive))] // Solo entità vive
    partial struct TowerRotationJob : IJobEntity
    {
        [ReadOnly] public float DeltaTime;
        [ReadOnly] public ComponentLookup<Alive> AliveLookup;

        public void Execute(ref LocalTransform transform, ref CombatEntity entity, in EntityTracking tracking)
        {
            // With no live target, the function returns early, so position, rotation and alignment
            // keep their last values.
            if (tracking.target == Entity.Null || !AliveLookup.HasComponent(tracking.target))
                return;

            float3 toTarget = tracking.targetPosition - transform.Position;

            // Aggiorna posizione CombatEntity
            entity.position = transform.Position;
            // The body turns before the head so the head works from this frame's body rotation.
            entity.rotation = transform.Rotation;

            // Ruota il corpo verso il bersaglio (solo asse Y)
            entity.bodyRotation = RotationMath.SmoothHorizontalRotateTo(
                entity.bodyRotation,
                toTarget,
                DeltaTime,
                entity.rotationSpeed
            );

            // Trasforma il vettore verso il target nello spazio locale del corpo
            float3 localTargetDir = math.rotate(math.inverse(entity.bodyRotation), toTarget);

            // Aggiorna la rotazione della testa in locale (X/Z) per guardare verso il target
            entity.headRotation = RotationMath.SmoothVerticalRotateTo(
                entity.headRotation,
                localTargetDir,
                DeltaTime,
                entity.rotationSpeed
            );

            // Calcola l'allineamento verso il target (1 = perfetto)
            float3 towerLook = math.forward(math.mul(entity.bodyRotation, entity.headRotation));
            // When the target sits exactly on the tower, the direction is zero, the dot is 0 and
            // the alignment is 0.5.
            float3 toTargetNorm = math.normalizesafe(toTarget, float3.zero);
            float dot = math.dot(towerLook, toTargetNorm);
            // The dot product is mapped from [-1,1] to [0,1]: facing the target gives 1, a
            // perpendicular target gives 0.5, and facing away gives 0.
            entity.alignment = math.clamp((dot + 1f) * 0.5f, 0f, 1f);
        }
    }
}
