/*
 * Computes how far one authored bowl lowers the ground at a horizontal point: full depth across a
 * flat floor, then a cosine-squared falloff over the wall band down to zero.
 */
using System;
using System.Numerics;

namespace HoverGame.Core.Content;

/// <summary>
/// One hand-authored bowl over the terrain noise (design doc 6, “its key
/// geometric feature, a sharp-edged bowl, remains”): full <see cref="Depth"/>
/// out to <see cref="Radius"/>, then a smooth cosine
/// rise back to the noise height across the <see cref="Wall"/> — an outer
/// ramp the same height in every direction, so always traversable.
/// </summary>
public sealed record TerrainDepression
{
    /// <summary>Horizontal centre, metres. <c>Y</c> ignored — height is position-independent of it.</summary>
    public Vector3 Center { get; init; }

    /// <summary>Radius of the flat floor, metres.</summary>
    public float Radius { get; init; }

    /// <summary>Width of the wall, metres. [must be &gt; 0]</summary>
    public float Wall { get; init; } = 20f;

    /// <summary>Bowl depth, metres below the base height. [must be &gt; 0]</summary>
    public float Depth { get; init; } = 25f;

    /// <summary>Bowl offset at a horizontal position — full depth flat to
    /// <c>Radius</c>, decaying smoothly to 0 at <c>Radius + Wall</c>.</summary>
    public float DepthAt(float x, float z)
    {
        // A non-positive depth or wall gives no bowl, and the wall check also keeps the later
        // division by Wall away from zero.
        if (Depth <= 0 || Wall <= 0)
        {
            return 0;
        }

        float dx = x - Center.X;
        float dz = z - Center.Z;
        // Distance is measured from the floor's edge and clamped to 0 inside it, so the whole
        // floor gets full depth.
        float distance = MathF.Max(0f, MathF.Sqrt(dx * dx + dz * dz) - Radius);
        if (distance >= Wall)
        {
            return 0;
        }

        // Squaring the cosine eases from 1 at the floor edge to 0 at Radius + Wall; with Wall 20
        // and distance 10, cos(π/4)² = 0.5, so Depth 25 gives 12.5.
        float t = MathF.Cos(distance / Wall * (MathF.PI / 2f));
        return Depth * t * t;
    }
}
