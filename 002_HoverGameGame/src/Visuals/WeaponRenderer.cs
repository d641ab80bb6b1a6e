/*
 * Turns each frame's weapon shots into glowing beam meshes, plus a spark on hits, that fade out
 * over TracerLife seconds. Sync spawns the new shots first and then ages every live tracer, so a
 * fresh tracer already loses dt on its first frame. All beams share one cylinder mesh and all
 * sparks share one sphere mesh, but each gets its own material so alpha can fade per tracer.
 * Expired tracers free their nodes and leave the list.
 */
using System.Collections.Generic;
using Godot;
using HoverGame.Core.Racing;

namespace HoverGame.Game.Visuals;

/// <summary>Renders hitscan weapon shots as short-lived glowing blue beams along each shot's ray, with a small spark at
/// the hit point on a hit. Beams are tracers: they fade and are freed.</summary>
public sealed partial class WeaponRenderer : Node3D
{
    private const float TracerLife = 0.18f;
    private static readonly Color BeamColor = new(0.60f, 0.90f, 1.00f);
    private static readonly Color SparkColor = new(1.00f, 0.85f, 0.40f);

    private readonly List<Tracer> _active = new();
    private readonly CylinderMesh _beamMesh = new() { TopRadius = 0.12f, BottomRadius = 0.12f, Height = 1f, RadialSegments = 6 };
    private readonly SphereMesh _sparkMesh = new() { RadialSegments = 8, Rings = 6, Radius = 0.6f, Height = 1.2f };

    /// <summary>Spawns a tracer mesh per shot and advances/fades the live ones by <paramref name="dt"/>.</summary>
    public void Sync(IReadOnlyList<WeaponShot> shots, float dt)
    {
        foreach (WeaponShot s in shots)
        {
            Spawn(s);
        }

        // Walking backwards lets RemoveAt drop the current entry without shifting any entry not
        // yet visited.
        for (int i = _active.Count - 1; i >= 0; i--)
        {
            Tracer t = _active[i];
            t.Remaining -= dt;
            // Remaining over TracerLife gives the fade fraction: 0.09 left gives a = 0.5, so beam
            // alpha is 0.425 and the spark scale is 1 + 0.5 × 1.6 = 1.8.
            float a = Mathf.Clamp(t.Remaining / TracerLife, 0f, 1f);
            SetAlpha(t.Beam, a * 0.85f);
            if (t.Spark is not null)
            {
                SetAlpha(t.Spark, a);
                t.Spark.Scale = Vector3.One * (1f + ((1f - a) * 1.6f));
            }

            if (t.Remaining <= 0f)
            {
                t.Beam.QueueFree();
                t.Spark?.QueueFree();
                _active.RemoveAt(i);
            }
        }
    }

    private void Spawn(WeaponShot s)
    {
        Vector3 origin = GodotConvert.ToGodot(s.Origin) + (Vector3.Up * 0.40f);
        Vector3 dir = GodotConvert.ToGodot(s.Direction);
        // A near-zero direction cannot be oriented, so the shot gets no tracer at all.
        if (dir.LengthSquared() < 1e-4f)
        {
            return;
        }

        dir = dir.Normalized();
        // Orient the cylinder (its axis is local +Y) along the ray: Y is the beam axis, X/Z the cross-section.
        Vector3 side = Vector3.Up.Cross(dir);
        // A ray pointing straight up or down makes the cross product vanish, so a fixed side axis
        // keeps the basis usable.
        if (side.LengthSquared() < 1e-4f)
        {
            side = Vector3.Forward;
        }

        side = side.Normalized();
        Vector3 up = dir.Cross(side).Normalized();
        // The unit-height cylinder is centred on its origin, so scaling Y by Range and placing it
        // at the half-range point spans exactly origin to origin + dir·Range.
        var basis = new Basis(up, dir * s.Range, side);
        var mid = origin + (dir * (s.Range * 0.5f));
        // A new material per beam keeps SetAlpha on one tracer from changing any other.
        var beam = new MeshInstance3D { Mesh = _beamMesh, MaterialOverride = Glow(BeamColor) };
        beam.Transform = new Transform3D(basis, mid);
        AddChild(beam);

        var tracer = new Tracer { Beam = beam, Remaining = TracerLife };
        if (s.Hit)
        {
            var spark = new MeshInstance3D { Mesh = _sparkMesh, MaterialOverride = Glow(SparkColor) };
            spark.Position = GodotConvert.ToGodot(s.HitPoint) + (Vector3.Up * 0.6f);
            AddChild(spark);
            tracer.Spark = spark;
        }

        _active.Add(tracer);
    }

    private static StandardMaterial3D Glow(Color c) => new()
    {
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        AlbedoColor = c,
        EmissionEnabled = true,
        Emission = c,
        EmissionEnergyMultiplier = 2.5f,
    };

    private static void SetAlpha(MeshInstance3D mi, float alpha)
    {
        if (mi.MaterialOverride is StandardMaterial3D m)
        {
            Color c = m.AlbedoColor;
            c.A = alpha;
            m.AlbedoColor = c;
        }
    }

    private sealed class Tracer
    {
        public MeshInstance3D Beam = null!;
        public MeshInstance3D? Spark;
        public float Remaining;
    }
}
