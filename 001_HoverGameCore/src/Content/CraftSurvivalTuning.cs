namespace HoverGame.Core.Content;

/// <summary>
/// Survival (mass / power / integrity) modifiers exposed by the crafted hull's shell and
/// engine internals — the immutable on-air-handoff surface that carries the craft's defensive
/// decorations (<c>CraftModelCatalog.Decorations</c>) into the sim, just as
/// <see cref="Content.CraftLoadout"/>'s nested <see cref="CraftLoadout.Perf"/> carries its
/// performance tiers.
///
/// <para>
/// Composed by <see cref="CraftModelCatalog.ResolveSurvivalTuning"/> from a catalog:
/// every base hull contributes an equal <c>MaxIntegrity</c> (the hull is the stat floor,
/// so it is combo-relevant by design); the six surface kinds contribute their catalog
/// percentages to <c>FuelCapacity</c> / <c>MaxIntegrity</c> (9 bodies never exist together,
/// so the nine tiers of each stat can't stack against one another); a second matching part
/// adds a small scaling bonus; the collection bonus adds one extra percentage-point slot
/// bump when all six surface decorations are mounted at once. All percentages are additive
/// fractions of the identity value 1 — never negative, never random.
/// <see cref="HoverGame.Core.Simulation.WorldState.BeginPlaytest"/> folds whatever it's
/// handed into the simulation start state the same way it folds
/// <see cref="CraftPerfTuning"/>.
/// </para>
/// </summary>
public sealed record CraftSurvivalTuning
{
    /// <summary>
    /// New (crashes start at full tank), <see cref="HoverGame.Core.Simulation.PlayerController.RefuelAmount"/>
    /// (refuel tops up to the same ceiling it always does).
    /// </summary>
    public float? FuelCapacity { get; init; }

    /// <summary>
    /// New (add-ons start at full condition); capping matters, topping up doesn't.
    /// Decorations stack their effect as an additive percentage bonus on this stat, so a
    /// modest bonus here absorbs several <c>PropDamage</c> hits.
    /// </summary>
    public float? MaxIntegrity { get; init; }

    /// <summary>
    /// Fuel drain per unit that feeds the sim's drainage — the same counter range extra-battery
    /// decorations already work against (<c>decoration:extra-battery-deep-aura</c> = 4.0,
    /// <c>decoration:power-recycler-aura</c> = 0.6, <c>decoration:efficiency-composite-aura</c> = 0.8).
    /// </summary>
    public float BurnScale { get; init; } = 1f;

    /// <summary>Integrity damage taken per hit after the crash/negation checks (fantasy guns have
    /// no <c>damageAmount</c> of their own, so this is the only hull-owned source).</summary>
    public float DamageScale { get; init; } = 1f;
}
