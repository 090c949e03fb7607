using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

/// <summary>
/// Handles weapon targeting and attacking for entity-based weapons.
/// </summary>
[BurstCompile]
[UpdateInGroup(typeof(SimulationSystemGroup))]
public partial struct EntityWeaponSystem : ISystem
{
    private ComponentLookup<CombatEntity> _combatLookup;

    public void OnCreate(ref SystemState state)
    {
        // Passing false requests read-write access. The jobs write health, armour and the
        // shooter's own stats through this lookup.
        _combatLookup = state.GetComponentLookup<CombatEntity>(false);
        // GetSingleton throws if no command buffer singleton exists. This keeps OnUpdate from
        // running until one does.
        state.RequireForUpdate<EndSimulationEntityCommandBufferSystem.Singleton>();
    }

    public void OnUpdate(ref SystemState state)
    {
        // The lookup must be refreshed every frame before it is handed to the jobs. A stale lookup
        // fails the safety checks once structural changes have happened.
        _combatLookup.Update(ref state);

        var deltaTime = state.WorldUnmanaged.Time.DeltaTime;
        var ecbSingleton = SystemAPI.GetSingleton<EndSimulationEntityCommandBufferSystem.Singleton>();
        // Both jobs run on one thread (Schedule), since shooters of one job can hit the same target
        // and its armour is read and worn down per hit. Removing Alive is deferred to end of
        // simulation, so a target stays Alive for the rest of this frame.
        var ecb = ecbSingleton.CreateCommandBuffer(state.WorldUnmanaged).AsParallelWriter();

        // Process units
        new UnitWeaponJob
        {
            // Range excludes zero from the seed, and it is drawn fresh each frame so hit rolls
            // differ between frames.
            DeltaTime = deltaTime,
            CombatLookup = _combatLookup,
            ECB = ecb,
            GlobalSeed = (uint)UnityEngine.Random.Range(1, int.MaxValue)
        }.Schedule();

        // Process enemies
        new EnemyWeaponJob
        {
            // Enemies draw their own seed so their hit rolls do not repeat the units' rolls.
            DeltaTime = deltaTime,
            CombatLookup = _combatLookup,
            ECB = ecb,
            GlobalSeed = (uint)(UnityEngine.Random.Range(1, int.MaxValue) + 1)
        }.Schedule();
    }

    [BurstCompile]
    [WithAll(typeof(Unit), typeof(Alive))]
    private partial struct UnitWeaponJob : IJobEntity
    {
        public float DeltaTime;
        /// <summary>
        /// Without this attribute, the parallel job could write only to the entity it is executing
        /// for. Here it also writes to the target's CombatEntity, which belongs to another entity.
        /// </summary>
        [NativeDisableParallelForRestriction]
        public ComponentLookup<CombatEntity> CombatLookup;
        public EntityCommandBuffer.ParallelWriter ECB;
        public uint GlobalSeed;

        /// <summary>
        /// Each step below can return early. The order matters: attacking is set only after the
        /// range, alignment and reload checks pass, and it stays true during cooldown frames.
        /// </summary>
        public void Execute(
            ref EntityWeapon weapon,
            in EntityTracking tracking,
            in Entity entity,
            [EntityIndexInQuery] int sortKey)
        {
            // Reset attacking state
            weapon.attacking = false;

            // Check target validity
            if (!CombatLookup.HasComponent(entity) || tracking.target == Entity.Null ||
                !CombatLookup.HasComponent(tracking.target))
                return;

            // These are refs into component memory, so writes through them land directly on the
            // entities.
            ref var myStats = ref CombatLookup.GetRefRW(entity).ValueRW;
            ref var targetComponent = ref CombatLookup.GetRefRW(tracking.target).ValueRW;
            var distance = tracking.distance;

            // Check range using shared math
            if (!WeaponMath.InRange(distance, myStats.stats.range))
                return;

            // Check alignment threshold
            if (!WeaponMath.InThreshold(myStats.alignment, weapon.threshold))
                return;

            // Handle reload
            if (WeaponMath.InReload(ref weapon.reloading, DeltaTime, weapon.reloadTime,
                weapon.mag, weapon.magSize, ref weapon.ammo, ref weapon.mag))
                return;

            // Mark as attacking when all conditions met
            weapon.attacking = true;

            // Handle fire rate cooldown
            if (WeaponMath.InCooldown(ref weapon.cooldown, DeltaTime, weapon.fireRate))
                return;

            // Consume ammo
            weapon.mag--;

            // Calculate hit using accuracy
            var rng = new Unity.Mathematics.Random(GlobalSeed + (uint)(entity.Index + sortKey * 1337));
            // Each shooter gets its own generator seeded from the global seed, its entity index
            // and its query index. Shooters in the same frame therefore roll differently.
            if (AccuracyMath.Hitting(distance, myStats.stats.range, weapon.accuracy, ref rng))
            {
                // Apply damage
                var damage = DamageMath.Calculate(weapon.damage, targetComponent.resistance);
                // Several attackers can hit the same target within one job; run on one thread, each
                // hit's health and armour loss is seen by the next.
                System.Threading.Interlocked.Add(ref targetComponent.stats.health, -damage);
                // Armour is reduced only after the damage has been calculated against the current
                // resistance. The armour loss therefore affects later shots, not this one.
                DamageMath.ReduceArmor(ref targetComponent.resistance.armor, damage);

                // Check for death
                if (targetComponent.stats.health <= 0)
                    ECB.RemoveComponent<Alive>(sortKey, tracking.target);
            }
        }
    }

    [BurstCompile]
    [WithAll(typeof(Enemy), typeof(Alive))]
    private partial struct EnemyWeaponJob : IJobEntity
    {
        public float DeltaTime;
        [NativeDisableParallelForRestriction]
        public ComponentLookup<CombatEntity> CombatLookup;
        public EntityCommandBuffer.ParallelWriter ECB;
        public uint GlobalSeed;

        public void Execute(
            ref EntityWeapon weapon,
            in EntityTracking tracking,
            in Entity entity,
            [EntityIndexInQuery] int sortKey)
        {
            // Reset attacking state
            weapon.attacking = false;

            // Check target validity
            if (!CombatLookup.HasComponent(entity) || tracking.target == Entity.Null ||
                !CombatLookup.HasComponent(tracking.target))
                return;

            ref var myStats = ref CombatLookup.GetRefRW(entity).ValueRW;
            ref var targetComponent = ref CombatLookup.GetRefRW(tracking.target).ValueRW;
            var distance = tracking.distance;

            // Check range using shared math
            if (!WeaponMath.InRange(distance, myStats.stats.range))
                return;

            // Check alignment threshold
            if (!WeaponMath.InThreshold(myStats.alignment, weapon.threshold))
                return;

            // Handle reload
            if (WeaponMath.InReload(ref weapon.reloading, DeltaTime, weapon.reloadTime,
                weapon.mag, weapon.magSize, ref weapon.ammo, ref weapon.mag))
                return;

            // Mark as attacking when all conditions met
            weapon.attacking = true;

            // Handle fire rate cooldown
            if (WeaponMath.InCooldown(ref weapon.cooldown, DeltaTime, weapon.fireRate))
                return;

            // Consume ammo
            weapon.mag--;

            // Calculate hit using accuracy
            var rng = new Unity.Mathematics.Random(GlobalSeed + (uint)(entity.Index + sortKey * 1337));
            if (AccuracyMath.Hitting(distance, myStats.stats.range, weapon.accuracy, ref rng))
            {
                // Apply damage
                var damage = DamageMath.Calculate(weapon.damage, targetComponent.resistance);
                System.Threading.Interlocked.Add(ref targetComponent.stats.health, -damage);
                DamageMath.ReduceArmor(ref targetComponent.resistance.armor, damage);

                // Check for death
                if (targetComponent.stats.health <= 0)
                    ECB.RemoveComponent<Alive>(sortKey, tracking.target);
            }
        }
    }
}
