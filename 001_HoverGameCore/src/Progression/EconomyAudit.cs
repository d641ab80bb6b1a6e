using HoverGame.Core.AI;
using HoverGame.Core.Content;

namespace HoverGame.Core.Progression;

/// <summary>
/// The faucet/sink audit as code rather than arithmetic in a design doc.
/// Everything here derives from loaded content and the real reward rules, so
/// adding a node or a track moves the sink totals without this file changing.
/// </summary>
public static class EconomyAudit
{
    /// <summary>
    /// Coin sinks: what a player can spend race coins ON when coins stop
    /// being the constraint. Consumables are excluded (they are obligations,
    /// not optional sinks).
    /// </summary>
    public readonly record struct SinkSurface(int Upgrades, int Research, int Tracks, int Craft)
    {
        public int Total => Upgrades + Research + Tracks + Craft;
    }

    public static SinkSurface Sinks(
        UpgradeCatalog upgrades,
        ResearchCatalog research,
        System.Collections.Generic.IEnumerable<int> trackUnlockCosts,
        System.Collections.Generic.IEnumerable<int> craftUnlockCosts)
    {
        int u = 0;
        foreach (var n in upgrades.Nodes)
            if (!n.Consumable && n.Cost > 0) u += n.Cost;

        var r = 0;
        foreach (var n in research.Nodes)
            if (n.Cost > 0) r += n.Cost;

        int tr = 0;
        foreach (var c in trackUnlockCosts)
            if (c > 0) tr += c;

        int cr = 0;
        foreach (var c in craftUnlockCosts)
            if (c > 0) cr += c;

        return new SinkSurface(u, r, tr, cr);
    }

    /// <summary>The consumables' combined single-charge cost - what one
    /// refill of each costs.</summary>
    public static int ConsumableChargeCost(UpgradeCatalog upgrades)
    {
        int s = 0;
        foreach (var n in upgrades.Nodes)
            if (n.Consumable && n.Cost > 0) s += n.Cost;
        return s;
    }

    /// <summary>
    /// What a fresh profile earns over a ladder, coins only.
    /// </summary>
    public static int Earned(System.Collections.Generic.IReadOnlyList<RaceOutcome> ladder)
    {
        var p = new PlayerProfile();
        int total = 0;
        foreach (var o in ladder)
            total += EconomyRules.ApplyResult(p, o).TotalCoins;
        return total;
    }

    /// <summary>
    /// What a simulated playthrough <i>nets</i> once entry fees are charged
    /// back. Gross income is the coins granted per race; every race that is
    /// not on the free tier (the first ten, then every third) pays the entry
    /// fee of a track costing 500 to unlock, priced against the profile at
    /// that moment. A gated track is unlocked every `racesPerUnlock` races.
    /// </summary>
    public static PlaythroughIncome NetEarned(
        int races, System.Collections.Generic.IReadOnlyList<string> trackIds,
        float complexity = 1.2f, int field = 6, int racesPerWeek = 6,
        int firstWeek = 2900, int racesPerUnlock = 8)
    {
        var p = new PlayerProfile();
        var track = new TrackData { Unlock = new UnlockData { Cost = 500 } };
        int gross = 0;
        int entryFees = 0;
        int unlocked = 0;
        for (int i = 0; i < races; i++)
        {
            if (i > 0 && i % racesPerUnlock == 0)
            {
                p.Unlock("gated-" + unlocked);
                unlocked++;
            }
            bool free = i < 10 || i % 3 == 0;
            int place = i < 10 ? 3 : (i < 20 ? 2 : (i % 4 == 0 ? 2 : 1));
            bool record = i % 5 == 0;
            int week = firstWeek + i / System.Math.Max(1, racesPerWeek);
            var outcome = new RaceOutcome(
                trackIds[i % trackIds.Count], place, field, record,
                FieldDifficulty.Medium, 1)
            { Complexity = complexity, WeekId = week, IsFreeTier = free };
            gross += EconomyRules.ApplyResult(p, outcome).TotalCoins;
            if (!free) entryFees += EconomyRules.EntryFee(track, p);
        }
        return new PlaythroughIncome(gross, entryFees, gross - entryFees);
    }

    public readonly record struct PlaythroughIncome(int Gross, int EntryFees, int Net);

    /// <summary>
    /// One racing session as outcomes: third places for the first ten races,
    /// seconds for the next ten, then mostly wins with every fourth race a
    /// second; every fifth race sets a record, and the week advances every
    /// `racesPerWeek` races.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<RaceOutcome> ReferenceLadder(
        int races, System.Collections.Generic.IReadOnlyList<string> trackIds,
        float complexity = 1.2f, int field = 6, int racesPerWeek = 6,
        int firstWeek = 2900)
    {
        var ladder = new System.Collections.Generic.List<RaceOutcome>(System.Math.Max(0, races));
        for (int i = 0; i < races; i++)
        {
            string track = trackIds[i % trackIds.Count];
            int place = i < 10 ? 3 : (i < 20 ? 2 : (i % 4 == 0 ? 2 : 1));
            bool record = i % 5 == 0;
            int week = firstWeek + i / System.Math.Max(1, racesPerWeek);
            ladder.Add(new RaceOutcome(track, place, field, record, FieldDifficulty.Medium, 1)
            { Complexity = complexity, WeekId = week });
        }
        return ladder;
    }

    /// <summary>The cost of the mastery tiers reachable in `racesPerTrack`
    /// races, summed over the tracks: one tier per two races, at most five.</summary>
    public static long MasterySinkAvailable(int racesPerTrack, int trackCount)
    {
        int tiers = System.Math.Min(MasteryRules.MaxTier, racesPerTrack / MasteryRules.RacesPerTier);
        long perTrack = 0;
        for (int t = 1; t <= tiers; t++) perTrack += MasteryRules.CostFor(t);
        return perTrack * System.Math.Max(0, trackCount);
    }

    /// <summary>Full mastery cost of a track count, for the one-night check.</summary>
    public static long TotalMasterySink(int trackCount) =>
        MasterySinkAvailable(10, trackCount);

    /// <summary>
    /// What sinks cost relative to income, in whole percent, rounded half
    /// away from zero. Zero earnings reads as 0% - no faucet, no sink
    /// coverage to speak of.
    /// </summary>
    public static int SinkCoverageRatioPercent(int sinks, int earned) =>
        earned <= 0 ? 0 : (int)System.Math.Round(sinks * 100d / earned, System.MidpointRounding.AwayFromZero);
}
