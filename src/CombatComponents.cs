using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

// ---------- Tags ----------

/// <summary>
/// Marks an attacker; enemies are grid-indexed, sorted, targeted by units and moved by the enemy
/// movement systems.
/// </summary>
public struct Enemy : IComponentData { }

/// <summary>
/// Present while an entity takes part in combat. Removing it is how an entity dies: cleanup then
/// destroys combat entities and explosions that lack it.
/// </summary>
public struct Alive : IComponentData { }

/// <summary>
/// Marks a defender (soldier or tower) that enemies target and that shoots at enemies.
/// </summary>
public struct Unit : IComponentData { }

/// <summary>
/// A unit that only turns in place (body on Y, head on X).
/// </summary>
public struct Tower : IComponentData { }

/// <summary>
/// An enemy that floats at a height above the ground; moved by EnemyAirMovementSystem.
/// </summary>
public struct Hover : IComponentData { }

/// <summary>
/// An enemy that flies freely toward its target; moved by EnemyAirMovementSystem.
/// </summary>
public struct Flying : IComponentData { }

/// <summary>
/// A box inside which an enemy damages the base by its explosive damage and dies.
/// </summary>
public struct BaseDamageTrigger : IComponentData { }

/// <summary>
/// The singleton entity holding the VisualEffect that plays every explosion.
/// </summary>
public struct GlobalExplosionVFX : IComponentData { }

// ---------- Combat data ----------

/// <summary>
/// A closed range: both bounds count as inside.
/// </summary>
public struct MinMaxRange
{
    public float min;
    public float max;
}

public struct CombatStats
{
    /// <summary>
    /// An int so several attackers can lower it with Interlocked.Add in parallel jobs.
    /// </summary>
    public int health;
    public float speed;       // horizontal move speed (units/s)
    public float climbSpeed;  // vertical speed on ladders and for air altitude changes
    public MinMaxRange range; // weapon range ring
}

public struct Resistance
{
    /// <summary>
    /// Lowers incoming damage (see DamageMath.Calculate) and wears down with every hit taken.
    /// </summary>
    public int armor;
}

public struct Damage
{
    public int explosive;
}

/// <summary>
/// Shared state of every unit and enemy: stats, armour, pose and how well it faces its target.
/// </summary>
public struct CombatEntity : IComponentData
{
    public CombatStats stats;
    public Resistance resistance;

    public float3 position;
    public quaternion rotation;      // transform rotation of the entity itself
    public quaternion bodyRotation;  // world rotation of the body (yaw)
    public quaternion headRotation;  // head rotation relative to the body (pitch)

    /// <summary>
    /// 0..1: 1 when facing the target, 0.5 side on, 0 facing away; weapons fire from their
    /// threshold up.
    /// </summary>
    public float alignment;
    public float rotationSpeed;
    public float velocityY;

    /// <summary>
    /// On death the entity leaves an explosion of its weapon's explosive damage.
    /// </summary>
    public bool explodeOnDestroy;
    /// <summary>
    /// Kill and scavenge points given on death.
    /// </summary>
    public int score;
}

public struct EntityWeapon : IComponentData
{
    public Damage damage;
    /// <summary>
    /// Hit chance at the near edge of the range (0..1); see AccuracyMath.Hitting.
    /// </summary>
    public float accuracy;
    public float fireRate;    // shots per minute
    public float cooldown;    // seconds until the next shot
    public float threshold;   // minimum alignment to fire

    public int mag;           // rounds in the magazine
    public int magSize;
    public int ammo;          // reserve rounds
    public float reloadTime;  // seconds
    public float reloading;   // seconds spent in the running reload, 0 when none runs

    /// <summary>
    /// Set each frame the weapon is in range, aligned and loaded; read by the weapon VFX.
    /// </summary>
    public bool attacking;
}

public struct EntityTracking : IComponentData
{
    public Entity target;
    public float3 targetPosition;
    public float distance;

    public float lastRetargetTime;  // seconds since the last retarget attempt
    public float retargetCooldown;
    public float ForceRetargetChance; // 0..1 chance to drop an out-of-range target after the cooldown

    /// <summary>
    /// Up to 5 nearby enemies found by the last grid search, tried before searching again.
    /// </summary>
    public FixedList64Bytes<Entity> candidateTargets;
    public Entity sourceEntity;
}

/// <summary>
/// Rig part that takes the head rotation of its Parent's CombatEntity.
/// </summary>
public struct EntityHead : IComponentData
{
    public Entity Parent;
}

/// <summary>
/// Rig part that takes the body rotation of its Parent's CombatEntity.
/// </summary>
public struct EntityBody : IComponentData
{
    public Entity Parent;
}

/// <summary>
/// The defended base (a singleton); enemies and explosions lower its health.
/// </summary>
public struct Base : IComponentData
{
    public int health;
}

/// <summary>
/// A point of the base that enemies walk to and that sorting measures distance from.
/// </summary>
public struct BaseTargetPoint : IComponentData
{
    public float3 Position;
}

/// <summary>
/// An explosion lives for one frame while it carries Alive: ExplosionSystem merges, plays and
/// applies it, then the cleanup destroys it.
/// </summary>
public struct Explosion : IComponentData
{
    public float3 position;
    /// <summary>
    /// Damage at the centre; the blast radius is twice this.
    /// </summary>
    public float strength;
    public int type;
}

public struct KillScoreEvent : IComponentData
{
    public int value;
}

public struct ScavengeScoreEvent : IComponentData
{
    public int value;
}
