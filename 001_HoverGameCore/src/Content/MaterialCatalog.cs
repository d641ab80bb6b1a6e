/*
 * Defines keyed surface materials, each with a texture set, a tint and shading values, plus a
 * built-in default catalog and obstacle placement records. Get returns the first material whose
 * key matches exactly and case-sensitively, or builds a mid-gray one otherwise, so a lookup never
 * yields null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace HoverGame.Core.Content;

public sealed record MaterialDef
{
    public string Key { get; init; } = "";
    public string TextureSet { get; init; } = "";
    /// <summary>
    /// A fallback built by Get keeps these shading defaults but sets the tint to 0.5 gray.
    /// </summary>
    public Vector3 Tint { get; init; } = Vector3.One;
    public float Roughness { get; init; } = 1f;
    public float Metallic { get; init; } = 0f;
    public float UvScale { get; init; } = 1f;
    public float NormalStrength { get; init; } = 1f;
}

public sealed record MaterialCatalog
{
    /// <summary>
    /// Get scans this list in order, so when two entries share a key the earlier one wins.
    /// </summary>
    public IReadOnlyList<MaterialDef> Materials { get; init; } = [];

    /// <summary>
    /// Several keys share a texture set and differ only in tint or scale: gravel reuses the rock
    /// textures with UvScale 4.
    /// </summary>
    public static readonly MaterialCatalog Default = new()
    {
        Materials =
        [
            new MaterialDef { Key = "terrain", TextureSet = "ground", Tint = new(0.19f, 0.25f, 0.17f), Roughness = 1f, UvScale = 1f },
            new MaterialDef { Key = "ground-flat", TextureSet = "ground", Tint = new(0.14f, 0.17f, 0.20f), Roughness = 1f, UvScale = 1f },
            new MaterialDef { Key = "road", TextureSet = "road", Tint = new(0.10f, 0.11f, 0.13f), Roughness = 0.92f, UvScale = 1f },
            new MaterialDef { Key = "rock", TextureSet = "rock", Tint = new(0.34f, 0.33f, 0.31f), Roughness = 1f, UvScale = 1f },
            new MaterialDef { Key = "building", TextureSet = "building", Tint = new(0.42f, 0.44f, 0.50f), Roughness = 0.6f, Metallic = 0.1f, UvScale = 1f },
            new MaterialDef { Key = "bark", TextureSet = "bark", Tint = new(0.66f, 0.54f, 0.43f), Roughness = 1f, UvScale = 1.5f, NormalStrength = 2.5f },
            new MaterialDef { Key = "canopy", TextureSet = "canopy", Tint = new(0.18f, 0.42f, 0.20f), Roughness = 1f, UvScale = 1f },
            new MaterialDef { Key = "gravel", TextureSet = "rock", Tint = new(0.40f, 0.36f, 0.30f), Roughness = 1f, UvScale = 4f },
        ],
    };

    /// <summary>Falls back to a neutral mid-gray for unknown keys (forward-compat).</summary>
    public MaterialDef Get(string key) =>
        Materials.FirstOrDefault(m => m.Key == key)
        ?? new MaterialDef { Key = key, Tint = new Vector3(0.5f, 0.5f, 0.5f) };
}

/// <summary>
/// Without explicit values, an obstacle is a rock of radius 2 and height 6 at its position.
/// </summary>
public sealed record ObstacleData
{
    public Vector3 Position { get; init; }
    public float Radius { get; init; } = 2f;
    public float Height { get; init; } = 6f;
    public string Kind { get; init; } = "rock";
}
