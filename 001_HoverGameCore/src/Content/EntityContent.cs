/*
 * Defines immutable content records: a yawed tunnel track section that projects world points onto
 * its forward and lateral axes, plus unlock and upgrade-node data for progression. AlongAxis and
 * Clamp both take their axis from Axis and measure from Position. Clamp then rebuilds a world
 * point from the limited local coordinates and reports which limit was hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace HoverGame.Core.Content;

#region Content records
/// <summary>Generated track section geometry.</summary>
public sealed record TunnelSection
{
    public System.Numerics.Vector3 Position { get; init; }
    public float YawDeg { get; init; }
    /// <summary>
    /// Length is the full span; WithinLength compares against half of it, so 110 accepts points up
    /// to 55 either side of Position.
    /// </summary>
    public float Length { get; init; } = 110f;
    public float Width { get; init; } = 24f;
    public float Ceiling { get; init; } = 16f;

    /// <summary>Unit vector along the section's local X axis (forward).</summary>
    private (float fx, float fz) Axis()
    {
        // Converts degrees to radians: yaw 0 gives axis (1, 0), world +X, and yaw 90 gives (0, 1),
        // world +Z.
        float a = YawDeg * (float)(Math.PI / 180.0);
        return (MathF.Cos(a), MathF.Sin(a));
    }

    /// <summary>Signed distance along the section axis from its centre.</summary>
    public float AlongAxis(System.Numerics.Vector3 p)
    {
        var (fx, fz) = Axis();
        var d = p - Position;
        return d.X * fx + d.Z * fz;
    }

    /// <summary>True when the point projects inside the section's span.</summary>
    public bool WithinLength(System.Numerics.Vector3 p) =>
        MathF.Abs(AlongAxis(p)) <= Length * 0.5f;

    /// <summary>Clamp a point's lateral offset into the tunnel width minus a margin. Returns the
    /// clamped position and whether it had to move. Ceiling clamps Y.</summary>
    public (System.Numerics.Vector3 position, bool hitLateral, bool hitCeiling) Clamp(
        System.Numerics.Vector3 p, float margin)
    {
        var (fx, fz) = Axis();
        var d = p - Position;
        float along = d.X * fx + d.Z * fz;
        // Lateral offset uses the perpendicular (-fz, fx); at yaw 0 it reduces to d.Z.
        float lat   = -d.X * fz + d.Z * fx;
        // The floor at zero keeps the clamp range valid when margin exceeds half the width,
        // pinning the point to the centreline instead of passing Math.Clamp a min above its max.
        float maxLat = MathF.Max(0f, Width * 0.5f - margin);
        float clampedLat = Math.Clamp(lat, -maxLat, maxLat);
        bool hitLat = clampedLat != lat;
        // The ceiling is measured up from the section's own Y, and only the top is limited, not
        // the floor.
        float maxY = Position.Y + Ceiling - margin;
        float clampedY = MathF.Min(p.Y, maxY);
        bool hitCeil = clampedY != p.Y;
        // Reconstruct world position from local along/lat.
        float wx = Position.X + along * fx - clampedLat * fz;
        float wz = Position.Z + along * fz + clampedLat * fx;
        return (new System.Numerics.Vector3(wx, clampedY, wz), hitLat, hitCeil);
    }
}

/// <summary>
/// How an unlock is earned.
/// </summary>
public sealed record UnlockData
{
    public int Cost { get; init; }
    /// <summary>
    /// Empty defaults let callers enumerate requirement lists without null checks.
    /// </summary>
    public IReadOnlyList<string> RequiredTracks        { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RequiredAchievements  { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RequiredUpgrades      { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RequiredResearch      { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RequiredCraft         { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RequiredArtifacts     { get; init; } = Array.Empty<string>();
    /// <summary>Minimum number of completed tracks.</summary>
    public int MinTracksCompleted { get; init; }
}

/// <summary>One node in an in-game-credits upgrade tree.</summary>
public sealed record UpgradeNode
{
    public string Id { get; init; } = "upgrade";
    public string DisplayName { get; init; } = "Upgrade";
    public string Description { get; init; } = "";
    public int Cost { get; init; }
    public int BuildRaces { get; init; }
    public string Manufacturer { get; init; } = "";
    public string Category { get; init; } = "performance";
    public IReadOnlyList<string> RequiredUpgrades { get; init; } = Array.Empty<string>();
    public UnlockData Requirements { get; init; } = null!;
    public bool Consumable { get; init; }
    public AbilityEffect Effect { get; init; }
    public string Icon { get; init; } = "";
}
#endregion
