using System.Collections.Generic;
using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Settings;
using HoverGame.Core.Simulation;

namespace HoverGame.Game.Visuals;

/// <summary>
/// Shoreline surf — high-vfx water routes only: on the beach, where the ground sits around the
/// water line next to submerged ground, a few particle emitters throw up white spray. Particles
/// only, no colliding geometry.
/// </summary>
public sealed class ShoreSprayFeature : IWorldFeature
{
    public bool AppliesTo(TrackData track) => track.Water is not null;

    public void Build(in WorldBuildContext ctx)
    {
        var (parent, track, quality) = (ctx.Parent, ctx.Track, ctx.Quality);
        if (quality != VfxQuality.High) return;
        var water = track.Water;
        if (water is null) return;
        var field = new HeightField(track.Terrain);
        if (field.IsFlat) return;   // lake placeholder terrain: no coast
        var (wcx, wcz, wExtent) = RaceSceneBuilder.WaterExtent(track);
        float wy = water.Level;

        var droplet = new QuadMesh { Size = new Vector2(5.0f, 5.0f) };
        // White particle-billboard surf, alpha-faded over its life through the colour ramp.
        var surfMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.92f, 0.95f, 0.98f, 1.0f),
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            VertexColorUseAsAlbedo = true,
            AlbedoTexture = ParticleSprite.Soft,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        var gradient = new Gradient
        {
            Offsets = new[] { 0f, 0.25f, 1f },
            Colors = new[] { new Color(1, 1, 1, 0.0f), new Color(0.95f, 0.97f, 1, 0.7f),
                             new Color(0.9f, 0.92f, 0.96f, 0.0f) },
        };
        var ramp = new Curve();
        ramp.AddPoint(new Vector2(0.0f, 0.7f)); ramp.AddPoint(new Vector2(1.0f, 1.8f));

        // Scan a coarse grid over the water's extent for at most 14 emitters. A cell qualifies
        // if its ground sits around the water line (0.2 below to 1 above) AND a neighbouring
        // cell is submerged, and no emitter already stands within a few cells of it.
        var picked = new List<Vector3>();
        const int cells = 28;
        float cell = wExtent / cells, half0 = wExtent * 0.5f, minGap = cell * 2.5f;
        for (int ix = 0; ix < cells && picked.Count < 14; ix++)
        for (int iz = 0; iz < cells && picked.Count < 14; iz++)
        {
            float x = wcx - half0 + (ix + 0.5f) * cell, z = wcz - half0 + (iz + 0.5f) * cell;
            float h = field.Height(x, z);
            if (h < wy - 0.2f || h > wy + 1f) continue;
            bool adjacentWet = field.Height(x + cell, z) < wy - 0.5f
                               || field.Height(x - cell, z) < wy - 0.5f
                               || field.Height(x, z + cell) < wy - 0.5f
                               || field.Height(x, z - cell) < wy - 0.5f;
            if (!adjacentWet) continue;
            var pos = new Vector3(x, wy, z);
            bool tooClose = false;
            foreach (var p in picked) if (pos.DistanceTo(p) < minGap) { tooClose = true; break; }
            if (tooClose) continue;
            picked.Add(pos);

            var spray = new CpuParticles3D
            {
                Amount = 14,
                Lifetime = 2.4f,
                LocalCoords = false,                        // world space
                Direction = Vector3.Up, Spread = 40f,
                InitialVelocityMin = 1.6f, InitialVelocityMax = 3.6f,
                Gravity = new Vector3(0, 0.6f, 0),          // light buoyancy
                ScaleAmountMin = 0.7f, ScaleAmountMax = 1.7f, ScaleAmountCurve = ramp,
                ColorRamp = gradient,
                EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
                EmissionSphereRadius = 6.0f,
                Mesh = droplet,
                MaterialOverride = surfMat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Position = pos + new Vector3(0, 0.3f, 0),
            };
            parent.AddChild(spray);
        }
    }
}
