using System.Numerics;
using HoverGame.Core.Racing;

namespace HoverGame.Core.Content;

/// <summary>One authoring defect: a short code and where/what it is.</summary>
public readonly record struct TrackLintFinding(string Code, string Message);

/// <summary>
/// Track geometry linter: finds the authoring defects that break a race or a
/// craft — a line too short to race, no gates, gates and junctions off the line they belong to, an
/// open course not finishing at its end, corners tighter than the track is wide, and on a damage
/// track obstacles standing on the racing line. Shared by the in-game lint run and the debug maps.
/// </summary>
public static class TrackLinter
{
    private const float TightCornerWidths = 1f;   // a corner under one width is undrivable
    private const float OffLineWidths = 2f;       // farther than two widths is off the line
    private const float ObstacleClearance = 2.5f; // metres between the racing line and an obstacle's rim

    public static IReadOnlyList<TrackLintFinding> Lint(TrackData track)
    {
        var findings = new List<TrackLintFinding>();
        void Add(string code, string message) => findings.Add(new TrackLintFinding(code, message));
        float width = track.Width > 0 ? track.Width : 14f;
        float offLine = width * OffLineWidths;
        var main = track.Waypoints;
        if (main.Count < 2)
        {
            Add("few-waypoints", $"the racing line has {main.Count} waypoint(s); a race needs at least 2");
            return findings;
        }
        var line = track.Loop ? main.Append(main[0]).ToArray() : main;

        if (track.Checkpoints.Count == 0) Add("no-checkpoints", "no checkpoints: laps and the finish are never counted");
        for (int i = 0; i < track.Checkpoints.Count; i++)
        {
            float d = DistToPolyline(track.Checkpoints[i], line);
            if (d > offLine) Add("off-line", $"checkpoint {i} at {At(track.Checkpoints[i])} lies {d:0.0} m off the racing line");
        }
        if (!track.Loop && track.Checkpoints.Count > 0)
        {
            float d = Vector2.Distance(Flat(track.Checkpoints[^1]), Flat(main[^1]));
            if (d > offLine) Add("finish-off-end", $"open course: the last checkpoint (the finish) at {At(track.Checkpoints[^1])} lies {d:0.0} m from the end of the line");
        }

        for (int i = 0; i < track.Bypasses.Count; i++)
            JunctionsOnLine($"bypass {i}", track.Bypasses[i], line);
        var byId = new Dictionary<string, BranchData>(StringComparer.Ordinal);
        foreach (var branch in track.Branches) byId[branch.Id] = branch;
        foreach (var branch in track.Branches)
        {
            // A nested fork junctions its parent's line, as the drivers read it.
            var host = !string.IsNullOrEmpty(branch.ParentBranch) && byId.TryGetValue(branch.ParentBranch, out var parent)
                && parent.Waypoints.Count >= 2 ? parent.Waypoints : line;
            JunctionsOnLine($"branch '{branch.Id}'", branch.Waypoints, host);
        }

        foreach (var (at, radius) in TrackFlow.Corners(track))
            if (radius < width * TightCornerWidths)
                Add("corner-tight", $"corner at {At(at)} has radius {radius:0.0} m, under the {width:0.0} m width");

        if (track.Survival is { CollisionDamage: > 0f })
            for (int i = 0; i < track.Obstacles.Count; i++)
            {
                var o = track.Obstacles[i];
                float gap = DistToPolyline(o.Position, line) - o.Radius;
                if (gap < ObstacleClearance) Add("obstacle-on-line", $"obstacle {i} ({o.Kind}) at {At(o.Position)} reaches within {MathF.Max(0f, gap):0.0} m of the racing line");
            }
        return findings;

        void JunctionsOnLine(string name, IReadOnlyList<Vector3> path, IReadOnlyList<Vector3> host)
        {
            if (path.Count < 2) return;
            float start = DistToPolyline(path[0], host), end = DistToPolyline(path[^1], host);
            if (start > offLine) Add("off-line", $"{name} starts at {At(path[0])}, {start:0.0} m off the line it leaves");
            if (end > offLine) Add("off-line", $"{name} ends at {At(path[^1])}, {end:0.0} m off the line it rejoins");
        }
    }

    /// <summary>Radius of the circle through three points in the XZ plane; infinite when they are collinear.</summary>
    public static float CircumRadius(Vector3 a, Vector3 b, Vector3 c)
    {
        Vector2 p = Flat(a), q = Flat(b), r = Flat(c);
        float cross = (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
        if (MathF.Abs(cross) < 1e-6f) return float.PositiveInfinity;
        return Vector2.Distance(p, q) * Vector2.Distance(q, r) * Vector2.Distance(r, p) / (2f * MathF.Abs(cross));
    }

    /// <summary>XZ distance from <paramref name="p"/> to the open polyline <paramref name="line"/>.</summary>
    public static float DistToPolyline(Vector3 p, IReadOnlyList<Vector3> line)
        => MathF.Sqrt(TrackBranches.CorridorDistanceSq(p, line));

    private static Vector2 Flat(Vector3 p) => new(p.X, p.Z);

    private static string At(Vector3 p) => $"({p.X:0}, {p.Z:0})";
}
