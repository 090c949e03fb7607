using Unity.Entities;
using Unity.Mathematics;

/// <summary>
/// Marks spawn points enemies may come from.
/// </summary>
public struct EnemySpawnTag : IComponentData { }

/// <summary>
/// Marks the entity holding the EnemyTypeEntry buffer.
/// </summary>
public struct EnemyCatalogTag : IComponentData { }

public struct SpawnPoint : IComponentData
{
    public float3 Position;
    public float Radius;
    public float HoverOffsetY;   // added to Position.y for hover enemies
    public float FlyingOffsetY;  // added to Position.y for flying enemies
    /// <summary>
    /// The director uses the first point of each lane.
    /// </summary>
    public ushort LaneId;
}

/// <summary>
/// One enemy type of the catalog, filled from an EnemyEntry.
/// </summary>
public struct EnemyTypeEntry : IBufferElementData
{
    public Entity Prefab;
    public int Weight;     // relative draw weight
    public int ThreatMin;  // allowed from this threat level on
    public int GroupMin;
    public int GroupMax;   // inclusive
    public int Cost;       // budget points per unit
}

/// <summary>
/// Singleton threat level; rises each day.
/// </summary>
public struct ThreatLevel : IComponentData
{
    public int value;
}

/// <summary>
/// Singleton cap on how many enemies are spawned per frame.
/// </summary>
public struct SpawnSaturation : IComponentData
{
    public int perFrame;
}

/// <summary>
/// Spawns Count enemies at once inside Radius around Center; the request is consumed.
/// </summary>
public struct SpawnRequest : IComponentData
{
    public Entity Prefab;
    public int Count;
    public float3 Center;
    public float Radius;
    public float HoverOffsetY;
    public float FlyingOffsetY;
}

/// <summary>
/// Spawns Remaining enemies at Rate per second; destroyed when none remain.
/// </summary>
public struct SpawnStreamRequest : IComponentData
{
    public Entity Prefab;
    public int Remaining;
    public float3 Center;
    public float Radius;
    public float Rate;
    public float Cooldown;  // seconds until the next spawn
    public float HoverOffsetY;
    public float FlyingOffsetY;
}

/// <summary>
/// Keeps spawnCount units of prefab around position; spawned counts those made so far.
/// </summary>
public struct UnitSpawner : IComponentData
{
    public Entity prefab;
    public int spawnCount;
    public int spawned;
    public float3 position;
    public quaternion rotation;
    public float radius;
}
