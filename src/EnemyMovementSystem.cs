/*
 * Moves ground-walking enemies toward their tracked target each frame, pushes them out of boxes,
 * lets them climb ladder volumes when blocked, and then removes Alive from any entity that has
 * fallen below a border height. OnUpdate copies the obstacle, ground and climb boxes into job
 * arrays, schedules the movement job, and chains the boundary job after it so the boundary check
 * sees the moved positions. Within the movement job, the order is: horizontal step, horizontal
 * resolution, ladder check, gravity and climb velocity, vertical resolution, then rotation and
 * alignment. The arrays are freed only after both jobs finish.
 */
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

[UpdateInGroup(typeof(SimulationSystemGroup))]
[UpdateBefore(typeof(EntityRigSyncSystem))]
public partial struct EnemyMovementSystem : ISystem
{
    /// <summary>
    /// Built once in OnCreate, each query pairs Box with one tag; their Box data is copied afresh
    /// on every update.
    /// </summary>
    EntityQuery _obstacleQuery, _groundQuery, _climbQuery;


    public void OnCreate(ref SystemState state)
    {
        // OnUpdate does not run until both singletons exist, so the GetSingleton calls below
        // cannot fail for lack of them.
        state.RequireForUpdate<PhysicsSettings>();
        state.RequireForUpdate<EndSimulationEntityCommandBufferSystem.Singleton>();

        _obstacleQuery = state.GetEntityQuery(ComponentType.ReadOnly<Box>(), ComponentType.ReadOnly<Obstacle>());
        _groundQuery = state.GetEntityQuery(ComponentType.ReadOnly<Box>(), ComponentType.ReadOnly<Ground>());
        _climbQuery = state.GetEntityQuery(ComponentType.ReadOnly<Box>(), ComponentType.ReadOnly<Climb>());
    }

    public void OnUpdate(ref SystemState state)
    {
        float dt = state.WorldUnmanaged.Time.DeltaTime;
        // These are snapshot copies taken now, so any box moved later in the frame is not seen by
        // this frame's jobs.
        var obb = _obstacleQuery.ToComponentDataArray<Box>(Unity.Collections.Allocator.TempJob);
        var gnd = _groundQuery.ToComponentDataArray<Box>(Unity.Collections.Allocator.TempJob);
        var clb = _climbQuery.ToComponentDataArray<Box>(Unity.Collections.Allocator.TempJob);
        var phys = SystemAPI.GetSingleton<PhysicsSettings>();

        // Skin and EngageXZBias are fixed here rather than read from PhysicsSettings.
        var move = new EnemyMoveClimbWhenBlockedJob
        {
            DeltaTime = dt,
            Obstacles = obb,
            Grounds = gnd,
            Climbs = clb,
            Acceleration = phys.acceleration,
            MaxFallSpeed = phys.maxFallSpeed,
            FootOffset = phys.footOffset,
            Skin = 0.02f,
            EngageXZBias = 0.06f
        }.ScheduleParallel(state.Dependency);

        // Removals are only recorded here and take effect at end-of-simulation playback, so Alive
        // stays on the entity for the rest of this frame.
        var ecb = SystemAPI.GetSingleton<EndSimulationEntityCommandBufferSystem.Singleton>()
                           .CreateCommandBuffer(state.WorldUnmanaged).AsParallelWriter();

        var cleanup = new AliveBoundaryJob
        {
            DownBorder = phys.downBorder,
            ECB = ecb
        }.ScheduleParallel(move);

        state.Dependency = cleanup;

        // Dispose arrays after jobs complete
        obb.Dispose(state.Dependency);
        // Passing the final job handle delays freeing until both jobs are done; disposing at once
        // would free memory the jobs still read.
        gnd.Dispose(state.Dependency);
        clb.Dispose(state.Dependency);
    }

    [BurstCompile, WithAll(typeof(Enemy), typeof(Alive)), WithAbsent(typeof(Hover), typeof(Flying))]
    partial struct EnemyMoveClimbWhenBlockedJob : IJobEntity
    {
        [ReadOnly] public float DeltaTime;
        [ReadOnly, NativeDisableParallelForRestriction] public Unity.Collections.NativeArray<Box> Obstacles; // XZ-blocking boxes
        [ReadOnly, NativeDisableParallelForRestriction] public Unity.Collections.NativeArray<Box> Grounds; // Ground (below only)
        [ReadOnly, NativeDisableParallelForRestriction] public Unity.Collections.NativeArray<Box> Climbs; // Ladder trigger volumes
        [ReadOnly] public float Acceleration;          // PhysicsSettings.acceleration
        [ReadOnly] public float MaxFallSpeed;           // PhysicsSettings.maxFallSpeed
        [ReadOnly] public float FootOffset;             // PhysicsSettings.footOffset
        [ReadOnly] public float Skin;                   // small numeric margin
        [ReadOnly] public float EngageXZBias;           // how generous the ladder footprint is
        /// <summary>
        /// With no target, desiredDir is zero, so the enemy gets no horizontal motion but still
        /// falls and is still resolved against boxes.
        /// </summary>
        public void Execute(ref LocalTransform transform, ref CombatEntity entity, in EntityTracking tracking)
        {
            float3 wishPos = transform.Position;
            float3 desiredDir =
                tracking.target == Entity.Null
                    ? float3.zero
                    : math.normalizesafe(tracking.targetPosition - wishPos);

            // =========================
            // 1) XZ intent
            // =========================
            float moveSpeed = entity.stats.speed;
            // desiredDir is normalised in 3D, so a target above or below shortens the horizontal
            // step. For example, speed 4, dt 0.02 and direction (0.6, 0, 0.8) give a step of
            // (0.048, 0, 0.064).
            float3 motionXZ = new float3(desiredDir.x * moveSpeed * DeltaTime,
                                         0f,
                                         desiredDir.z * moveSpeed * DeltaTime);

            float3 proposed = wishPos + motionXZ;

            // =========================
            // 2) Resolve horizontal vs Ground and Obstacles
            // =========================
            bool hitXZ = false;

            // Ground boxes also push sideways here, so walking into the side of a ground box
            // counts as blocked, just like an obstacle.
            hitXZ |= ResolveXZAgainst(ref proposed, Grounds);
            hitXZ |= ResolveXZAgainst(ref proposed, Obstacles);

            // =========================
            // 3) Ladder assist when blocked
            // =========================
            bool onLadder = false;
            float3 ladderDirWorld = default;
            if (hitXZ)
            {
                // The first ladder whose widened footprint contains the resolved position wins.
                // Height is not compared, so a ladder at any Y can match.
                for (int i = 0; i < Climbs.Length; i++)
                {
                    var lad = Climbs[i];
                    float3 lp = math.rotate(lad.inverseRotation, proposed - lad.position);

                    bool withinX = math.abs(lp.x) <= lad.halfExtents.x + EngageXZBias;
                    bool withinZ = math.abs(lp.z) <= lad.halfExtents.z + EngageXZBias;

                    if (withinX && withinZ)
                    {
                        onLadder = true;
                        // A zero ladder direction normalises to zero, and SmoothLookNoRoll then
                        // falls back to the current forward.
                        ladderDirWorld = math.normalizesafe(lad.direction);
                        break;
                    }
                }
            }

            // =========================
            // 4) Vertical intent (set vertical velocity)
            // =========================
            float vy = entity.velocityY - (Acceleration) * DeltaTime;
            // Taking -abs makes the sign of MaxFallSpeed irrelevant. For example, velocityY -9,
            // Acceleration 20 and dt 0.05 give -10, which a MaxFallSpeed of 8 clamps to -8.
            vy = math.max(vy, -math.abs(MaxFallSpeed));

            // Using max means the climb speed replaces any fall, while a faster upward velocity is
            // kept.
            if (onLadder && hitXZ)
                vy = math.max(vy, entity.stats.climbSpeed); // climb upward

            // =========================
            // 5) Temp position: XZ + Y motion, then resolve vertical vs Ground and Obstacles
            // =========================
            float3 tempPos = proposed;
            tempPos.y += vy * DeltaTime;

            // Landing on top of a box in either pass zeroes the downward velocity.
            ResolveYAgainst(ref tempPos, ref vy, Grounds);
            ResolveYAgainst(ref tempPos, ref vy, Obstacles);

            // =========================
            // 6) Apply rotation policy
            // =========================
            if (onLadder && hitXZ)
            {
                transform.Rotation = SmoothLookNoRoll(transform.Rotation, ladderDirWorld, DeltaTime, entity.rotationSpeed);
            }
            else
            {
                // When the target direction has almost no horizontal part, the enemy keeps facing
                // its current forward.
                float3 horiz = math.lengthsq(new float3(desiredDir.x, 0f, desiredDir.z)) > 1e-6f
                               ? new float3(desiredDir.x, 0f, desiredDir.z)
                               : math.forward(transform.Rotation);

                transform.Rotation = RotationMath.SmoothHorizontalRotateTo(transform.Rotation, horiz, DeltaTime, entity.rotationSpeed);
            }

            transform.Position = tempPos;
            entity.velocityY = vy;
            entity.bodyRotation = transform.Rotation;
            entity.position = tempPos;

            // The alignment maps dot -1, 0 and 1 to 0, 0.5 and 1. With no target, targetDir is
            // zero, so alignment settles at 0.5.
            float3 entityForward = math.normalizesafe(new float3(math.forward(entity.bodyRotation).x, 0f, math.forward(entity.bodyRotation).z));
            float3 targetDir = math.normalizesafe(new float3(desiredDir.x, 0f, desiredDir.z));

            float dot = math.dot(entityForward, targetDir);

            entity.alignment = math.clamp((dot + 1f) * 0.5f, 0f, 1f);
        }

        // ---------- Helpers ----------

        static quaternion SmoothLookNoRoll(quaternion current, float3 forward, float dt, float rotSpeed)
        {
            // When the wanted forward is nearly vertical, world up would make LookRotation
            // degenerate, so the current forward becomes the up hint instead.
            float3 f = math.normalizesafe(forward, math.forward(current));
            float3 up = math.up();
            if (math.abs(math.dot(f, up)) > 0.99f)
                up = math.normalizesafe(math.forward(current), new float3(0, 0, 1));
            var wanted = quaternion.LookRotationSafe(f, up);
            // The slerp fraction is clamped to [0,1]; for example, rotSpeed 5 and dt 0.02 move the
            // rotation 10% of the way each frame.
            float w = math.saturate(rotSpeed * dt);
            return math.slerp(current, wanted, w);
        }

        /// <summary>
        /// This makes up to three passes over the boxes in box-local space. A point within
        /// halfExtents plus Skin on all three axes is pushed out along X or Z, whichever has less
        /// penetration, to Skin beyond that face. Y is never changed. It returns true if any push
        /// happened.
        /// </summary>
        bool ResolveXZAgainst(ref float3 worldPos, Unity.Collections.NativeArray<Box> boxes)
        {
            bool anyHit = false;
            const int kMaxIters = 3;

            for (int iter = 0; iter < kMaxIters; iter++)
            {
                bool pushed = false;
                for (int i = 0; i < boxes.Length; i++)
                {
                    var b = boxes[i];
                    float3 lp = math.rotate(b.inverseRotation, worldPos - b.position);

                    bool inside =
                        math.abs(lp.x) <= b.halfExtents.x + Skin &&
                        math.abs(lp.y) <= b.halfExtents.y + Skin &&
                        math.abs(lp.z) <= b.halfExtents.z + Skin;
                    if (!inside) continue;

                    float penX = (b.halfExtents.x - math.abs(lp.x));
                    float penZ = (b.halfExtents.z - math.abs(lp.z));
                    if (penX < -Skin || penZ < -Skin) continue; // tiny overlaps ignored

                    // Ties go to X. For example, halfExtents (1,1,1) and lp (0.9,0,0.5) give penX
                    // 0.1 and penZ 0.5, so lp.x becomes 1.02.
                    if (penX <= penZ)
                    {
                        float sx = math.sign(lp.x);
                        // A point exactly on the centre plane has sign 0, so it is pushed toward
                        // the positive face.
                        if (sx == 0f) sx = +1f;
                        lp.x = sx * (b.halfExtents.x + Skin);
                    }
                    else
                    {
                        float sz = math.sign(lp.z);
                        if (sz == 0f) sz = +1f;
                        lp.z = sz * (b.halfExtents.z + Skin);
                    }

                    // The point is converted back to world space so the next box tests the updated
                    // position.
                    worldPos = math.mul(b.rotation, lp) + b.position;
                    pushed = true;
                    anyHit = true;
                }
                // A later push can move the point into a box checked earlier; another pass catches
                // that, and a pass with no push ends early.
                if (!pushed) break;
            }
            return anyHit;
        }

        /// <summary>
        /// The same scheme as ResolveXZAgainst, but the point tested is FootOffset below worldPos
        /// in box-local Y, and it is always pushed along Y. For example, a box at y 0 with half
        /// height 0.5, FootOffset 1 and position y 1.3 gives a shifted value of 0.3, so the point
        /// is lifted to y 1.52.
        /// </summary>
        void ResolveYAgainst(ref float3 worldPos, ref float vy, Unity.Collections.NativeArray<Box> boxes)
        {
            const int kMaxIters = 3;
            for (int iter = 0; iter < kMaxIters; iter++)
            {
                bool pushed = false;
                for (int i = 0; i < boxes.Length; i++)
                {
                    var b = boxes[i];

                    // local + footprint
                    float3 lp = math.rotate(b.inverseRotation, worldPos - b.position);
                    float lpYShifted = lp.y - FootOffset;

                    bool inside =
                        math.abs(lp.x) <= b.halfExtents.x + Skin &&
                        math.abs(lpYShifted) <= b.halfExtents.y + Skin &&
                        math.abs(lp.z) <= b.halfExtents.z + Skin;
                    if (!inside) continue;

                    float penY = (b.halfExtents.y - math.abs(lpYShifted));
                    if (penY < -Skin) continue;

                    float sy = math.sign(lpYShifted);
                    if (sy == 0f) sy = +1f;

                    float desiredYShifted = sy * (b.halfExtents.y + Skin);
                    lp.y = desiredYShifted + FootOffset;

                    // Only landing on the top face cancels a fall; hitting the underside leaves vy
                    // unchanged.
                    if (sy > 0f && vy < 0f) vy = 0f;

                    worldPos = math.mul(b.rotation, lp) + b.position;
                    pushed = true;
                }
                if (!pushed) break;
            }
        }
    }

    [BurstCompile, WithAll(typeof(Alive))]
    partial struct AliveBoundaryJob : IJobEntity
    {
        [ReadOnly] public float DownBorder;
        public EntityCommandBuffer.ParallelWriter ECB;

        /// <summary>
        /// The entity itself is kept; losing Alive only takes it out of both jobs, since each
        /// requires Alive. EntityIndexInQuery serves as the sort key that orders parallel command
        /// playback.
        /// </summary>
        public void Execute(in LocalTransform transform, in Alive alive, in Entity entity, [EntityIndexInQuery] int sortKey)
        {
            if (transform.Position.y < DownBorder)
            {
                ECB.RemoveComponent<Alive>(sortKey, entity);
            }
        }
    }
}
