/*
 * Holds a fixed set of driver personalities, each a record of multipliers and additive offsets
 * whose defaults leave every tuning value unchanged, so Balanced is the neutral baseline. Roster
 * lists every character and feeds MenuOptions. Personalities is the same list without Balanced,
 * and is what a mixed field draws from. Resolve turns a menu string back into the characters to
 * race.
 */
using System.Numerics;

namespace HoverGame.Core.AI;

public sealed record BotCharacter(
    string Name,
    string Blurb,
    float ThrottleScaleMul = 1f,
    float LookAheadMul = 1f,
    float SteerGainMul = 1f,
    float BrakeAlignmentMul = 1f,
    float AggressionMul = 1f,
    bool? BoostOverride = null,
    float RubberBandAdd = 0f,
    float BargeAdd = 0f)
{
    public const string MixedId = "Mixed";

    public static readonly BotCharacter Balanced =
        new("Balanced", "Races it straight.");

    public static readonly BotCharacter Blaze = new(
        "Blaze", "Brakes impossibly late; lunges for every gap.",
        ThrottleScaleMul: 1f, LookAheadMul: 0.85f, SteerGainMul: 0.9f,
        BrakeAlignmentMul: 0.6f, AggressionMul: 1.4f, BoostOverride: true, BargeAdd: 0.6f);

    public static readonly BotCharacter SisterMercy = new(
        "Sister Mercy", "Never wrecks, never hurries.",
        ThrottleScaleMul: 0.92f, LookAheadMul: 1.2f, SteerGainMul: 1.0f,
        BrakeAlignmentMul: 1.5f, AggressionMul: 0.4f, BoostOverride: false);

    public static readonly BotCharacter OldPete = new(
        "Old Pete", "Smooth and unhurried; takes the long view.",
        ThrottleScaleMul: 0.97f, LookAheadMul: 1.3f, SteerGainMul: 0.85f,
        BrakeAlignmentMul: 1.0f, AggressionMul: 0.7f);

    public static readonly BotCharacter Static = new(
        "Static", "Twitchy and erratic; snaps into the corners.",
        ThrottleScaleMul: 1.0f, LookAheadMul: 0.8f, SteerGainMul: 1.4f,
        BrakeAlignmentMul: 0.85f, AggressionMul: 1.2f, BargeAdd: 0.4f);

    public static readonly BotCharacter Diesel = new(
        "Diesel", "Heavy and relentless; muscles through traffic.",
        ThrottleScaleMul: 1f, LookAheadMul: 1.0f, SteerGainMul: 0.9f,
        BrakeAlignmentMul: 1.1f, AggressionMul: 1.5f, BoostOverride: true, BargeAdd: 0.7f);

    public static readonly IReadOnlyList<BotCharacter> Roster =
        [Balanced, Blaze, SisterMercy, OldPete, Static, Diesel];

    public static readonly IReadOnlyList<BotCharacter> Personalities =
        [Blaze, SisterMercy, OldPete, Static, Diesel];

    /// <summary>
    /// "Mixed" comes first, followed by the names in Roster order, so every entry resolves through
    /// MixedId or a name match in Resolve.
    /// </summary>
    public static IReadOnlyList<string> MenuOptions { get; } =
        ["Mixed", .. Roster.Select(c => c.Name)];

    /// <summary>
    /// A blank string, "Mixed" in any letter case, or a name that matches nothing all give the five
    /// Personalities. A match, compared ordinally and ignoring case, gives a one-element list, so
    /// "old pete" gives [OldPete].
    /// </summary>
    public static IReadOnlyList<BotCharacter> Resolve(string selection)
    {
        if (string.IsNullOrWhiteSpace(selection) ||
            selection.Equals(MixedId, StringComparison.OrdinalIgnoreCase))
            return Personalities;

        foreach (var c in Roster)
            if (c.Name.Equals(selection, StringComparison.OrdinalIgnoreCase)) return [c];
        return Personalities;
    }
}
