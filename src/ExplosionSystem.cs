/*
 * Each frame, this system merges nearby alive explosions of the same type and then applies each
 * remaining explosion's blast to combat entities and to the single Base entity. OnUpdate runs two
 * jobs in order, and each is completed immediately and followed by playback of its own command
 * buffer. The merge job strips Alive from absorbed explosions. The damage job queues a sound
 * entity per explosion, writes reduced health and armor through lookups, and strips Alive from
 * dead targets and from the explosion itself. The surviving explosions are collected into a list
 * that is handed to ExplosionVFXSystem.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

[BurstCompile]
[UpdateInGroup(typeof(SimulationSystemGroup))]
public partial struct ExplosionSystem : ISystem
{
    /// <summary>
    /// Lookups are cached once in OnCreate and must be refreshed with Update each frame before jobs
    /// use them. Only the transform lookup is read-only.
    /// </summary>
    private ComponentLookup<CombatEntity> combatLookup;
    private ComponentLookup<Base> baseLookup;
    private ComponentLookup<Alive> aliveLookup;
    private ComponentLookup<LocalTransform> transformLookup;

    public void OnCreate(ref SystemState state)
    {
        combatLookup = state.GetComponentLookup<CombatEntity>(false);
        baseLookup = state.GetComponentLookup<Base>(false);
        aliveLookup = state.GetComponentLookup<Alive>(false);
        transformLookup = state.GetComponentLookup<LocalTransform>(true);
        // The system skips updates until entities with Explosion, Alive and Base all exist.
        // GetSingletonEntity below also expects exactly one Base.
        state.RequireForUpdate<Explosion>();
        state.RequireForUpdate<Alive>();
        state.RequireForUpdate<Base>();
    }

    public void OnUpdate(ref SystemState state)
    {
        combatLookup.Update(ref state);
        baseLookup.Update(ref state);
        aliveLookup.Update(ref state);
        transformLookup.Update(ref state);
        var baseEntity = SystemAPI.GetSingletonEntity<Base>();
        // Targets are snapshotted once per frame. The damage job still checks that each target has
        // a transform and a CombatEntity.
        var targets = SystemAPI
            .QueryBuilder()
            .WithAll<CombatEntity, Alive, LocalTransform>()
            .Build()
            .ToEntityArray(Allocator.TempJob);

        var explosionQuery = SystemAPI.QueryBuilder().WithAll<Explosion, Alive>().Build();
        // Both arrays come from the same query, so index i refers to the same explosion in each.
        // The merge job compares these indices with its own entity-in-query index.
        var entities = explosionQuery.ToEntityArray(Allocator.TempJob);
        var explosions = explosionQuery.ToComponentDataArray<Explosion>(Allocator.TempJob);
        EntityCommandBuffer ECB = new EntityCommandBuffer(Allocator.TempJob);
        // Schedule runs the job on one worker and Complete blocks, so every command is recorded
        // before the playback below.
        new MergeExplosionsJob
        {
            Entities = entities,
            Explosions = explosions,
            AliveLookup = aliveLookup,
            Threshold = 0.3f,
            ECB = ECB.AsParallelWriter()
        }.Schedule(state.Dependency).Complete();

        // The merge job's Alive removals are played back before the damage job, so only the
        // surviving explosions carry Alive here; the lookup is refreshed after that change.
        ECB.Playback(state.EntityManager);
        ECB.Dispose();
        ECB = new EntityCommandBuffer(Allocator.TempJob);
        aliveLookup.Update(ref state);
        explosionQuery = SystemAPI.QueryBuilder().WithAll<Explosion, Alive>().Build();

        var numExplosions = explosionQuery.CalculateEntityCount();
        // AddNoResize never grows the list, so capacity comes from the post-merge count of alive
        // explosions, which add one entry each. math.max keeps the capacity at least 1 when the
        // count is zero.
        var VFXList = new NativeList<Explosion>(math.max(1, numExplosions), Allocator.TempJob);

        new ExplosionJob
        {
            CombatLookup = combatLookup,
            BaseLookup = baseLookup,
            TransformLookup = transformLookup,
            AliveLookup = aliveLookup,
            baseEntity = baseEntity,
            targets = targets,
            VFXList = VFXList.AsParallelWriter(),
            ECB = ECB.AsParallelWriter()
        }.Schedule(state.Dependency).Complete();

        // Plays back the damage job's removals together with the sound entities.
        ECB.Playback(state.EntityManager);
        ECB.Dispose();

        targets.Dispose();
        entities.Dispose();
        explosions.Dispose();

        var vfx = World.DefaultGameObjectInjectionWorld.GetExistingSystemManaged<ExplosionVFXSystem>();
        // VFXList is disposed right after this call, so its contents are usable only during
        // SetExplosions.
        vfx.SetExplosions(VFXList);

        VFXList.Dispose();
    }

    [BurstCompile]
    [WithAll(typeof(Alive))]
    public partial struct MergeExplosionsJob : IJobEntity
    {
        [ReadOnly] public NativeArray<Entity> Entities;

        [ReadOnly] public NativeArray<Explosion> Explosions;
        [ReadOnly] public ComponentLookup<Alive> AliveLookup;

        public float Threshold;
        public EntityCommandBuffer.ParallelWriter ECB;

        /// <summary>
        /// Example: two explosions of the same type, strength 40 at x=0 and strength 20 at x=0.2,
        /// lie 0.2 apart, within the 0.3 threshold. The first becomes strength 40 + 20*0.8 = 56 at
        /// x=0.1, and the second loses Alive.
        /// </summary>
        public void Execute(
            [EntityIndexInQuery] int sortKey,
            Entity entity,
            ref Explosion explosion)
        {
            float3 mergedPos = explosion.position;
            float mergedStrength = explosion.strength;
            int mergeCount = 1;

            for (int i = 0; i < Entities.Length; i++)
            {
                Entity other = Entities[i];
                // Only later explosions are absorbed, so of two nearby explosions the first survives
                // with the merged strength and the other is removed.
                if (i <= sortKey) continue;
                // Alive removals go through the buffer, so this check sees the state from before
                // this job's own removals.
                if (!AliveLookup.HasComponent(other)) continue;
                Explosion otherExplosion = Explosions[i];
                if (otherExplosion.type != explosion.type) continue;
                if (math.distance(explosion.position, otherExplosion.position) > Threshold)
                    continue;

                mergedPos += otherExplosion.position;
                mergedStrength += otherExplosion.strength * 0.8f; // softened bonus
                mergeCount++;
                ECB.RemoveComponent<Alive>(sortKey, other);
            }

            explosion.position = mergedPos / mergeCount; // average position
            explosion.strength = mergedStrength;
        }
    }

    [BurstCompile]
    [WithAll(typeof(Alive))]
    public partial struct ExplosionJob : IJobEntity
    {
        [NativeDisableParallelForRestriction] public ComponentLookup<CombatEntity> CombatLookup;
        [NativeDisableParallelForRestriction] public ComponentLookup<Base> BaseLookup;
        [ReadOnly] public ComponentLookup<Alive> AliveLookup;
        [ReadOnly] public ComponentLookup<LocalTransform> TransformLookup;

        [ReadOnly] public Entity baseEntity;
        [ReadOnly] public NativeArray<Entity> targets;

        public NativeList<Explosion>.ParallelWriter VFXList;
        public EntityCommandBuffer.ParallelWriter ECB;

        public void Execute(
            [EntityIndexInQuery] int sortKey,
            Entity entity,
            in Explosion explosion)
        {
            VFXList.AddNoResize(explosion);

            // Strength below 50 picks the small sound, so the merged 56 from the example picks the
            // large one.
            SoundType eventType= (explosion.strength < 50) ? SoundType.ExplosionSmall : SoundType.ExplosionLarge;
            
            var SFXEntity = ECB.CreateEntity(sortKey);
            
            ECB.AddComponent(sortKey, SFXEntity, new AudioEffect
            {
                type = eventType,
                mode = AudioEffectMode.OneShot,
                follow = Entity.Null,
                offset = explosion.position
            });

            float3 blastPos = explosion.position;
            // Strength sets both the raw damage and the reach. For example, 56 gives damage 56
            // within radius 112, and the int cast drops any fraction.
            int damage = (int)explosion.strength;
            float blastRadius = explosion.strength * 2f;

            foreach (var target in targets)
            {
                if (!TransformLookup.HasComponent(target) || !CombatLookup.HasComponent(target)) continue;

                float3 targetPos = TransformLookup[target].Position;
                float dist = math.distance(blastPos, targetPos);

                if (dist > blastRadius) continue;

                CombatEntity combat = CombatLookup[target];

                // Targets get distance-scaled damage passed through their resistance, while the
                // base below takes the raw damage.
                int scaledExplosive = DamageMath.ExplosiveFalloff(
                    damage,
                    dist,
                    blastRadius
                );

                int finalDamage = DamageMath.Calculate(
                    new Damage
                    {
                        explosive = scaledExplosive
                    },
                    combat.resistance
                );

                // The job runs single-threaded, so explosions hitting the same target add up.
                System.Threading.Interlocked.Add(ref combat.stats.health, -finalDamage);
                DamageMath.ReduceArmor(ref combat.resistance.armor, finalDamage);

                // combat is a copy, so this write-back is what stores the new health and armor.
                CombatLookup[target] = combat;

                // Death is only queued, so the target stays in targets and can still be hit by
                // later explosions in this pass.
                if (combat.stats.health <= 0 && AliveLookup.HasComponent(target))
                {
                    ECB.RemoveComponent<Alive>(sortKey, target);
                }
            }

            if (BaseLookup.HasComponent(baseEntity) && TransformLookup.HasComponent(baseEntity))
            {
                float3 basePos = TransformLookup[baseEntity].Position;

                // Only apply blast if within radius
                if (math.distance(basePos, blastPos) <= blastRadius)
                {
                    Base b = BaseLookup[baseEntity];

                    System.Threading.Interlocked.Add(ref b.health, -damage);

                    BaseLookup[baseEntity] = b;
                }
            }

            // Stripping Alive keeps this explosion from being merged or applied again in later
            // frames, but the entity itself remains.
            ECB.RemoveComponent<Alive>(sortKey, entity);
        }
    }
}
