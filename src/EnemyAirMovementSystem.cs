/*
 * Moves living enemy air units each frame using two Burst-compiled parallel jobs: one for entities
 * tagged Hover and one for entities tagged Flying. Both jobs use physics values copied once from
 * the PhysicsSettings singleton. Per entity, they also read combat stats, the tracked target and
 * AirMotion terrain data. Each job writes the new pose to LocalTransform and CombatEntity, along
 * with a 0..1 alignment score. The flying job is chained after the hover job, and the combined
 * handle becomes the system's dependency.
 */
using Unity.Assertions;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

[UpdateInGroup(typeof(SimulationSystemGroup))]
public partial struct EnemyAirMovementSystem : ISystem
{
    public void OnCreate(ref SystemState state)
    {
        // OnUpdate calls GetSingleton<PhysicsSettings>, which throws if no such singleton exists,
        // so the system is skipped until one does.
        state.RequireForUpdate<PhysicsSettings>();
    }

    public void OnUpdate(ref SystemState state)
    {
        float dt = state.WorldUnmanaged.Time.DeltaTime;
        // The settings are read on the main thread and copied into plain job fields, so the jobs
        // never access the singleton.
        var physicsSettings = SystemAPI.GetSingleton<PhysicsSettings>();

        var hoverHandle = new HoverMoveJob
        {
            DeltaTime = dt,
            Gravity = physicsSettings.acceleration,
            MaxFallSpeed = physicsSettings.maxFallSpeed,
            GroundSnap = physicsSettings.groundSnap,

            FootOffset = physicsSettings.footOffset
        }.ScheduleParallel(state.Dependency);
            
        // Both jobs write LocalTransform and CombatEntity, so scheduling this job on hoverHandle
        // keeps them from writing those components at the same time.
        var flyingHandle = new FlyingMoveJob
        {
            DeltaTime = dt,
            Gravity = physicsSettings.acceleration,
            MaxFallSpeed = physicsSettings.maxFallSpeed,
            GroundSnap  = physicsSettings.groundSnap,
            FootOffset = physicsSettings.footOffset
        }.ScheduleParallel(hoverHandle);

        // Later systems wait on this handle, which also covers the hover job through the chain.
        state.Dependency = flyingHandle;
    }

    [BurstCompile]
    [WithAll(typeof(Enemy), typeof(Alive), typeof(Hover))]
    partial struct HoverMoveJob : IJobEntity
    {
        public float DeltaTime;
        public float Gravity;
        public float MaxFallSpeed;
        public float GroundSnap;

        public float FootOffset;
        
        public void Execute(
            ref LocalTransform transform,
            ref CombatEntity entity,
            in EntityTracking tracking,
            in AirMotion air)
        {
            float3 pos = transform.Position;
            float dt = DeltaTime;

            // Characteristics come from combat stats
            float speed = entity.stats.speed; // horizontal speed
            float climbSpeed = entity.stats.climbSpeed;  // vertical approach/descend speed
            
            // Terrain AGL computed externally and provided in AirMotion
            float groundY = air.groundY;
            // This is the lowest height the body may end at. For example, groundY 2 and FootOffset
            // 0.5 give 2.5.
            float desiredGroundY = groundY + FootOffset; 
            
            bool hasTarget = (tracking.target != Entity.Null);

            // Direct attack: move toward target when it is within the direct attack distance
            bool doDirect = air.directAttack && hasTarget;
            if (doDirect)
            {
                float3 toT = tracking.targetPosition - pos;
                float dist = math.length(toT);
                // A directAttackDistance of zero or less means unlimited range. With distance 10
                // and range 8, the unit falls back to altitude holding.
                doDirect = air.directAttackDistance <= 0f || dist <= air.directAttackDistance;
            }
                

            if (hasTarget && doDirect)
            {
                // Aim directly at target with vertical component and climb/descend limits
                float3 toT = tracking.targetPosition - pos;
                float3 dir3 = math.normalizesafe(toT, new float3(0, 0, 0));
                float3 flatDir = math.normalizesafe(new float3(dir3.x, 0f, dir3.z), new float3(0, 0, 0));

                float3 step = flatDir * speed * dt;
                // Vertical speed is climbSpeed scaled by the vertical part of the aim direction,
                // and a gravity term of 0.5·g·dt² is subtracted each frame. For example, dir3.y
                // 0.5, climbSpeed 4, dt 0.02 and g 9.8 give vy = 0.04 - 0.00196 ≈ 0.038.
                float yStep = dir3.y * climbSpeed;
                float vy = yStep * dt - 0.5f * Gravity * dt * dt;
                // Descent per frame is capped at MaxFallSpeed·dt.
                vy = math.max(vy, -MaxFallSpeed * dt);
                float3 delta = new float3(step.x, vy, step.z);
                
                float3 newPos = pos + delta;
                // In this branch newPos.y is below desiredGroundY, so both outcomes set the height
                // to desiredGroundY.
                if (newPos.y < desiredGroundY)
                {
                    float gap = desiredGroundY - newPos.y;
                    newPos.y = gap <= GroundSnap ? desiredGroundY : math.max(newPos.y, desiredGroundY);
                }

                // With almost no horizontal motion (squared length 1e-6 or less), the unit keeps
                // its current facing instead of looking along a near-zero vector.
                float3 forward = math.lengthsq(new float3(delta.x, 0, delta.z)) > 1e-6f
                    ? math.normalizesafe(new float3(delta.x, 0, delta.z))
                    : math.forward(transform.Rotation);

                quaternion desiredRot = quaternion.LookRotationSafe(forward, math.up());
                // This is the fraction of the remaining angle covered this frame, clamped to 0..1,
                // with responsiveness floored at 0.1. For example, rotationSpeed 5, dt 0.02 and
                // responsiveness 2 give 0.2.
                float turn = math.saturate(entity.rotationSpeed * dt * math.max(0.1f, air.turnResponsiveness));
                quaternion rot = math.slerp(transform.Rotation, desiredRot, turn);

                transform.Position = newPos;
                transform.Rotation = rot;

                // These values are mirrored into CombatEntity so readers of that component see the
                // same pose as the transform.
                entity.position = newPos;
                entity.bodyRotation = rot;

                // Alignment to move dir
                float3 bodyFwd = math.normalizesafe(math.forward(rot) * new float3(1, 0, 1), new float3(0, 0, 0));
                float dot = math.dot(bodyFwd, forward);
                // Maps the dot product from -1..1 to 0..1: facing the move direction gives 1,
                // perpendicular gives 0.5 and opposite gives 0.
                entity.alignment = math.clamp((dot + 1f) * 0.5f, 0f, 1f);
                return;
            }
            else
            {
            float3 planarDir = new float3(0,0,0);
            if (hasTarget)
            {
                float3 toT = tracking.targetPosition - pos;
                float3 flatDir = math.normalizesafe(new float3(toT.x, 0f, toT.z), new float3(0, 0, 0));
                // Without a target, planarDir stays zero and the unit only corrects its altitude.
                planarDir = flatDir * speed * dt;
            }

            // The agl value is clamped to [0, max(maxAGL, 0)]. For example, groundY 1, agl 6 and
            // maxAGL 4 give preferredY 5.
            float preferredY = groundY + math.min(math.max(air.agl, 0f), math.max(air.maxAGL, 0f));

            float altError = preferredY - pos.y;
            // An altitudeDamping of 1 or more removes the correction entirely, and 0 applies the
            // full error.
            float damping = math.saturate(1f - air.altitudeDamping);
            float yStep = altError * damping;
            // For example, an error of 3 with damping 0.25 gives 2.25, which a climbSpeed of 2
            // limits to 2 before the result is scaled by dt.
            yStep = math.clamp(yStep, -climbSpeed, climbSpeed);
            float vy = yStep * dt - 0.5f * Gravity * dt * dt;
            vy = math.max(vy, -MaxFallSpeed * dt);

            float3 delta = new float3(planarDir.x, vy, planarDir.z);
            float3 newPos = pos + delta;

            if (newPos.y < desiredGroundY)
            {
                float gap = desiredGroundY - newPos.y;
                newPos.y = gap <= GroundSnap ? desiredGroundY : math.max(newPos.y, desiredGroundY);
            }

            float3 forward = math.lengthsq(new float3(delta.x, 0, delta.z)) > 1e-6f
                ? math.normalizesafe(new float3(delta.x, 0, delta.z))
                : math.forward(transform.Rotation);

            quaternion desiredRot = quaternion.LookRotationSafe(forward, math.up());
            float turn = math.saturate(entity.rotationSpeed * dt * math.max(0.1f, air.turnResponsiveness));
            quaternion rot = math.slerp(transform.Rotation, desiredRot, turn);

            transform.Position = newPos;
            transform.Rotation = rot;

            entity.position = newPos;
            entity.bodyRotation = rot;

            float3 bodyFwd = math.normalizesafe(math.forward(rot) * new float3(1, 0, 1), new float3(0, 0, 0));
            float dot = math.dot(bodyFwd, forward);
            entity.alignment = math.clamp((dot + 1f) * 0.5f, 0f, 1f);
            }
        }
    }

    [BurstCompile]
    [WithAll(typeof(Enemy), typeof(Alive), typeof(Flying))]
    partial struct FlyingMoveJob : IJobEntity
    {
        public float DeltaTime;
        public float Gravity;
        public float MaxFallSpeed;
        public float GroundSnap;

        public float FootOffset;

        public void Execute(
            ref LocalTransform transform,
            ref CombatEntity entity,
            in EntityTracking tracking,
            in AirMotion air
        )
        {
            float3 pos = transform.Position;
            float dt = DeltaTime;

            // Characteristics come from combat stats only
            float speed = entity.stats.speed;
            
            // Terrain AGL computed externally and provided in AirMotion
            float groundY = air.groundY;
            float desiredGroundY = groundY + FootOffset; // raise so feet sit on surface

            // Steering from context: head toward the target, biased toward the preferred altitude.
            float3 forward = math.forward(transform.Rotation);
            // The aim point is the target raised or lowered by altitude error times bias. For
            // example, preferredY 10, pos.y 6 and bias 0.5 aim 2 units above the target. If the
            // unit sits on the aim point, it keeps its current forward.
            if (tracking.target != Entity.Null)
            {
                float preferredY = groundY + math.min(math.max(air.agl, 0f), math.max(air.maxAGL, 0f));
                float altError = preferredY - pos.y;
                float bias = math.max(0f, air.altitudeBias);
                float3 desired = tracking.targetPosition + new float3(0f, altError * bias, 0f);
                float3 toT = desired - pos;
                forward = math.normalizesafe(toT, forward);
            }

            // Bank toward the turn
            quaternion lookRot = quaternion.LookRotationSafe(forward, math.up());
            if (air.bankAmount > 0f)
            {
                float3 right = math.rotate(transform.Rotation, new float3(1, 0, 0));
                float lateral = math.dot(right, forward); // -1..1, positive if to the right
                // The lateral value is positive when the desired heading lies to the right of the
                // current body, which yields a negative roll angle. The roll is at most 35
                // degrees, scaled by bankAmount clamped to 1. For example, lateral 0.5 with full
                // bank gives -17.5 degrees.
                float bank = -lateral * math.radians(35f) * math.saturate(air.bankAmount);
                // The roll is applied about the local forward (Z), so the heading is unchanged and
                // only the body tilts.
                lookRot = math.mul(lookRot, quaternion.AxisAngle(new float3(0, 0, 1), bank));
            }

            // steer toward lookRot
            float turn = math.saturate(entity.rotationSpeed * dt * math.max(0.1f, air.turnResponsiveness));
            quaternion rotation = math.slerp(transform.Rotation, lookRot, turn);
            // The unit moves along the partially turned heading rather than the desired one, so it
            // curves through turns and climbs or dives with its pitch.
            float3 moveForward = math.forward(rotation);

            // movement
            float3 delta = moveForward * speed * dt;
            // This drop applies every frame without the MaxFallSpeed cap used by hover units.
            float gravityDrop = -0.5f * Gravity * dt * dt; // same as natural fall
            float3 newPos = pos + delta + new float3(0f, gravityDrop, 0f);

            float minY = desiredGroundY;

            // While the unit is within holdTargetDistance of its target, or at any distance when
            // that value is zero or less, the floor rises to the target's height.
            if (air.holdTargetMinHeight && tracking.target != Entity.Null)
            {
                float3 toT = tracking.targetPosition - pos;
                float distT = math.length(toT);
                bool within = (air.holdTargetDistance > 0f) ? (distT <= air.holdTargetDistance) : true;
                if (within)
                {
                    float desiredMinY = tracking.targetPosition.y;
                    minY = math.max(minY, desiredMinY);
                }
            }

            // Both branches leave newPos.y at minY, so the unit never ends below the floor.
            if (newPos.y < minY)
            {
                float gap = minY - newPos.y;
                newPos.y = gap <= GroundSnap ? minY : math.max(newPos.y, minY);
            }

            transform.Position = newPos;
            transform.Rotation = rotation;

            entity.position = newPos;
            entity.bodyRotation = rotation;

            // alignment for gating
            float dot = math.dot(math.normalizesafe(math.forward(rotation)), math.normalizesafe(forward));
            entity.alignment = math.clamp((dot + 1f) * 0.5f, 0f, 1f);
        }
    }
}
