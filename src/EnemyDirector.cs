using UnityEngine;
using Unity.Entities;
using Unity.Collections;
using Unity.Mathematics;
using System.Collections.Generic;
using System;

/// <summary>
/// Zeitgesteuerter Wellenplaner + Sättigungs-/Streaming-Pipeline.
/// Plant Wellen anhand von Tageszeit statt Timer.
/// </summary>
public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;

    [Header("Refs")]
    [SerializeField] private TimeManager timeManager;

    [Header("Wave Scheduling")]
    [SerializeField, Tooltip("Erste Welle (Stunde 0..24)")] private float firstWaveHour = 1f;
    [SerializeField, Tooltip("Ab diesem Tag (inkl.) dürfen überhaupt Wellen starten (0 = ab Tag 0)")] private int firstWaveDay = 0;
    [SerializeField, Tooltip("Stunden zwischen Wellen")] private float waveIntervalHours = 3f;
    [SerializeField, Tooltip("Max Wellen pro Tag (0=unbegrenzt)")] private int maxWavesPerDay = 0;

    [Header("Threat/Budget")]
    [SerializeField] private int startThreat = 0;
    [SerializeField] private int threatPerDay = 1;
    [SerializeField, Tooltip("Basisbudget je Welle (Punkte)")] private int baseBudget = 6;
    [SerializeField, Tooltip("Budget-PUNKTE pro Threat-Punkt (z.B. 1.25 = +1.25 Punkte je 1 Threat)")]
    private float budgetPerThreat = 1.25f;

    [Header("Streaming")]
    [SerializeField, Tooltip("Ab dieser Gruppengröße als Stream (stückbasiert)")] private int streamThreshold = 5;
    [SerializeField, Tooltip("Standard-Rate (Einheiten/Sek)")] private float defaultStreamRate = 2f;

    [Header("Sättigung")]
    [SerializeField, Tooltip("Max Spawns pro Frame (0=unbegrenzt)")] private int saturationPerFrame = 150;

    private EntityManager em;
    private EntityQuery enemySpawnPointsQuery;
    private EntityQuery activeEnemiesQ;
    private EntityQuery streamReqQ;
    private EntityQuery burstReqQ;

    private Entity catalogEntity = Entity.Null;

    private float nextWaveTime;
    private int wavesSpawnedToday;

    void Awake()
    {
        instance = this;
        if (!timeManager) timeManager = TimeManager.instance;
        em = World.DefaultGameObjectInjectionWorld.EntityManager;

        // Singletons sicherstellen
        EnsureSingleton(new ThreatLevel { value = startThreat });
        if (saturationPerFrame > 0)
            EnsureSingleton(new SpawnSaturation{ perFrame = saturationPerFrame });

        // Queries
        enemySpawnPointsQuery = em.CreateEntityQuery(ComponentType.ReadOnly<SpawnPoint>(), ComponentType.ReadOnly<EnemySpawnTag>());
        activeEnemiesQ = em.CreateEntityQuery(ComponentType.ReadOnly<Enemy>());
        streamReqQ = em.CreateEntityQuery(ComponentType.ReadOnly<SpawnStreamRequest>());
        burstReqQ = em.CreateEntityQuery(ComponentType.ReadOnly<SpawnRequest>());

        // Wellenplan init
        nextWaveTime = firstWaveHour;
        wavesSpawnedToday = 0;

        if (timeManager != null) timeManager.OnNewDay += OnNewDay;
    }

    void OnDestroy()
    {
        if (timeManager != null) timeManager.OnNewDay -= OnNewDay;
    }

    void Update()
    {
        // The catalog may be baked after Awake, so it is looked up each frame until found.
        if (catalogEntity == Entity.Null) TryResolveCatalog();
        if (timeManager == null) return;

        // === Wave Scheduling ===
        if (timeManager.currentDay < firstWaveDay) return;

        // Waves are keyed to time of day, not a timer, so a wave fires once the clock passes
        // nextWaveTime.
        if (timeManager.timeOfDay >= nextWaveTime)
        {
            // A skipped wave past the daily cap still advances nextWaveTime, so the schedule keeps
            // moving.
            if (maxWavesPerDay == 0 || wavesSpawnedToday < maxWavesPerDay)
            {
                TryTriggerWave();
                wavesSpawnedToday++;
            }

            // Past the day's last slot (e.g. 22 + 3 = 25) no wave is due until OnNewDay restarts
            // the schedule at firstWaveHour.
            nextWaveTime += waveIntervalHours;
        }
    }

    /// <summary>
    /// Runs on each day change: threat rises by threatPerDay and the schedule restarts at
    /// firstWaveHour with a fresh per-day count.
    /// </summary>
    private void OnNewDay()
    {
        // Threat erhöhen
        var e = GetSingletonEntity<ThreatLevel>();
        var t = em.GetComponentData<ThreatLevel>(e);
        t.value += threatPerDay;
        em.SetComponentData(e, t);

        wavesSpawnedToday = 0;
        nextWaveTime = firstWaveHour;
    }

    private void TryResolveCatalog()
    {
        using var q = em.CreateEntityQuery(ComponentType.ReadOnly<EnemyCatalogTag>());
        var arr = q.ToEntityArray(Allocator.Temp);
        if (arr.Length == 0) return;

        var e = arr[0];
        if (!em.HasBuffer<EnemyTypeEntry>(e)) return; // braucht Buffer
        catalogEntity = e;
    }

    /// <summary>
    /// Plans one wave: spends a points budget on weighted picks of enemy types and turns each pick
    /// into a burst or stream request at a lane spawn point.
    /// </summary>
    private void TryTriggerWave()
    {
        if (catalogEntity == Entity.Null || !em.Exists(catalogEntity)) return;
        if (!em.HasBuffer<EnemyTypeEntry>(catalogEntity))
        {
            // Kein Katalog-Buffer → keine variable Spawnerei
            return;
        }

        // --- Vorbereitungen
        if (enemySpawnPointsQuery.CalculateEntityCount() == 0)
        {
            // keine Spawnpunkte → nichts zu tun
            return;
        }

        var entries = em.GetBuffer<EnemyTypeEntry>(catalogEntity);
        if (entries.Length == 0)
        {
            // leere Konfiguration → keine Spawns
            return;
        }

        var entryList = new List<EnemyTypeEntry>(entries.Length);
        for (int i = 0; i < entries.Length; i++) entryList.Add(entries[i]);

        var spawnPoints = enemySpawnPointsQuery.ToComponentDataArray<SpawnPoint>(Allocator.Temp);
        if (spawnPoints.Length == 0)
        {
            spawnPoints.Dispose();
            return;
        }

        int threat = em.GetComponentData<ThreatLevel>(GetSingletonEntity<ThreatLevel>()).value;

        // Budget-PUNKTE in int
        int budgetPts = Mathf.RoundToInt(baseBudget + budgetPerThreat * threat);
        if (budgetPts <= 0)
        {
            spawnPoints.Dispose();
            return;
        }

        // Filter erlaubter/verfügbarer Einträge
        // - cost = Punkte pro Einheit
        // - groupSize = ganze Anzahl
        // Beides wird unten als int verwendet.
        var allowed = new List<EnemyTypeEntry>(entryList.Count);
        int totalWeight = 0;
        // Types below their ThreatMin are left out; weights are clamped to at least 1 so zero
        // weights still sit in the draw.
        for (int i = 0; i < entryList.Count; i++)
        {
            var e = entryList[i];
            if (threat < e.ThreatMin) continue;
            allowed.Add(e);
            totalWeight += Mathf.Max(1, e.Weight);
        }
        if (allowed.Count == 0)
        {
            spawnPoints.Dispose();
            return;
        }

        // Spawnpunkt-Reihenfolge nach Lane
        var order = BuildLaneOrder(spawnPoints);

        // PRNG
        var rnd = new Unity.Mathematics.Random((uint)DateTime.UtcNow.Ticks);

        int spawnIndex = 0;
        // The loop ends when the budget is spent or no type fits, because each pass either spends
        // at least one unit or removes a type.
        while (budgetPts > 0 && allowed.Count > 0)
        {
            // 1) Eintrag per Gewicht ziehen
            int pick = rnd.NextInt(1, totalWeight + 1);
            EnemyTypeEntry chosen = default;
            int cum = 0;
            int chosenIdx = -1;
            for (int i = 0; i < allowed.Count; i++)
            {
                cum += Mathf.Max(1, allowed[i].Weight);
                if (pick <= cum) { chosen = allowed[i]; chosenIdx = i; break; }
            }

            // 2) Stückkosten bestimmen (Kosten in PUNKTEN pro Einheit – mind. 1)
            int unitCost = Mathf.Max(1, chosen.Cost);

            // 2.5) Passt mindestens 1 Einheit ins verbleibende Budget?
            int maxAffordable = budgetPts / unitCost;
            if (maxAffordable <= 0)
            {
                // Budget zu klein → Typ für diese Runde nicht mehr durchführbar
                totalWeight -= Mathf.Max(1, allowed[chosenIdx].Weight);
                allowed.RemoveAt(chosenIdx);
                continue;
            }

            // 3) Gruppengröße ziehen (>= 1): erst zuziehen, dann ans Budget anpassen
            int drawn = rnd.NextInt(chosen.GroupMin, chosen.GroupMax + 1);
            // The drawn group is cut to what the budget allows; e.g. 10 points at cost 3 caps a
            // group of 5 at 3.
            int toSpawn = Mathf.Min(drawn, maxAffordable);

            // 4) Spawnpunkt (Round-Robin)
            var sp = order[spawnIndex % order.Count];
            spawnIndex++;

            // 5) Anfrage erzeugen – abhängig von Threshold
            bool useStream = (toSpawn >= streamThreshold) && defaultStreamRate > 0f;
            if (useStream)
            {
                var rqe = em.CreateEntity(typeof(SpawnStreamRequest));
                em.SetComponentData(rqe, new SpawnStreamRequest {
                    Prefab = chosen.Prefab,
                    Remaining = toSpawn,
                    Center = sp.Position,
                    Radius = sp.Radius,
                    Rate = defaultStreamRate,
                    Cooldown = 0f,
                    HoverOffsetY = sp.HoverOffsetY,
                    FlyingOffsetY = sp.FlyingOffsetY,
                });
            }
            else
            {
                var rqe = em.CreateEntity(typeof(SpawnRequest));
                em.SetComponentData(rqe, new SpawnRequest {
                    Prefab = chosen.Prefab,
                    Count = toSpawn,
                    Center = sp.Position,
                    Radius = sp.Radius,
                    HoverOffsetY = sp.HoverOffsetY,
                    FlyingOffsetY = sp.FlyingOffsetY,
                });
            }

            // 6) Budget in Punkten abziehen
            int cost = toSpawn * unitCost;
            budgetPts -= cost;

            // Guard: wenn zu klein für 1 Einheit, Typ dieses Budgets entfernen
            if (budgetPts < unitCost && chosenIdx >= 0 && chosenIdx < allowed.Count)
            {
                totalWeight -= Mathf.Max(1, allowed[chosenIdx].Weight);
                allowed.RemoveAt(chosenIdx);
            }
        }

        spawnPoints.Dispose();
    }

    /// <summary>
    /// Keeps only the first spawn point of each lane, so one point stands in for the whole lane.
    /// </summary>
    private List<SpawnPoint> BuildLaneOrder(NativeArray<SpawnPoint> pts)
    {
        // Je Lane der erste Punkt
        var byLane = new Dictionary<ushort, List<SpawnPoint>>();
        for (int i = 0; i < pts.Length; i++)
        {
            var p = pts[i];
            if (!byLane.TryGetValue(p.LaneId, out var list)) byLane[p.LaneId] = list = new List<SpawnPoint>();
            list.Add(p);
        }

        var result = new List<SpawnPoint>();
        foreach (var kv in byLane)
        {
            var list = kv.Value;
            if (list.Count > 0) result.Add(list[0]);
        }
        // Fallback so the result is never empty when points exist.
        if (result.Count == 0) result.Add(pts[0]);
        return result;
    }

    // ---------- ECS Singleton Helpers ----------
    private void EnsureSingleton<T>(T data) where T : unmanaged, IComponentData
    {
        var q = em.CreateEntityQuery(ComponentType.ReadOnly<T>());
        if (q.CalculateEntityCount() == 0)
            em.CreateEntity(typeof(T));

        var e = GetSingletonEntity<T>();
        em.SetComponentData(e, data);
        q.Dispose();
    }

    /// <summary>
    /// Returns Entity.Null when no entity has the component.
    /// </summary>
    private Entity GetSingletonEntity<T>() where T : unmanaged, IComponentData
    {
        using var q = em.CreateEntityQuery(ComponentType.ReadOnly<T>());
        var arr = q.ToEntityArray(Allocator.Temp);
        Entity e = arr.Length > 0 ? arr[0] : Entity.Null;
        arr.Dispose();
        return e;
    }

    // ---------- Debug / Live-tuning ----------
    public void AddToBaseBudget(int delta) => baseBudget = Mathf.Max(0, baseBudget + delta);
    public void SetBaseBudget(int value) => baseBudget = Mathf.Max(0, value);

    // --- Inspektor-/Debug-Helfer für Header ---

    /// <summary> Stunde, in der die nächste Welle geplant ist; nach dem letzten Slot des Tages 24 oder
    /// mehr (z. B. 22 + 3 = 25), also heute keine mehr, bis OnNewDay sie auf firstWaveHour setzt. </summary>
    public float NextWaveHour => nextWaveTime;

    /// <summary> Anzahl der heute bereits gestarteten Wellen. </summary>
    public int WavesToday => wavesSpawnedToday;

    /// <summary>
    /// True, wenn für den heutigen Tag noch mindestens eine weitere Welle ansteht.
    /// Arbeitet mit dem bestehenden Schedule (nextWaveTime + waveIntervalHours), berücksichtigt firstWaveDay und maxWavesPerDay.
    /// remainingWaves: wie viele sind heute noch erwartet; nextWaveHour: nächste Welle-Uhrzeit (falls >= 0).
    /// </summary>
    public bool HasMoreWavesToday(out int remainingWaves, out float nextWaveHour)
    {
        remainingWaves = 0;
        nextWaveHour = -1f;

        if (timeManager == null) return false;
        if (timeManager.currentDay < firstWaveDay) return false;

        float now = timeManager.timeOfDay; // 0..24
        float intervalH = waveIntervalHours;
        if (intervalH <= 0f) return false;

        // Wir simulieren die heutigen Wellenzeiten ab nextWaveTime bis Tagesende (24.0) und zählen sie.
        float scheduled = nextWaveTime;

        // Falls unsere nächste geplante Welle schon vorbei ist, schiebe sie hoch in den heutigen "future slice"
        while (scheduled <= now) scheduled += intervalH;

        int count = 0;
        float cursor = scheduled;

        // Obergrenzen: maxWavesPerDay (0 = unbegrenzt) und noch nicht verbrauchte Anzahl
        int alreadySpentToday = wavesSpawnedToday;
        // Stops at midnight or when the waves already spawned plus counted ones reach the daily
        // cap.
        while (cursor < 24f && (maxWavesPerDay == 0 || (alreadySpentToday + count) < maxWavesPerDay))
        {
            if (count == 0) nextWaveHour = cursor;
            count++;
            cursor += intervalH;
        }

        remainingWaves = count;
        return count > 0;
    }

    /// <summary>Anzahl aktuell aktiver Gegner-Entities (Component Enemy).</summary>
    public int GetActiveEnemyCount()
    {
        return activeEnemiesQ.CalculateEntityCount();
    }

    /// <summary>
    /// Summe der noch AUSSTEHENDEN Spawns (buffered Requests + Rest von laufenden Streams).
    /// Burst wird als "sofort" gezählt.
    /// </summary>
    public int GetPendingSpawnCount()
    {
        int pending = 0;

        if (streamReqQ.CalculateEntityCount() > 0)
        {
            var arr = streamReqQ.ToComponentDataArray<SpawnStreamRequest>(Allocator.Temp);
            for (int i = 0; i < arr.Length; i++) pending += math.max(0, arr[i].Remaining);
            arr.Dispose();
        }
        if (burstReqQ.CalculateEntityCount() > 0)
        {
            var arr = burstReqQ.ToComponentDataArray<SpawnRequest>(Allocator.Temp);
            for (int i = 0; i < arr.Length; i++) pending += math.max(0, arr[i].Count);
            arr.Dispose();
        }

        return pending;
    }

    /// <summary>Gesamtzahl aktuell laufender/ausstehender Spawns.</summary>
    public int GetEnemiesUnderwayTotal()
    {
        return GetActiveEnemyCount() + GetPendingSpawnCount();
    }

    /// <summary>
    /// Same formula as the wave planner but floored at 0.
    /// </summary>
    private int ComputeWaveBudget(int threat)
    {
        return Mathf.Max(0, Mathf.RoundToInt(baseBudget + threat * budgetPerThreat));
    }

    /// <summary>
    /// Counts wave slots from firstWaveHour to 24; e.g. hour 1 every 3 hours gives
    /// 1,4,7,10,13,16,19,22 = 8 waves.
    /// </summary>
    private int CountWavesScheduledPerDay()
    {
        if (waveIntervalHours <= 0f) return 0;
        int count = 0;
        float cursor = firstWaveHour;
        while (cursor < 24f && (maxWavesPerDay == 0 || count < maxWavesPerDay))
        {
            count++;
            cursor += waveIntervalHours;
        }
        return count;
    }

    /// <summary>Geplantes Tages-Budget = Wellenzahl × Budget pro Welle (sofort, auch 0 wenn noch nicht gestartet).</summary>
    public int GetDayTotalBudget()
    {
        if (timeManager != null && timeManager.currentDay < firstWaveDay) return 0;
        var e = GetSingletonEntity<ThreatLevel>();
        int threat = e == Entity.Null ? 0 : em.GetComponentData<ThreatLevel>(e).value;
        int waves = CountWavesScheduledPerDay();
        return waves * ComputeWaveBudget(threat);
    }

    /// <summary>Verbleibendes Tages-Budget = noch nicht gespawnte restliche Wellen × Budget pro Welle.</summary>
    public int GetDayRemainingBudget()
    {
        if (timeManager != null && timeManager.currentDay < firstWaveDay) return 0;
        var e = GetSingletonEntity<ThreatLevel>();
        int threat = e == Entity.Null ? 0 : em.GetComponentData<ThreatLevel>(e).value;
        int waves = CountWavesScheduledPerDay();
        int remaining = Mathf.Max(0, waves - wavesSpawnedToday);
        return remaining * ComputeWaveBudget(threat);
    }

    /// <summary>
    /// Synchronisiert den Director nach einem Levelwechsel.
    /// Räumt alte Gegner, schwebende Spawn-Requests und den Katalog-Cache auf.
    /// </summary>
    public void SyncLevelLoaded()
    {
        ResetDirector(resetThreatLevel: false);
        Debug.Log("[EnemyDirector] SyncLevelLoaded: Levelwechsel synchronisiert (Soft Reset ausgeführt).");
    }

    /// <summary>
    /// Harter Reset: zerstört alle aktiven Gegner und ausstehenden Spawn-Requests,
    /// entfernt den Katalog-Cache und plant Wellen neu.
    /// </summary>
    public void ResetDirector(bool resetThreatLevel = false)
    {
        // 1. Alle lebenden Gegner löschen
        if (!activeEnemiesQ.IsEmptyIgnoreFilter)
            em.DestroyEntity(activeEnemiesQ);

        // 2. Alle schwebenden Spawn-Requests löschen
        if (!streamReqQ.IsEmptyIgnoreFilter)
            em.DestroyEntity(streamReqQ);
        if (!burstReqQ.IsEmptyIgnoreFilter)
            em.DestroyEntity(burstReqQ);

        // 3. Katalog-Cache löschen, damit er neu aufgelöst wird
        catalogEntity = Entity.Null;

        // 4. Wellen-Zähler und Zeitgeber resetten
        wavesSpawnedToday = 0;
        nextWaveTime = firstWaveHour;

        // 5. Optional: Threat-Level zurücksetzen
        if (resetThreatLevel)
        {
            EnsureSingleton(new ThreatLevel { value = startThreat });
        }

        Debug.Log($"[EnemyDirector] ResetDirector: enemies & spawn pipeline cleared, waves rescheduled (resetThreatLevel={resetThreatLevel}).");
    }

    public void SetFirstHour(int value)
    {
        firstWaveHour = value;
    }
    public void SetFirstDay(int value)
    {
        firstWaveDay = value;
    }
}
