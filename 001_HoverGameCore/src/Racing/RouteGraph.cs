using System.Numerics;
using HoverGame.Core.Content;

namespace HoverGame.Core.Racing;

/// <summary>One fork of the route, as the off-track check sees it: its corridor counts as on-route.</summary>
public readonly record struct RouteBranch(string Id, IReadOnlyList<Vector3> Corridor);

/// <summary>
/// The lap's gate graph. Nodes 0 .. MainGateCount−1 are the track's checkpoints in order; higher
/// ids are the interior waypoints of its branches. Node −1 stands for "before the first gate" (the
/// start, or just after a lap wrap). A craft advances only along an edge; crossing the lap-wrap node
/// (the last main gate: the lap line of a loop, the finish of an open course) completes a lap.
///
/// Progress is counted in main-line stages: passing main gate g is stage g+1, and a branch gate maps
/// onto the stages between the gates the branch leaves and rejoins by its share of the branch's
/// length, so positions stay comparable across forks.
/// </summary>
public sealed class RouteGraph
{
    private readonly Vector3[] _positions;
    private readonly List<Vector3>[] _normals;
    private readonly float[] _progress;
    private readonly List<int>[] _successors;
    private readonly List<int> _start = new();
    private readonly RouteBranch[] _branches;
    private readonly int[] _branchOf;
    private Vector3[] _mainLine = Array.Empty<Vector3>();

    public int NodeCount => _positions.Length;
    public int MainGateCount { get; }
    public int StagesPerLap => MainGateCount;
    public bool Loop { get; }

    /// <summary>The opening direction (start → first gate) that gate 0 also accepts before any gate is passed.</summary>
    public Vector3 FirstGateNormal { get; }

    public IReadOnlyList<RouteBranch> Branches => _branches;

    private RouteGraph(int mainGates, int nodes, bool loop, Vector3 firstGateNormal, RouteBranch[] branches)
    {
        MainGateCount = mainGates;
        Loop = loop;
        FirstGateNormal = firstGateNormal;
        _branches = branches;
        _positions = new Vector3[nodes];
        _normals = new List<Vector3>[nodes];
        _progress = new float[nodes];
        _successors = new List<int>[nodes];
        _branchOf = Enumerable.Repeat(-1, nodes).ToArray();
        for (int i = 0; i < nodes; i++)
        {
            _normals[i] = new List<Vector3>();
            _successors[i] = new List<int>();
            if (i < mainGates)
            {
                _progress[i] = i + 1;
                if (i + 1 < mainGates) _successors[i].Add(i + 1);
            }
        }
        if (mainGates > 0) _start.Add(0);
    }

    /// <summary>A plain chain of <paramref name="checkpointCount"/> gates with no geometry — the
    /// placeholder a fresh <see cref="RaceState"/> holds until its race hands it the real graph.</summary>
    public static RouteGraph Linear(int checkpointCount)
        => new(Math.Max(0, checkpointCount), Math.Max(0, checkpointCount), loop: false, Vector3.UnitZ,
               Array.Empty<RouteBranch>());

    /// <summary>The graph of <paramref name="track"/>'s checkpoints and branch gates.</summary>
    public static RouteGraph Build(TrackData track)
    {
        var gates = track.Checkpoints;
        int m = gates.Count;
        var line = track.Waypoints;
        var branches = track.Branches.Where(b => b.Waypoints.Count >= 2).ToList();
        int nodes = m + branches.Sum(b => b.Waypoints.Count - 2);
        var firstNormal = m > 0 ? Flat(gates[0] - track.StartPosition, Vector3.UnitZ) : Vector3.UnitZ;
        var graph = new RouteGraph(m, nodes, track.Loop, firstNormal,
            branches.Select(b => new RouteBranch(b.Id, b.Waypoints)).ToArray());
        if (m == 0) return graph;
        graph._mainLine = (track.Loop && line.Count > 1 ? line.Append(line[0]) : line).ToArray();

        for (int g = 0; g < m; g++)
        {
            graph._positions[g] = gates[g];
            var before = g > 0 ? gates[g - 1] : track.Loop && m > 1 ? gates[m - 1] : track.StartPosition;
            var after = g + 1 < m ? gates[g + 1] : track.Loop && m > 1 ? gates[0] : gates[g];
            graph._normals[g].Add(line.Count >= 2 ? LineTangent(line, track.Loop, gates[g], after - before)
                                                  : Flat(after - before, firstNormal));
        }

        // Each branch: its interior waypoints become gates chained from the last gate of its host line
        // at or before its fork to the first one at or after its rejoin (the merge gate, which then
        // also accepts the branch's approach). The host is the main line, or for a nested fork its
        // parent branch, whose ends are the gates the parent leaves and rejoins.
        float lapLength = LineLength(line, track.Loop);
        float lapLine = ArcPosition(line, track.Loop, gates[m - 1]);
        // Along-line position from the start of the lap: on a loop, measured on from the lap line.
        float Along(Vector3 p)
        {
            float at = ArcPosition(line, track.Loop, p);
            return track.Loop && lapLength > 0f ? ((at - lapLine) % lapLength + lapLength) % lapLength : at;
        }
        var gateAt = gates.Select(Along).ToArray();
        if (track.Loop) gateAt[m - 1] = lapLength;
        var byId = new Dictionary<string, BranchData>(StringComparer.Ordinal);
        foreach (var branch in branches) byId[branch.Id] = branch;
        int Depth(int b)
        {
            int depth = 0;
            for (var id = branches[b].ParentBranch; id is not null && byId.TryGetValue(id, out var parent)
                 && depth < branches.Count; id = parent.ParentBranch)
                depth++;
            return depth;
        }
        var chains = new Dictionary<string, int[]>(StringComparer.Ordinal);   // a built branch's gate at each waypoint
        int next = m;
        foreach (int b in Enumerable.Range(0, branches.Count).OrderBy(Depth))
        {
            var points = branches[b].Waypoints;
            int from = -1, to = m - 1;
            if (branches[b].ParentBranch is { } parentId && chains.TryGetValue(parentId, out var hostGates))
            {
                var host = byId[parentId].Waypoints;
                float forkAt = ArcPosition(host, false, points[0]), rejoinAt = ArcPosition(host, false, points[^1]);
                int f = 0, t = host.Count - 1;
                for (int k = 0; k < host.Count; k++) if (ArcPosition(host, false, host[k]) <= forkAt) f = k;
                for (int k = host.Count - 1; k > f; k--) if (ArcPosition(host, false, host[k]) >= rejoinAt) t = k;
                (from, to) = (hostGates[f], hostGates[t]);
            }
            else
            {
                float forkAt = Along(points[0]), rejoinAt = Along(points[^1]);
                for (int g = 0; g < m; g++) if (gateAt[g] <= forkAt) from = g;
                for (int g = m - 1; g >= 0; g--) if (gateAt[g] >= rejoinAt && g > from) to = g;
                if (to <= from || rejoinAt < forkAt) to = m - 1;   // a fork across the lap line rejoins at it
            }
            var gatesOnBranch = new int[points.Count];
            (gatesOnBranch[0], gatesOnBranch[^1]) = (from, to);

            float fromProgress = graph.ContProgressAt(from), toProgress = graph.ContProgressAt(to);
            float length = 0f, total = PathLength(points);
            int prev = from;
            for (int k = 1; k < points.Count - 1; k++, next++)
            {
                length += Vector3.Distance(Flat3(points[k - 1]), Flat3(points[k]));
                graph._positions[next] = points[k];
                graph._normals[next].Add(Flat(points[k + 1] - points[k - 1], firstNormal));
                graph._progress[next] = fromProgress + (toProgress - fromProgress) * (total > 0f ? length / total : 0f);
                graph._branchOf[next] = b;
                graph.Edge(prev, next);
                prev = gatesOnBranch[k] = next;
            }
            chains[branches[b].Id] = gatesOnBranch;
            graph.Edge(prev, to);
            var approach = Flat(points[^1] - points[^2], firstNormal);
            if (!graph._normals[to].Any(n => Vector3.Dot(n, approach) > 0.999f)) graph._normals[to].Add(approach);
        }
        return graph;
    }

    public Vector3 Position(int node) => _positions[node];

    /// <summary>The gate's facing: the direction of travel through it along the main line or its branch.</summary>
    public Vector3 Normal(int node) => _normals[node].Count > 0 ? _normals[node][0] : Vector3.UnitZ;

    /// <summary>The XZ unit normals whose forward crossing counts; a merge gate accepts each approach.</summary>
    public IEnumerable<Vector3> AcceptedNormals(int node) => _normals[node];

    /// <summary>Whether a craft at <paramref name="p"/> holding <paramref name="held"/> keeps to the line of
    /// its successor <paramref name="node"/> (the main line for a main gate, its branch for a branch gate):
    /// no other successor's line is nearer, so a craft is never moved onto a fork it did not take.</summary>
    public bool OnLineOf(int held, int node, Vector3 p)
    {
        float own = LineDistanceSq(node, p);
        foreach (int other in Successors(held))
            if (other != node && LineDistanceSq(other, p) < own) return false;
        return true;
    }

    private float LineDistanceSq(int node, Vector3 p)
        => TrackBranches.CorridorDistanceSq(p, _branchOf[node] < 0 ? _mainLine : _branches[_branchOf[node]].Corridor);

    public IReadOnlyList<int> Successors(int node) => node < 0 ? _start : _successors[node];

    public bool IsLapWrapNode(int node) => MainGateCount > 0 && node == MainGateCount - 1;

    /// <summary>Whole main-line stages passed once <paramref name="gate"/> is held (0 for −1).</summary>
    public int StageAfter(int gate) => gate < 0 ? 0 : (int)MathF.Floor(_progress[gate] + 1e-4f);

    /// <summary>Progress in stage units at a node (0 at −1); branch gates lie between their junctions.</summary>
    public float ContProgressAt(int node) => node < 0 ? 0f : _progress[node];

    private void Edge(int from, int to)
    {
        var list = from < 0 ? _start : _successors[from];
        if (!list.Contains(to)) list.Add(to);
    }

    // Distance along the racing line (closed on a loop) to the point of it nearest p (XZ).
    private static float ArcPosition(IReadOnlyList<Vector3> line, bool loop, Vector3 p)
    {
        float best = float.MaxValue, at = 0f, run = 0f;
        int segments = loop ? line.Count : line.Count - 1;
        for (int i = 0; i < segments; i++)
        {
            Vector3 a = Flat3(line[i]), ab = Flat3(line[(i + 1) % line.Count]) - a;
            float len = ab.Length();
            float t = len > 1e-6f ? Math.Clamp(Vector3.Dot(Flat3(p) - a, ab) / (len * len), 0f, 1f) : 0f;
            float d = Vector3.DistanceSquared(Flat3(p), a + ab * t);
            if (d < best) { best = d; at = run + t * len; }
            run += len;
        }
        return at;
    }

    private static float LineLength(IReadOnlyList<Vector3> line, bool loop)
        => line.Count < 2 ? 0f : PathLength(line) + (loop ? Vector3.Distance(Flat3(line[^1]), Flat3(line[0])) : 0f);

    // The racing line's direction at the segment (or the vertex between two) nearest p, turned to
    // agree with the gate-to-gate hint.
    private static Vector3 LineTangent(IReadOnlyList<Vector3> line, bool loop, Vector3 p, Vector3 hint)
    {
        int segments = loop ? line.Count : line.Count - 1;
        float best = float.MaxValue;
        var tangent = Vector3.Zero;
        for (int i = 0; i < segments; i++)
        {
            Vector3 a = Flat3(line[i]), ab = Flat3(line[(i + 1) % line.Count]) - a;
            float lenSq = ab.LengthSquared();
            if (lenSq < 1e-6f) continue;
            float t = Math.Clamp(Vector3.Dot(Flat3(p) - a, ab) / lenSq, 0f, 1f);
            float d = Vector3.DistanceSquared(Flat3(p), a + ab * t);
            // On a vertex both legs are nearest: the gate faces their bisector, so a craft coming
            // round the corner crosses it.
            if (d < best - 1e-3f) { best = d; tangent = Vector3.Normalize(ab); }
            else if (d <= best + 1e-3f) tangent += Vector3.Normalize(ab);
        }
        var dir = Flat(tangent, Flat(hint, Vector3.UnitZ));
        return Vector3.Dot(dir, Flat3(hint)) < 0f ? -dir : dir;
    }

    private static float PathLength(IReadOnlyList<Vector3> points)
    {
        float total = 0f;
        for (int i = 1; i < points.Count; i++) total += Vector3.Distance(Flat3(points[i - 1]), Flat3(points[i]));
        return total;
    }

    private static Vector3 Flat3(Vector3 v) => new(v.X, 0f, v.Z);

    private static Vector3 Flat(Vector3 v, Vector3 fallback)
    {
        var f = Flat3(v);
        return f.LengthSquared() > 1e-8f ? Vector3.Normalize(f) : fallback;
    }
}
