using System;
using System.Linq;
using Host;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.VFX;
using Xunit;

/// <summary>Rules the combat jobs rest on, exercised on the running level.</summary>
public class CombatRulesTests : CombatTestBase
{
    static readonly float3 Lane0 = Bootstrap.LaneSpawns[0], Lane1 = Bootstrap.LaneSpawns[1];

    /// <summary>A bare enemy (no stats, so nothing moves or shoots it) at p.</summary>
    static Entity Foe(float3 p)
    {
        var e = Em.CreateEntity(typeof(Enemy), typeof(Alive));
        Em.AddComponentData(e, LocalTransform.FromPosition(p));
        return e;
    }

    /// <summary>A unit with the given range ring that targets but does not shoot (place it just above the ground: it settles there).</summary>
    static Entity Defender(float3 p, float min, float max, float forceChance = 0.25f)
    {
        var e = Em.CreateEntity(typeof(Unit), typeof(Alive));
        Em.AddComponentData(e, LocalTransform.FromPosition(p));
        Em.AddComponentData(e, new CombatEntity
        {
            stats = new CombatStats { health = 100, range = new MinMaxRange { min = min, max = max } },
            rotation = quaternion.identity, bodyRotation = quaternion.identity, headRotation = quaternion.identity
        });
        Em.AddComponentData(e, new EntityTracking { retargetCooldown = 0.5f, ForceRetargetChance = forceChance });
        return e;
    }

    static Entity[] Candidates(Entity unit)
    {
        var list = Get<EntityTracking>(unit).candidateTargets;
        return Enumerable.Range(0, list.Length).Select(i => list[i]).OrderBy(e => e.Index).ToArray();
    }

    static EnemyTypeEntry EntryOf(Entity prefab)
    {
        foreach (var entry in Catalog) if (entry.Prefab == prefab) return entry;
        throw new Exception("request for a prefab outside the catalog");
    }

    /// <summary>Fires the next wave now and returns its requests (streams as bursts of their count).</summary>
    static SpawnRequest[] Wave()
    {
        TimeManager.instance.timeOfDay = Director.NextWaveHour;
        DirectorUpdate();
        // Groups of five and more come as streams; both kinds spend the budget alike.
        Assert.All(Data<SpawnStreamRequest>(), s => Assert.True(s.Remaining >= 5));
        var requests = Data<SpawnRequest>().Concat(Data<SpawnStreamRequest>().Select(s => new SpawnRequest
        {
            Prefab = s.Prefab, Count = s.Remaining, Center = s.Center, Radius = s.Radius, HoverOffsetY = s.HoverOffsetY, FlyingOffsetY = s.FlyingOffsetY
        })).ToArray();
        foreach (var e in All<SpawnRequest>().Concat(All<SpawnStreamRequest>())) Em.DestroyEntity(e);
        return requests;
    }

    static void AssertWaveSpends(SpawnRequest[] wave, int budget)
    {
        Assert.Equal(budget, wave.Sum(r => r.Count * EntryOf(r.Prefab).Cost));
        foreach (var r in wave)
        {
            Assert.InRange(r.Count, 1, EntryOf(r.Prefab).GroupMax);
            Assert.True(r.Center.Equals(Lane0) || r.Center.Equals(Lane1), $"request at {r.Center}, not a lane's first point");
            Assert.Equal((4f, 2f, 14f), (r.Radius, r.HoverOffsetY, r.FlyingOffsetY));
        }
        // Round robin over the two lanes.
        int onFirst = wave.Count(r => r.Center.Equals(Lane0));
        Assert.InRange(onFirst - (wave.Length - onFirst), 0, 1);
    }

    [Fact]
    public void WaveBudgetBuysCatalogGroupsRoundRobinOverLanesAndGrowsWithThreatPerDay()
    {
        Assert.Equal(0, Threat);
        AssertWaveSpends(Wave(), 6);

        for (int i = 0; i < 3; i++) TimeManager.instance.SkipToNextDay();
        Assert.Equal(3, Threat);
        Assert.Equal(1f, Director.NextWaveHour);
        Assert.Equal(0, Director.WavesToday);
        AssertWaveSpends(Wave(), 10); // 6 + 1.25 * 3 rounded

        // Types below their ThreatMin sit out; flyers alone (cost 3) leave one point unspent.
        var catalog = Catalog;
        for (int i = 0; i < 2; i++)
        {
            var entry = catalog[i];
            entry.ThreatMin = 4;
            catalog[i] = entry;
        }
        var flyersOnly = Wave();
        Assert.All(flyersOnly, r => Assert.Equal(Catalog[2].Prefab, r.Prefab));
        Assert.Equal(9, flyersOnly.Sum(r => r.Count * 3));

        Director.SetBaseBudget(0);
        TimeManager.instance.SkipToNextDay();
        Director.ResetDirector(resetThreatLevel: true);
        Assert.Empty(Wave());
    }

    [Fact]
    public void DirectorQueriesAndResetAnswerFromTheSchedule()
    {
        // Waves at 1, 4, 7 ... 22: eight a day of 6 points at threat 0; 1 and 4 passed during start-up.
        Assert.Equal(7f, Director.NextWaveHour);
        Assert.Equal(2, Director.WavesToday);
        Assert.Equal(48, Director.GetDayTotalBudget());
        Assert.Equal(36, Director.GetDayRemainingBudget());
        Assert.True(Director.HasMoreWavesToday(out int left, out float next));
        Assert.Equal((6, 7f), (left, next));

        TimeManager.instance.timeOfDay = 7f;
        DirectorUpdate();
        int pending = Director.GetPendingSpawnCount();
        Assert.True(pending > 0);
        Assert.Equal(30, Director.GetDayRemainingBudget());
        Assert.True(Director.HasMoreWavesToday(out left, out next));
        Assert.Equal((5, 10f), (left, next));
        Player.Step();
        // Bursts are out at once; a stream still holds its rest.
        Assert.Equal(Data<SpawnStreamRequest>().Sum(s => s.Remaining), Director.GetPendingSpawnCount());
        Assert.Equal(pending, Director.GetActiveEnemyCount() + Director.GetPendingSpawnCount());

        // At 23:00 the day's slots left (10 ... 22) come once each, and after the last none is due.
        TimeManager.instance.timeOfDay = 23f;
        for (int i = 0; i < 8; i++) DirectorUpdate();
        Assert.Equal((8, 25f), (Director.WavesToday, Director.NextWaveHour));
        Assert.False(Director.HasMoreWavesToday(out left, out next));
        Assert.Equal((0, -1f), (left, next));

        TimeManager.instance.SkipToNextDay();
        Assert.Equal(1, Threat);
        Director.ResetDirector(resetThreatLevel: false);
        Assert.Equal(0, Director.GetEnemiesUnderwayTotal());
        Assert.Equal((1f, 0, 1), (Director.NextWaveHour, Director.WavesToday, Threat));
        Director.ResetDirector(resetThreatLevel: true);
        Assert.Equal(0, Threat);

        // Before the first wave day nothing is planned or fired.
        Director.SetFirstDay(TimeManager.instance.currentDay + 1);
        Assert.Equal(0, Director.GetDayTotalBudget());
        Assert.False(Director.HasMoreWavesToday(out _, out _));
        TimeManager.instance.timeOfDay = 2f;
        DirectorUpdate();
        Assert.Equal(0, Director.GetPendingSpawnCount());
    }

    [Fact]
    public void SpawnerKeepsThePerFrameSaturationAndPacesStreamsByRate()
    {
        var cap = All<SpawnSaturation>().Single();
        Em.SetComponentData(cap, new SpawnSaturation { perFrame = 3 });
        float3 a = new float3(50, 1, 50), b = new float3(60, 1, 60), c = new float3(70, 1, 70);
        Em.AddComponentData(Em.CreateEntity(), new SpawnRequest { Prefab = Catalog[0].Prefab, Count = 5, Center = a });
        Em.AddComponentData(Em.CreateEntity(), new SpawnRequest { Prefab = Catalog[1].Prefab, Count = 2, Center = b, HoverOffsetY = 2 });

        Player.Step(1f / 64);
        var first = All<Enemy>();
        Assert.Equal(3, first.Length);
        Assert.All(first, e => Assert.Equal(a, Pos(e)));
        // The cut request keeps its rest and goes first next frame; the other waits its turn.
        Assert.Equal(4, Director.GetPendingSpawnCount());
        Player.Step(1f / 64);
        Assert.Equal(5, All<Enemy>().Count(e => !Em.HasComponent<Hover>(e)));
        var hover = All<Hover>().Single(e => Em.HasComponent<Enemy>(e));
        Assert.Equal(b + new float3(0, 2, 0), Pos(hover));
        Player.Step(1f / 64);
        Assert.Equal(2, All<Hover>().Count(e => Em.HasComponent<Enemy>(e)));
        Assert.Equal(7, All<Enemy>().Length);
        Assert.Empty(All<SpawnRequest>());

        // A stream of 3 at 4 a second: one at once (its first frame already counts), then one every 16 frames of 1/64 s.
        Em.AddComponentData(Em.CreateEntity(), new SpawnStreamRequest
        {
            Prefab = Catalog[2].Prefab, Remaining = 3, Center = c, Radius = 2, Rate = 4, FlyingOffsetY = 14
        });
        int Flyers() => All<Flying>().Count(e => Em.HasComponent<Enemy>(e));
        Player.Step(1f / 64);
        Assert.Equal(1, Flyers());
        Assert.Equal(2, Data<SpawnStreamRequest>().Single().Remaining);
        Player.Run(14, 1f / 64);
        Assert.Equal(1, Flyers());
        Player.Step(1f / 64);
        Assert.Equal(2, Flyers());
        var fresh = All<Flying>().Where(e => Em.HasComponent<Enemy>(e)).OrderBy(e => e.Index).Last();
        Assert.Equal(15f, Pos(fresh).y);
        Assert.True(FlatDistance(Pos(fresh), c) <= 2f);
        Player.Run(15, 1f / 64);
        Assert.Equal(2, Flyers());
        Player.Step(1f / 64);
        Assert.Equal(3, Flyers());
        Assert.Empty(All<SpawnStreamRequest>());
    }

    [Fact]
    public void ExplosionsMergeWithinThresholdAndDamageByFalloffArmourAndBaseRadius()
    {
        Entity Blast(float3 p, float strength, int type = 0)
        {
            var e = Em.CreateEntity(typeof(Alive));
            Em.AddComponentData(e, new Explosion { position = p, strength = strength, type = type });
            return e;
        }

        // 40 at 20 of radius 80 falls to 30; armour 50 takes it to 20 and wears down by that.
        var target = Em.CreateEntity(typeof(Alive));
        Em.AddComponentData(target, LocalTransform.FromPosition(new float3(150, 0, 170)));
        Em.AddComponentData(target, new CombatEntity { stats = new CombatStats { health = 1500 }, resistance = new Resistance { armor = 50 } });
        Blast(new float3(150, 0, 150), 40);
        Player.Step();
        Assert.Equal((1480, 30), (Health(target), Get<CombatEntity>(target).resistance.armor));
        Assert.Equal(1000, BaseHealth);
        Assert.Equal("OnExplode", ExplosionVfx.SentEvents.Single());
        var blast = ExplosionVfx.SentAttributes.Single();
        Assert.Equal((40f, new Vector3(150, 0, 150)), ((float)blast["Strength"], (Vector3)blast["Position"]));
        Assert.Contains("ExplosionSmall Far", Playing);
        Assert.True(StepUntil(() => All<Explosion>().Length == 0, 3), "spent explosions stay");

        // Base at (0,0,-20). Of two of 40 within 0.3 one absorbs the other: it becomes 72 (radius 144) and
        // reaches the base 100 away, the absorbed one goes off no more; 49.9 of another type beside them
        // stays apart and falls short (radius 99.8); 49.9 at 99 deals 49; 40 at 81 falls short.
        Blast(new float3(100, 0, -20), 40);
        Blast(new float3(100.2f, 0, -20), 40);
        Blast(new float3(100.1f, 0, -20), 49.9f, type: 1);
        Blast(new float3(0, 0, 79), 49.9f);
        Blast(new float3(0, 0, -101), 40);
        Player.Step();
        Assert.Equal(1000 - 72 - 49, BaseHealth);
        Assert.Equal(5, ExplosionVfx.SentEvents.Count);
        // Each event of the frame carries its own explosion's values.
        Assert.Equal(new[] { 40f, 49.9f, 49.9f, 72f }, ExplosionVfx.SentAttributes.Skip(1).Select(a => (float)a["Strength"]).OrderBy(s => s));
        Assert.Contains("ExplosionLarge Far", Playing);
    }

    [Fact]
    public void EnemyInTheBaseTriggerDamagesTheBaseDiesAndExplodes()
    {
        var walker = Spawn(0, new float3(0, 1, -20));
        Player.Step();
        Assert.Equal(992, BaseHealth);
        Assert.False(Em.HasComponent<Alive>(walker));
        Assert.True(StepUntil(() => !Em.Exists(walker) && All<Explosion>().Length == 0, 5));
        Assert.Equal(984, BaseHealth); // its own blast of 8 at the base
        Assert.Equal(10, Score.GetKillScore());

        // Score events count once each into their totals.
        Em.AddComponentData(Em.CreateEntity(), new KillScoreEvent { value = 3 });
        Em.AddComponentData(Em.CreateEntity(), new KillScoreEvent { value = 4 });
        Em.AddComponentData(Em.CreateEntity(), new ScavengeScoreEvent { value = 5 });
        Frames(2);
        Assert.Equal((17, 15, 32), (Score.GetKillScore(), Score.GetScavengeScore(), Score.GetGlobalScore()));
        Assert.Empty(All<KillScoreEvent>());
    }

    [Fact]
    public void EnemiesAreGridIndexedByFlooredCellAndSortedByNearestBasePoint()
    {
        var far = Foe(new float3(0, 1, 10));     // 26 from the middle point
        var mid = Foe(new float3(30, 1, -16));   // 25 from the right point (35 from the left)
        var near = Foe(new float3(-12, 1, -16)); // 7 from the left point
        Player.Step();
        var sorted = World.DefaultGameObjectInjectionWorld.GetExistingSystemManaged<EnemySortingSystem>().SortedEnemies;
        Assert.Equal(new[] { near, mid, far }, sorted.AsArray().ToArray());

        foreach (var (e, cell) in new[] { (near, new int2(-1, -1)), (mid, new int2(1, -1)), (far, new int2(0, 0)) })
        {
            Assert.True(EnemyGrid.Cells.TryGetFirstValue(cell, out Entity found, out _));
            Assert.Equal(e, found);
        }

        // With the last enemy gone the sorted list holds none of them.
        foreach (var e in new[] { near, mid, far }) Em.DestroyEntity(e);
        Player.Step();
        Assert.Empty(sorted.AsArray().ToArray());
    }

    [Fact]
    public void UnitTargetingTakesTheRangeRingAndTriesCachedCandidatesBeforeSearching()
    {
        // The unit stands in the middle of a grid cell (20 wide), so all its foes share that cell.
        var unit = Defender(new float3(-150, 0.6f, -150), 5, 10);
        // A tower's range of 45 reaches a foe 44 away in a cell whose centre lies 49 away.
        var tower = Defender(new float3(-141, 0.6f, 110), 0, 45);
        Frames(15);
        var distant = Foe(Pos(tower) + new float3(-44, 0, 0));
        float3 at = Pos(unit);
        var tooNear = Foe(at + new float3(-3, 0, 0));
        var atMin = Foe(at + new float3(-5, 0, 0));
        var atMax = Foe(at + new float3(-10, 0, 0));
        var beyond = Foe(at + new float3(-7.5f, 0, -7.5f));
        Player.Step();
        Assert.Equal(new[] { atMin, atMax }, Candidates(unit));
        Player.Step();
        var first = Get<EntityTracking>(unit).target;
        Assert.Contains(first, new[] { atMin, atMax });
        Assert.Equal(first == atMin ? 5f : 10f, Get<EntityTracking>(unit).distance);
        Assert.Equal((distant, 44f), (Get<EntityTracking>(tower).target, Get<EntityTracking>(tower).distance));

        // Closer newcomers wait: losing the target falls back on the other cached candidate.
        var closer = new[] { 6f, 7f, 8f, 9f, 9.5f, 9.8f }.Select(d => Foe(at + new float3(0, 0, -d))).ToArray();
        Em.DestroyEntity(first);
        Player.Step();
        var second = Get<EntityTracking>(unit).target;
        Assert.Equal(first == atMin ? atMax : atMin, second);

        // With no cached candidate left, the search keeps the five nearest in the ring.
        Em.DestroyEntity(second);
        Player.Step();
        Assert.Equal(closer.Take(5).ToArray(), Candidates(unit));
        Player.Step();
        Assert.Contains(Get<EntityTracking>(unit).target, closer.Take(5));
    }

    [Fact]
    public void UnitKeepsAnOutOfRangeTargetUntilItsCooldownRollDropsIt()
    {
        var stays = Defender(new float3(-150, 0.6f, -150), 0, 10, forceChance: 0);
        var drops = Defender(new float3(-150, 0.6f, -110), 0, 10, forceChance: 1);
        Frames(15);
        var foes = new[] { stays, drops }.Select(u => Foe(Pos(u) + new float3(-5, 0, 0))).ToArray();
        Frames(2);
        Assert.Equal(foes[0], Get<EntityTracking>(stays).target);
        Assert.Equal(foes[1], Get<EntityTracking>(drops).target);

        var fresh = new[] { stays, drops }.Select(u => Foe(Pos(u) + new float3(0, 0, -5))).ToArray();
        foreach (var (u, f) in new[] { (stays, foes[0]), (drops, foes[1]) })
        {
            Em.SetComponentData(f, LocalTransform.FromPosition(Pos(u) + new float3(-15, 0, 0)));
            var t = Get<EntityTracking>(u);
            t.lastRetargetTime = 0;
            Em.SetComponentData(u, t);
        }
        Frames(15);
        Assert.Equal(foes[1], Get<EntityTracking>(drops).target);
        Assert.Equal(15f, Get<EntityTracking>(drops).distance, 3);
        Assert.True(StepUntil(() => Get<EntityTracking>(drops).target == fresh[1], 90), "the out-of-range target was kept");
        Frames(60);
        Assert.Equal(foes[0], Get<EntityTracking>(stays).target);
        Assert.Equal(Pos(foes[0]), Get<EntityTracking>(stays).targetPosition);
    }

    [Fact]
    public void WeaponEffectsFollowTheOwnersAttackByModeAndFireRate()
    {
        var owner = Em.CreateEntity();
        Em.AddComponentData(owner, new EntityWeapon { attacking = true, fireRate = 240 });
        VisualEffect Effect(WeaponVFXMode mode)
        {
            var e = Em.CreateEntity();
            Em.AddComponentData(e, new Parent { Value = owner });
            Em.AddComponentData(e, new WeaponVFX { mode = mode, fireSfxType = SoundType.WeaponFire });
            var vfx = new GameObject(mode + " Effect").AddComponent<VisualEffect>();
            Em.AddComponentObject(e, vfx);
            return vfx;
        }
        var continuous = Effect(WeaponVFXMode.Continuous);
        var pulse = Effect(WeaponVFXMode.EventTrigger);
        var flame = Effect(WeaponVFXMode.Flame);

        // 240 a minute is a shot each 0.25 s: over 32 frames of 1/64 s, two fire sounds and two pulses.
        Player.Run(32, 1f / 64);
        Assert.Equal(new[] { "OnPlay" }, continuous.SentEvents);
        Assert.Equal(new[] { "Firing", "Firing" }, pulse.SentEvents);
        Assert.Equal(new[] { "Flame" }, flame.SentEvents);
        Assert.Equal(240f, continuous.Values["FireRate"]);
        Assert.Equal(2, Playing.Count(n => n == "WeaponFire Near"));

        var weapon = Get<EntityWeapon>(owner);
        weapon.attacking = false;
        Em.SetComponentData(owner, weapon);
        Player.Run(32, 1f / 64);
        Assert.Equal(new[] { "OnPlay", "OnStop" }, continuous.SentEvents);
        Assert.Equal(2, pulse.SentEvents.Count);
        Assert.Equal(new[] { "Flame", "OnStop" }, flame.SentEvents);
        Assert.Equal(2, Playing.Count(n => n == "WeaponFire Near"));
    }

    [Fact]
    public void TrailsStartStopReplayByRequestAndGoAfterTheirPersistTime()
    {
        var missile = Em.CreateEntity();
        Em.AddComponentData(missile, LocalTransform.FromPosition(new float3(3, 4, 5)));
        Em.AddComponentData(missile, new LocalToWorld());
        Em.AddComponentData(missile, new TrailPlayRequest { type = TrailType.Missile });
        Frames(2);
        var trail = All<TrailVFXInstance>().Single();
        Assert.False(Em.HasComponent<TrailPlayRequest>(missile));
        Assert.Equal(new float3(3, 4, 5), Pos(trail));

        Em.AddComponentData(missile, new TrailStopRequest { type = TrailType.Bullet }); // another type: no effect
        Player.Step();
        Assert.True(Get<TrailVFXInstance>(trail).playing);
        Em.AddComponentData(missile, new TrailStopRequest { type = TrailType.Missile });
        Player.Step();
        Assert.False(Get<TrailVFXInstance>(trail).playing);
        Frames(60);
        Em.AddComponentData(missile, new TrailPlayRequest { type = TrailType.Missile });
        Player.Step();
        Assert.Equal(trail, All<TrailVFXInstance>().Single());
        Assert.Equal(new[] { "Play", "Stop", "Play" }, Vfx(trail).SentEvents);

        // Replayed, it is not removed by its earlier stop; stopped again, it goes 1.5 s later.
        Frames(60);
        Assert.True(Em.Exists(trail));
        Em.AddComponentData(missile, new TrailStopRequest { type = TrailType.Missile });
        Frames(85);
        Assert.True(Em.Exists(trail));
        Assert.True(StepUntil(() => !Em.Exists(trail), 10));
    }
}

/// <summary>The pure combat rules of src/CombatMath.cs, with the worked examples of their comments.</summary>
public class CombatMathTests
{
    [Fact]
    public void DamageMathTakesArmourAgainstAHundredAndFallsOffLinearly()
    {
        Damage Hit(int n) => new Damage { explosive = n };
        Assert.Equal(20, DamageMath.Calculate(Hit(30), new Resistance { armor = 50 }));
        Assert.Equal(40, DamageMath.Calculate(Hit(40), new Resistance { armor = -20 }));

        int armor = 50;
        DamageMath.ReduceArmor(ref armor, 20);
        Assert.Equal(30, armor);
        DamageMath.ReduceArmor(ref armor, 100);
        Assert.Equal(0, armor);

        Assert.Equal(30, DamageMath.ExplosiveFalloff(40, 20, 80));
        Assert.Equal(0, DamageMath.ExplosiveFalloff(40, 100, 80));
        Assert.Equal(40, DamageMath.ExplosiveFalloff(40, 5, 0));
    }

    [Fact]
    public void WeaponMathRangeThresholdReloadAndCooldown()
    {
        var ring = new MinMaxRange { min = 10, max = 45 };
        Assert.True(WeaponMath.InRange(10, ring) && WeaponMath.InRange(45, ring));
        Assert.False(WeaponMath.InRange(9.99f, ring) || WeaponMath.InRange(45.01f, ring));
        Assert.True(WeaponMath.InThreshold(0.9f, 0.9f));
        Assert.False(WeaponMath.InThreshold(0.89f, 0.9f));

        // mag 0, magSize 10, ammo 25, reloadTime 2 at dt 0.5: three frames reloading, then mag 10, ammo 15.
        float reloading = 0;
        int ammo = 25, mag = 0;
        for (int i = 0; i < 3; i++) Assert.True(WeaponMath.InReload(ref reloading, 0.5f, 2, mag, 10, ref ammo, ref mag));
        Assert.False(WeaponMath.InReload(ref reloading, 0.5f, 2, mag, 10, ref ammo, ref mag));
        Assert.Equal((10, 15, 0f), (mag, ammo, reloading));
        Assert.False(WeaponMath.InReload(ref reloading, 0.5f, 2, mag, 10, ref ammo, ref mag));
        ammo = 0; mag = 0;
        Assert.True(WeaponMath.InReload(ref reloading, 5f, 2, mag, 10, ref ammo, ref mag));
        Assert.Equal(0, mag);

        // 600 a minute: 0.1 s apart, the overshoot carried, one shot a frame.
        float cooldown = 0.05f;
        Assert.False(WeaponMath.InCooldown(ref cooldown, 0.07f, 600));
        Assert.Equal(0.08f, cooldown, 4);
        Assert.True(WeaponMath.InCooldown(ref cooldown, 0.07f, 600));
        cooldown = 0;
        Assert.False(WeaponMath.InCooldown(ref cooldown, 1f, 600));
        Assert.Equal(0f, cooldown);
        Assert.False(WeaponMath.InCooldown(ref cooldown, 0.01f, 0));
        Assert.Equal(60f - 0.01f, cooldown, 3);
    }

    [Fact]
    public void AccuracyFallsToHalfAtTheFarEdgeOfTheRange()
    {
        var rng = new Unity.Mathematics.Random(12345);
        float Rate(float distance, float min, float max, float accuracy)
        {
            var ring = new MinMaxRange { min = min, max = max };
            return Enumerable.Range(0, 2000).Count(_ => AccuracyMath.Hitting(distance, ring, accuracy, ref rng)) / 2000f;
        }
        Assert.Equal(0.6f, Rate(15, 10, 20, 0.8f), 1);  // halfway: 0.8 * 0.75
        Assert.Equal(0.4f, Rate(30, 10, 20, 0.8f), 1);  // beyond the edge counts as the edge
        Assert.Equal(1f, Rate(10, 10, 20, 1.5f), 3);    // accuracy is capped at 1
        Assert.Equal(0.8f, Rate(5, 5, 5, 0.8f), 1);     // a ring of no width gives full accuracy
    }
}
