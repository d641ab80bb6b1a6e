/*
 * Holds a frozen race state: per-entrant craft, progress, stuck timer, respawns and last input,
 * plus hazards, projectiles, world tick, id counters and finisher count.
 */
using HoverGame.Core.Simulation;

namespace HoverGame.Core.Racing;

// immutable, nested owned-state copy (carries no runtime or world reference).
// Fields are `internal` and there is no public constructor.
public sealed class RaceSnapshot
{
    internal readonly IReadOnlyList<EntrantState> Entrants;
    internal readonly IReadOnlyList<HazardZone> Hazards;
    internal readonly IReadOnlyList<Projectile> Projectiles;
    internal readonly long WorldTick;
    internal readonly int NextZoneId;
    internal readonly int NextProjectileId;
    internal readonly int Finishers;

    internal RaceSnapshot(
        IReadOnlyList<EntrantState> entrants,
        IReadOnlyList<HazardZone> hazards,
        IReadOnlyList<Projectile> projectiles,
        long worldTick,
        int nextZoneId,
        int nextProjectileId,
        int finishers)
    {
        // The lists are stored by reference, not copied, so the snapshot stays unchanged only if
        // callers stop changing the lists they pass in.
        Entrants = entrants;
        Hazards = hazards;
        Projectiles = projectiles;
        WorldTick = worldTick;
        NextZoneId = nextZoneId;
        NextProjectileId = nextProjectileId;
        Finishers = finishers;
    }

    /// <summary>
    /// Progress has the RaceState.Snapshot type, which RaceState.Capture returns and
    /// RaceState.Restore accepts.
    /// </summary>
    internal readonly record struct EntrantState(
        int Id,
        CraftState State,
        RaceState.Snapshot Progress,
        float StuckSeconds,
        int Respawns,
        InputIntent LastIntent);
}
