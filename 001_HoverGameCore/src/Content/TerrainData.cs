using System.Collections.Generic;

namespace HoverGame.Core.Content;

/// <summary>
/// The terrain a course runs over, in the shared course space — same
/// coordinates a spline point uses, metres, elevation <c>Y</c>. See
/// <c>docs/procedural-content.md</c> §"Terrain" and the rationale in
/// <c>docs/external-terrain-engine-decision.md</c>: the simulation consults
/// <b>this number</b>, not the render mesh, so flight height and per-frame
/// drag match on every machine.
///
/// Two layers. The noise layer (<c>BaseHeight</c>, <c>Amplitude</c>,
/// <c>Frequency</c>, <c>Octaves</c>, <c>Seed</c>) is the continuous shape.
/// The hand-authored <c>Depressions</c> are the legibility layer, summed on
/// top at known radii.
/// </summary>
public sealed record TerrainData
{
    /// <summary>Baseline elevation: flat ground regardless of noise or bowls.</summary>
    public float BaseHeight { get; init; }

    /// <summary>Noise amplitude — the global "hilliness" knob.</summary>
    public float Amplitude { get; init; }

    /// <summary>Base noise frequency in 1/m. 0.012 gives broad features (~80 m
    /// wavelength) matching the track-visibility recipe's "big and gentle".</summary>
    public float Frequency { get; init; } = 0.012f;

    /// <summary>Octave count. 3 for both flat noise and ridged noise.</summary>
    public int Octaves { get; init; } = 3;

    /// <summary>Seed. <c>0</c> means the renderer derives it from the course
    /// seed (<c>"terrain"</c>); any non-zero value pins it independently.</summary>
    public uint Seed { get; init; } = 1;

    /// <summary>
    /// Optional <b>heightmap override</b> — course-authored terrain. When set
    /// (decoded from a <c>HeightmapChunk</c>), bilinear-sampling this grid
    /// <b>replaces</b> the procedural noise layer outright: the AI nudge, the
    /// ridged octaves and <c>Seed</c> all drop out, and
    /// <see cref="BaseHeight"/> becomes DEAD (the chunk's block is the
    /// terrain's whole identity). <c>Amplitude</c> still scales the eased
    /// boundary ripple. <see cref="Depressions"/> still sum on top; no
    /// runtime noise remains. <c>null</c> = the historical procedural path,
    /// byte-identical.
    /// </summary>
    public HeightmapData? Heightmap { get; init; }

    /// <summary>Hand-authored bowls summed on top of the noise layer.</summary>
    public IReadOnlyList<TerrainDepression> Depressions { get; init; } = System.Array.Empty<TerrainDepression>();
}
