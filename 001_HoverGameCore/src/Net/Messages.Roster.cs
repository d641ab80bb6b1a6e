/*
 * Defines two network message records: a roster whose constructor turns a null entry array into an
 * empty one, and a progress snapshot copied field by field from a RaceState.
 */
using System;
using HoverGame.Core.Racing;

namespace HoverGame.Core.Net;

/// <summary>
/// Wire message for the race lobby / roster. A missing entry list is treated as empty.
/// </summary>
public readonly record struct RosterMessage(RosterEntry[] Entries)
{
    /// <summary>
    /// A null array passed to the constructor becomes the shared empty array, so readers can
    /// iterate without a null check.
    /// </summary>
    public RosterEntry[] Entries { get; init; } = Entries ?? Array.Empty<RosterEntry>();

    /// <summary>No participants — the disconnected / pre-join roster.</summary>
    public static readonly RosterMessage Empty = new(Array.Empty<RosterEntry>());
}

/// <summary>
/// A player's race progress, fed to the spectator HUD (lap, position, next checkpoint).
/// Built from <see cref="RaceState"/>.
/// </summary>
public readonly record struct ProgressSnapshot(
    int Lap,
    int CurrentGate,
    int CheckpointsPassed,
    bool Finished,
    int FinishPlace,
    double ElapsedSeconds)
{
    /// <summary>
    /// The arguments are positional and four of them are ints, so reordering the constructor
    /// parameters would silently swap values.
    /// </summary>
    public static ProgressSnapshot From(RaceState s) => new(
        s.Lap, s.CurrentGate, s.CheckpointsPassed, s.Finished, s.FinishPlace, s.ElapsedSeconds);
}
