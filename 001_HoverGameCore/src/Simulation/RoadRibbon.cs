using System;
using System.Collections.Generic;
using System.Numerics;

namespace HoverGame.Core.Simulation;

/// <summary>
/// Road collision ribbon: two triangles per waypoint pair, built from the centre-line
/// waypoints and a width. Heights come from the waypoints. Pure, no I/O; the loader
/// resolves the data.
/// </summary>
public static class RoadRibbon
{
    /// <summary>Triangles over the ribbon at `width`. With loop=true the first and
    /// last waypoints are stitched (one triangle pair per pair incl. last→first);
    /// otherwise N → N−1 pairs. Waypoints whose neighbours coincide fall back to +Z as
    /// the tangent.</summary>
    public static IReadOnlyList<Triangle> Surface(IReadOnlyList<Vector3> waypoints, float width, bool loop = true)
    {
        int n = waypoints.Count;
        var tris = new List<Triangle>(n * 2);
        if (n < 2) return tris;
        float half = width * 0.5f;
        var rights = Rights(waypoints, loop);
        int pairs = loop ? n : n - 1;
        for (int i = 0; i < pairs; i++)
        {
            int j = (i + 1) % n;
            var l0 = waypoints[i] - rights[i] * half;
            var r0 = waypoints[i] + rights[i] * half;
            var l1 = waypoints[j] - rights[j] * half;
            var r1 = waypoints[j] + rights[j] * half;
            tris.Add(new Triangle(l0, r0, r1));
            tris.Add(new Triangle(l0, r1, l1));
        }
        return tris;
    }

    /// <summary>Per-waypoint unit right vectors from the central difference of the
    /// neighbours in the xz plane (right = (−tangent.Z, 0, tangent.X)), so at a corner
    /// the direction bisects the two edges and consecutive pairs share the waypoint's
    /// edge vertices exactly. Non-looped endpoints use the adjacent pair direction;
    /// a zero-length difference falls back to a +Z tangent.</summary>
    public static Vector3[] Rights(IReadOnlyList<Vector3> waypoints, bool loop = true)
    {
        int n = waypoints.Count;
        var rights = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            var a = waypoints[loop ? (i - 1 + n) % n : Math.Max(i - 1, 0)];
            var b = waypoints[loop ? (i + 1) % n : Math.Min(i + 1, n - 1)];
            var dir = new Vector3(b.X - a.X, 0f, b.Z - a.Z);
            float len = dir.Length();
            var tangent = len > 1e-6f ? dir / len : Vector3.UnitZ;
            rights[i] = new Vector3(-tangent.Z, 0f, tangent.X);
        }
        return rights;
    }
}
