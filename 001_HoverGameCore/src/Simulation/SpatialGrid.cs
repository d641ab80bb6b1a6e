using System.Numerics;
using HoverGame.Core.Content;

namespace HoverGame.Core.Simulation;

/// <summary>
/// Uniform XZ broadphase over a list: each cell holds the indices of the source items whose
/// footprint reaches it. Obstacles are bucketed by centre (callers widen their query by
/// <see cref="MaxHalfExtent"/>); triangles go into every cell their XZ bounds cover. Queries
/// return original list indices in ascending order, the order of the brute-force loop they replace.
/// </summary>
public sealed class SpatialGrid
{
    private readonly float _cellSize;
    private readonly Dictionary<(int X, int Z), List<int>> _cells = new();

    /// <summary>The largest item half-extent not covered by its cells (obstacle radius; 0 for triangles).</summary>
    public float MaxHalfExtent { get; }

    private SpatialGrid(float cellSize, float maxHalfExtent)
    {
        _cellSize = cellSize;
        MaxHalfExtent = maxHalfExtent;
    }

    public static SpatialGrid ForObstacles(IReadOnlyList<ObstacleData> obstacles, float cellSize)
    {
        var grid = new SpatialGrid(cellSize, obstacles.Count == 0 ? 0f : obstacles.Max(o => o.Radius));
        for (int i = 0; i < obstacles.Count; i++)
        {
            var p = obstacles[i].Position;
            grid.Add(i, p.X, p.Z, p.X, p.Z);
        }
        return grid;
    }

    public static SpatialGrid ForTriangles(IReadOnlyList<Triangle> triangles, float cellSize)
    {
        var grid = new SpatialGrid(cellSize, 0f);
        for (int i = 0; i < triangles.Count; i++)
        {
            var t = triangles[i];
            grid.Add(i, MathF.Min(t.A.X, MathF.Min(t.B.X, t.C.X)), MathF.Min(t.A.Z, MathF.Min(t.B.Z, t.C.Z)),
                        MathF.Max(t.A.X, MathF.Max(t.B.X, t.C.X)), MathF.Max(t.A.Z, MathF.Max(t.B.Z, t.C.Z)));
        }
        return grid;
    }

    /// <summary>
    /// Fills <paramref name="results"/> with the indices whose cells overlap the rectangle, each once,
    /// ascending. Both buffers are cleared first, so callers may reuse them.
    /// </summary>
    public void Query(float minX, float minZ, float maxX, float maxZ, List<int> results, HashSet<int> seen)
    {
        results.Clear();
        seen.Clear();
        int x0 = Cell(minX), z0 = Cell(minZ), x1 = Cell(maxX), z1 = Cell(maxZ);
        if ((long)(x1 - x0 + 1) * (z1 - z0 + 1) > _cells.Count)
        {
            foreach (var (key, items) in _cells)
                if (key.X >= x0 && key.X <= x1 && key.Z >= z0 && key.Z <= z1) Collect(items, results, seen);
        }
        else
        {
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                    if (_cells.TryGetValue((x, z), out var items)) Collect(items, results, seen);
        }
        results.Sort();
    }

    private static void Collect(List<int> items, List<int> results, HashSet<int> seen)
    {
        foreach (var i in items)
            if (seen.Add(i)) results.Add(i);
    }

    private void Add(int index, float minX, float minZ, float maxX, float maxZ)
    {
        for (int x = Cell(minX); x <= Cell(maxX); x++)
            for (int z = Cell(minZ); z <= Cell(maxZ); z++)
            {
                if (!_cells.TryGetValue((x, z), out var items)) _cells[(x, z)] = items = new List<int>();
                items.Add(index);
            }
    }

    private int Cell(float v) => (int)MathF.Floor(v / _cellSize);
}
