using System.Collections.Generic;
using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Settings;
using HoverGame.Core.Simulation;

namespace HoverGame.Game.Visuals;

/// <summary>
/// The per-route scenery (<c>track.Scenery</c>): deterministic scatter records expanded into
/// <c>MultiMesh</c> batches, one per prop kind. <c>AppliesTo</c> = it has any.
/// </summary>
public sealed class SceneryFeature : IWorldFeature
{
    public bool AppliesTo(TrackData track) => track.Scenery.Count > 0;

    public void Build(in WorldBuildContext ctx)
    {
        var (parent, track, quality, materials) = (ctx.Parent, ctx.Track, ctx.Quality, ctx.Materials);
        if (track.Scenery.Count == 0) return;
        var field = new HeightField(track.Terrain);
        var props = new PropLibrary();

        // Expand the scatter records (pure, hash-derived) into one transform list per prop
        // KIND — batched per kind so a scene stays a handful of draw calls regardless of prop
        // count.
        var byKind = new Dictionary<string, List<Transform3D>>();
        foreach (var sd in track.Scenery)
            foreach (var sp in SceneryScatter.Place(sd))
            {
                float baseY = field.Height(sp.Position.X, sp.Position.Z);
                var basis = new Basis(Vector3.Up, sp.YawRad)
                            .Scaled(new Vector3(sp.Scale, sp.Scale, sp.Scale));
                var t = new Transform3D(basis,
                    new Vector3(sp.Position.X, baseY + sp.Scale * 0.5f, sp.Position.Z));
                if (!byKind.TryGetValue(sd.Kind, out var list)) byKind[sd.Kind] = list = new List<Transform3D>();
                list.Add(t);
            }

        foreach (var (kind, transforms) in byKind)
        {
            // Per-kind material from the library.
            var mat = materials.Get(kind);
            if (props.TryGet(kind, out var mesh, out var cal))
            {
                // GLB art: the calibration rides along as each instance's TAIL transform.
                var tailored = new List<Transform3D>(transforms.Count);
                foreach (var t in transforms) tailored.Add(t * cal);
                parent.AddChild(RaceSceneBuilder.Cull(
                    RaceSceneBuilder.Batch(mesh, mat, tailored), quality));
            }
            else
            {
                parent.AddChild(RaceSceneBuilder.Cull(
                    RaceSceneBuilder.Batch(RaceSceneBuilder.SceneryFallbackMesh(kind), mat, transforms),
                    quality));
            }
        }
    }
}
