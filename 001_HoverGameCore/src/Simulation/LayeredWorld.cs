using System;
using System.Collections.Generic;
using System.Numerics;
using HoverGame.Core.Ports;

namespace HoverGame.Core.Simulation;

/// <summary>
/// Gameplay surfaces (roads, ramps, pads, ice) as real collision: vertical raycasts
/// take the hit with the smallest distance among their candidate triangles and the
/// base (terrain → water), so the downward probe lands on surfaces above or between
/// the terrain (floating road), walls and bounds stay on the base, and away from any
/// surface the result is byte-for-byte the base's. Broadphased: a per-triangle spatial
/// grid, queried with the cast segment's AABB — exact for the downward cast (candidates
/// are filtered by the same RaycastDown test) and a superset for any other direction
/// (candidates still run the 2-D path test). No side effects anywhere → undo-free.
/// </summary>
public sealed class LayeredWorld : IPhysicsWorld
{
    private readonly IPhysicsWorld _base;
    private readonly IReadOnlyList<Triangle> _surfaces;
    private readonly SpatialGrid? _grid;     // per-triangle grid; null iff no surfaces
    private const float TriangleGridCell = 24f;

    public IPhysicsWorld Base => _base;
    public IReadOnlyList<Triangle> Surfaces => _surfaces;
    public SpatialGrid? SurfaceGrid => _grid;

    public LayeredWorld(IPhysicsWorld baseWorld, IReadOnlyList<Triangle> surfaces)
    {
        _base = baseWorld;
        _surfaces = surfaces;
        _grid = surfaces.Count > 0 ? SpatialGrid.ForTriangles(surfaces, TriangleGridCell) : null;
    }

    /// <summary>Unwrap WaterWorld and return the LayeredWorld inside, if any.</summary>
    public static LayeredWorld? FindIn(IPhysicsWorld world)
    {
        while (true)
        {
            switch (world)
            {
                case LayeredWorld l: return l;
                case WaterWorld w: world = w.Base; break;
                default: return null;
            }
        }
    }

    private readonly List<int> _cand = new();
    private readonly HashSet<int> _seen = new();

    public bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RayHit hit)
    {
        bool found = _base.Raycast(origin, direction, maxDistance, out hit);
        float best = found ? hit.Distance : float.PositiveInfinity;
        if (_grid is null)
            return found;
        _grid.Query(
            MathF.Min(origin.X, origin.X + direction.X * maxDistance) - 0.001f,
            MathF.Min(origin.Z, origin.Z + direction.Z * maxDistance) - 0.001f,
            MathF.Max(origin.X, origin.X + direction.X * maxDistance) + 0.001f,
            MathF.Max(origin.Z, origin.Z + direction.Z * maxDistance) + 0.001f, _cand, _seen);
        for (int i = 0; i < _cand.Count; i++)
        {
            var surface = _surfaces[_cand[i]];
            if (!(direction.Y > 0f ? surface.RaycastUp(origin, direction, maxDistance, out var h)
                                   : surface.RaycastDown(origin, direction, maxDistance, out h)))
                continue;
            if (h.Distance < best)
            {
                best = h.Distance;
                hit = h;
                found = true;
            }
        }
        return found;
    }
}
