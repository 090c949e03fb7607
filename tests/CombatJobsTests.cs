/*
 * Tests of the game's combat jobs, each run against a freshly loaded level on the engine host.
 * CombatTestBase's constructor loads the level, steps three frames, destroys the enemies, spawn
 * requests and trails those frames produced, then pauses the clock, so each test begins from an
 * empty field. Its helpers read components through entity queries, spawn catalog prefabs at chosen
 * positions and step frames until a condition holds, gathering the clip names last played by
 * AudioManager3D's sources. The tests set the clock to wave hours, call the director's Update
 * alone, then step frames and assert on spawns, towers, damage, score, effect events and sounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.VFX;
using Xunit;

/// <summary>The loaded level with its towers spawned and the clock held (waves come only when a test sets the clock).</summary>
public abstract class CombatTestBase : GameTest
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this setup runs once before each one.
    /// </summary>
    protected CombatTestBase()
    {
        LoadLevel();
        // The level load restarts the wave schedule at the first wave hour, so the waves already
        // due by the morning clock come at once; they are cleared to start from an empty field.
        Frames(3);
        // Trails are destroyed too, so tests that expect exactly one TrailVFXInstance see only the
        // ones they cause.
        foreach (var e in All<Enemy>().Concat(All<SpawnRequest>()).Concat(All<SpawnStreamRequest>()).Concat(All<TrailVFXInstance>()))
            Em.DestroyEntity(e);
        // Pausing comes after the clearing frames, so NextWaveHour stays unreached until a test
        // sets timeOfDay itself.
        TimeManager.instance.PauseTime(true);
    }

    protected static EntityManager Em => World.DefaultGameObjectInjectionWorld.EntityManager;
    protected static ScoreSystem Score => World.DefaultGameObjectInjectionWorld.GetExistingSystemManaged<ScoreSystem>();
    protected static EnemyDirector Director => EnemyDirector.instance;

    protected static Entity[] All<T>() where T : unmanaged, IComponentData
    {
        using var q = Em.CreateEntityQuery(ComponentType.ReadOnly<T>());
        // The result is a snapshot taken now; entities made or destroyed by later frames show up
        // only on a new call.
        return q.ToEntityArray(Allocator.Temp).ToArray();
    }

    protected static T Get<T>(Entity e) where T : unmanaged, IComponentData => Em.GetComponentData<T>(e);
    /// <summary>
    /// Each element is a copy of the component, so changing it does nothing until it is written
    /// back with SetComponentData.
    /// </summary>
    protected static T[] Data<T>() where T : unmanaged, IComponentData => All<T>().Select(Get<T>).ToArray();
    protected static float3 Pos(Entity e) => Get<LocalTransform>(e).Position;
    protected static int Health(Entity e) => Get<CombatEntity>(e).stats.health;
    /// <summary>
    /// Expects at least one Base entity and reads the first; with none, indexing [0] throws.
    /// </summary>
    protected static int BaseHealth => Get<Base>(All<Base>()[0]).health;
    protected static int Threat => Get<ThreatLevel>(All<ThreatLevel>()[0]).value;
    protected static VisualEffect Vfx(Entity e) => Em.GetComponentObject<VisualEffect>(e);
    protected static VisualEffect ExplosionVfx => Vfx(All<GlobalExplosionVFX>()[0]);
    protected static DynamicBuffer<EnemyTypeEntry> Catalog => Em.GetBuffer<EnemyTypeEntry>(All<EnemyCatalogTag>()[0]);

    /// <summary>Clip names the 3D sound sources last played.</summary>
    protected static IEnumerable<string> Playing =>
        AudioManager3D.Instance.GetComponentsInChildren<AudioSource>().Where(s => s.LastPlayed != null).Select(s => s.LastPlayed.name);

    /// <summary>An enemy of the catalog's kind (0 walker, 1 hover, 2 flyer) placed at p, optionally with other health.</summary>
    protected static Entity Spawn(int kind, float3 p, int health = 0)
    {
        var e = Em.Instantiate(Catalog[kind].Prefab);
        Em.SetComponentData(e, LocalTransform.FromPosition(p));
        // Zero or less keeps the prefab's health; the tests pass values such as 1000000 so towers
        // cannot kill the enemy during the test.
        if (health > 0) SetHealth(e, health);
        return e;
    }

    protected static void SetHealth(Entity e, int health)
    {
        // Read, change, write back: the component is a struct, so the change would be lost without
        // SetComponentData.
        var c = Get<CombatEntity>(e);
        c.stats.health = health;
        Em.SetComponentData(e, c);
    }

    /// <summary>Runs the director's frame part alone, so the requests it makes can be seen before the spawner takes them.</summary>
    protected static void DirectorUpdate() => Player.SendMessageTo(Director, "Update");

    /// <summary>Steps frames (not paced) until the condition holds; each frame's 3D sounds are collected in heard.</summary>
    protected static bool StepUntil(Func<bool> condition, int maxFrames, ISet<string> heard = null, float dt = 1f / 60f)
    {
        // The condition is checked before every step, so a condition already true costs no frame;
        // at most maxFrames steps run, then it is checked one final time.
        for (int i = 0; i < maxFrames; i++)
        {
            if (condition()) return true;
            Player.Step(dt);
            // Playing gives every source's last clip, so heard can also gain names played on
            // earlier frames.
            heard?.UnionWith(Playing);
        }
        return condition();
    }

    /// <summary>
    /// Height is dropped, so a flyer 14 units up compares directly with a ground lane; (3,14,4)
    /// against (0,0,0) gives 5.
    /// </summary>
    protected static float FlatDistance(float3 a, float3 b) => math.distance(new float3(a.x, 0, a.z), new float3(b.x, 0, b.z));
}

/// <summary>One test per combat job: enemy waves, unit spawning, combat, effects and 3D sound.</summary>
public class CombatJobsTests : CombatTestBase
{
    // Job 18
    [Fact]
    public void AfterALevelReloadTheDirectorFindsTheNewCatalogAndWavesComeAgain()
    {
        // The constructor left the field empty, so the enemies found here must come from waves
        // fired after this second load.
        LoadLevel();
        Frames(3);
        Assert.NotEmpty(All<Enemy>());
        Assert.Equal(7f, Director.NextWaveHour);
    }

    [Fact]
    public void WaveHourSendsSpawnRequestsThenEnemiesAppearAtTheLaneSpawnPoints()
    {
        float hour = Director.NextWaveHour;
        TimeManager.instance.timeOfDay = hour - 0.01f;
        DirectorUpdate();
        // A hundredth of an hour early gives no requests; the wave fires only once timeOfDay
        // reaches NextWaveHour.
        Assert.Empty(All<SpawnRequest>());

        TimeManager.instance.timeOfDay = hour;
        DirectorUpdate();
        Assert.Equal(hour + 3, Director.NextWaveHour);
        // Walker groups of five and more come as streams: waves are fired until one brings both kinds.
        for (int i = 0; i < 100 && (All<SpawnRequest>().Length == 0 || All<SpawnStreamRequest>().Length == 0); i++)
        {
            // Requests from the previous try are cleared, so the final check sees a single wave's
            // requests; at most 100 tries.
            foreach (var e in All<SpawnRequest>().Concat(All<SpawnStreamRequest>())) Em.DestroyEntity(e);
            // With no waves left today the clock moves on a day, so NextWaveHour can still be
            // reached.
            if (!Director.HasMoreWavesToday(out _, out _)) TimeManager.instance.SkipToNextDay();
            TimeManager.instance.timeOfDay = Director.NextWaveHour;
            DirectorUpdate();
        }
        var requests = Data<SpawnRequest>();
        var streams = Data<SpawnStreamRequest>();
        Assert.NotEmpty(requests);
        Assert.NotEmpty(streams);
        // Bursts count their whole Count, streams their Remaining; a burst of 3 and a stream with
        // 6 left give 9.
        int total = requests.Sum(r => r.Count) + streams.Sum(s => s.Remaining);
        Assert.Equal(total, Director.GetPendingSpawnCount());

        // Bursts come whole, streams one at a time.
        Player.Step();
        Assert.Empty(All<SpawnRequest>());
        var enemies = All<Enemy>();
        // One step empties every burst but takes one enemy from each stream; bursts of 3 and 2
        // plus two streams give 7 enemies.
        Assert.Equal(requests.Sum(r => r.Count) + streams.Length, enemies.Length);
        foreach (var e in enemies)
        {
            float3 p = Pos(e);
            // Each enemy must be within 4 units, flat, of the nearer of the first two lane spawns.
            float3 lane = Bootstrap.LaneSpawns.Take(2).OrderBy(l => FlatDistance(l, p)).First();
            Assert.True(FlatDistance(lane, p) <= 4f, $"enemy at {p} is off the lanes");
            // Expected heights: 1 on the ground, 3 for hover, 15 for flyers.
            float lift = Em.HasComponent<Hover>(e) ? 2f : Em.HasComponent<Flying>(e) ? 14f : 0f;
            Assert.Equal(1f + lift, p.y, 3);
        }
        // The underway total still counts stream enemies not yet spawned, so it equals the full
        // request total.
        Assert.Equal(total, Director.GetEnemiesUnderwayTotal());
    }

    // Job 19
    [Fact]
    public void UnitSpawnersPlaceTheirMissingTowersAroundThemOnce()
    {
        var towers = All<Tower>();
        Assert.Equal(5, towers.Length);
        Assert.Equal(3, towers.Count(t => FlatDistance(Pos(t), Bootstrap.UnitSpawnPosition) <= 6f));
        Assert.Equal(2, towers.Count(t => FlatDistance(Pos(t), Bootstrap.OutpostPosition) <= 4f));
        // Every spawner has already placed all its towers when the constructor's frames are done.
        Assert.All(Data<UnitSpawner>(), s => Assert.Equal(s.spawnCount, s.spawned));

        Frames(10);
        Assert.Equal(5, All<Unit>().Length);

        // A spawner that lost count of two units tops up just those.
        var main = All<UnitSpawner>().Single(s => Get<UnitSpawner>(s).spawnCount == 3);
        // The spawner of three is told only one exists; two frames later exactly two units are
        // added and its count is back to 3.
        var spawner = Get<UnitSpawner>(main);
        spawner.spawned = 1;
        Em.SetComponentData(main, spawner);
        Frames(2);
        Assert.Equal(7, All<Unit>().Length);
        Assert.Equal(3, Get<UnitSpawner>(main).spawned);
    }

    // Job 20
    [Fact]
    public void EnemyInsideTowerRangeIsShotThroughItsArmourAndDeadGivesScore()
    {
        var walker = Spawn(0, new float3(5, 1, 10));
        Assert.True(StepUntil(() => Health(walker) < 100, 120), "no tower hit the walker");

        // 30 explosive against armour 10 takes 27 and wears the armour off; later hits take 30.
        Assert.Contains(Health(walker), new[] { 73, 43, 13 });
        Assert.Equal(0, Get<CombatEntity>(walker).resistance.armor);
        var shooters = All<Tower>().Where(t => Get<EntityTracking>(t).target == walker).ToArray();
        Assert.NotEmpty(shooters);
        Assert.Contains(shooters, t => Get<CombatEntity>(t).alignment >= Get<EntityWeapon>(t).threshold);
        // Only one enemy exists, so the first entry of its grid cell must be the walker.
        EnemyGrid.Cells.TryGetFirstValue(EnemyGrid.GetCellIndex(Pos(walker)), out Entity indexed, out _);
        Assert.Equal(walker, indexed);

        Assert.True(StepUntil(() => !Em.Exists(walker), 300), "the walker did not die");
        // Two more frames let the score update after the death; kill 10 plus scavenge 10 gives the
        // global 20.
        Frames(2);
        Assert.Equal(10, Score.GetKillScore());
        Assert.Equal(10, Score.GetScavengeScore());
        Assert.Equal(20, Score.GetGlobalScore());
    }

    // Job 20: the three ways of moving, and enemies shooting back
    [Fact]
    public void GroundHoverAndFlyingEnemiesHeadForTheirTargetsAndShootTowers()
    {
        float3 lane = Bootstrap.LaneSpawns[0];
        // Huge health keeps all three alive while their movement is measured; hover starts 2 and
        // the flyer 14 above the lane.
        var walker = Spawn(0, lane, 1000000);
        var hover = Spawn(1, lane + new float3(0, 2, 0), 1000000);
        var flyer = Spawn(2, lane + new float3(0, 14, 0), 1000000);
        var kinds = new[] { walker, hover, flyer };
        Frames(2);
        var start = kinds.Select(Pos).ToArray();
        var targets = kinds.Select(e => Get<EntityTracking>(e).targetPosition).ToArray();
        Assert.All(kinds, e => Assert.NotEqual(Entity.Null, Get<EntityTracking>(e).target));

        // The expected per-frame distances below, such as 4/60 ≈ 0.067 for the walker, assume a
        // step of a sixtieth of a second.
        Frames(59);
        var before = kinds.Select(Pos).ToArray();
        Player.Step();
        var now = kinds.Select(Pos).ToArray();
        for (int i = 0; i < 3; i++)
            Assert.True(FlatDistance(now[i], targets[i]) < FlatDistance(start[i], targets[i]) - 3f, $"kind {i} did not close in");
        // A frame at their speeds: walker 4 on the ground, hover 6 at its height, flyer 10 through the air.
        Assert.Equal(4f / 60, FlatDistance(before[0], now[0]), 3);
        Assert.Equal(0.52f, now[0].y, 2);
        Assert.Equal(6f / 60, FlatDistance(before[1], now[1]), 3);
        Assert.InRange(now[1].y, 2.5f, 3.1f);
        Assert.Equal(10f / 60, math.distance(before[2], now[2]), 2);
        Assert.True(now[2].y > 8f && now[2].y < start[2].y, $"flyer at {now[2]}");

        // Turned at once from side-on, the flyer banks about its heading: it points along its aim, wings tilted.
        var combat = Get<CombatEntity>(flyer); combat.rotationSpeed = 1e4f; Em.SetComponentData(flyer, combat);
        // A rotation speed of 1e4 makes the turn finish within one frame; the altitude bias is
        // zeroed as well.
        var air = Get<AirMotion>(flyer); air.altitudeBias = 0; Em.SetComponentData(flyer, air);
        float3 aim = Get<EntityTracking>(flyer).targetPosition - now[2];
        // (-aim.z, 0, aim.x) is the flat aim turned 90 degrees about up: aim (1,0,0) gives a
        // heading of (0,0,1).
        Em.SetComponentData(flyer, LocalTransform.FromPositionRotation(now[2], quaternion.LookRotationSafe(new float3(-aim.z, 0, aim.x), math.up())));
        Player.Step();
        var rot = Get<LocalTransform>(flyer).Rotation;
        Assert.True(math.distance(math.forward(rot), math.normalizesafe(aim)) < 1e-3f, $"flyer heads {math.forward(rot)}");
        // The rotated local x axis pointing downward means the right wing has dipped.
        Assert.True(math.rotate(rot, new float3(1, 0, 0)).y < -0.1f, "the flyer did not bank");

        Assert.True(StepUntil(() => All<Tower>().Any(t => Health(t) < 1500), 900), "no enemy hit a tower");
    }

    // Job 21
    [Fact]
    public void CombatPlaysMuzzleTrailAndExplosionEffectsWithTheirSounds()
    {
        var heard = new HashSet<string>();
        var flyer = Spawn(2, new float3(0, 15, 10), 100000);
        Player.Step();
        var trail = All<TrailVFXInstance>().Single();
        Assert.Equal(flyer, Get<TrailVFXInstance>(trail).sourceEntity);
        // The new trail has received exactly one event, Play, in its first frame.
        Assert.Equal(new[] { "Play" }, Vfx(trail).SentEvents);

        var heads = All<WeaponVFX>();
        Assert.Equal(5, heads.Length);
        Assert.True(StepUntil(() => heard.Contains("WeaponFire Near"), 300, heard), "no fire sound");
        var firing = heads.Where(h => Vfx(h).SentEvents.Contains("OnPlay")).ToArray();
        Assert.NotEmpty(firing);
        // The stored value is a boxed float, so it must equal 240f; a boxed int 240 would fail.
        Assert.All(firing, h => Assert.Equal(240f, Vfx(h).Values["FireRate"]));
        Player.Step();
        Assert.True(math.distance(Pos(trail), Pos(flyer)) < 0.5f, "the trail does not follow the flyer");

        // With 1 health the next hit kills the flyer.
        SetHealth(flyer, 1);
        Assert.True(StepUntil(() => !Em.Exists(flyer), 120, heard), "the flyer did not die");
        Assert.True(StepUntil(() => ExplosionVfx.SentEvents.Contains("OnExplode"), 5, heard), "no explosion effect");
        Assert.Equal(10f, ExplosionVfx.SentAttributes.Last()["Strength"]);
        Player.Step();
        // One more step lets the explosion's sound play before the check.
        heard.UnionWith(Playing);
        Assert.Contains("ExplosionSmall Near", heard);
        Assert.Contains("Stop", Vfx(trail).SentEvents);
        Assert.All(firing, h => Assert.Equal("OnStop", Vfx(h).SentEvents.Last()));

        // A stopped trail lingers its 1.5 s, then goes.
        Frames(80);
        Assert.True(Em.Exists(trail));
        // 80 frames is about 1.33 s and 100 frames about 1.67 s at 60 a second, bracketing the 1.5
        // s linger.
        Assert.True(StepUntil(() => !Em.Exists(trail), 20), "the trail was not cleaned up");
    }

    // Job 21: sound requests, one-shots and loops through AudioManager3D
    [Fact]
    public void SoundRequestsAndLoopingAudioEffectsPlayThroughAudioManager3D()
    {
        var ecb = new EntityCommandBuffer(Allocator.Temp);
        // Three large explosions 5 units away compete for voices; the small one, 500 away at half
        // volume, takes the far clip.
        for (int i = 0; i < 3; i++) SoundRequestAPI.OneShot(ref ecb, SoundType.ExplosionLarge, new float3(0, 0, 5));
        SoundRequestAPI.OneShot(ref ecb, SoundType.ExplosionSmall, new float3(0, 0, 500), 0.5f);
        // Playback creates the request entities in the world; the buffer must be disposed
        // afterwards.
        ecb.Playback(Em);
        ecb.Dispose();
        Player.Step();
        Assert.Empty(All<SoundRequest>());
        // At most two voices of a type a frame; a far listener gets the far clip through the low pass.
        Assert.Equal(2, Playing.Count(n => n == "ExplosionLarge Near"));
        // Single also requires that exactly one source played the far clip.
        var far = AudioManager3D.Instance.GetComponentsInChildren<AudioSource>().Single(s => s.LastPlayed?.name == "ExplosionSmall Far");
        Assert.Equal(0.5f, far.volume, 3);
        Assert.True(far.GetComponent<AudioLowPassFilter>().enabled);

        var owner = Em.CreateEntity();
        Em.AddComponentData(owner, LocalTransform.FromPosition(new float3(0, 0, 3)));
        // LocalToWorld is added with the transform so the owner can be followed.
        Em.AddComponentData(owner, new LocalToWorld());
        Em.AddComponentData(Em.CreateEntity(), new AudioEffect
        {
            type = SoundType.WeaponFire, mode = AudioEffectMode.Loop, follow = owner, offset = new float3(0, 1, 0)
        });
        Player.Step();
        Assert.Empty(All<AudioEffect>());
        // The request is consumed within one step and replaced by an instance holding a handle
        // above 0.
        Assert.True(Get<AudioEffectInstance>(All<AudioEffectInstance>().Single()).handle > 0);
        var loop = AudioManager3D.Instance.GetComponentsInChildren<AudioSource>().Single(s => s.loop);
        // The source loops, so isPlaying does not end after the clip's length.
        Assert.True(loop.isPlaying);
        Assert.Equal("WeaponFire Near", loop.clip.name);

        Em.SetComponentData(owner, LocalTransform.FromPosition(new float3(0, 0, 10)));
        Player.Step();
        // Position is the owner's position plus the offset: (0,0,10) + (0,1,0).
        Assert.Equal(new Vector3(0, 1, 10), loop.transform.position);

        Em.DestroyEntity(owner);
        Player.Step();
        Assert.Empty(All<AudioEffectInstance>());
        // Once the owner is gone the instance goes the next step; the source object must then
        // compare equal to null within 30 frames.
        Assert.True(StepUntil(() => loop == null, 30), "the stopped loop's source stays");
    }
}
