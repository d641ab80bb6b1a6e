/*
 * Holds immutable driver tunings as records, with four preset instances stepping up in throttle,
 * look-ahead, steering gain and perk skill while the corner-gate alignment falls. FieldFor chooses
 * a race line-up by difficulty: Easy and Hard build a new array on each call, and every other
 * value returns the one shared Ladder list. WithCharacter produces an adjusted copy through a
 * with-expression, so the presets themselves are never altered. Static fields initialize in
 * declaration order, so Ladder must stay below the four presets it lists, or it would capture null
 * entries. AssistConfig separately stores three on/off driving-aid switches.
 */
namespace HoverGame.Core.AI;

/// <summary>
/// Tuning knobs for <see cref="SplineDriver"/>. Different profiles = different
/// drivers.
/// </summary>
/// <param name="ThrottleScale">Multiplier on max acceleration (0..1). Lower = gentler corner exits, fewer terrain spins.</param>
/// <param name="LookAhead">Distance along the centerline to predict curvature, in units. Bigger = braking earlier, smoother.</param>
/// <param name="SteerGain">Proportional gain on heading-error (per-second-per-radian). Higher = snappier turns.</param>
/// <param name="BrakeAlignment">Min forward alignment (dot(forward, toCorner)) required before throttle is applied — heading-based corner gate so the bot doesn't full-throttle into a corner it's pointing away from. Range ~[0.05, 0.95].</param>
/// <param name="UseBoost">Whether the driver burns boost on fast straights.</param>
/// <param name="Aggression">Convenience blend (0..1) — drivers may use to scale throttle/steer.</param>
/// <param name="RubberBand">Extra speed (u/s) the bot gains when trailing the player; 0 = no catch-up. Tapers off the closer the bot gets.</param>
/// <param name="Barge">Willingness to make contact while racing (0..1) — raises the danger thresholds inside which the spline AI stops avoiding the player.</param>
/// <param name="PerkSkill">How well the bot times its pickups (0..1) — sharper highlights and a longer reach when collecting, and a trigger-happier threshold when firing.</param>
/// <param name="RubberBandTaper">How quickly the rubber-band speed bonus tapers off the closer the bot gets to the player (≥ 0). Low = keeps the bonus deep into a chase; high = drops the bonus sharply once it draws alongside.</param>
public sealed record DriverProfile(
    string Name,
    float ThrottleScale,
    float LookAhead,
    float SteerGain,
    float BrakeAlignment,
    bool UseBoost,
    float Aggression,
    float RubberBand = 0f,
    float Barge = 0f,
    float PerkSkill = 1f,
    float RubberBandTaper = 1f)
{
    /// <summary>Named tunings — a one-car roster: they all drive the same ship, and a driver's character carries its handling, throttle, and perk skill. The named bots step along a skill ladder — Rookie → Amateur → Pro → Ace, each a notch faster.</summary>
    public static readonly DriverProfile Rookie = new(
        Name: "Rookie",
        ThrottleScale: 0.80f, LookAhead: 6f, SteerGain: 2.0f, BrakeAlignment: 0.30f,
        UseBoost: false, Aggression: 0.30f, RubberBand: 0f, Barge: 0f, PerkSkill: 0.75f, RubberBandTaper: 1f);

    /// <summary>
    /// The middle rung between Rookie and Pro: a little more throttle, look-ahead and steering than
    /// Rookie, and a lower alignment gate so it commits to throttle sooner. It still leaves boost
    /// off.
    /// </summary>
    public static readonly DriverProfile Amateur = new(
        Name: "Amateur",
        ThrottleScale: 0.88f, LookAhead: 7f, SteerGain: 2.3f, BrakeAlignment: 0.25f,
        UseBoost: false, Aggression: 0.50f, RubberBand: 0f, Barge: 0f, PerkSkill: 0.9f, RubberBandTaper: 0.7f);

    /// <summary>
    /// Sits near the top of several clamp ranges in WithCharacter, so strong multipliers get cut
    /// off. For example, a ThrottleScaleMul of 1.2 gives 0.95 × 1.2 = 1.14, which clamps to 1, and
    /// a SteerGainMul of 2 gives 5.2, which clamps to 5.0. PerkSkill and RubberBandTaper pass
    /// through WithCharacter unchanged from the base.
    /// </summary>
    public static readonly DriverProfile Pro = new(
        Name: "Pro",
        ThrottleScale: 0.95f, LookAhead: 8f, SteerGain: 2.6f, BrakeAlignment: 0.22f,
        UseBoost: false, Aggression: 0.70f, RubberBand: 0f, Barge: 0f, PerkSkill: 1.0f, RubberBandTaper: 0.3f);

    /// <summary>Best of the four — extra throttle headroom and perk skill, burns boost, and is as friendly (<see cref="Barge"/> 0) as a bot gets.</summary>
    public static readonly DriverProfile Ace = new(
        Name: "Ace",
        ThrottleScale: 1.0f, LookAhead: 9f, SteerGain: 2.9f, BrakeAlignment: 0.18f,
        UseBoost: true, Aggression: 0.90f, RubberBand: 0f, Barge: 0f, PerkSkill: 1.2f, RubberBandTaper: 0f);

    /// <summary>The race field for a difficulty: Easy and Hard get their own three-bot line-ups; any other difficulty races the <see cref="Ladder"/>.</summary>
    public static IReadOnlyList<DriverProfile> FieldFor(FieldDifficulty difficulty) => difficulty switch
    {
        // Two Rookies and an Amateur so Easy is winnable for newer pilots.
        FieldDifficulty.Easy => new[] { Rookie, Rookie, Amateur },
        // Two Aces and a Pro.
        FieldDifficulty.Hard => new[] { Ace, Ace, Pro },
        _ => Ladder,
    };

    /// <summary>The default line-up: Pro, Amateur, Ace, and Rookie.</summary>
    public static readonly IReadOnlyList<DriverProfile> Ladder = new[] { Pro, Amateur, Ace, Rookie };

    /// <summary>Applies a character's adjustment to this base profile (clamped to sane ranges). The character name wins over the base name.</summary>
    public DriverProfile WithCharacter(BotCharacter c) => this with
    {
        Name = c.Name,
        ThrottleScale = Math.Clamp(ThrottleScale * c.ThrottleScaleMul, 0.1f, 1f),
        LookAhead = Math.Clamp(LookAhead * c.LookAheadMul, 1f, 16f),
        SteerGain = Math.Clamp(SteerGain * c.SteerGainMul, 0.5f, 5.0f),
        BrakeAlignment = Math.Clamp(BrakeAlignment * c.BrakeAlignmentMul, 0.05f, 0.95f),
        Aggression = Math.Clamp(Aggression * c.AggressionMul, 0f, 1f),
        UseBoost = c.BoostOverride ?? UseBoost,
        RubberBand = MathF.Max(0f, RubberBand + c.RubberBandAdd),
        Barge = Math.Clamp(Barge + c.BargeAdd, 0f, 1f),
    };
}

/// <summary>Per-assist toggles for whoever you nominate as the pilot.</summary>
public readonly record struct AssistConfig(bool Steering, bool AutoAccelerate, bool Braking)
{
    /// <summary>
    /// Every assist is off. Use this as the starting value when no pilot has chosen any aids, since
    /// Any then reports false.
    /// </summary>
    public static readonly AssistConfig None = new(false, false, false);
    /// <summary>
    /// True as soon as at least one of the three toggles is set. This lets a caller skip all assist
    /// handling with a single check.
    /// </summary>
    public bool Any => Steering || AutoAccelerate || Braking;
}
