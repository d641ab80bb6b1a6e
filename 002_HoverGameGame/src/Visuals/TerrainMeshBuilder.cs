using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Simulation;
using Vec3 = System.Numerics.Vector3;

namespace HoverGame.Game.Visuals;

/// <summary>Turns the track's HeightField into a chunky, low-poly terrain mesh.</summary>
public static class TerrainMeshBuilder
{
    // How far the coarse outer ring of ground extends past the track's bounds.
    private const float Margin = 160f;

    /// <summary>Flat grid of the given size at height zero, tinted the same way
    /// as the terrain.</summary>
    public static ArrayMesh FlatGround(float size, float cell)
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        float h = size * 0.5f;
        for (float x = -h; x < h - 1e-3f; x += cell)
        for (float z = -h; z < h - 1e-3f; z += cell)
        {
            float x2 = x + cell, z2 = z + cell;
            FlatVert(st, x, z); FlatVert(st, x2, z); FlatVert(st, x2, z2);
            FlatVert(st, x, z); FlatVert(st, x2, z2); FlatVert(st, x, z2);
        }
        return st.Commit();
    }

    private static void FlatVert(SurfaceTool st, float x, float z)
    {
        st.SetNormal(Vector3.Up);
        st.SetUV(new Vector2(x * 0.05f, z * 0.05f));
        st.SetColor(MacroTint(x, z));
        st.AddVertex(new Vector3(x, 0f, z));
    }

    public static ArrayMesh Build(TrackData track, HeightField field)
    {
        var (minX, maxX, minZ, maxZ) = TrackBounds(track);

        // Two LOD zones. Inside a padded box around the track (ring 1) the ground
        // is subdivided 4 units a cell: there the craft actually ride over the
        // relief, so a coarse look would lie about the physics. Beyond that — and
        // only then — the ring-2 cells go 16 units a cell; never within ~60 units
        // of any waypoint.
        const float coarse = 16f, inner = 4f;
        float pad = 60f;
        float ix0 = SnapDown(minX - pad, coarse), ix1 = SnapUp(maxX + pad, coarse);
        float iz0 = SnapDown(minZ - pad, coarse), iz1 = SnapUp(maxZ + pad, coarse);

        float ox0 = SnapDown(minX - Margin, coarse), ox1 = SnapUp(maxX + Margin, coarse);
        float oz0 = SnapDown(minZ - Margin, coarse), oz1 = SnapUp(maxZ + Margin, coarse);

        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);

        // Ring 1: detailed grid over the padded track bounds.
        for (float x = ix0; x < ix1; x += inner)
            for (float z = iz0; z < iz1; z += inner)
                Quad(st, field, x, z, inner);

        // Ring 2: coarse apron around the detail ring.
        for (float x = ox0; x < ox1; x += coarse)
            for (float z = oz0; z < oz1; z += coarse)
            {
                bool insideInner = x >= ix0 && x + coarse <= ix1 && z >= iz0 && z + coarse <= iz1;
                if (!insideInner) Quad(st, field, x, z, coarse);
            }

        return st.Commit();
    }

    private static void Quad(SurfaceTool st, HeightField field, float x, float z, float cell)
    {
        float x2 = x + cell, z2 = z + cell;
        var p1 = P(field, x, z); var p2 = P(field, x2, z);
        var p3 = P(field, x2, z2); var p4 = P(field, x, z2);

        Tri(st, field, p1, p2, p3);
        Tri(st, field, p1, p3, p4);
    }

    private static float SnapDown(float v, float cell) => Mathf.Floor(v / cell) * cell;
    private static float SnapUp(float v, float cell) => Mathf.Ceil(v / cell) * cell;

    private static (float minX, float maxX, float minZ, float maxZ) TrackBounds(TrackData track)
    {
        float minX = track.StartPosition.X, maxX = minX;
        float minZ = track.StartPosition.Z, maxZ = minZ;
        foreach (var w in track.Waypoints)
        {
            minX = Mathf.Min(minX, w.X); maxX = Mathf.Max(maxX, w.X);
            minZ = Mathf.Min(minZ, w.Z); maxZ = Mathf.Max(maxZ, w.Z);
        }
        return (minX, maxX, minZ, maxZ);
    }

    private static void Tri(SurfaceTool st, HeightField field, Vector3 a, Vector3 b, Vector3 c)
    {
        Vert(st, field, a);
        Vert(st, field, b);
        Vert(st, field, c);
    }

    private static void Vert(SurfaceTool st, HeightField field, Vector3 v)
    {
        var n = field.Normal(v.X, v.Z);
        st.SetNormal(new Vector3(n.X, n.Y, n.Z));
        st.SetUV(new Vector2(v.X * 0.05f, v.Z * 0.05f));
        st.SetColor(MacroTint(v.X, z: v.Z));
        st.AddVertex(v);
    }

    /// <summary>Soft spatial brightness modulation — gentle, no hard seams between
    /// neighbouring cells, and deterministic (no RNG). It modulates the whole
    /// ground so it never reads as a flat plane.</summary>
    internal static Color MacroTint(float x, float z)
    {
        float broad = Mathf.Sin(x * 0.05f) * Mathf.Cos(z * 0.045f);
        float cross = Mathf.Sin((x * 0.6f - z * 0.8f) * 0.05f + 1.3f);   // diagonal band
        float n = broad * 0.6f + cross * 0.4f;
        float t = 1f + n * 0.22f;             // ±22% brightness, soft
        float warm = n * 0.06f;               // tiny warm/cool shift
        return new Color(t + warm, t, t - warm);
    }

    private static Vector3 P(HeightField field, float x, float z)
        => new(x, field.Height(x, z), z);

    /// <summary>The mesh is piecewise-linear over an inner-cell grid, so its true
    /// height can differ from the analytic field. Interpolating with the exact
    /// same triangle split as Build() reproduces the rendered surface, so the
    /// board can sit flush instead of floating or sinking into the ground.</summary>
    /// <remarks>Only valid inside the inner fine grid.</remarks>
    public static float MeshHeight(HeightField field, float x, float z)
    {
        const float inner = 4f;
        float x0 = Mathf.Floor(x / inner) * inner;
        float z0 = Mathf.Floor(z / inner) * inner;
        float fu = (x - x0) / inner, fv = (z - z0) / inner;
        // Which of the two per-quad triangles (p1,p2,p3 vs p1,p3,p4) contains the
        // point, and the plane equation through its three vertices.
        float a = field.Height(x0, z0);
        if (fu >= fv)                          // half {p1,p2,p3}
        {
            float b = field.Height(x0 + inner, z0);
            float c = field.Height(x0 + inner, z0 + inner);
            return a + (b - a) * fu + (c - b) * fv;
        }
        float d = field.Height(x0, z0 + inner);  // half {p1,p3,p4}
        float e = field.Height(x0 + inner, z0 + inner);
        return a + (e - d) * fu + (d - a) * fv;
    }
}
