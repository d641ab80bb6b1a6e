using System;
using System.Collections.Generic;
using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Settings;
using HoverGame.Core.Simulation;

namespace HoverGame.Game.Visuals;

/// <summary>
/// Optional detour legs — <c>track.Branches</c>: each is its own freestanding road along its
/// own waypoints, drawn at the spine's surface width and colour. A branch starts wherever its
/// OWN first waypoint is, not where the spine is.
/// </summary>
public sealed class BranchesFeature : IWorldFeature
{
    public bool AppliesTo(TrackData track) => track.Branches.Count > 0;

    public void Build(in WorldBuildContext ctx)
    {
        var (parent, track, quality) = (ctx.Parent, ctx.Track, ctx.Quality);
        if (track.Branches.Count == 0) return;
        var field = new HeightField(track.Terrain);
        // On shaped terrain the road floor follows the rendered terrain mesh, just above it.
        Func<float, float, float>? floor = track.RoadIsCollider || track.Terrain is null || field.IsFlat
            ? null : (x, z) => TerrainMeshBuilder.MeshHeight(field, x, z) + RaceSceneBuilder.DrapeClearance;
        float surfaceWidth = track.Width * 0.72f;          // the spine rate
        float SurfaceY(float x, float z, float authoredY)
            => track.RoadIsCollider ? authoredY : field.Height(x, z);
        var mat = new StandardMaterial3D                   // the spine's surface colour
        { AlbedoColor = new Color(0.34f, 0.3f, 0.24f, 1), Roughness = 1f,
          CullMode = BaseMaterial3D.CullModeEnum.Disabled };
        foreach (var branch in track.Branches)
        {
            if (branch.Waypoints.Count < 2) continue;
            // Each leg is cut into ~8 m steps, every sample sitting on the drawn surface.
            var pts = new List<Vector3>();
            for (int w = 0; w + 1 < branch.Waypoints.Count; w++)
            {
                var a = branch.Waypoints[w];
                var b = branch.Waypoints[w + 1];
                var from = new Vector3(a.X, 0, a.Z);
                var to = new Vector3(b.X, 0, b.Z);
                int steps = Math.Max(1, Mathf.RoundToInt((to - from).Length() / 8f));
                for (int s = 0; s < steps; s++)
                {
                    float t = (float)s / steps;
                    var q = from.Lerp(to, t);
                    pts.Add(new Vector3(q.X, SurfaceY(q.X, q.Z, Mathf.Lerp(a.Y, b.Y, t)), q.Z));
                }
            }
            var last = branch.Waypoints[branch.Waypoints.Count - 1];
            pts.Add(new Vector3(last.X, SurfaceY(last.X, last.Z, last.Y), last.Z));
            bool[]? gap = null;
            if (!track.RoadIsCollider && track.Water is { } dw)
            {
                gap = new bool[pts.Count];
                for (int i = 0; i + 1 < pts.Count; i++)
                    gap[i] = field.Height(pts[i].X, pts[i].Z) < dw.Level - 0.2f
                               && field.Height(pts[i + 1].X, pts[i + 1].Z) < dw.Level - 0.2f;
                RaceSceneBuilder.ExtendGapsAcrossCliffs(pts, gap, false);
            }
            parent.AddChild(new MeshInstance3D
            { Mesh = TrackMeshBuilder.Road(pts, surfaceWidth, gap, floor, false),
              MaterialOverride = mat });
        }
    }
}
