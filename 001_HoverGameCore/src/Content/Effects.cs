/*
 * Folds an equipped loadout's part modifiers into aggregates: PerfMods and SurvivalMods multiply
 * field by field starting from Identity, so parts can be combined in any order and Identity leaves
 * a value unchanged; VisualResearch keeps the raw trail tier and reports it clamped.
 */
namespace HoverGame.Core.Content;

/// <summary>
/// The aggregate of an equipped loadout's <see cref="Part"/> stat modifiers. Only non-identity references contribute, so a part with a null
/// <c>Perf</c> leaves the accumulator's value. <see cref="Identity"/> is the seed both accumulators start from. Wave 1C consumes these in the sim.
/// </summary>
public readonly record struct PerfMods(float ThrustMul, float MaxSpeedMul, float SteerMul, float BoostMul)
{
    public static readonly PerfMods Identity = new(1f, 1f, 1f, 1f);

    /// <summary>
    /// Each field is the product of the pair, e.g. ThrustMul 1.2 combined with 0.9 gives 1.08.
    /// </summary>
    public PerfMods Combine(PerfMods o) =>
        new(ThrustMul * o.ThrustMul, MaxSpeedMul * o.MaxSpeedMul, SteerMul * o.SteerMul, BoostMul * o.BoostMul);
}

/// <summary>
/// The aggregate of an equipped loadout's <see cref="Part"/> survival modifiers, driving the duel's <c>ShipState</c>. All multipliers
/// stack multiplicatively over the mode's base (1.0 each), so adding a part never silently zeroes a stat.
/// </summary>
public readonly record struct SurvivalMods(float FuelCapacityMul, float MaxIntegrityMul, float DamageScaleMul)
{
    public static readonly SurvivalMods Identity = new(1f, 1f, 1f);

    /// <summary>
    /// Same field-by-field product: DamageScaleMul 0.8 and 0.75 combine to 0.6.
    /// </summary>
    public SurvivalMods Combine(SurvivalMods o) =>
        new(FuelCapacityMul * o.FuelCapacityMul, MaxIntegrityMul * o.MaxIntegrityMul, DamageScaleMul * o.DamageScaleMul);
}

/// <summary>
/// The standing of the profile's <see cref="ResearchTrack.Visual"/> track: the applied proof path. <see cref="TrailTier"/> indexes which applied tier of
/// <c>equipment.trail</c> the research has bought, 900/600 s per tier like the other concrete tracks, where 0 is the plain (unresearched) chrono trail.
/// </summary>
public readonly record struct VisualResearch(int TrailTier)
{
    /// <summary>
    /// Ceiling for Tier: a TrailTier of 5 reports 3, and -2 reports 0.
    /// </summary>
    public const int MaxTier = 3;
    /// <summary>
    /// TrailTier 0, the plain trail.
    /// </summary>
    public static readonly VisualResearch None = new(0);

    /// <summary>The number of Visual logs the track has been levelled: <see cref="TrailTier"/> clamped to <c>[0, MaxTier]</c>.</summary>
    public int Tier => TrailTier < 0 ? 0 : TrailTier > MaxTier ? MaxTier : TrailTier;
}
