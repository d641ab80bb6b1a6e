using System.Numerics;
using HoverGame.Core.Content;

namespace HoverGame.Core.Racing;

/// <summary>
/// Fork geometry shared by the race and the bots. A branch leaves its host line at the host
/// waypoint nearest its first point and rejoins at the one nearest its last point (XZ); on a loop
/// the rejoin may lie past the host's wrap.
/// </summary>
public static class TrackBranches
{
    /// <summary>Squared XZ distance from <paramref name="p"/> to the open polyline <paramref name="line"/>.</summary>
    public static float CorridorDistanceSq(Vector3 p, IReadOnlyList<Vector3> line)
    {
        if (line.Count == 0) return float.MaxValue;
        if (line.Count == 1) return FlatDistanceSq(p, line[0]);
        var best = float.MaxValue;
        for (var i = 0; i + 1 < line.Count; i++)
        {
            var a = line[i];
            var b = line[i + 1];
            float abx = b.X - a.X, abz = b.Z - a.Z;
            float lenSq = abx * abx + abz * abz;
            float t = lenSq > 1e-9f ? Math.Clamp(((p.X - a.X) * abx + (p.Z - a.Z) * abz) / lenSq, 0f, 1f) : 0f;
            float dx = p.X - (a.X + abx * t), dz = p.Z - (a.Z + abz * t);
            best = MathF.Min(best, dx * dx + dz * dz);
        }
        return best;
    }

    /// <summary>The stretch of <paramref name="host"/> from the fork to the rejoin, both included: the road the branch skips.</summary>
    public static IReadOnlyList<Vector3> BypassedMain(IReadOnlyList<Vector3> host, BranchData branch)
    {
        if (host.Count == 0 || branch.Waypoints.Count < 2) return Array.Empty<Vector3>();
        var (fork, rejoin) = Junctions(host, branch);
        var stretch = new List<Vector3>();
        for (var i = fork; ; i = (i + 1) % host.Count)
        {
            stretch.Add(host[i]);
            if (i == rejoin) break;
        }
        return stretch;
    }

    /// <summary>
    /// <paramref name="line"/> with the bypassed stretch replaced by the branch's own waypoints. A fork
    /// that wraps a loop's seam leaves the line starting just after the rejoin.
    /// </summary>
    public static IReadOnlyList<Vector3> SpliceLine(IReadOnlyList<Vector3> line, BranchData branch)
    {
        if (line.Count == 0 || branch.Waypoints.Count < 2) return line;
        var (fork, rejoin) = Junctions(line, branch);
        var spliced = new List<Vector3>(line.Count + branch.Waypoints.Count);
        if (fork <= rejoin)
        {
            for (var i = 0; i < fork; i++) spliced.Add(line[i]);
            spliced.AddRange(branch.Waypoints);
            for (var i = rejoin + 1; i < line.Count; i++) spliced.Add(line[i]);
        }
        else
        {
            for (var i = rejoin + 1; i < fork; i++) spliced.Add(line[i]);
            spliced.AddRange(branch.Waypoints);
        }
        return spliced;
    }

    private static (int Fork, int Rejoin) Junctions(IReadOnlyList<Vector3> host, BranchData branch)
        => (Nearest(host, branch.Waypoints[0]), Nearest(host, branch.Waypoints[^1]));

    private static int Nearest(IReadOnlyList<Vector3> line, Vector3 p)
    {
        var best = 0;
        var bestSq = float.MaxValue;
        for (var i = 0; i < line.Count; i++)
        {
            var d = FlatDistanceSq(p, line[i]);
            if (d < bestSq) { bestSq = d; best = i; }
        }
        return best;
    }

    private static float FlatDistanceSq(Vector3 a, Vector3 b)
        => (a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z);
}
