using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using Unity.Mathematics;

/// <summary>
/// Synchronizes the 3D rig transforms for entities with EntityHead and EntityBody components.
/// This system reads the rotation from the parent CombatEntity and applies it to the associated head and body transforms.
/// </summary>
[UpdateInGroup(typeof(SimulationSystemGroup))]
[UpdateAfter(typeof(UnitMovementSystem))]
[UpdateAfter(typeof(EnemyMovementSystem))]
public partial struct EntityRigSyncSystem : ISystem
{
    private ComponentLookup<CombatEntity> _combatLookup;

    public void OnCreate(ref SystemState state)
    {
        // Read-only access matches the [ReadOnly] job fields, so parallel jobs can share the
        // lookup.
        _combatLookup = state.GetComponentLookup<CombatEntity>(true);
    }
    
    public void OnUpdate(ref SystemState state)
    {
        // The lookup must be refreshed every frame before scheduling, or the jobs would read stale
        // component data.
        _combatLookup.Update(ref state);

        new EntityHeadRotationJob { CombatLookup = _combatLookup }.ScheduleParallel();
        new EntityBodyRotationJob { CombatLookup = _combatLookup }.ScheduleParallel();
    }

    /// <summary>
    /// Job that syncs head rotation from parent CombatEntity.
    /// </summary>
    [Unity.Burst.BurstCompile]
    private partial struct EntityHeadRotationJob : IJobEntity
    {
        [ReadOnly] public ComponentLookup<CombatEntity> CombatLookup;
        
        public void Execute(ref LocalTransform transform, in EntityHead head)
        {
            // Heads whose parent has no CombatEntity, such as a destroyed or non-combat parent,
            // keep their current rotation.
            if (!CombatLookup.HasComponent(head.Parent)) return;

            var combat = CombatLookup[head.Parent];
            // The head rotation is copied as stored, with no normalization or finiteness check,
            // unlike the body rotation.
            transform.Rotation = combat.headRotation;
        }
    }

    /// <summary>
    /// Job that syncs body rotation from parent CombatEntity.
    /// </summary>
    [Unity.Burst.BurstCompile]
    private partial struct EntityBodyRotationJob : IJobEntity
    {
        [ReadOnly] public ComponentLookup<CombatEntity> CombatLookup;
        
        public void Execute(ref LocalTransform transform, in EntityBody body, in Entity entity)
        {
            // Bodies whose parent has no CombatEntity keep their current rotation.
            if (!CombatLookup.HasComponent(body.Parent)) return;

            var combat = CombatLookup[body.Parent];
            
            // A zero quaternion normalizes to NaN components, so both values are normalized before
            // the finite check below, which then skips the update.
            var baseRotation = math.normalize(combat.rotation);
            var bodyRotation = math.normalize(combat.bodyRotation);

            // Guard against invalid quaternions
            if (!math.all(math.isfinite(baseRotation.value)) || !math.all(math.isfinite(bodyRotation.value))) return;

            // When the body transform is the parent itself, its local rotation is the absolute bodyRotation;
            // otherwise it is expressed relative to the parent's rotation.
            transform.Rotation = entity == body.Parent
                ? bodyRotation
                : math.mul(math.inverse(baseRotation), bodyRotation);
        }
    }
}
