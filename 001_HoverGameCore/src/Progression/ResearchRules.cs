using System;
using System.Collections.Generic;
using HoverGame.Core.Content;

namespace HoverGame.Core.Progression;

/// <summary>
/// Tech-tree rules: a node is <em>available</em> once its prerequisites are met and the player can
/// pay, and <em>completed</em> once researched.
///
/// <para><b>Completion is proof, not automation</b> (same calibration as engineering builds): the
/// money and prerequisites are committed when research starts, and the <c>PlayerProfile.Research</c>
/// flag is granted by play — a timed node out of the live clock, a races node as the player
/// finishes races — gated by the live parallel-research capacity.</para>
/// </summary>
public static class ResearchRules
{
    /// <summary>
    /// The staff ceiling on parallel research (decompiled <c>GMWin_TechTree_EventLogic</c>).
    /// </summary>
    public const int MaxResearchCapacity = 6;

    /// <summary>Whether the node's been researched.</summary>
    public static bool IsCompleted(ResearchNode node, PlayerProfile profile) =>
        profile.HasResearched(node.Id);

    /// <summary>Whether the node's prerequisites (tracks / achievements / upgrades) are met. Free nodes carry no requirement block and trivially pass.</summary>
    public static bool PrerequisitesMet(ResearchNode node, PlayerProfile profile) =>
        node.Requirements is not { } req || UnlockRules.PrerequisitesMet(req, profile);

    /// <summary>Whether the player could buy it right now — prerequisites met and enough coins.</summary>
    public static bool IsAvailable(ResearchNode node, PlayerProfile profile) =>
        !IsCompleted(node, profile)
        && PrerequisitesMet(node, profile)
        && profile.Coins >= node.Cost;

    /// <summary>The node's visibility state for UI.</summary>
    public static UnlockState Evaluate(ResearchNode node, PlayerProfile profile)
    {
        if (IsCompleted(node, profile)) return UnlockState.Unlocked;
        if (!PrerequisitesMet(node, profile)) return UnlockState.Locked;
        return profile.Coins >= node.Cost ? UnlockState.Purchasable : UnlockState.Visible;
    }

    /// <summary>
    /// Commits a research node: spends the coins (and enforces the parallel-research capacity on
    /// time/distance/races nodes). Instant nodes (amount 0) grant immediately.
    /// </summary>
    public static bool TryResearch(ResearchCatalog catalog, string id, PlayerProfile profile)
    {
        var node = catalog.ById(id);
        if (node is null) return false;
        if (IsCompleted(node, profile)) return true;
        if (profile.IsResearching(node.Id)) return false;
        if (!PrerequisitesMet(node, profile)) return false;
        if (!IsInstant(node) && profile.ActiveResearchCount >= profile.ResearchCapacity) return false;
        if (!profile.TrySpend(node.Cost)) return false;
        if (IsInstant(node)) profile.Research(node.Id);
        else profile.BeginResearch(node.Id);
        return true;
    }

    /// <summary>Whether the node resolves at once on purchase — no amount, or a completionKind outside the simulated clocks.</summary>
    public static bool IsInstant(ResearchNode node) =>
        node.Amount <= 0 || node.CompletionKind is not ("time" or "miles" or "races" or "staff");

    /// <summary>
    /// The available-race count the <c>staff</c> completion clock counts
    /// (<c>GMWin_TechTree_EventLogic</c>): one base race-clerk plus one per completed research node.
    /// </summary>
    public static int StaffCount(PlayerProfile profile) => 1 + profile.CompletedResearch.Count;

    /// <summary>The next parallel-research step's cost (decompiled <c>staff_capacity_N</c>: <c>1000 × current capacity</c>).</summary>
    public static int ResearchCapacityCost(PlayerProfile profile) => 1000 * profile.ResearchCapacity;

    /// <summary>Whether capacity is below the cap and the player can pay the next step.</summary>
    public static bool CanIncreaseResearchCapacity(PlayerProfile profile) =>
        profile.ResearchCapacity < MaxResearchCapacity
        && profile.Coins >= ResearchCapacityCost(profile);

    /// <summary>Buys the next parallel-research capacity step — spends the cost, raises the cap by one.</summary>
    public static bool TryIncreaseResearchCapacity(PlayerProfile profile)
    {
        if (profile.ResearchCapacity >= MaxResearchCapacity) return false;
        if (!profile.TrySpend(ResearchCapacityCost(profile))) return false;
        profile.RaiseResearchCapacity();
        return true;
    }

    /// <summary>Whether the node is underway (committed but not yet granted).</summary>
    public static bool IsInProgress(ResearchNode node, PlayerProfile profile) =>
        profile.IsResearching(node.Id);

    /// <summary>Fraction toward completion for a node in progress — 0..1, zero for an instant node.</summary>
    public static double ProgressFraction(ResearchNode node, PlayerProfile profile) =>
        node.Amount > 0 ? Math.Clamp(profile.ResearchProgress(node.Id) / node.Amount, 0, 1) : 0;

    /// <summary>
    /// Advances the ticking research clocks by one round's credits and returns the node ids that
    /// completed (already granted), so the caller can surface "research complete" events.
    /// </summary>
    public static IReadOnlyList<string> TickResearch(ResearchCatalog catalog,
        PlayerProfile profile, ResearchTick tick)
    {
        List<string>? completed = null;
        var staff = StaffCount(profile);
        var active = profile.ActiveResearchCount;
        // Parallel capacity: the researchers split across the active nodes, so each advances at
        // capacity/active of the full rate (decompiled GMWin_TechTree_EventLogic's round split).
        var split = active > 0 ? (double)profile.ResearchCapacity / active : 1.0;
        foreach (var node in catalog.Nodes)
        {
            if (!profile.IsResearching(node.Id)) continue;
            var credit = node.CompletionKind switch
            {
                "time" => tick.Seconds,
                "miles" => tick.Metres,
                "races" => tick.Races,
                "staff" => tick.Races * staff,
                _ => 0.0,
            };
            if (credit <= 0) continue;
            profile.AddResearchProgress(node.Id, credit * split);
            if (node.Amount > 0 && profile.ResearchProgress(node.Id) >= node.Amount && profile.Research(node.Id))
                (completed ??= new List<string>()).Add(node.Id);
        }
        return completed ?? (IReadOnlyList<string>)Array.Empty<string>();
    }
}
