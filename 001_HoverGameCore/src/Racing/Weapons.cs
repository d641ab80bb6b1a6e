using System.Numerics;

namespace HoverGame.Core.Racing;

/// <summary>
/// A hit recorded by a weapon-fire resolver: the victim, the impulse to
/// apply and the damage dealt.
/// </summary>
public readonly record struct WeaponHit(int VictimId, Vector3 Impulse, float Damage);

/// <summary>
/// A persistent battlefield hazard the racing loop spawns and ticks. The
/// spawn template carries the runtime parameters of the hazard.
/// </summary>
public readonly record struct HazardSpawn(
    HazardKind Kind,
    Vector3 Position,
    float Radius,
    float Strength,
    float Lifetime);

/// <summary>
/// A projectile the loop spawns into the world.
/// </summary>
public readonly record struct ProjectileSpawn(
    Vector3 Position,
    Vector3 Velocity,
    float Radius,
    float Impulse,
    float Damage,
    float Lifetime,
    float TurnRate = 0f,
    float BlastRadius = 0f);
