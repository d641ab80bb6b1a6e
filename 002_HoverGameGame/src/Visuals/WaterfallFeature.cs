/*
 * Builds two animated sheets for each waterfall with the waterfall shader: an upright plane
 * standing on the terrain under the waterfall's position and a flat plane just above the ground
 * there, both turned by the waterfall's yaw. Each waterfall gets its own material, and the foot's
 * copy differs only in foot_uv.
 */
using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Settings;
using HoverGame.Core.Simulation;

namespace HoverGame.Game.Visuals;

/// <summary>
/// Waterfalls — an upright sheet of animated water plus a flat sheet at its foot, both using the
/// shared waterfall shader. Deterministic.
/// </summary>
public sealed class WaterfallFeature : IWorldFeature
{
    private static readonly Godot.Shader WaterfallShader =
        Godot.ResourceLoader.Load<Godot.Shader>("res://shaders/waterfall.gdshader", cacheMode: Godot.ResourceLoader.CacheMode.Reuse);

    public bool AppliesTo(TrackData track) => track.Waterfalls.Count > 0;

    public void Build(in WorldBuildContext ctx)
    {
        Node parent = ctx.Parent;
        TrackData track = ctx.Track;
        VfxQuality quality = ctx.Quality;

        if (track.Waterfalls.Count == 0) return;

        var field = new HeightField(track.Terrain);

        foreach (WaterfallVolume wf in track.Waterfalls)
        {
            float baseY = field.Height(wf.Position.X, wf.Position.Z);
            float yaw = Mathf.DegToRad(wf.YawDeg);

            // 1. Upright falling sheet.
            var sheetMat = new ShaderMaterial { Shader = WaterfallShader };
            sheetMat.SetShaderParameter("scroll_speed", 2.2f);
            sheetMat.SetShaderParameter("opacity", 0.55f);
            sheetMat.SetShaderParameter("foot_uv", 0f);

            // PlaneMesh lies flat and faces up; the -π/2 roll about X stands it upright so that
            // Size.Y becomes vertical, then the yaw turns it. Centring at baseY+Height/2 puts its
            // lower edge on the terrain.
            var mi = new MeshInstance3D
            {
                Mesh = new PlaneMesh { Size = new Vector2(wf.Width, wf.Height) },
                MaterialOverride = sheetMat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Position = new Vector3(wf.Position.X, baseY + wf.Height * 0.5f, wf.Position.Z),
                Basis = new Basis(Vector3.Up, yaw) * new Basis(Vector3.Right, -Mathf.Pi * 0.5f)
            };
            parent.AddChild(RaceSceneBuilder.Cull(mi, quality));

            // 2. Flat sheet at the foot of the fall.
            var footMat = (ShaderMaterial)sheetMat.Duplicate();
            footMat.SetShaderParameter("foot_uv", 1f);

            // The foot sheet lies flat 0.3 above the terrain, as wide as the fall and 2.5 times
            // Thickness deep; a Thickness of 2 gives a depth of 5.
            var footMi = new MeshInstance3D
            {
                Mesh = new PlaneMesh { Size = new Vector2(wf.Width, wf.Thickness * 2.5f) },
                MaterialOverride = footMat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Position = new Vector3(wf.Position.X, baseY + 0.3f, wf.Position.Z),
                Basis = new Basis(Vector3.Up, yaw)
            };
            parent.AddChild(RaceSceneBuilder.Cull(footMi, quality));
        }
    }
}
