using System;
using System.Collections.Generic;
using Godot;
using HoverGame.Core.Simulation;

namespace HoverGame.Game.Visuals;

/// <summary>Renders the ambient wildlife as two MultiMeshes of simple silhouettes (no GLB models): bird flocks as
/// V-shaped wing meshes bobbing in altitude, and ground herds as small quadruped-ish box meshes bobbing on the ground.
/// Geometry is generated procedurally, so each is one draw call regardless of flock/herd size.</summary>
public sealed partial class WildlifeRenderer : Node3D
{
    private static readonly Color BirdColor = new(0.10f, 0.10f, 0.12f);
    private static readonly Color AnimalColor = new(0.16f, 0.13f, 0.11f);

    private readonly List<Transform3D> _flockX = new();
    private readonly List<Transform3D> _herdX = new();
    private MultiMeshInstance3D _flocks = null!;
    private MultiMeshInstance3D _herds = null!;
    private bool _built;

    /// <summary>Samples the ground height at a world XZ.</summary>
    public Func<float, float, float> GroundHeight = (_, _) => 0f;

    /// <summary>Per-member scale multiplier (never below 0.1).</summary>
    public float MemberScale = 1f;

    /// <summary>When set, the birds and herds get an emissive material so they keep their silhouette in the dark.
    /// Set before the first <see cref="Sync"/> builds the materials.</summary>
    public bool Emissive;

    private void Build()
    {
        _flocks = new MultiMeshInstance3D
        {
            Multimesh = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = BirdMesh() },
            MaterialOverride = Silhouette(BirdColor),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ExtraCullMargin = 4096f,
        };
        _herds = new MultiMeshInstance3D
        {
            Multimesh = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = AnimalMesh() },
            MaterialOverride = Silhouette(AnimalColor),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ExtraCullMargin = 4096f,
        };
        AddChild(_flocks);
        AddChild(_herds);
        _built = true;
    }

    private StandardMaterial3D Silhouette(Color c)
    {
        var m = new StandardMaterial3D
        {
            AlbedoColor = c, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        if (Emissive)
        {
            // Keep the silhouette readable in the dark.
            m.EmissionEnabled = true;
            m.Emission = c.Lightened(0.30f);
            m.EmissionEnergyMultiplier = 1.3f;
        }

        return m;
    }

    /// <summary>Moves the flocks and herds for the current sim snapshot. <paramref name="time"/> is the world simulation
    /// time (drives the bob phase).</summary>
    public void Sync(IReadOnlyList<WildlifeCalls.WildlifeGroup> groups, float time)
    {
        if (!_built)
        {
            Build();
        }

        _flockX.Clear();
        _herdX.Clear();

        foreach (WildlifeCalls.WildlifeGroup g in groups)
        {
            bool flock = g.Kind == WildlifeKind.Flock;
            List<Transform3D> xs = flock ? _flockX : _herdX;
            float rad = flock ? 9f : 14f;
            float memberSize = flock ? 4.5f : 3.8f;
            float scale = memberSize * System.MathF.Max(0.10f, MemberScale);
            for (int i = 0; i < g.Count; i++)
            {
                float ang = Hash01(g.Seed, (i * 3) + 0) * Mathf.Tau;
                float r = rad * System.MathF.Sqrt(Hash01(g.Seed, (i * 3) + 1));
                float phase = Hash01(g.Seed, (i * 3) + 2) * Mathf.Tau;
                float ox = System.MathF.Cos(ang) * r;
                float oz = System.MathF.Sin(ang) * r;
                float bob = (flock ? 1.6f : 0.35f)
                            * System.MathF.Sin((time * (flock ? 6f : 2.5f)) + phase);
                float x = g.Center.X + ox;
                float z = g.Center.Z + oz;
                float y = flock
                    ? g.Center.Y + bob + ((Hash01(g.Seed, (i * 3) + 1) - 0.5f) * 5f)
                    : GroundHeight(x, z) + 0.6f + System.MathF.Max(0f, bob);
                var b = new Basis(Vector3.Up, g.Heading).Scaled(Vector3.One * scale);
                xs.Add(new Transform3D(b, new Vector3(x, y, z)));
            }
        }

        Commit(_flocks.Multimesh, _flockX);
        Commit(_herds.Multimesh, _herdX);
    }

    private static void Commit(MultiMesh mm, List<Transform3D> xforms)
    {
        if (mm.InstanceCount != xforms.Count)
        {
            mm.InstanceCount = xforms.Count;
        }

        for (int i = 0; i < xforms.Count; i++)
        {
            mm.SetInstanceTransform(i, xforms[i]);
        }
    }

    /// <summary>A bird as two flat wing triangles sharing a body root and nose.</summary>
    private static ArrayMesh BirdMesh()
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        void Tri(Vector3 a, Vector3 b, Vector3 c) { st.AddVertex(a); st.AddVertex(b); st.AddVertex(c); }
        Vector3 root = new(0f, 0f, 0.12f);
        Vector3 left = new(-0.50f, 0.24f, -0.16f);
        Vector3 right = new(0.50f, 0.24f, -0.16f);
        Vector3 nose = new(0f, -0.02f, -0.36f);
        Tri(root, left, nose);
        Tri(root, nose, right);
        st.GenerateNormals();
        return st.Commit();
    }

    /// <summary>A quadruped-ish box shape: y = height off the ground, z = length along the heading.</summary>
    private static ArrayMesh AnimalMesh()
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        // One chunky box for the body and one smaller for the head.
        var body = new BoxMesh { Size = new Vector3(0.4f, 0.45f, 1.0f) };
        st.AppendFrom(body, 0, new Transform3D(Basis.Identity, new Vector3(0f, 0.10f, 0f)));
        var head = new BoxMesh { Size = new Vector3(0.25f, 0.50f, 0.30f) };
        st.AppendFrom(head, 0, new Transform3D(Basis.Identity, new Vector3(0f, 0.30f, 0.50f)));
        st.GenerateNormals();
        return st.Commit();
    }

    private static float Hash01(int seed, int i)
    {
        int h = (seed * 747796405) + (i * -1403630843);
        h = ((h ^ (int)((uint)h >> 15)) * -2048144777);
        h = ((h ^ (int)((uint)h >> 13)) * -1028477379);
        h ^= (int)((uint)h >> 16);
        return (float)((uint)h & 0xFFFFFF) / 16777216f;
    }
}
