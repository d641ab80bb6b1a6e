/*
 * Immutable records that hold track content; every property is init-only, so values are set in
 * object initializers, changed copies are made with `with`, and instances compare by value.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;

namespace HoverGame.Core.Content;

public sealed record WidthSection
{
    public int From { get; init; }

    public int To { get; init; }

    public float Width { get; init; }
}

public sealed record BranchData
{
    public string Id { get; init; } = "branch";

    /// <summary>
    /// Defaults to an empty array instead of null, so a branch with no waypoints still enumerates.
    /// </summary>
    public IReadOnlyList<Vector3> Waypoints { get; init; } = Array.Empty<Vector3>();

    public float BotShare { get; init; }

    public string? ParentBranch { get; init; }
}

public sealed record CentrelineData
{
    public IReadOnlyList<Vector3> Control { get; init; } = Array.Empty<Vector3>();

    /// <summary>
    /// The 8 and 4 apply whenever an initializer leaves these unset.
    /// </summary>
    public int SamplesPerSegment { get; init; } = 8;

    public int CheckpointStride { get; init; } = 4;
}

public sealed record TrackFeature
{
    public Vector3 Position { get; init; }

    public float Radius { get; init; } = 6f;

    public float Strength { get; init; } = 1f;
}
