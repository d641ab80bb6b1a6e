using System.Numerics;

namespace HoverGame.Core.Content;

/// <summary>
/// How the driven lines of a track bend: every corner of the racing line (its seam included on a
/// loop), of each bypass and of each fork, measured as the radius of the circle through the corner
/// and its two neighbours (<see cref="TrackLinter.CircumRadius"/>).
/// </summary>
public static class TrackFlow
{
    /// <summary>The smallest corner radius over all driven lines; infinite when nothing bends.</summary>
    public static float TightestCornerRadius(TrackData track)
    {
        float tightest = float.PositiveInfinity;
        foreach (var (_, radius) in Corners(track)) tightest = MathF.Min(tightest, radius);
        return tightest;
    }

    internal static IEnumerable<(Vector3 At, float Radius)> Corners(TrackData track)
    {
        var main = track.Waypoints;
        int n = main.Count;
        if (track.Loop && n >= 3)
        {
            for (int i = 0; i < n; i++)
                yield return (main[i], TrackLinter.CircumRadius(main[(i + n - 1) % n], main[i], main[(i + 1) % n]));
        }
        else
        {
            foreach (var corner in OpenCorners(main)) yield return corner;
        }
        foreach (var bypass in track.Bypasses)
            foreach (var corner in OpenCorners(bypass)) yield return corner;
        foreach (var branch in track.Branches)
            foreach (var corner in OpenCorners(branch.Waypoints)) yield return corner;
    }

    private static IEnumerable<(Vector3 At, float Radius)> OpenCorners(IReadOnlyList<Vector3> line)
    {
        for (int i = 1; i + 1 < line.Count; i++)
            yield return (line[i], TrackLinter.CircumRadius(line[i - 1], line[i], line[i + 1]));
    }
}
