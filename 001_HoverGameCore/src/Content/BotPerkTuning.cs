/*
 * Holds the thresholds a bot's perk-aware decisions compare against, seeded by Default; ScaledBy
 * derives a per-loadout copy through a with-expression, leaving the receiver untouched and
 * returning the very same instance when skill is exactly 1.
 */
namespace HoverGame.Core.Content;

/// <summary>
/// <see cref="Bot"/>'s perk-aware tuning. Each knob is in the tuning's NATURAL scale, where smaller means more cautious: they are thresholds the
/// signal must EXCEED (the reserve-floored consumables: <see cref="CleanseFloor"/>, <see cref="OverdriveBoostFloor"/>) or FALL BELOW (the armoured-collision
/// margins) to count as danger. Those are scaled INVERSELY by the loadout's skill (<see cref="ScaledBy"/>), which puts a high-skill bot INSIDE the margin
/// so the cautious branch stops firing; <see cref="SurgeAvoidFloor"/> and <see cref="SurgeImminentMargin"/> are independent (the reaction time until impact)
/// and sit OUTSIDE it. Public only because it is exercised directly.
/// </summary>
public sealed record BotPerkTuning
{
    /// <summary>
    /// Multiplied by skill and clamped to [0, 0.95]: skill 1.5 gives 0.675, while skill 3 would
    /// give 1.35 and is held at 0.95.
    /// </summary>
    public float RepairFraction { get; init; } = 0.45f;
    /// <summary>
    /// Divided by skill, with no clamp: skill 1.5 lowers it from 0.5 to about 0.333, while skill
    /// 0.5 raises it to 1.0.
    /// </summary>
    public float CleanseFloor { get; init; } = 0.5f;
    /// <summary>
    /// Multiplied by skill, so skill 1.5 gives 0.15.
    /// </summary>
    public float OverdriveBoostFloor { get; init; } = 0.1f;
    /// <summary>
    /// Divided by skill and capped at 0.98: skill 1.5 gives 0.6, while skill 0.8 gives 1.125 and is
    /// held at 0.98.
    /// </summary>
    public float SurgeAvoidFloor { get; init; } = 0.9f;
    public float SurgeImminentMargin { get; init; } = 1.5f;

    /// <summary>
    /// Scale by <paramref name="perkSkill"/> (<see cref="LoadoutBuildRules.BotProfile"/>'s ratio over the unperked default, 1.0 unperked, &gt;1 perked, &lt;1 debuffed):
    /// repair/overdrive higher and cleanse/braking lower, so the cautious branch fires less. SurgeAvoidFloor is an impact-evasion floor, INVERSELY scaled: a perked
    /// bot re-aims earlier (lower) and more readily, where Surge-Shield Specialist layers on top.
    /// </summary>
    public BotPerkTuning ScaledBy(float perkSkill) => perkSkill == 1f ? this : this with
    {
        RepairFraction = Math.Clamp(RepairFraction * perkSkill, 0f, 0.95f),
        CleanseFloor = CleanseFloor / perkSkill,
        OverdriveBoostFloor = OverdriveBoostFloor * perkSkill,
        SurgeAvoidFloor = MathF.Min(0.98f, SurgeAvoidFloor / perkSkill),
        SurgeImminentMargin = SurgeImminentMargin * perkSkill,
    };

    /// <summary>
    /// The unperked bot: repairs at half integrity; cleanses once a slow has held ~2 s; mounts <see cref="BoostStrategy.Dash"/> only when the boost meter is nearly
    /// full (it won't quaff an overdrive it can't mount); reads a surge ~1 s out (within SurgeAvoidFloor) and braces at SurgeImminentMargin, the second of warning
    /// the Surge-Shield is there to claim.
    /// </summary>
    public static readonly BotPerkTuning Default = new();
}
