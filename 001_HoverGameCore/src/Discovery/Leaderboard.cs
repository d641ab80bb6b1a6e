using System;
using System.Collections.Generic;

namespace HoverGame.Core.Discovery;

/// <summary>
/// Leaderboard ranking — PURE FUNCTIONS over a snapshot of player profiles.
/// Deliberately stateless and storage-agnostic: the caller builds profiles
/// from whatever store it has and asks here.
///
/// Ties break by player id, ordinal — the board is deterministic across
/// machines (both host and client rank the same snapshot the same way).
/// </summary>
public static class Leaderboard
{
    /// <summary>Fastest personal best per track. Only tracks the player
    /// finished contribute.</summary>
    public static IReadOnlyList<LeaderboardEntry> ByTrack(
        IEnumerable<Progression.PublicProfile> profiles, string trackId, int topN)
    {
        var scored = new List<(Progression.PublicProfile profile, double time)>();
        foreach (var p in profiles)
        {
            double best = double.PositiveInfinity;
            foreach (var b in p.BestTimes)
                if (b.TrackId == trackId && b.Seconds > 0 && double.IsFinite(b.Seconds) && b.Seconds < best)
                    best = b.Seconds;
            if (double.IsFinite(best)) scored.Add((p, best));
        }
        scored.Sort((a, b) =>
        {
            int cmp = a.time.CompareTo(b.time);
            return cmp != 0 ? cmp : string.CompareOrdinal(a.profile.Id, b.profile.Id);
        });
        return Rank(scored, topN);
    }

    /// <summary>ByTrack restricted to the CURRENT weekly season's race
    /// window ("This week" filter): a player counts only for bests they
    /// set while the shared week stamp read <paramref name="currentWeek"/>.
    /// Profiles without that week's record for the track simply don't appear.</summary>
    public static IReadOnlyList<LeaderboardEntry> ByTrackWeekly(
        IEnumerable<Progression.PublicProfile> profiles, string trackId, int topN, int currentWeek)
    {
        var scored = new List<(Progression.PublicProfile profile, double time)>();
        foreach (var p in profiles)
        {
            double best = double.PositiveInfinity;
            foreach (var b in p.WeekBests)
                if (b.TrackId == trackId && b.Week == currentWeek && b.Seconds > 0
                    && double.IsFinite(b.Seconds) && b.Seconds < best)
                    best = b.Seconds;
            if (double.IsFinite(best)) scored.Add((p, best));
        }
        scored.Sort((a, b) =>
        {
            int cmp = a.time.CompareTo(b.time);
            return cmp != 0 ? cmp : string.CompareOrdinal(a.profile.Id, b.profile.Id);
        });
        return Rank(scored, topN);
    }

    /// <summary>Most race wins, then most podiums, then most finishes — the
    /// "best racers overall" board.</summary>
    public static IReadOnlyList<LeaderboardEntry> Global(
        IEnumerable<Progression.PublicProfile> profiles, int topN)
    {
        var scored = new List<(Progression.PublicProfile profile, double score)>();
        foreach (var p in profiles)
            scored.Add((p, p.Wins));
        scored.Sort((a, b) =>
        {
            int cmp = b.profile.Wins.CompareTo(a.profile.Wins);
            if (cmp != 0) return cmp;
            cmp = b.profile.Podiums.CompareTo(a.profile.Podiums);
            if (cmp != 0) return cmp;
            cmp = b.profile.RacesFinished.CompareTo(a.profile.RacesFinished);
            return cmp != 0 ? cmp : string.CompareOrdinal(a.profile.Id, b.profile.Id);
        });
        return Rank(scored, topN);
    }

    /// <summary>Global restricted to the current weekly season: wins
    /// counted only from races during <paramref name="currentWeek"/> — the
    /// standard weekly-reset rung. Profiles with no wins this week are
    /// excluded entirely (a zero board entry says nothing).</summary>
    public static IReadOnlyList<LeaderboardEntry> GlobalWeekly(
        IEnumerable<Progression.PublicProfile> profiles, int topN, int currentWeek)
    {
        var scored = new List<(Progression.PublicProfile profile, double score)>();
        foreach (var p in profiles)
            if (p.WeekWinsWeek == currentWeek && p.WeekWins > 0)
                scored.Add((p, p.WeekWins));
        scored.Sort((a, b) =>
        {
            int cmp = b.score.CompareTo(a.score);
            return cmp != 0 ? cmp : string.CompareOrdinal(a.profile.Id, b.profile.Id);
        });
        return Rank(scored, topN);
    }

    // Sorted scored list → top N rows (values forwarded unchanged; tie
    // order already fixed by the comparers above). topN ≤ 0 or empty → empty.
    private static IReadOnlyList<LeaderboardEntry> Rank(List<(Progression.PublicProfile profile, double value)> sorted, int topN)
    {
        if (topN <= 0) return Array.Empty<LeaderboardEntry>();
        int count = Math.Min(topN, sorted.Count);
        var rows = new List<LeaderboardEntry>(count);
        for (int i = 0; i < count; i++)
            rows.Add(new LeaderboardEntry(i + 1, sorted[i].profile.Id, sorted[i].profile.Name, sorted[i].value));
        return rows;
    }
}
