using Unity.Entities;
using Unity.Mathematics;

// Box tags: a Box entity may carry several, and is then resolved against each list.
/// <summary>
/// Blocks movement on XZ and from above or below.
/// </summary>
public struct Obstacle : IComponentData { }

/// <summary>
/// Walkable surface; bodies stand on its top face.
/// </summary>
public struct Ground : IComponentData { }

/// <summary>
/// Ladder volume; a blocked enemy inside its footprint climbs in its direction.
/// </summary>
public struct Climb : IComponentData { }

/// <summary>
/// Oriented box collider. inverseRotation must be kept equal to math.inverse(rotation).
/// </summary>
public struct Box : IComponentData
{
    public float3 position;
    public quaternion rotation;
    public quaternion inverseRotation;
    public float3 halfExtents;
    /// <summary>
    /// Facing used by ladders (Climb boxes).
    /// </summary>
    public float3 direction;
}

/// <summary>
/// Sphere collider snapshot, kept on the enemy's position each frame.
/// </summary>
public struct Sphere : IComponentData
{
    public float3 position;
}

/// <summary>
/// Steering settings of a hovering or flying enemy.
/// </summary>
public struct AirMotion : IComponentData
{
    public float groundY;              // terrain height under the body
    public float agl;                  // preferred height above ground
    public float maxAGL;               // cap on agl
    public float altitudeDamping;      // 0..1, 1 removes the height correction
    public float altitudeBias;         // flying: how far the aim point follows the height error
    public float turnResponsiveness;   // scales the turn rate (at least 0.1)
    public float bankAmount;           // flying: 0..1 share of the 35° roll

    public bool directAttack;          // hover: dive straight at the target
    public float directAttackDistance; // <= 0: any distance

    public bool holdTargetMinHeight;   // flying: never sink below the target's height
    public float holdTargetDistance;   // <= 0: at any distance
}

/// <summary>
/// Singleton with the world's gravity and fall limits.
/// </summary>
public struct PhysicsSettings : IComponentData
{
    public float acceleration;  // gravity, positive downward
    public float maxFallSpeed;
    public float groundSnap;    // air bodies closer than this to their floor snap onto it
    public float footOffset;    // feet sit this far below the stored position
    public float downBorder;    // below this height an entity loses Alive
}
