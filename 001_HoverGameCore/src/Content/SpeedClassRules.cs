/*
 * SpeedClassRules turns a speed class into its PerfMods through a switch. Any value without its
 * own arm falls to Identity, whether it is Standard or an undefined cast, so Standard is unchanged
 * by construction. Every class keeps steering and boost at 1, so only speed and thrust vary.
 * IsNonStandard is a plain inequality against Standard and needs no lookup.
 */
namespace HoverGame.Core.Content
{
    /// <summary>
    /// The pure mapping from a class to its
    /// <see cref="PerfMods"/>, plus the "non-standard class is a pilot
    /// action" predicate. Standard is bit-exact: every multiplier is 1.
    /// Cruise is a deliberate, readable trade — slower top speed and
    /// lower thrust; Pro/Expert are faster.
    /// </summary>
    public static class SpeedClassRules
    {
        /// <summary>Modifiers applied on top of Standard for each class.</summary>
        public static PerfMods Mods(SpeedClass cls) => cls switch
        {
            SpeedClass.Cruise => new PerfMods(
                ThrustMul: 0.82f, MaxSpeedMul: 0.82f, SteerMul: 1f, BoostMul: 1f),
            SpeedClass.Pro => new PerfMods(
                ThrustMul: 1.12f, MaxSpeedMul: 1.12f, SteerMul: 1f, BoostMul: 1f),
            SpeedClass.Expert => new PerfMods(
                ThrustMul: 1.25f, MaxSpeedMul: 1.25f, SteerMul: 1f, BoostMul: 1f),
            _ => PerfMods.Identity,
        };

        /// <summary>
        /// True for any class other than Standard — the
        /// "changing class is a pilot action" gate.
        /// </summary>
        public static bool IsNonStandard(SpeedClass cls) => cls != SpeedClass.Standard;
    }
}
