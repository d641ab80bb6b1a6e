using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Racing;
using HoverGame.Core.Simulation;

namespace HoverGame.Game.Visuals;

/// <summary>
/// Builds the route's checkpoint gates, one per route node, placed on the drawn surface;
/// the gate art itself lives in <see cref="CheckpointRenderer"/>.
/// </summary>
public sealed class CheckpointBuilder
{
    public CheckpointRenderer Build(Node parent, TrackData track, RouteGraph route)
    {
        var renderer = new CheckpointRenderer { Water = track.Water };
        parent.AddChild(renderer);

        int n = route.NodeCount;
        if (n == 0) return renderer;
        var field = new HeightField(track.Terrain);

        // Checkpoint placement tracks the drawn surface: terrain height, or the authored
        // height when the road is the collider.
        float SurfaceY(float x, float z, float authoredY)
            => track.RoadIsCollider ? authoredY : field.Height(x, z);
        float waterY = track.Water?.Level ?? float.NegativeInfinity;
        float halfSpan = track.Width * 0.5f + 1.5f;
        for (int i = 0; i < n; i++)
        {
            var p = route.Position(i);
            var normal = route.Normal(i);
            // Across-track unit vector, flattened (road normal + pitch would tilt the gate).
            var across = new Vector3(-normal.Z, 0, normal.X);
            float groundY = field.Height(p.X, p.Z);
            bool underwater = track.Water != null && groundY < waterY - 0.3f;
            // The last main gate of an open course.
            bool isFinish = !route.Loop && i == route.MainGateCount - 1;
            renderer.AddGate(new Vector3(p.X, SurfaceY(p.X, p.Z, p.Y), p.Z),
                across,
                halfSpan,
                underwater, waterY, isFinish,
                track.Water?.WaveAmplitude ?? 0.5f,
                groundY);
        }

        return renderer;
    }
}
