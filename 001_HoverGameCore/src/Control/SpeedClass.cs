/*
 * Defines the speed classes and the four multipliers each one applies, with SpeedClassRules
 * turning a class into its PerfMods through a switch. Any value without its own arm falls to
 * Identity, whether it is Standard or an undefined cast, so Standard is unchanged by construction.
 * Every class keeps WindSensitivityMul at 1, so only speed, thrust and burn vary. IsNonStandard is
 * a plain inequality against Standard and needs no lookup.
 */
namespace HoverGame.Core.Control
{
    /// <summary>
    /// Optional, versioned craft performance class. Defaults to
    /// <c>Standard</c>; a non-default class is a pilot action
    /// (REQ-084/REQ-085).
    /// </summary>
    public enum SpeedClass
    {
        /// <summary>
        /// As the first member, it is the default value of a SpeedClass.
        /// </summary>
        Standard,
        /// <summary>
        /// Mods gives 0.82 for speed and thrust and 0.9 for burn, so a top speed of 50 becomes 41.
        /// </summary>
        Cruise,
        Pro,
        /// <summary>
        /// The largest trade, 1.25 for speed and thrust against 1.15 for burn, so a top speed of 50
        /// becomes 62.5.
        /// </summary>
        Expert,
    }

    /// <summary>
    /// The multiplicative modifiers one <see cref="SpeedClass"/> applies
    /// over the Standard defaults (REQ-084).
    /// </summary>
    public readonly record struct PerfMods(
        float MaxSpeedMul,
        float ThrusterForceMul,
        float WindSensitivityMul,
        float EnergyBurnMul)
    {
        /// <summary>Standard: no modifiers at all.</summary>
        public static PerfMods Identity => new(1f, 1f, 1f, 1f);
    }
}

namespace HoverGame.Core.Content
{
    using HoverGame.Core.Control;

    /// <summary>
    /// REQ-084/REQ-085: the pure mapping from a class to its
    /// <see cref="PerfMods"/>, plus the "non-standard class is a pilot
    /// action" predicate. Standard is bit-exact: every multiplier is 1.
    /// Cruise is a deliberate, readable trade — slower top speed and
    /// lower thrust, but less fuel burn.
    /// Pro/Expert trade burn for speed instead.
    /// </summary>
    public static class SpeedClassRules
    {
        /// <summary>Modifiers applied on top of Standard for each class.</summary>
        public static PerfMods Mods(SpeedClass cls) => cls switch
        {
            SpeedClass.Cruise => new PerfMods(
                MaxSpeedMul: 0.82f, ThrusterForceMul: 0.82f,
                WindSensitivityMul: 1f, EnergyBurnMul: 0.9f),
            SpeedClass.Pro => new PerfMods(
                MaxSpeedMul: 1.12f, ThrusterForceMul: 1.12f,
                WindSensitivityMul: 1f, EnergyBurnMul: 1.08f),
            SpeedClass.Expert => new PerfMods(
                MaxSpeedMul: 1.25f, ThrusterForceMul: 1.25f,
                WindSensitivityMul: 1f, EnergyBurnMul: 1.15f),
            _ => PerfMods.Identity,
        };

        /// <summary>
        /// True for any class other than Standard — the REQ-085
        /// "changing class is a pilot action" gate.
        /// </summary>
        public static bool IsNonStandard(SpeedClass cls) => cls != SpeedClass.Standard;
    }
}
