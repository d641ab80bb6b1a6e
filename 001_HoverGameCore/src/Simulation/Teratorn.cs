using System;
using System.Linq;
using System.Numerics;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace HoverGame.Core.Simulation;

/// <summary>
/// One of the teratorn's attack areas: a circle that is first telegraphed, then active.
/// </summary>
/// <param name="Telegraphing">Whether the area is being shown as a warning.</param>
/// <param name="Active">Whether the area is currently striking.</param>
/// <param name="Center">The centre of the area.</param>
/// <param name="Radius">The radius of the area, m.</param>
public readonly record struct TeratornZone(
    bool Telegraphing,
    bool Active,
    Vector3 Center,
    float Radius
)
{
    /// <summary>Whether the area is either telegraphing or active.</summary>
    public bool Live => Telegraphing || Active;
}

/// <summary>
/// The teratorn's state for one tick: where it is, what it is doing, and the areas and
/// effects of its sweep, screech and swoop.
/// </summary>
public readonly record struct TeratornState(
    bool Active,
    Vector3 Position,
    float Heading,
    float WingPhase,
    TeratornAction Action,
    float Telegraph,
    TeratornZone Sweep,
    TeratornZone Screech,
    TeratornZone Swoop,
    float SweepBuffet,
    float ScreechStun,
    float SwoopDamage,
    float SwoopImpulse,
    bool Grab,
    float GrabHold = 0f
);

/// <summary>
/// A circular area that keeps the teratorn away.
/// </summary>
/// <param name="Center">The centre of the area.</param>
/// <param name="Radius">The radius of the area, m.</param>
public readonly record struct DeterrentZone(
    Vector3 Center,
    float Radius
);

/// <summary>
/// A candidate target for the teratorn's hunt, built by the caller and handed in so the
/// AI rule stays pure and testable.
/// </summary>
/// <param name="Position">The target's feet — where the swoop is aimed.</param>
/// <param name="Velocity">The target's velocity, m/s. `Vector3.Zero` when the caller can't see one.</param>
/// <param name="IsPlayer">Whether the target is the player.</param>
/// <param name="Progress">How far the hunt on this target has progressed.</param>
/// <param name="Order">The target's rank among the candidates.</param>
/// <param name="IsWard">Whether the target is the ward.</param>
/// <param name="Occluded">Whether the target is hidden from view.</param>
public readonly record struct TeratornTarget(
    Vector3 Position,
    Vector3 Velocity,
    bool IsPlayer,
    float Progress,
    int Order,
    bool IsWard = false,
    bool Occluded = false
);
