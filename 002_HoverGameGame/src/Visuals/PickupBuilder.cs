using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Simulation;

namespace HoverGame.Game.Visuals;

/// <summary>
/// Builds the track's pickups. Like checkpoints, placement follows the drawn surface via
/// <see cref="HeightField"/>.
/// </summary>
public sealed class PickupBuilder
{
    public PickupRenderer Build(Node parent, TrackData track)
    {
        var renderer = new PickupRenderer();
        parent.AddChild(renderer);
        if (track.Pickups.Count == 0) return renderer;
        var field = new HeightField(track.Terrain);
        // Pickups sit ON the drawn surface: terrain height, or the authored elevation when the
        // road is the collider. Same rule as CheckpointBuilder.
        float SurfaceY(float x, float z, float authoredY)
            => track.RoadIsCollider ? authoredY : field.Height(x, z);
        foreach (var p in track.Pickups)
            renderer.AddPickup(new Vector3(p.Position.X, SurfaceY(p.Position.X, p.Position.Z, p.Position.Y), p.Position.Z),
                               p.Kind, p.Radius);
        return renderer;
    }
}
