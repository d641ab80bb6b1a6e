using HoverGame.Core.Content;

namespace HoverGame.Core.Progression;

/// <summary>
/// Why a track is out of reach, for "how do I unlock this" messaging.
/// </summary>
public enum UnlockState
{
    /// <summary>Freely raceable — no unlock block, or already purchased.</summary>
    Unlocked,

    /// <summary>Prerequisites met; the player can afford it right now.</summary>
    Purchasable,

    /// <summary>Prerequisites met but the player lacks coins.</summary>
    Visible,

    /// <summary>Prerequisites (tracks, achievements, upgrades, completed-track count) unmet.</summary>
    Locked,
}

/// <summary>
/// Evaluates and applies unlock eligibility. Tracks gate on completing earlier tracks plus
/// achievement / upgrade / research / craft / artifact requirements.
/// </summary>
public static class UnlockRules
{
    /// <summary>Whether the player can race the track right now — free, or already purchased.</summary>
    public static bool IsUnlocked(TrackData track, PlayerProfile profile) =>
        Evaluate(track, profile) == UnlockState.Unlocked;

    /// <summary>The track's visibility state for UI.</summary>
    public static UnlockState Evaluate(TrackData track, PlayerProfile profile)
    {
        if (track.Unlock is null || profile.IsUnlocked(track.Id)) return UnlockState.Unlocked;
        var u = track.Unlock;
        if (!PrerequisitesMet(u, profile)) return UnlockState.Locked;
        return u.Cost <= 0 ? UnlockState.Unlocked
            : profile.Coins >= u.Cost ? UnlockState.Purchasable : UnlockState.Visible;
    }

    /// <summary>Whether every prerequisite in the unlock block is met — tracks, achievements, upgrades, research, craft, artifacts, completed-track count.</summary>
    public static bool PrerequisitesMet(UnlockData unlock, PlayerProfile profile)
    {
        foreach (var id in unlock.RequiredTracks)
            if (!profile.HasCompleted(id)) return false;
        // achievement:<kind>:<n> tokens — decompiled GMTrackAgency_Macguffin_Check.
        foreach (var spec in unlock.RequiredAchievements)
            if (!profile.HasAchievement(spec)) return false;
        foreach (var id in unlock.RequiredUpgrades)
            if (!profile.HasUpgrade(id)) return false;
        foreach (var id in unlock.RequiredResearch)
            if (!profile.HasResearched(id)) return false;
        foreach (var id in unlock.RequiredCraft)
            if (!profile.OwnsCraft(id)) return false;
        foreach (var id in unlock.RequiredArtifacts)
            if (!profile.HasArtifact(id)) return false;
        if (profile.CompletedCount < unlock.MinTracksCompleted) return false;
        return true;
    }

    /// <summary>Pays and unlocks if eligible and affordable. True when the track ends up freely raceable.</summary>
    public static bool TryPurchase(TrackData track, PlayerProfile profile)
    {
        switch (Evaluate(track, profile))
        {
            case UnlockState.Unlocked:
                return true;
            case UnlockState.Purchasable:
                if (!profile.TrySpend(track.Unlock!.Cost)) return false;
                profile.Unlock(track.Id);
                return true;
            default:
                return false;
        }
    }
}
