/*
 * Describes one scenery cluster as an immutable record whose unset properties give twelve rock
 * instances scaled from 2 to 3 within 30 units of Center.
 */
namespace HoverGame.Core.Content;

using System.Numerics;

/// <summary>
/// One scenery cluster: a <see cref="Kind"/> template repeated <see cref="Count"/>
/// times (deterministic) or pseudo-randomly (seeded by <see cref="Seed"/>) within
/// <see cref="Radius"/> of <see cref="Center"/>, with per-instance scale drawn
/// from [<see cref="MinScale"/>, <see cref="MaxScale"/>].
/// </summary>
public sealed record SceneryData
{
    public Vector3 Center { get; init; }
    public float Radius { get; init; } = 30f;
    public int Count { get; init; } = 12;
    public string Kind { get; init; } = "rock";
    public float MinScale { get; init; } = 2f;
    public float MaxScale { get; init; } = 3f;
    /// <summary>
    /// Left unset it is 0, so every cluster that omits it shares one seed.
    /// </summary>
    public int Seed { get; init; }
}
