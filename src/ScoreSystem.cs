/*
 * Turns short-lived score event entities into running totals. On each update it adds up the value
 * of every KillScoreEvent and ScavengeScoreEvent entity, credits each sum to its own category and
 * to the global total, then destroys those events so none is counted twice. AddKillScore and
 * AddScavengeScore can also be called directly, and UI code can read the totals through the
 * getters.
 */
using UnityEngine;
using Unity.Entities;
using TMPro;

[UpdateInGroup(typeof(SimulationSystemGroup))]
public partial class ScoreSystem : SystemBase
{
    /// <summary>
    /// Stays equal to killScore plus scavengeScore as long as only the Add methods and Reset change
    /// these fields.
    /// </summary>
    public int globalScore;
    public int killScore;
    public int scavengeScore;

    private EntityQuery _killQuery;
    private EntityQuery _scavQuery;

    protected override void OnCreate()
    {
        globalScore = 0;
        killScore = 0;
        scavengeScore = 0;
        // Query per processare gli eventi di scoring inviati da altri sistemi (DeathSystem, ScavengeSystem)
        _killQuery = GetEntityQuery(ComponentType.ReadOnly<KillScoreEvent>());
        _scavQuery = GetEntityQuery(ComponentType.ReadOnly<ScavengeScoreEvent>());
    }

    protected override void OnUpdate()
    {
        // --- KILL SCORE EVENTS ---
        if (!_killQuery.IsEmptyIgnoreFilter)
        {
            var events = _killQuery.ToComponentDataArray<KillScoreEvent>(Unity.Collections.Allocator.Temp);
            int points = 0;
            for (int i = 0; i < events.Length; i++)
                points += events[i].value;

            // A net sum of zero adds nothing. For example, events of +5 and -5 cancel out, but
            // both events are still destroyed below.
            if (points != 0)
                AddKillScore(points);

            // Distruggi gli eventi processati
            var ecb = new EntityCommandBuffer(Unity.Collections.Allocator.Temp);
            // The entities come from the same query as the values, so every event that was summed
            // is destroyed. Playing back right away means the next update no longer sees them.
            var entities = _killQuery.ToEntityArray(Unity.Collections.Allocator.Temp);
            for (int i = 0; i < entities.Length; i++)
                ecb.DestroyEntity(entities[i]);
            ecb.Playback(EntityManager);
            ecb.Dispose();
            events.Dispose();
            entities.Dispose();
        }

        // --- SCAVENGE SCORE EVENTS ---
        if (!_scavQuery.IsEmptyIgnoreFilter)
        {
            var events = _scavQuery.ToComponentDataArray<ScavengeScoreEvent>(Unity.Collections.Allocator.Temp);
            int points = 0;
            for (int i = 0; i < events.Length; i++)
                points += events[i].value;

            if (points != 0)
                AddScavengeScore(points);

            // Distruggi gli eventi processati
            var ecb = new EntityCommandBuffer(Unity.Collections.Allocator.Temp);
            var entities = _scavQuery.ToEntityArray(Unity.Collections.Allocator.Temp);
            for (int i = 0; i < entities.Length; i++)
                ecb.DestroyEntity(entities[i]);
            ecb.Playback(EntityManager);
            ecb.Dispose();
            events.Dispose();
            entities.Dispose();
        }
    }

    public void AddKillScore(int value)
    {
        killScore += value;
        globalScore += value;
    }

    public void AddScavengeScore(int value)
    {
        scavengeScore += value;
        globalScore += value;
    }

    public int GetGlobalScore() => globalScore;
    public int GetKillScore() => killScore;
    public int GetScavengeScore() => scavengeScore;

    /// <summary>
    /// Clears only the totals. Events still waiting in the queries are counted on the next update.
    /// </summary>
    public void Reset()
    {
        globalScore = 0;
        killScore = 0;
        scavengeScore = 0;
    }
}
