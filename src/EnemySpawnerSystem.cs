/*
 * Each simulation frame, spawns enemy prefab instances from two kinds of request entities:
 * SpawnRequest groups and SpawnStreamRequest streams that emit at a set rate. Both paths share one
 * per-frame budget taken from an optional SpawnSaturation singleton, and SpawnRequests are handled
 * first, so streams get only what is left. Instances, request updates and request removals all go
 * through the end-of-simulation command buffer. Each request's stored remainder carries unfinished
 * work into later frames.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Transforms;
using Unity.Mathematics;
using Unity.Collections; 

[UpdateInGroup(typeof(SimulationSystemGroup))]
[BurstCompile]
public partial struct EnemySpawnerSystem : ISystem
{
    /// <summary>
    /// Read-only lookups that tell whether a prefab carries Hover or Flying; they are refreshed at
    /// the start of each update before use.
    /// </summary>
    ComponentLookup<Hover> hoverLookup;
    ComponentLookup<Flying> flyingLookup;
    EntityQuery burstQ, streamQ;

    [BurstCompile]
    public void OnCreate(ref SystemState state)
    {
        hoverLookup      = state.GetComponentLookup<Hover>(true);
        flyingLookup     = state.GetComponentLookup<Flying>(true);
        burstQ           = state.GetEntityQuery(ComponentType.ReadOnly<SpawnRequest>());
        streamQ          = state.GetEntityQuery(ComponentType.ReadOnly<SpawnStreamRequest>());
    }

    [BurstCompile]
    public void OnUpdate(ref SystemState state)
    {
        hoverLookup.Update(ref state);
        flyingLookup.Update(ref state);

        var ecb = SystemAPI.GetSingleton<EndSimulationEntityCommandBufferSystem.Singleton>()
                           .CreateCommandBuffer(state.WorldUnmanaged);

        // read budget
        int maxPerFrame = int.MaxValue;
        // Without the singleton the budget is unlimited; with it, a perFrame of zero or below
        // still allows one spawn per frame.
        if (SystemAPI.HasSingleton<SpawnSaturation>())
            maxPerFrame = math.max(1, SystemAPI.GetSingleton<SpawnSaturation>().perFrame);
        int spawned = 0;

        // time/seed
        float dt = state.WorldUnmanaged.Time.DeltaTime;
        // Seed derives from elapsed time in 1e-5s steps, wrapping past 2^32 steps instead of
        // overflowing, and is at least 1; two frames with the same elapsed time get the same
        // positions.
        uint seed = math.max(1u, (uint)(ulong)(state.WorldUnmanaged.Time.ElapsedTime * 100000));
        // Random does not accept a zero state, so if the mixed seed comes out zero a fixed nonzero
        // seed is used.
        var rng = new Random((seed ^ 0x9E3779B9u) != 0u ? seed ^ 0x9E3779B9u : 1u); // avoid 0-state
        // Streams use a second generator seeded differently, so their positions come from a
        // separate sequence.
        var rng2 = new Random((seed * 33u ^ 0x85EBCA6Bu) != 0u ? seed * 33u ^ 0x85EBCA6Bu : 2u);

        // Handle SpawnRequest
        int reqCount = burstQ.CalculateEntityCount();
        if (reqCount > 0 && spawned < maxPerFrame)
        {
            var reqEntities = burstQ.ToEntityArray(Allocator.Temp);
            var reqs        = burstQ.ToComponentDataArray<SpawnRequest>(Allocator.Temp);

            for (int i = 0; i < reqEntities.Length && spawned < maxPerFrame; i++)
            {
                var req = reqs[i];
                // The count is clipped to the remaining budget. For example, with a budget of 10,
                // 7 already spawned and Count 5, this spawns 3 and leaves Count at 2.
                int count = math.min(req.Count, maxPerFrame - spawned);
                bool isHover  = hoverLookup.HasComponent(req.Prefab);
                // A prefab with both Hover and Flying gets only the hover offset.
                bool isFlying = !isHover && flyingLookup.HasComponent(req.Prefab);

                for (int k = 0; k < count; k++)
                {
                    // A random direction scaled by a random length up to Radius; a Radius of zero
                    // or below places every instance exactly at Center.
                    float2 d2 = req.Radius > 0 ? rng.NextFloat2Direction() * rng.NextFloat(0f, req.Radius) : 0;
                    float yOffset = req.Center.y;
                    if (isHover) yOffset += req.HoverOffsetY; else if (isFlying) yOffset += req.FlyingOffsetY;

                    float3 p = new float3(req.Center.x + d2.x, yOffset, req.Center.z + d2.y);
                    Entity e = ecb.Instantiate(req.Prefab);
                    ecb.SetComponent(e, LocalTransform.FromPositionRotationScale(p, quaternion.identity, 1f));
                    spawned++;

                    if (spawned >= maxPerFrame) break;
                }

                // A request the budget cut short keeps the rest of its group for the next frames;
                // it is destroyed once all of it is spawned.
                req.Count -= count;
                if (req.Count <= 0) ecb.DestroyEntity(reqEntities[i]);
                else                ecb.SetComponent(reqEntities[i], req);
            }

            reqEntities.Dispose();
            reqs.Dispose();
        }

        // Handle SpawnStreamRequest
        int streams = streamQ.CalculateEntityCount();
        if (streams > 0 && spawned < maxPerFrame)
        {
            var ents    = streamQ.ToEntityArray(Allocator.Temp);
            var states  = streamQ.ToComponentDataArray<SpawnStreamRequest>(Allocator.Temp);

            for (int i = 0; i < ents.Length && spawned < maxPerFrame; i++)
            {
                var s = states[i];
                // Frame time is taken off before the check, so a long frame or a high rate can
                // release several spawns in one update.
                s.Cooldown -= dt;
                bool isHover  = hoverLookup.HasComponent(s.Prefab);
                bool isFlying = !isHover && flyingLookup.HasComponent(s.Prefab);

                while (s.Remaining > 0 && s.Cooldown <= 0f && spawned < maxPerFrame)
                {
                    float2 d2 = s.Radius > 0 ? rng2.NextFloat2Direction() * rng2.NextFloat(0f, s.Radius) : 0;
                    float yOffset = s.Center.y;
                    if (isHover)
                        yOffset += s.HoverOffsetY;
                    else if (isFlying)
                        yOffset += s.FlyingOffsetY;

                    float3 p = new float3(s.Center.x + d2.x, yOffset, s.Center.z + d2.y);
                    Entity e = ecb.Instantiate(s.Prefab);
                    ecb.SetComponent(e, LocalTransform.FromPositionRotationScale(p, quaternion.identity, 1f));
                    spawned++;
                    s.Remaining--;
                    // Rate counts spawns per second: Rate 4 adds 0.25 s. Starting at Cooldown
                    // -0.6, the loop spawns at -0.6, -0.35 and -0.1, then stops at 0.15. A Rate of
                    // zero or below is clamped to 1e-4, giving a gap of 10000 s.
                    s.Cooldown += math.rcp(math.max(1e-4f, s.Rate));
                }

                // Streams after the point where the budget runs out are not visited, so their
                // cooldown does not advance that frame.
                if (s.Remaining <= 0) ecb.DestroyEntity(ents[i]);
                else                   ecb.SetComponent(ents[i], s);
            }

            ents.Dispose();
            states.Dispose();
        }
    }
}
