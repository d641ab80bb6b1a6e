/*
 * Turns one RewardSummary into post-race announcements: Announce shows short toasts, and PanelRows
 * builds the finish panel's fuller list. ReachableTracks returns a snapshot of prerequisite-gated
 * tracks that are currently unlocked. A caller can compare snapshots taken before and after the
 * race's transactions to get the ids passed in as newly reachable. Both outputs take track names
 * from TrackName, which falls back to the id.
 */
namespace HoverGame.Game.Ui;

using System.Collections.Generic;
using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Progression;

/// <summary>
/// Reward announcements (A8): thumbpad-extreme responses to the loop's
/// moments. One source feeds both the HUD's stacking toasts (play feedback)
/// and the finish panel's reward breakdown (reflection), so the two can
/// never disagree about what was earned this race.
/// </summary>
public static class RewardToasts
{
    /// <summary>Track ids unlocked right now, computed once before transactions
    /// so the post-race roster comparison pins down exactly what unlocked.</summary>
    public static HashSet<string> ReachableTracks(PlayerProfile profile)
    {
        var ids = new HashSet<string>();
        // A track that throws ContentLoadException is skipped, so one broken track does not stop
        // the rest from being checked.
        foreach (var id in GameContent.ListTracks())
        {
            TrackData track;
            try
            {
                track = GameContent.LoadTrack(id);
            }
            catch (ContentLoadException) { continue; }
            // Tracks with no Unlock rule are never added. They therefore can never show up in a
            // before-and-after comparison as newly unlocked.
            if (track.Unlock != null && UnlockRules.PrerequisitesMet(track.Unlock, profile))
                ids.Add(id);
        }
        return ids;
    }

    public static void Announce(Toast toast, RewardSummary reward, IEnumerable<string> newlyReachableTrackIds)
    {
        // Zero coins gives no coin toast. Repairs and balance never appear as toasts, only in
        // PanelRows.
        if (reward.TotalCoins > 0)
            toast.Show($"+{reward.TotalCoins} coins", UiTheme.Gold);
        foreach (var ach in reward.NewAchievements)
            toast.Show("★ " + ach.Name, new Color(1f, 0.8f, 0.95f));
        foreach (var ch in reward.Challenges)
            toast.Show("◆ " + ch.Name, new Color(1f, 0.85f, 0.4f));
        foreach (var ch in reward.DailyChallenges)
            toast.Show("◈ Daily: " + ch.Name, new Color(0.5f, 0.9f, 1f));
        foreach (var id in newlyReachableTrackIds)
            toast.Show("Unlocked: " + TrackName(id), UiTheme.Accent);
    }

    /// <summary>
    /// Rows come out in a fixed order: coins, repairs, achievements, challenges, dailies, unlocks,
    /// then any researchRows. The balance row is always added last, so the list is never empty.
    /// </summary>
    public static List<(string Text, Color Color)> PanelRows(RewardSummary reward,
        IEnumerable<string> newlyReachableTrackIds, int walletBalance,
        IEnumerable<(string Text, Color Color)>? researchRows = null)
    {
        var rows = new List<(string Text, Color Color)>();
        if (reward.TotalCoins > 0)
            rows.Add(($"+{reward.TotalCoins} coins", UiTheme.Gold));
        if (reward.RepairCost > 0)
            rows.Add(($"Repairs −{reward.RepairCost}", new Color(1f, 0.5f, 0.45f)));
        foreach (var ach in reward.NewAchievements)
            rows.Add(("★ " + ach.Name, new Color(1f, 0.8f, 0.95f)));
        foreach (var ch in reward.Challenges)
            rows.Add(($"◆ {ch.Name} (+{ch.Reward})", new Color(1f, 0.85f, 0.4f)));
        foreach (var ch in reward.DailyChallenges)
            rows.Add(($"◈ Daily: {ch.Name} (+{Challenges.DailyReward})", new Color(0.5f, 0.9f, 1f)));
        foreach (var id in newlyReachableTrackIds)
            rows.Add(("Unlocked: " + TrackName(id), UiTheme.Accent));
        if (researchRows != null)
            rows.AddRange(researchRows);
        rows.Add(($"Balance: {walletBalance}", new Color(0.85f, 0.85f, 0.9f)));
        return rows;
    }

    private static string TrackName(string id)
    {
        // If the track cannot be loaded, the raw id is shown, so the unlock row still appears.
        try { return GameContent.LoadTrack(id).DisplayName; }
        catch (ContentLoadException) { return id; }
    }
}
