/*
 * Holds one track pickup's placement and effect settings as immutable values set only at creation.
 */
using System.Numerics;

namespace HoverGame.Core.Content;

/// <summary>
/// Being a record, two pickups with equal fields compare equal.
/// </summary>
public sealed record TrackPickup
{
    public Vector3 Position { get; init; }
    public float Radius { get; init; } = 6f;
    public PickupKind Kind { get; init; } = PickupKind.Boost;
    public float Amount { get; init; } = 1.5f;
    public string ArtifactId { get; init; } = "";
}
