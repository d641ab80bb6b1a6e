using Godot;
using System.Collections.Generic;
using HoverGame.Core.Content;

namespace HoverGame.Game.Visuals;

/// <summary>
/// Foam trail behind each hovering craft. Only hovering craft with enough forward speed
/// lay a trail; otherwise the trail shrinks by one point per sync until it is gone.
/// <para>
/// Each craft keeps a polyline of past positions, sampled every SampleStep metres of
/// travel, up to MaxPoints points. All trails are redrawn as one immediate mesh every
/// Sync. Each ribbon is split into CrossStrips strips across its width; UV.x runs across
/// the width (0..1) and UV.y is the distance along the trail. Width grows with distance
/// up to MaxHalfWidth, and vertex alpha fades out towards MaxTrailLen. Vertices sit on the
/// drawn sea surface, lifted by FoamLift. Visual-only: nothing feeds back into the
/// simulation.
/// </para>
/// </summary>
public sealed partial class WakeRenderer : Node3D
{
    private const int MaxPoints = 30;
    private const float SampleStep = 1.8f;     // metres between trail points
    private const float MinSpeed = 6f;         // below this the trail stops growing
    private const float BaseHalfWidth = 0.6f;
    private const float SpreadPerMeter = 0.06f;
    private const float MaxHalfWidth = 3.4f;
    private const float RampLen = 3.5f;        // metres of trail before full width
    private const float MaxTrailLen = 48f;     // metres; the oldest tail fades past this
    private const float FoamLift = 0.1f;       // metres above the drawn water — against z-fighting, not bob hiding
    private const int CrossStrips = 4;

    private readonly Dictionary<int, List<Vector3>> _trails = new();
    private readonly HashSet<int> _seen = new();
    private readonly List<Vector3> _front = new(MaxPoints + 1);
    private readonly Vector3[] _right = new Vector3[MaxPoints + 2];
    private readonly float[] _dist = new float[MaxPoints + 2];
    private readonly Vector3[] _grid = new Vector3[(MaxPoints + 2) * (CrossStrips + 1)];
    private ImmediateMesh _mesh;
    private MeshInstance3D _mi;
    private Material _mat;
    private bool _surfaceOpen;
    private float _dt = 1f / 60f;
    private WaterData _water;
    private long _tick;

    public override void _Ready()
    {
        _mesh = new ImmediateMesh();
        _mat = LoadFoamMaterial();
        _mi = new MeshInstance3D { Mesh = _mesh, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, MaterialOverride = _mat };
        AddChild(_mi);
    }

    /// <summary>
    /// The dedicated foam shader when it exists and loads, else a plain unshaded material
    /// that takes its colour and alpha from the vertex colour.
    /// </summary>
    private static Material LoadFoamMaterial()
    {
        if (ResourceLoader.Exists("res://shaders/wake_foam.gdshader"))
        {
            var shader = ResourceLoader.Load<Shader>("res://shaders/wake_foam.gdshader", null, ResourceLoader.CacheMode.Reuse);
            if (shader != null)
            {
                return new ShaderMaterial { Shader = shader, RenderPriority = 1 };
            }
        }

        return new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            VertexColorUseAsAlbedo = true,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            AlbedoColor = Colors.White,
            RenderPriority = 1,
        };
    }

    /// <summary>Water state and time used to place the trails on the drawn sea surface.</summary>
    public void SetWater(WaterData water, long tick, float dt)
    {
        _water = water;
        _tick = tick;
        _dt = dt;
    }

    /// <summary>
    /// Updates each craft's trail from its index, position, hovering state and speed, then
    /// redraws all trails. Trails of craft that are no longer listed are dropped.
    /// </summary>
    public void Sync(IReadOnlyList<(int Index, Vector3 Position, bool Hovering, float Speed)> crafts)
    {
        if (_mesh == null)
        {
            return;
        }

        // Render-only toggle: skips drawing and trail updates while set.
        if (OS.GetEnvironment("HOVERGAME_NO_WAKE").Length > 0)
        {
            _mesh.ClearSurfaces();
            return;
        }

        _seen.Clear();
        _mesh.ClearSurfaces();
        _surfaceOpen = false;
        foreach (var c in crafts)
        {
            _seen.Add(c.Index);
            if (!_trails.TryGetValue(c.Index, out var trail))
            {
                _trails[c.Index] = trail = new List<Vector3>(MaxPoints + 1);
            }

            var wakes = c.Hovering && c.Speed > MinSpeed && _water != null;
            var pos = new Vector3(c.Position.X, 0f, c.Position.Z);
            if (wakes)
            {
                if (trail.Count == 0 || HorizDist(trail[0], pos) >= SampleStep)
                {
                    trail.Insert(0, pos);
                }

                while (trail.Count > MaxPoints)
                {
                    trail.RemoveAt(trail.Count - 1);
                }
            }
            else if (trail.Count > 0)
            {
                trail.RemoveAt(trail.Count - 1);
            }

            // While laying foam, the craft's current position leads the drawn ribbon.
            if (_water != null)
            {
                _front.Clear();
                if (wakes)
                {
                    _front.Add(pos);
                }

                _front.AddRange(trail);
                DrawTrail(_front);
            }
        }

        if (_surfaceOpen)
        {
            _mesh.SurfaceEnd();
            _surfaceOpen = false;
        }

        // Drop trails for craft that have left the race (e.g., new race started).
        if (_trails.Count > _seen.Count)
        {
            var removed = new List<int>();
            foreach (var k in _trails.Keys)
            {
                if (!_seen.Contains(k))
                {
                    removed.Add(k);
                }
            }

            foreach (var k in removed)
            {
                _trails.Remove(k);
            }
        }
    }

    /// <summary>
    /// One wake ribbon along the path: per-point lateral frames from the path direction,
    /// width growing and alpha fading with distance. Positions are built into a
    /// [point][cross strip] grid first so neighbouring quads share the same vertices.
    /// UV.x spans the width, UV.y is the distance along the trail; vertex colour carries alpha.
    /// </summary>
    private void DrawTrail(List<Vector3> path)
    {
        var n = path.Count;
        if (n < 2)
        {
            return;
        }
        _dist[0] = 0f;
        for (var k = 1; k < n; k++)
        {
            _dist[k] = _dist[k - 1] + HorizDist(path[k - 1], path[k]);
        }

        for (var k = 0; k < n; k++)
        {
            var fwd = Vector3.Zero;
            if (k > 0)
            {
                fwd = fwd + Forward(path[k - 1], path[k]);
            }
            if (k + 1 < n)
            {
                fwd = fwd + Forward(path[k], path[k + 1]);
            }
            if (fwd.LengthSquared() < 1e-6f)
            {
                fwd = Vector3.Forward;
            }
            fwd = fwd.Normalized();
            _right[k] = new Vector3(-fwd.Z, 0f, fwd.X);
        }

        var stride = CrossStrips + 1;
        for (var k = 0; k < n; k++)
        {
            var half = HalfWidth(_dist[k]);
            var c = path[k];
            var r = _right[k];
            for (var b = 0; b <= CrossStrips; b++)
            {
                var v = (b / (float)CrossStrips * 2f - 1f) * half;
                var x = c.X + r.X * v;
                var z = c.Z + r.Z * v;
                _grid[k * stride + b] = new Vector3(x, SurfaceY(x, z), z);
            }
        }

        for (var k = 0; k + 1 < n; k++)
        {
            var d0 = _dist[k];
            var d1 = _dist[k + 1];
            if (d1 - d0 < 1e-4f)
            {
                continue;
            }

            var a0 = Fade(d0);
            var a1 = Fade(d1);
            var baseA = k * stride;
            var baseB = (k + 1) * stride;
            for (var b = 0; b < CrossStrips; b++)
            {
                var u0 = b / (float)CrossStrips;
                var u1 = (b + 1) / (float)CrossStrips;
                var p00 = _grid[baseA + b];
                var p01 = _grid[baseA + b + 1];
                var p10 = _grid[baseB + b];
                var p11 = _grid[baseB + b + 1];
                Vert(p00, new Vector2(u0, d0), a0);
                Vert(p01, new Vector2(u1, d0), a0);
                Vert(p11, new Vector2(u1, d1), a1);
                Vert(p00, new Vector2(u0, d0), a0);
                Vert(p11, new Vector2(u1, d1), a1);
                Vert(p10, new Vector2(u0, d1), a1);
            }
        }
    }

    private static Vector3 Forward(Vector3 a, Vector3 b)
    {
        var d = a - b;
        d.Y = 0f;
        var len = d.Length();
        return len > 0.0001f ? d / len : Vector3.Zero;
    }

    private void Vert(Vector3 p, Vector2 uv, float alpha)
    {
        if (!_surfaceOpen)
        {
            _mesh.SurfaceBegin(Mesh.PrimitiveType.Triangles, _mat);
            _surfaceOpen = true;
        }

        _mesh.SurfaceSetColor(new Color(1f, 1f, 1f, alpha));
        _mesh.SurfaceSetUV(uv);
        _mesh.SurfaceAddVertex(p);
    }

    private static float HalfWidth(float d) =>
        Mathf.Min((BaseHalfWidth + (SpreadPerMeter * d)) * Mathf.SmoothStep(0f, RampLen, d), MaxHalfWidth);

    private static float Fade(float d)
    {
        var f = Mathf.Clamp(1f - (d / MaxTrailLen), 0f, 1f);
        return f * f;
    }

    private float SurfaceY(float x, float z) =>
        RaceSceneBuilder.SeaSurfaceDrawn(_water, x, z, _tick, _dt) + FoamLift;

    private static float HorizDist(Vector3 a, Vector3 b)
    {
        var dx = a.X - b.X;
        var dz = a.Z - b.Z;
        return Mathf.Sqrt((dx * dx) + (dz * dz));
    }
}
