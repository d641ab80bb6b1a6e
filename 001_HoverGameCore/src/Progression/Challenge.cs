using System;

namespace HoverGame.Core.Progression;

/// <summary>
/// A short, readable goal for one race, with a one-off GP bounty:
/// tiny in-run sparks, given a frame each, never numbers or leaderboards. A challenge is a pure, immutable
/// definition; its <see cref="Earns"/> predicate is applied by <see cref="HoverGame.Core.Scoring.RaceScorer"/>,
/// so the detectors themselves are unit-testable with no device and no official profile.
/// </summary>
/// <remarks>
/// Ids are stable and must stay disjoint from <see cref="Badge"/> ids — the banner never pays the same id twice,
/// so a shared id would silently double-count.
/// </remarks>
public sealed record Challenge(
    string Id,
    string Name,
    string Description,
    int Reward,
    Func<RaceOutcome, PlayerProfile, bool> Earns,
    double Target = 0,
    Func<RaceOutcome, PlayerProfile, double>? Progress = null)
{
    /// <summary>True when this is a lesson you earn by accumulating a raw counter across runs (a <see cref="Target"/>
    /// plus a <see cref="Progress"/> function). Such a challenge is paid by
    /// <see cref="HoverGame.Core.Scoring.RaceScorer.ProgressToward"/>, not per run — so in
    /// <see cref="HoverGame.Core.Scoring.RaceScorer.Score"/> it is treated like a badge: its accumulator is advanced from
    /// the run and it pays the frame/bounty on crossing <see cref="Target"/>. Single-run challenges leave these at their
    /// 0 / null defaults and keep their old <see cref="Earns"/> behaviour.</summary>
    public bool IsCumulative => Target > 0 && Progress is not null;
}
