using System;
using System.Collections.Generic;
using System.Numerics;
using HoverGame.Core.Content;

namespace HoverGame.Core.Simulation;

/// <summary>
/// One prop instance: pure position (yaw about +Y, uniform scale). The renderer
/// reads it; it stays out of the entity store (bodies are for moving things).
/// </summary>
public readonly record struct SceneryPlacement(Vector3 Position, float YawRad, float Scale);

/// <summary>
/// Seed-driven prop scatter for a placeholder scenery region — a pure function of
/// <see cref="SceneryData"/>, so the same region data always yields the same
/// placements. Collision-free: placeholder scenery is set dressing. No I/O, no
/// entities — the content layer resolves the file; this maps the resolved region to
/// placements.
/// </summary>
public static class SceneryScatter
{
    /// <summary>Deterministic in the region's contents; uniform over the disc.</summary>
    public static IReadOnlyList<SceneryPlacement> Place(SceneryData region)
    {
        int count = Math.Max(0, region.Count);
        var placements = new List<SceneryPlacement>(count);
        uint seed = (uint)region.Seed;
        for (int i = 0; i < count; i++)
        {
            float radius = region.Radius * MathF.Sqrt(Hash01(seed, i * 4)); // sqrt → uniform area
            float angle = Hash01(seed, i * 4 + 1) * (2f * MathF.PI);
            float yaw = Hash01(seed, i * 4 + 2) * (2f * MathF.PI);
            float scale = region.MinScale + (region.MaxScale - region.MinScale) * Hash01(seed, i * 4 + 3);
            var pos = new Vector3(
                region.Center.X + radius * MathF.Cos(angle),
                region.Center.Y,
                region.Center.Z + radius * MathF.Sin(angle));
            placements.Add(new SceneryPlacement(pos, yaw, scale));
        }
        return placements;
    }

    // xorshift-mix over (seed, i) → [0,1); integer-bit work only, so the output is
    // platform-exact.
    private static float Hash01(uint seed, int i)
    {
        uint x = seed * 747796405u + (uint)(i * -1403630843);
        x ^= x >> 15;
        x *= 0x85EBCA77u; // odd avalanche constant (2246822519)
        x ^= x >> 13;
        x *= 0xC2B2AE3Du; // 3266489917
        x ^= x >> 16;
        return (x & 0xFFFFFFu) / 16777216f;
    }
}
