using System.Numerics;
using HoverGame.Core.Content;

namespace HoverGame.Core.Racing;

/// <summary>
/// A track as raced in a chosen direction. Reverse runs the racing line, its gates, forks and
/// bypasses backwards from the track's reverse start; everything that does not depend on the
/// direction of travel stays as authored.
/// </summary>
public static class TrackRoutes
{
    /// <summary>The key records, boards and ghosts of the route are kept under; Forward keeps the
    /// plain track id, so saved records and boards still match.</summary>
    public static string EffectiveId(string id, TrackDirection direction)
        => direction == TrackDirection.Reverse ? id + "-reverse" : id;

    /// <summary>
    /// <paramref name="track"/> raced in <paramref name="direction"/>; Forward returns it unchanged.
    /// Without an authored reverse start a loop starts on its own start line facing the other way,
    /// and an open course starts on its finish (the last checkpoint) with the heading left to the
    /// track-order estimate.
    /// </summary>
    public static TrackData Apply(TrackData track, TrackDirection direction)
    {
        if (direction == TrackDirection.Forward) return track;
        var start = track.ReverseStartPosition
            ?? (track.Loop || track.Checkpoints.Count == 0 ? track.StartPosition : track.Checkpoints[^1]);
        float? yaw = track.ReverseStartYawDeg
            ?? (track.Loop && track.ReverseStartPosition is null ? (track.StartYawDeg + 180f) % 360f : null);
        int last = track.Waypoints.Count - 1;
        return track with
        {
            Waypoints = Reversed(track.Waypoints),
            Checkpoints = ReversedGates(track, start),
            // Forks stay in road order, each running from its fork to its rejoin.
            Branches = track.Branches.Reverse().Select(b => b with { Waypoints = Reversed(b.Waypoints) }).ToArray(),
            Bypasses = track.Bypasses.Select(Reversed).ToArray(),
            WidthSections = track.WidthSections.Select(z => z with { From = last - z.To, To = last - z.From }).ToArray(),
            StartPosition = start,
            StartYawDeg = yaw,
            ReverseStartPosition = track.StartPosition,
            ReverseStartYawDeg = track.StartYawDeg,
            // The warp leads far along the forward route, which is backwards here.
            Wormhole = null,
        };
    }

    private static IReadOnlyList<Vector3> Reversed(IReadOnlyList<Vector3> points) => points.Reverse().ToArray();

    /// <summary>
    /// The gates in reverse order. On a loop the one nearest the start becomes the lap line (last);
    /// an open course drops its old finish, where the reverse starts, and finishes on the forward start.
    /// </summary>
    private static IReadOnlyList<Vector3> ReversedGates(TrackData track, Vector3 start)
    {
        var gates = track.Checkpoints.Reverse().ToList();
        if (gates.Count == 0) return gates;
        if (!track.Loop)
        {
            gates.RemoveAt(0);
            gates.Add(track.StartPosition);
            return gates;
        }
        int lap = 0;
        for (int i = 1; i < gates.Count; i++)
            if (FlatDistanceSq(gates[i], start) < FlatDistanceSq(gates[lap], start)) lap = i;
        return gates.Skip(lap + 1).Concat(gates.Take(lap + 1)).ToArray();
    }

    private static float FlatDistanceSq(Vector3 a, Vector3 b)
        => (a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z);
}
