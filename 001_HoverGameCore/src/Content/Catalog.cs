/*
 * Two immutable records filled by object initializers: an effect block whose multiplier fields
 * start at 1 so an unset one stays neutral, and a catalog that scans its node list in order to
 * find an upgrade by id. Neither type checks or clamps the values it is given.
 */
using System.Text.Json;

namespace HoverGame.Core.Content;

/// <summary>Flat numeric effect block an ability grants while active. Multipliers default to
/// neutral (1.0); numbers default to zero; strings to empty.</summary>
public sealed record AbilityEffect
{
    public float ThrustMul { get; init; } = 1f;
    public float MaxSpeedMul { get; init; } = 1f;
    public float SteerMul { get; init; } = 1f;
    public float BoostMul { get; init; } = 1f;
    public float Range { get; init; }
    public float ConeDegrees { get; init; }
    public float Impulse { get; init; }
    public float Cooldown { get; init; }
    public float Damage { get; init; }
    public float Radius { get; init; }
    public float Lifetime { get; init; }
    public float SlowFactor { get; init; }
    public float SpawnOffset { get; init; }
    public string HazardKind { get; init; } = "";
    public float ProjSpeed { get; init; }
    public float ProjRadius { get; init; }
    public float ProjLifetime { get; init; }
    public float ProjTurnRate { get; init; }
    public float ProjBlastRadius { get; init; }
    public float PerkMagnitude { get; init; }
    public string PerkKind { get; init; } = "";
    /// <summary>
    /// Like the Mul fields, this defaults to 1 rather than 0, so an effect that never sets it stays
    /// neutral on this scale.
    /// </summary>
    public float DamageScale { get; init; } = 1f;
    public float ShieldCapacity { get; init; }
    public float ShieldRecharge { get; init; }
    public float FuelCapacityMul { get; init; } = 1f;
    public float MaxIntegrityMul { get; init; } = 1f;
    public string VisualId { get; init; } = "";
    public string ReloadClass { get; init; } = "";
    public string RequiresLauncher { get; init; } = "";
}

/// <summary>Tiered-upgrade catalog: the table of upgrade nodes, looked up by id.</summary>
public sealed record UpgradeCatalog
{
    /// <summary>
    /// Starts as an empty array, so ById on a catalog built without nodes returns null.
    /// </summary>
    public IReadOnlyList<UpgradeNode> Nodes { get; init; } = Array.Empty<UpgradeNode>();

    public UpgradeNode? ById(string id)
    {
        // Linear scan in list order comparing with ==, so with duplicate ids the earlier node
        // wins.
        foreach (var n in Nodes)
            if (n.Id == id) return n;
        return null;
    }
}
