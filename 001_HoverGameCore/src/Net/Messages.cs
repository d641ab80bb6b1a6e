/*
 * Declares immutable record structs that the server sends to clients: a per-tick world snapshot
 * with entrant states and event arrays, a one-time welcome naming the receiving entrant, track and
 * mode, and lobby roster rows. The snapshot's optional arrays are normalized, so building it with
 * an omitted or null array yields an empty array instead.
 */
using System;
using HoverGame.Core.Racing;
using HoverGame.Core.Settings;
using HoverGame.Core.Simulation;

namespace HoverGame.Core.Net;

/// <summary>Authoritative state sent server → client.</summary>
public readonly record struct WorldSnapshot(
    uint ServerTick,
    uint AckInputTick,           // last client input tick the server has applied
    EntrantSnapshot[] Entrants,
    RacePhase Phase = RacePhase.Racing,
    float PhaseSeconds = 0f,
    HazardZone[]? Zones = null,        // dynamic slowdown areas
    Projectile[]? Projectiles = null,  // rockets in flight
    EscortStatus Escort = EscortStatus.Ongoing,  // race mode only; harmless otherwise
    FallingRock[]? Rockfalls = null,   // mid-race rockfall warnings + falling rocks
    WeaponShot[]? Shots = null,        // weapon fire events (visual)
    PerkFired[]? Perks = null,         // shop-perk use events (visual)
    int[]? DestroyedObstacles = null   // obstacle indices shot apart this tick (visual)
)
{
    /// <summary>
    /// Redeclaring the positional property lets its initializer read the constructor parameter
    /// Zones and swap null for a shared empty array. Receivers can then loop over it without a null
    /// check.
    /// </summary>
    public HazardZone[] Zones { get; init; } = Zones ?? Array.Empty<HazardZone>();
    /// <summary>
    /// Same null-to-empty normalization as Zones, applied to rockets in flight.
    /// </summary>
    public Projectile[] Projectiles { get; init; } = Projectiles ?? Array.Empty<Projectile>();
    public FallingRock[] Rockfalls { get; init; } = Rockfalls ?? Array.Empty<FallingRock>();
    public WeaponShot[] Shots { get; init; } = Shots ?? Array.Empty<WeaponShot>();
    public PerkFired[] Perks { get; init; } = Perks ?? Array.Empty<PerkFired>();
    /// <summary>
    /// For example, a tick where nothing was shot apart leaves the parameter null, and this stores
    /// a zero-length array.
    /// </summary>
    public int[] DestroyedObstacles { get; init; } = DestroyedObstacles ?? Array.Empty<int>();
}

/// <summary>
/// One element of WorldSnapshot.Entrants, pairing an entrant Id with its craft state and race
/// progress for that tick.
/// </summary>
public readonly record struct EntrantSnapshot(
    int Id,
    CraftState State,
    ProgressSnapshot Progress
);

/// <summary>Sent once after an entrant is accepted; tells the client who it is.</summary>
public readonly record struct WelcomeMessage(
    int EntrantId,
    string TrackId,
    RaceMode Mode = RaceMode.Standard,
    int WardId = -1               // race mode only; -1 otherwise
);

/// <summary>One row of the pre-race roster/lobby. CraftId is the entrant's chosen craft.</summary>
public readonly record struct RosterEntry(
    int Id,
    string Name,
    bool IsBot,
    bool Connected,
    bool Ready,
    Content.VisualKit Kit = default,
    float Mass = 0f,
    float CollisionRadius = 0f,
    string CraftId = ""
)
{
    /// <summary>
    /// Builds a new VisualKit by passing all nine members of the Kit argument to its constructor,
    /// rather than storing the argument as given.
    /// </summary>
    public Content.VisualKit Kit { get; init; } = new Content.VisualKit(
        Kit.Slots, Kit.Perf, Kit.Decoration, Kit.Paint, Kit.Underglow,
        Kit.Decal, Kit.PaintColor, Kit.PaintFinish, Kit.Research);
    /// <summary>
    /// Mass and CollisionRadius keep the value passed in, or 0 when omitted.
    /// </summary>
    public float Mass { get; init; } = Mass;
    public float CollisionRadius { get; init; } = CollisionRadius;
}
