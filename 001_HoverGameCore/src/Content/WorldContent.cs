/*
 * Describes each world's earthquake timing and the chasms it opens, with every field defaulted so
 * content can omit any of them.
 */
using System.Collections.Generic;
using System.Numerics;

namespace HoverGame.Core.Content;

/// <summary>
/// Per-world earthquake schedule and the chasms it opens, with defaults
/// for every field.
/// </summary>
public sealed record EarthquakeData
{
    public float Period { get; init; } = 0f;
    public float PhaseOffset { get; init; } = 0f;
    public float TremorSeconds { get; init; } = 3f;
    public float OpenSeconds { get; init; } = 4f;
    public float TremorShake { get; init; } = 3f;
    /// <summary>
    /// Defaults to an empty list, so a world with no chasms still has a non-null Chasms.
    /// </summary>
    public IReadOnlyList<Chasm> Chasms { get; init; } = [];
}

public sealed record Chasm
{
    public Vector3 At { get; init; }
    public float Radius { get; init; } = 8f;
}
