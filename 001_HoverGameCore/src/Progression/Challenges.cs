using System;
using System.Collections.Generic;
using HoverGame.Core.Progression;

namespace HoverGame.Core.Progression;

/// <summary>
/// Gives the home screen something to check tomorrow. Three challenges roll
/// per week (WeekId), so everyone holding the same save sees the same three,
/// and one roll per day (DayId) comes from the non-cumulative pool.
///
/// Rewards ride the normal ladder rather than a side currency.
/// </summary>
public static class Challenges
{
    /// <summary>How many challenges roll per week.</summary>
    public const int ActiveCount = 3;

    /// <summary>The once-a-day challenge's reward.</summary>
    public const int DailyReward = 25;

    /// <summary>The challenges live this week, deterministic from WeekId so a
    /// reload can't re-roll some away. Negative and zero week ids clamp empty:
    /// a fresh save hasn't earned a board yet. Each week takes the next
    /// consecutive slots of the pool, wrapping around, so a week's challenges
    /// are distinct whenever the count fits the pool.</summary>
    public static IReadOnlyList<Challenge> ActiveFor(int weekId, int count = ActiveCount)
    {
        int n = All.Count;
        count = Math.Clamp(count, 0, n);
        if (weekId <= 0 || count == 0) return Array.Empty<Challenge>();
        // Each week advances by `count` slots through the pool.
        long start = (long)(weekId - 1) * count;
        var result = new Challenge[count];
        for (int i = 0; i < count; i++)
            result[i] = All[(int)((start + i) % n)];
        return result;
    }

    /// <summary>Key a week's progress folds under, e.g. "week-win@2902".</summary>
    public static string KeyFor(string id, int weekId) => $"{id}@{weekId}";

    /// <summary>The day's one challenge, deterministic from DayId so a reload
    /// can't re-roll it. Null on a fresh save (DayId 0): there's no day to
    /// roll yet.</summary>
    public static Challenge? ActiveForDay(int dayId)
    {
        if (dayId <= 0 || DailyPool.Count == 0) return null;
        return DailyPool[(int)((long)(dayId - 1) % DailyPool.Count)];
    }

    /// <summary>Key a day's progress folds under, e.g. "day-race@d1983". The `d`
    /// keeps it from ever standing for a week number.</summary>
    public static string DailyKeyFor(string id, int dayId) => $"{id}@d{dayId}";

    /// <summary>Looks a challenge up by id. Null when the id is unknown - a
    /// challenge catalog can shrink between builds, and UI code should treat
    /// that as "render nothing" rather than crash.</summary>
    public static Challenge? ById(string id)
    {
        foreach (var c in All)
            if (c.Id == id) return c;
        return null;
    }

    public static readonly IReadOnlyList<Challenge> All = new[]
    {
        new Challenge("week-finish", "Warm Up", "Finish any race this week.",
            30, (o, _) => o.FinishPlace >= 1),
        // Placing in a full race (three or more racers) is a sturdier week goal
        // before winning.
        new Challenge("week-podium", "Make the Podium", "Finish top three in a full field.",
            45, (o, _) => o.FinishPlace is >= 1 and <= 3 && o.FieldSize >= 3),
        new Challenge("week-win", "Take the Win", "Win a race.",
            65, (o, _) => o.FinishPlace == 1),
        new Challenge("week-full-field", "Clear the Pack",
            "Win a full field of four or more.", 85,
            (o, _) => o.FinishPlace == 1 && o.FieldSize >= 4),
        new Challenge("week-hard-win", "No Easy Wins",
            "Win a race on Hard difficulty.", 100,
            (o, _) => o.FinishPlace == 1 && o.Difficulty == HoverGame.Core.AI.FieldDifficulty.Hard),
        new Challenge("week-record", "Beat the Clock", "Set a new track record.",
            75, (o, _) => o.NewRecord),
        // Winning and setting a record in the same race.
        new Challenge("week-flawless", "Clean Sweep",
            "Win and set a track record in the same race.", 110,
            (o, _) => o.FinishPlace == 1 && o.NewRecord),
        // Only a race of two laps or more counts.
        new Challenge("week-endurance", "Go the Distance",
            "Win a race of two laps or more.", 80,
            (o, _) => o.FinishPlace == 1 && o.Laps >= 2),
        // Not a winning goal, but a chance to play with the world's stranger
        // systems the way a player would.
        new Challenge("week-listener", "Ears Open",
            "Finish a race where the shadow stirs.", 55,
            (o, _) => o.HeardCreature || o.SawCreature),
        new Challenge("week-escort", "See Them Home",
            "Lead a friend safely to the destination.", 90,
            (o, _) => o.Escorted),
        // The cumulative challenges: progress sums the metric over the week's
        // outcomes until it reaches the target.
        new Challenge("week-triple-win", "Hat Trick",
            "Win 3 races this week.", 140,
            (_, _) => false, Target: 3, Progress: (o, _) => o.FinishPlace == 1 ? 1 : 0),
        new Challenge("week-payday", "Payday", "Earn 400 race coins this week.", 120,
            (_, _) => false, Target: 400, Progress: (o, _) => EconomyRules.CoinsFor(o)),
        new Challenge("week-clock-in", "Clock In",
            "Finish 5 races this week.", 90,
            (_, _) => false, Target: 5, Progress: (o, _) => o.FinishPlace >= 1 ? 1 : 0),
    };

    /// <summary>The once-a-day pool, drawn from the weekly pool with everything
    /// cumulative left out.</summary>
    public static readonly IReadOnlyList<Challenge> DailyPool =
        System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(All, c => !c.IsCumulative));
}
