/*
 * Each frame, Unit entities that are Alive rotate toward their tracked target, fall under gravity
 * and are pushed out of ground and obstacle boxes; then any Alive entity below a lower border
 * loses its Alive component. OnUpdate copies the Box data of grounds and obstacles into temporary
 * arrays, schedules the rotation and gravity job, chains the boundary job after it and frees the
 * arrays once that chain finishes. The Alive removals are recorded into the end-of-simulation
 * command buffer, so they take effect later in the frame rather than while the jobs run.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

[UpdateInGroup(typeof(SimulationSystemGroup))]
[UpdateBefore(typeof(EntityRigSyncSystem))]
public partial struct UnitMovementSystem : ISystem
{
    private ComponentLookup<Alive> _aliveLookup;
    private EntityQuery _obstacleQuery;
    private EntityQuery _groundQuery;

    public void OnCreate(ref SystemState state)
    {
        _aliveLookup    = state.GetComponentLookup<Alive>(true);
        _obstacleQuery  = state.GetEntityQuery(
            ComponentType.ReadOnly<Box>(), ComponentType.ReadOnly<Obstacle>());
        _groundQuery    = state.GetEntityQuery(
            ComponentType.ReadOnly<Box>(), ComponentType.ReadOnly<Ground>());

        // The system skips updates until both singletons exist, so the GetSingleton calls in
        // OnUpdate can rely on them.
        state.RequireForUpdate<PhysicsSettings>();
        state.RequireForUpdate<EndSimulationEntityCommandBufferSystem.Singleton>();
    }

    public void OnUpdate(ref SystemState state)
    {
        // The lookup has to be refreshed every update before it goes to the job, because
        // structural changes such as the Alive removals leave an older lookup stale.
        _aliveLookup.Update(ref state);

        float dt = state.WorldUnmanaged.Time.DeltaTime;
        var settings = SystemAPI.GetSingleton<PhysicsSettings>();

        // These are snapshots taken when the job is scheduled, so box changes made later in the
        // frame are not seen until the next update.
        var obstacles = _obstacleQuery.ToComponentDataArray<Box>(Allocator.TempJob);
        var grounds   = _groundQuery.ToComponentDataArray<Box>(Allocator.TempJob);

        // Rotation + Fall + bloquage
        var rotation = new UnitRotateAndGravityJob
        {
            DeltaTime  = dt,
            AliveLookup = _aliveLookup,

            Obstacles  = obstacles,
            Grounds    = grounds,

            Acceleration = settings.acceleration,
            MaxFallSpeed = settings.maxFallSpeed,
            FootOffset   = settings.footOffset,
            Skin         = 0.02f
        }.ScheduleParallel(state.Dependency);

        // Remove Alive below the border
        var ecb = SystemAPI.GetSingleton<EndSimulationEntityCommandBufferSystem.Singleton>()
            .CreateCommandBuffer(state.WorldUnmanaged)
            .AsParallelWriter();

        // Scheduling after the rotation job means the border test sees the position that includes
        // this frame's fall.
        var boundary = new AliveBoundaryJob
        {
            DownBorder = settings.downBorder,
            ECB        = ecb
        }.ScheduleParallel(rotation);

        state.Dependency = boundary;

        // Passing the handle delays freeing until both jobs have finished; disposing at once would
        // free memory the jobs are still reading.
        obstacles.Dispose(state.Dependency);
        grounds.Dispose(state.Dependency);
    }

    [BurstCompile] [WithAll(typeof(Unit), typeof(Alive))]
    partial struct UnitRotateAndGravityJob : IJobEntity
    {
        [ReadOnly] public float DeltaTime;
        [ReadOnly] public ComponentLookup<Alive> AliveLookup;
        [ReadOnly, NativeDisableParallelForRestriction] public NativeArray<Box> Obstacles;
        [ReadOnly, NativeDisableParallelForRestriction] public NativeArray<Box> Grounds;
        [ReadOnly] public float Acceleration;
        [ReadOnly] public float MaxFallSpeed;
        [ReadOnly] public float FootOffset;
        [ReadOnly] public float Skin;

        public void Execute(ref LocalTransform transform, ref CombatEntity entity, in EntityTracking tracking)
        {
	        //Rotation
            if (tracking.target != Entity.Null && AliveLookup.HasComponent(tracking.target))
            {
				float3 to = tracking.targetPosition - transform.Position;
				
				entity.position = transform.Position;
				entity.rotation = transform.Rotation;

				// Horizontal only
				entity.bodyRotation = RotationMath.SmoothHorizontalRotateTo(entity.bodyRotation, to, DeltaTime, entity.rotationSpeed);

				// body space
				float3 localToTarget = math.rotate(math.inverse(entity.bodyRotation), to);

				// vertical only
				entity.headRotation = RotationMath.SmoothVerticalRotateTo(entity.headRotation, localToTarget, DeltaTime, entity.rotationSpeed);

				// Alignment
				float3 aimDirection = math.forward(math.mul(entity.bodyRotation, entity.headRotation));
				// When the target sits exactly at the unit's position this gives a zero vector, so
				// the dot product is 0 and alignment becomes 0.5.
				float3 desiredDirection = math.normalizesafe(to, float3.zero);
				float alignment = math.dot(aimDirection, desiredDirection); // -1 drap back / 1 for the good
				// Maps the dot product from -1..1 to 0..1: facing away gives 0, perpendicular
				// gives 0.5 and facing straight at the target gives 1.
				entity.alignment = math.clamp((alignment + 1f) * 0.5f, 0f, 1f);
            }

            // Gravity
            float vy = entity.velocityY - Acceleration * DeltaTime;
            // Caps downward speed whatever sign the setting has; for example, velocityY -9,
            // acceleration 20 and dt 0.05 give -10, which a MaxFallSpeed of 8 clamps to -8.
            vy = math.max(vy, -math.abs(MaxFallSpeed));

            // Position on Y axe
            float3 worldPos = transform.Position;
            // Moves with the velocity already updated this step, not the previous one.
            worldPos.y += vy * DeltaTime;

            // Clamping
            ResolveYAgainst(ref worldPos, ref vy, Grounds,   footOffset: FootOffset, skin: Skin);
            // Grounds are resolved before obstacles, so an obstacle push that lands back inside a
            // ground box is not corrected again this frame.
            ResolveYAgainst(ref worldPos, ref vy, Obstacles, footOffset: FootOffset, skin: Skin);

            // Apply
            transform.Position = worldPos;
			entity.velocityY   = vy;
			entity.position = worldPos;
        }

        // ------------- helper -------------
        private static void ResolveYAgainst(
            ref float3 worldPos, ref float vy,
            NativeArray<Box> boxes, float footOffset, float skin)
        {
            // Up to three passes are made, because pushing out of one box can create an overlap
            // with a box checked earlier; the loop stops early once a pass finds no contact.
            for (int iter = 0; iter < 3; iter++)
            {
                bool collided = false;

                for (int i = 0; i < boxes.Length; i++)
                {
                    var b = boxes[i];

                    // Local transform
                    float3 local = math.rotate(b.inverseRotation, worldPos - b.position);
                    // The test point sits footOffset below the position along the box's local up
                    // axis, so the feet rest on the surface instead of the entity center.
                    float ly = local.y - footOffset;

                    // Detection of AABB
                    bool overlap =
                        math.abs(local.x) <= b.halfExtents.x + skin &&
                        math.abs(ly)       <= b.halfExtents.y + skin &&
                        math.abs(local.z) <= b.halfExtents.z + skin;

                    if (!overlap) continue;

                    // How to go out
                    float pen = b.halfExtents.y - math.abs(ly);
                    if (pen < -skin) continue;

                    // going back up or down
                    float sign = math.sign(ly);
                    // A point exactly at the box's mid-height is pushed up rather than down.
                    if (sign == 0f) sign = 1f;
                    // With halfExtents.y 0.5 and skin 0.02, ly 0.3 gives restY 0.52, placing the
                    // feet just above the top face.
                    float restY = sign * (b.halfExtents.y + skin);

                    local.y = restY + footOffset;

                    // Cancel vertical moove
                    if (sign > 0f && vy < 0f) vy = 0f;

                    // The corrected local point goes back to world space, so later boxes and
                    // passes test the moved position.
                    worldPos = math.mul(b.rotation, local) + b.position;
                    collided = true;
                }

                if (!collided) break;
            }
        }
    }

    [BurstCompile] [WithAll(typeof(Alive))]
    partial struct AliveBoundaryJob : IJobEntity
    {
        [ReadOnly] public float DownBorder;
        public EntityCommandBuffer.ParallelWriter ECB;

        public void Execute(in LocalTransform transform, in Alive alive, in Entity entity, [EntityIndexInQuery] int sortKey)
        {
            // The comparison is strict, so an entity exactly at the border keeps Alive; sortKey
            // makes playback order deterministic across threads.
            if (transform.Position.y < DownBorder)
                ECB.RemoveComponent<Alive>(sortKey, entity);
        }
    }
}
