/*
 * Builds a volcano at each volcano hazard: a cone mesh rising from the terrain to the hazard's
 * spawn height, a glowing crater cylinder and lava disk at the top, and, when the hazard has a
 * lava foot, a lava ribbon from the crater to the foot that ends in a hot pond with rising steam
 * particles. Materials, the steam gradient and the size curve are created once per Build and
 * shared by every volcano; only meshes and nodes are made per hazard. The lava ribbon reuses the
 * waterfall shader with a lava colour and its own scroll settings.
 */
using System;
using System.Collections.Generic;
using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Settings;
using HoverGame.Core.Simulation;

namespace HoverGame.Game.Visuals;

/// <summary>
/// Volcanoes for volcano hazards: a rock cone notched toward the lava foot, a glowing crater,
/// and — where there is a lava foot — a lava ribbon running down to a glowing pond with steam wisps.
/// </summary>
public sealed class VolcanoFeature : IWorldFeature
{
    /// <summary>
    /// Loaded once for the class and shared by all builds; it is the same shader file the
    /// waterfalls use.
    /// </summary>
    private static readonly Godot.Shader WaterfallShader =
        Godot.ResourceLoader.Load<Godot.Shader>("res://shaders/waterfall.gdshader", cacheMode: Godot.ResourceLoader.CacheMode.Reuse);

    public bool AppliesTo(TrackData track)
    {
        foreach (TrackHazard h in track.TrackHazards) if (h.Type == TrackHazardType.Volcano) return true;
        return false;
    }

    public void Build(in WorldBuildContext ctx)
    {
        Node parent = ctx.Parent;
        TrackData track = ctx.Track;
        VfxQuality quality = ctx.Quality;

        bool any = false;
        foreach (TrackHazard h in track.TrackHazards)
            if (h.Type == TrackHazardType.Volcano) { any = true; break; }
        // Repeats the hazard scan, so Build adds nothing on tracks without volcanoes.
        if (!any) return;

        var field = new HeightField(track.Terrain);
        var rockMat = new StandardMaterial3D { VertexColorUseAsAlbedo = true, Roughness = 0.95f };
        // The rock texture is optional: without the file the cone keeps only its vertex colours.
        // Triplanar mapping means the cone needs no UVs, and the normal map is added only at High
        // quality and only when its own file exists.
        if (ResourceLoader.Exists("res://content/textures/rock/albedo.png"))
        {
            rockMat.AlbedoTexture = ResourceLoader.Load<Texture2D>("res://content/textures/rock/albedo.png", cacheMode: ResourceLoader.CacheMode.Reuse);
            rockMat.Uv1Triplanar  = true;
            rockMat.Uv1Scale      = new Vector3(0.11f, 0.11f, 0.11f);
            if (quality == VfxQuality.High && ResourceLoader.Exists("res://content/textures/rock/normal.png"))
            {
                rockMat.NormalEnabled = true;
                rockMat.NormalTexture = ResourceLoader.Load<Texture2D>("res://content/textures/rock/normal.png", cacheMode: ResourceLoader.CacheMode.Reuse);
                rockMat.NormalScale   = 2.4f;
            }
        }
        var innerMat = new StandardMaterial3D { AlbedoColor = new Color(1.00f, 0.50f, 0.12f, 1f),
            Emission = new Color(1.5f, 0.55f, 0.08f, 1f), EmissionEnabled = true, EmissionEnergyMultiplier = 3.2f };
        var glowMat = new StandardMaterial3D { AlbedoColor = new Color(1.00f, 0.60f, 0.18f, 1f),
            Emission = new Color(1.7f, 0.60f, 0.10f, 1f), EmissionEnabled = true, EmissionEnergyMultiplier = 4.0f };
        var lavaMat = new ShaderMaterial { Shader = WaterfallShader };
        lavaMat.SetShaderParameter("water_color", new Color(1.70f, 0.50f, 0.08f, 1f));
        lavaMat.SetShaderParameter("scroll_speed", 0.50f);
        lavaMat.SetShaderParameter("scroll_dir", -1f);
        lavaMat.SetShaderParameter("opacity", 0.95f);

        // Steam wisps over the lava pond.
        var steamMesh = new QuadMesh { Size = new Vector2(7f, 7f) };
        var steamMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.95f, 0.96f, 0.99f, 1f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            VertexColorUseAsAlbedo = true, AlbedoTexture = ParticleSprite.Soft, CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        // Alpha rises from 0 to 0.40 at a quarter of each wisp's lifetime and returns to 0, so
        // wisps fade in and out, while the size curve grows them from 1x to 2.4x.
        var steamRamp = new Gradient { Offsets = new float[] { 0.0f, 0.25f, 1.0f },
            Colors = new Color[] { new Color(1f, 1f, 1f, 0f), new Color(0.95f, 0.96f, 0.99f, 0.40f), new Color(0.90f, 0.92f, 0.96f, 0f) } };
        var steamSizeCurve = new Curve();
        steamSizeCurve.AddPoint(new Vector2(0f, 1.0f)); steamSizeCurve.AddPoint(new Vector2(1f, 2.4f));

        foreach (TrackHazard h in track.TrackHazards)
        {
            if (h.Type != TrackHazardType.Volcano) continue;

            var anchor = new Vector3(h.Spawn.X, h.Spawn.Y, h.Spawn.Z);
            float baseY = field.Height(anchor.X, anchor.Z);
            // Height is clamped to at least 10: a spawn 40 above the terrain gives vheight 40 and
            // vbase 24, while a spawn only 4 above still gets vheight 10 and vbase 6.
            float vheight = Mathf.Max(10f, anchor.Y - baseY);
            float vbase = vheight * 0.6f;                 // base half-width; steep volcano flank
            // Notch direction: toward the lava foot, if there is one.
            var flowDir = h.LavaFoot.LengthSquared() > 0.001f
                ? new Vector2(h.LavaFoot.X - anchor.X, h.LavaFoot.Z - anchor.Z)
                : Vector2.Zero;

            // 1. Crater cone, with a notch left open toward the lava foot.
            var cone = RaceSceneBuilder.BuildVolcanoMesh(vbase, vheight, flowDir, rockMat);
            // flowDir, which picks the notch side, is zero when LavaFoot lies within about 0.03 of
            // the world origin; the same test gates the ribbon and pond below. The cone stands on
            // the terrain under the spawn.
            cone.Position = new Vector3(anchor.X, baseY, anchor.Z);
            parent.AddChild(cone);

            // 2. Inner crater cylinder.
            parent.AddChild(new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = vbase * 0.20f, BottomRadius = vbase * 0.30f, Height = 3.5f, RadialSegments = 18 },
                MaterialOverride = glowMat, Position = new Vector3(anchor.X, anchor.Y - 1.5f, anchor.Z),
            });
            // 3. Glowing lava disk inside the crater.
            parent.AddChild(new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = vbase * 0.17f, BottomRadius = vbase * 0.17f, Height = 0.4f, RadialSegments = 18 },
                MaterialOverride = innerMat, Position = new Vector3(anchor.X, anchor.Y + 0.4f, anchor.Z),
            });

            // 4. Lava ribbon + pond — only when there is a lava foot.
            if (h.LavaFoot.LengthSquared() > 0.001f)
            {
                // The foot is used as given, including its Y; only the extension points added
                // below are snapped to the terrain.
                var foot = new Vector3(h.LavaFoot.X, h.LavaFoot.Y, h.LavaFoot.Z);
                // Meandering lava ribbon from the crater down the flank toward the foot.
                var pts = new List<Vector3>();
                var widths = new List<float>();
                var a = new Vector2(anchor.X, anchor.Z);
                var d = new Vector2(foot.X, foot.Z) - a;
                // When the foot lies directly below the crater, Vector2.Down stands in so Rotated
                // still has a direction to turn.
                d = d.LengthSquared() > 0.0001f ? d.Normalized() : Vector2.Down;
                const int N = 8;
                for (int i = 0; i <= N; i++)
                {
                    float t = 0.04f + 0.96f * i / N;                     // fraction down the flank
                    // Over nine points t runs 0.04, 0.16 … 1.0; lateral reaches vbase at t = 1
                    // (about 0.435*vbase at t = 0.5), and y falls to anchor.Y-vheight, which
                    // equals the terrain height whenever the clamp to 10 did not apply.
                    float lateral = vbase * Mathf.Pow(t, 1.2f);
                    float frac = 1f - t;
                    // The meander angle is looked up by the fraction still remaining and rotates
                    // the downhill direction about the crater centre.
                    float ang = RaceSceneBuilder.LavaMeander(frac);
                    var p = a + d.Rotated(ang) * lateral;
                    float y = anchor.Y - t * vheight;
                    pts.Add(new Vector3(p.X, y, p.Y));
                    // Widths wobble within ±10% of 6.5.
                    widths.Add(6.5f * (1f + 0.10f * Mathf.Sin(i * 1.9f)));
                }
                // Final stretch: out to the foot, just above the terrain, broadening as it goes.
                var end = pts[pts.Count - 1];
                // Three more points lie at thirds of the way from the last flank point to the
                // foot, each 0.3 above the terrain, with widths of about 10.67, 13.83 and 17
                // because k starts at 1; pts ends with 12 entries, matched one-to-one by widths.
                for (int k = 1; k <= 3; k++)
                {
                    float m = k / 3f;
                    var p2 = end.Lerp(foot, m);
                    p2.Y = field.Height(p2.X, p2.Z) + 0.3f;
                    pts.Add(p2);
                    widths.Add(Mathf.Lerp(7.5f, 17.0f, m));
                }
                parent.AddChild(RaceSceneBuilder.Cull(RaceSceneBuilder.BuildLavaRibbon(pts, widths, lavaMat), quality));

                // Lava pond — a hot disk at the track's water level, or at the foot's height without water.
                var water = track.Water;
                // A track with water puts the pond at its Level even when the foot is above or
                // below that level; otherwise the pond uses the foot's Y.
                float poolY = water?.Level ?? foot.Y;
                var pool = new Vector3(foot.X, poolY, foot.Z);
                // Raising the 0.5-tall disk by 0.25 sets its bottom at poolY. The wisps that
                // follow use world coordinates and an upward gravity of 1.3, so they keep rising
                // from a 7-radius sphere 1.5 above the pond, with 18 particles at Low quality and
                // 32 otherwise.
                parent.AddChild(RaceSceneBuilder.Cull(new MeshInstance3D
                {
                    Mesh = new CylinderMesh { TopRadius = 7.0f, BottomRadius = 8.5f, Height = 0.5f, RadialSegments = 22 },
                    MaterialOverride = innerMat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    Position = pool + new Vector3(0f, 0.25f, 0f),
                }, quality));

                // Lava-surface wisps over the pond.
                parent.AddChild(RaceSceneBuilder.Cull(new CpuParticles3D
                {
                    Emitting = true, Amount = quality == VfxQuality.Low ? 18 : 32, Lifetime = 2.8, LocalCoords = false,
                    Direction = Vector3.Up, Spread = 16f, InitialVelocityMin = 2.5f, InitialVelocityMax = 5.5f, Gravity = new Vector3(0f, 1.3f, 0f),
                    ScaleAmountMin = 0.7f, ScaleAmountMax = 1.6f, ScaleAmountCurve = steamSizeCurve, ColorRamp = steamRamp,
                    EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere, EmissionSphereRadius = 7.0f, Mesh = steamMesh,
                    MaterialOverride = steamMat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    Position = pool + new Vector3(0f, 1.5f, 0f),
                }, quality));
            }
        }
    }
}
