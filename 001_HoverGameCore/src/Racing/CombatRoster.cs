/*
 * Rocks and hazard zones are immutable values that callers step by replacing each stored copy with
 * the result of Advanced or Aged. A rock first counts its telegraph down in place, then falls
 * under gravity until Settled is true, and a zone's remaining time runs down until Alive turns
 * false.
 */
using System.Numerics;

namespace HoverGame.Core.Racing;

/// <summary>
/// A lethal rock as data — a ball falling through the course, per
/// <c>docs/combat.md</c> "Obstacles Are Lethal". The course places its rocks
/// in world and the step replays them; nothing in the host simulates one.
///
/// While <see cref="Telegraph"/> is still counting down the rock does not
/// move and is not falling — that countdown is the whole warning the player
/// gets. Once it falls it keeps falling until <see cref="Settled"/> stops it.
/// </summary>
public readonly record struct FallingRock(
    int Id,
    Vector3 Position,
    Vector3 Velocity,
    float Radius,
    float Telegraph,
    bool Settled,
    float Damage,
    float Impulse)
{
    public bool Telegraphing => Telegraph > 0f;

    public bool Falling => Telegraph <= 0f && !Settled;

    /// <summary>
    /// Advance by <paramref name="dt"/>: while telegraphing only the clock
    /// runs, then gravity builds the fall and the position integrates it.
    /// A pure value function — identical inputs give identical outputs.
    /// </summary>
    public FallingRock Advanced(float dt, float gravity)
    {
        // Advanced never sets Settled, so a settled rock stays frozen only once something else
        // flags it.
        if (Settled)
        {
            return this;
        }

        if (Telegraphing)
        {
            // Leftover time is not carried into the fall: with Telegraph 0.05 and dt 0.1 it
            // becomes -0.05, and the rock stays still until the next tick.
            return this with { Telegraph = Telegraph - dt };
        }

        // Position uses the already updated velocity: from rest with gravity 10 and dt 0.1, Y
        // velocity becomes -1 and the rock drops 0.1 this tick.
        var velocity = Velocity with { Y = Velocity.Y - gravity * dt };
        return this with
        {
            Velocity = velocity,
            Position = Position + velocity * dt,
        };
    }
}

/// <summary>
/// One placed patch of a <see cref="HazardKind"/> — a field burned into the
/// world to change the fight, per <c>docs/combat.md</c> "Hazards". Each zone
/// carries its own radius, strength and remaining time.
/// </summary>
public readonly record struct HazardZone(
    int Id,
    int OwnerId,
    HazardKind Kind,
    Vector3 Position,
    float Radius,
    float Strength,
    float Remaining)
{
    /// <summary>Age the zone by a tick: its remaining time runs out.</summary>
    public HazardZone Aged(float dt) => this with { Remaining = Remaining - dt };

    /// <summary>
    /// Remaining of exactly zero already counts as expired, and Aged never clamps, so it keeps
    /// going negative.
    /// </summary>
    public bool Alive => Remaining > 0f;
}
