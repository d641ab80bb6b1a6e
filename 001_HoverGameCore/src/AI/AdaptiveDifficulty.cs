using HoverGame.Core.Content;

namespace HoverGame.Core.AI;

/// <summary>
/// Watches the player's own finishing results and ramps the *next* race's AI
/// field up when they keep winning easily. Any result that isn't an easy win
/// resets the streak.
///
/// The same easy-win streak also surfaces a SpeedClass suggestion, one step
/// up from the current class — Expert is the ceiling.
/// </summary>
public static class AdaptiveDifficulty
{
    public const int MinContestedField = 3;
    public const float DominantLeadFraction = 0.15f;

    /// <summary>Maximum difficulty-rung bump a winning streak can buy.</summary>
    public const int MaxBump = 2;

    /// <summary>Hard ceiling on ambient-bot count so a long winning streak
    /// can't fan out to a wall of cars no matter what the base race asked for.</summary>
    public const int MaxBots = 9;

    /// <summary>Consecutive easy wins before a suggestion to raise SpeedClass
    /// kicks in.</summary>
    public const int SuggestStreak = 2;

    /// <summary>
    /// True only when the player out-classed a real field — not a win against
    /// a field smaller than <see cref="MinContestedField"/>, and not one where
    /// the runner-up was close behind at the finish.
    /// </summary>
    public static bool IsEasyWin(int finishPlace, int fieldSize, float runnerUpProgress01)
    {
        if (finishPlace != 1 || fieldSize < MinContestedField) return false;
        // runnerUpProgress01 = progress fraction (0..1) of whoever finished
        // second. A value well below 1.0 means the player had a clear lead;
        // a value near 1.0 means the race was genuinely contested.
        return runnerUpProgress01 <= 1f - DominantLeadFraction;
    }

    /// <summary>Advance the consecutive-easy-wins counter by exactly one
    /// finishing result (<paramref name="easyWin"/> true) or reset it to zero
    /// (false). Kept pure — takes the previous streak, returns the next one —
    /// so the caller decides where/when it's persisted.</summary>
    public static int NextStreak(int prevStreak, bool easyWin) => easyWin ? System.Math.Max(0, prevStreak) + 1 : 0;

    /// <summary>Extra difficulty rungs (0..<see cref="MaxBump"/>) granted for
    /// the current winning streak — one rung per easy win, up to the cap.</summary>
    public static int BumpFor(int streak) => System.Math.Clamp(streak, 0, MaxBump);

    /// <summary>Applies <see cref="BumpFor"/>'s rung bump to a base field's
    /// difficulty and grows its ambient-bot count by the same rung amount,
    /// capped at <see cref="MaxBots"/>. Returns the profile list and bot
    /// count as a pair.</summary>
    public static (System.Collections.Generic.IReadOnlyList<DriverProfile> profiles, int botCount) Adjust(
        FieldDifficulty baseDifficulty, int baseBotCount, int streak)
    {
        int bump = BumpFor(streak);
        var difficulty = StepUp(baseDifficulty, bump);
        int bots = System.Math.Min(MaxBots, System.Math.Max(0, baseBotCount) + bump);
        return (DriverProfile.FieldFor(difficulty), bots);
    }

    /// <summary>
    /// SpeedClass one step up from <paramref name="current"/> once
    /// <paramref name="streak"/> reaches <see cref="SuggestStreak"/>, or
    /// <c>null</c> if the streak hasn't qualified yet or <paramref name="current"/>
    /// is already Expert (the ceiling — nothing higher to suggest).
    /// </summary>
    public static HoverGame.Core.Content.SpeedClass? SuggestSpeedClass(int streak, HoverGame.Core.Content.SpeedClass current)
        => streak >= SuggestStreak && current < HoverGame.Core.Content.SpeedClass.Expert
            ? (HoverGame.Core.Content.SpeedClass)((int)current + 1)
            : null;

    private static FieldDifficulty StepUp(FieldDifficulty d, int rungs)
    {
        const int max = 2;
        return (FieldDifficulty)System.Math.Clamp((int)d + System.Math.Max(0, rungs), 0, max);
    }
}
