/*
 * Immutable shot state; each time step yields a moved copy with less remaining lifetime.
 */
using System.Numerics;

namespace HoverGame.Core.Racing;

/// <summary>A live shot.</summary>
public readonly record struct Projectile(
    int Id,
    int OwnerId,
    Vector3 Position,
    Vector3 Velocity,
    float Radius,
    float Impulse,
    float Damage,
    float Remaining,
    float TurnRate = 0f,
    float BlastRadius = 0f)
{
    /// <summary>
    /// Example: Velocity (10,0,0) and dt 0.25 move Position by 2.5 and cut Remaining by 0.25;
    /// Velocity is unchanged.
    /// </summary>
    public Projectile Advanced(float dt) =>
        this with { Position = Position + Velocity * dt, Remaining = Remaining - dt };

    /// <summary>
    /// Exactly zero counts as dead.
    /// </summary>
    public bool Alive => Remaining > 0f;
}
