using System.Numerics;

namespace HoverGame.Core.Content;

/// <summary>
/// Uniform Catmull-Rom sampling of a track's authored centreline: the curve passes through every
/// control point, so the racing line goes where the author clicked.
/// </summary>
public static class Spline
{
    /// <summary>The point at <paramref name="t"/> (0..1) on the span p1 → p2, shaped by its neighbours p0 and p3.</summary>
    public static Vector3 Segment(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        float t2 = t * t, t3 = t2 * t;
        return 0.5f * (2f * p1
                       + (p2 - p0) * t
                       + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                       + (3f * p1 - p0 - 3f * p2 + p3) * t3);
    }

    /// <summary>A loop: one span per control point, wrapping; the closing point is not repeated.</summary>
    public static List<Vector3> SampleClosed(IReadOnlyList<Vector3> control, int samplesPerSegment)
    {
        int n = control.Count, per = Math.Max(1, samplesPerSegment);
        var points = new List<Vector3>(n * per);
        for (int i = 0; i < n; i++)
            for (int s = 0; s < per; s++)
                points.Add(Segment(control[(i - 1 + n) % n], control[i], control[(i + 1) % n], control[(i + 2) % n],
                                   (float)s / per));
        return points;
    }

    /// <summary>An open course: n − 1 spans with the end neighbours clamped, ending on the last control point.</summary>
    public static List<Vector3> SampleOpen(IReadOnlyList<Vector3> control, int samplesPerSegment)
    {
        int n = control.Count, per = Math.Max(1, samplesPerSegment);
        var points = new List<Vector3>(Math.Max(0, n - 1) * per + 1);
        for (int i = 0; i < n - 1; i++)
            for (int s = 0; s < per; s++)
                points.Add(Segment(control[Math.Max(i - 1, 0)], control[i], control[i + 1], control[Math.Min(i + 2, n - 1)],
                                   (float)s / per));
        if (n > 0) points.Add(control[n - 1]);
        return points;
    }
}
