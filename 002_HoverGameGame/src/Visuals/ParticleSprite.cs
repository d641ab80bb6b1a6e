/*
 * Builds one shared 64x64 white radial texture when the type initializes: opaque at the centre,
 * 55% alpha halfway out, and transparent at the edge.
 */
using Godot;

namespace HoverGame.Game.Visuals;

/// <summary>Shared soft-glow particle texture so every effect uses a consistent sprite.</summary>
public static class ParticleSprite
{
    public static readonly GradientTexture2D Soft = BuildSoft();

    private static GradientTexture2D BuildSoft()
    {
        var g = new Gradient
        {
            Offsets = [0f, 0.5f, 1f],
            Colors =
            [
                new Color(1f, 1f, 1f, 1f),
                new Color(1f, 1f, 1f, 0.55f),
                new Color(1f, 1f, 1f, 0f),
            ],
        };
        // FillTo lies half the texture away from FillFrom, so offset 1 reaches the edge midpoints.
        return new GradientTexture2D
        {
            Gradient = g,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(0.5f, 1f),
            Width = 64,
            Height = 64,
        };
    }
}
