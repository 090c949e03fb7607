using Unity.Entities;
using Unity.Mathematics;

/// <summary>
/// 3D sound types; each is played from the SoundObject asset of that type.
/// </summary>
public enum SoundType
{
    None,
    ExplosionSmall,
    ExplosionLarge,
    WeaponFire
}

/// <summary>
/// A one-shot sound at a position, made by SoundRequestAPI; AudioManager3D plays and destroys it.
/// </summary>
public struct SoundRequest : IComponentData
{
    public SoundType type;
    public float3 position;
    public float volume;
    public float pitch;
}

/// <summary>
/// Kind of trail; one template per kind.
/// </summary>
public enum TrailType : byte
{
    Bullet,
    Missile,
    Rocket
}

/// <summary>
/// Put on a moving entity to start its trail of that type.
/// </summary>
public struct TrailPlayRequest : IComponentData
{
    public TrailType type;
}

/// <summary>
/// Put on a moving entity to stop its trail of that type.
/// </summary>
public struct TrailStopRequest : IComponentData
{
    public TrailType type;
}

/// <summary>
/// The VFX prefab a trail type instantiates, and how long a stopped trail lingers.
/// </summary>
public struct TrailVFXTemplate : IComponentData
{
    public TrailType type;
    public Entity prefab;
    public float persistSeconds;
}

/// <summary>
/// A trail following sourceEntity; destroyed persistSeconds after it stopped.
/// </summary>
public struct TrailVFXInstance : IComponentData
{
    public Entity sourceEntity;
    public TrailType type;
    public float persistSeconds;
    public double stopStartTime;  // elapsed time of the stop, 0 while none
    public bool playing;
}

public enum WeaponVFXMode
{
    Continuous,    // OnPlay / OnStop, plus the fire sound by fire rate
    EventTrigger,  // one Firing pulse per shot interval
    Flame          // Flame / OnStop
}

/// <summary>
/// Weapon effect under a parent that holds the EntityWeapon driving it.
/// </summary>
public struct WeaponVFX : IComponentData
{
    public WeaponVFXMode mode;
    public SoundType fireSfxType;
    public bool isPlaying;
    public float cooldown;  // seconds since the last pulse or sound
}
