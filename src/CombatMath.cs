using Unity.Entities;
using Unity.Mathematics;

// Pure rules shared by the combat jobs: no managed data, so they run inside Burst jobs.

public static class RotationMath
{
    /// <summary>
    /// Turns toward the direction about the Y axis only, by the fraction rotationSpeed * dt of the
    /// remaining angle (capped at 1, so it never overshoots). A direction with no horizontal part
    /// keeps the current rotation.
    /// </summary>
    public static quaternion SmoothHorizontalRotateTo(quaternion current, float3 direction, float deltaTime, float rotationSpeed)
    {
        float3 flat = new float3(direction.x, 0f, direction.z);
        if (math.lengthsq(flat) < 1e-6f) return current;

        quaternion wanted = quaternion.LookRotationSafe(math.normalizesafe(flat), math.up());
        return math.slerp(current, wanted, math.saturate(rotationSpeed * deltaTime));
    }

    /// <summary>
    /// Pitches toward a body-local direction about the X axis only, at the same rate as the
    /// horizontal turn; the body's yaw takes care of the sideways part. A zero direction keeps
    /// the current rotation.
    /// </summary>
    public static quaternion SmoothVerticalRotateTo(quaternion current, float3 localDirection, float deltaTime, float rotationSpeed)
    {
        float y = localDirection.y;
        float h = math.sqrt(localDirection.x * localDirection.x + localDirection.z * localDirection.z);
        if (h * h + y * y < 1e-6f) return current;

        // Forward (0, y, h) with the up vector at right angles to it in the Y/Z plane, so the
        // result is a pure pitch even when the target is straight above.
        float3 forward = math.normalizesafe(new float3(0f, y, h));
        float3 up = new float3(0f, forward.z, -forward.y);
        quaternion wanted = quaternion.LookRotationSafe(forward, up);
        return math.slerp(current, wanted, math.saturate(rotationSpeed * deltaTime));
    }
}

public static class WeaponMath
{
    /// <summary>
    /// Inside the range ring, both bounds included.
    /// </summary>
    public static bool InRange(float distance, MinMaxRange range)
    {
        return distance >= range.min && distance <= range.max;
    }

    /// <summary>
    /// Aligned enough to fire: alignment at or above the threshold.
    /// </summary>
    public static bool InThreshold(float alignment, float threshold)
    {
        return alignment >= threshold;
    }

    /// <summary>
    /// True while the weapon cannot fire for lack of rounds. An empty magazine starts a reload;
    /// reloading counts its seconds, and once it reaches reloadTime the magazine is refilled from
    /// ammo (at most magSize) and the weapon may fire that same frame. With no ammo left the
    /// weapon stays empty. Example: mag 0, magSize 10, ammo 25, reloadTime 2 at dt 0.5: true for
    /// three frames, then mag 10, ammo 15, false.
    /// </summary>
    public static bool InReload(ref float reloading, float deltaTime, float reloadTime,
        int currentMag, int magSize, ref int ammo, ref int mag)
    {
        if (currentMag > 0) return false;
        if (ammo <= 0) return true;

        reloading += deltaTime;
        if (reloading < reloadTime) return true;

        int load = math.min(magSize, ammo);
        ammo -= load;
        mag = load;
        reloading = 0f;
        return false;
    }

    /// <summary>
    /// True while the next shot is not due. fireRate is per minute, so 600 gives 0.1 s between
    /// shots; the max(1, …) matches the weapon VFX timing. The cooldown counts down and, when it
    /// reaches zero, a shot is due and one interval is added back, keeping the overshoot so the
    /// rate does not drift; at most one shot fires per frame.
    /// </summary>
    public static bool InCooldown(ref float cooldown, float deltaTime, float fireRate)
    {
        cooldown -= deltaTime;
        if (cooldown > 0f) return true;

        cooldown = math.max(0f, cooldown + 60f / math.max(1f, fireRate));
        return false;
    }
}

public static class AccuracyMath
{
    /// <summary>
    /// Rolls a hit. The chance is the accuracy (0..1) at the minimum range, falling linearly to
    /// half of it at the maximum range; e.g. accuracy 0.8 halfway through the range gives 0.6.
    /// </summary>
    public static bool Hitting(float distance, MinMaxRange range, float accuracy, ref Random rng)
    {
        float span = range.max - range.min;
        float t = span > 0f ? math.saturate((distance - range.min) / span) : 0f;
        float chance = math.saturate(accuracy) * (1f - 0.5f * t);
        return rng.NextFloat() < chance;
    }
}

public static class DamageMath
{
    /// <summary>
    /// Damage left after armour: each armour point counts against 100, so armour 100 halves a hit
    /// and 300 quarters it. Truncated, e.g. 30 against armour 50 gives 20 (so a hit of 1 against
    /// any armour gives 0).
    /// </summary>
    public static int Calculate(Damage damage, Resistance resistance)
    {
        int armor = math.max(0, resistance.armor);
        return damage.explosive * 100 / (100 + armor);
    }

    /// <summary>
    /// Armour wears down by the damage taken, never below zero; e.g. 50 after a 20 hit is 30.
    /// </summary>
    public static void ReduceArmor(ref int armor, int damage)
    {
        armor = math.max(0, armor - damage);
    }

    /// <summary>
    /// Linear falloff: full damage at the centre, none at the radius; truncated, e.g. 40 at
    /// distance 20 of radius 80 gives 30.
    /// </summary>
    public static int ExplosiveFalloff(int damage, float distance, float radius)
    {
        if (radius <= 0f) return damage;
        return (int)(damage * (1f - math.saturate(distance / radius)));
    }
}

public static class ExplosionCreator
{
    /// <summary>
    /// Records an explosion entity with Alive, which ExplosionSystem consumes on
    /// its next update.
    /// </summary>
    public static void CreateParallel(EntityCommandBuffer.ParallelWriter ecb, int sortKey, float3 position, float strength)
    {
        Entity e = ecb.CreateEntity(sortKey);
        ecb.AddComponent(sortKey, e, new Explosion { position = position, strength = strength });
        ecb.AddComponent(sortKey, e, new Alive());
    }
}
