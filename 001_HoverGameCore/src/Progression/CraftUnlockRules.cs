using HoverGame.Core.Content;

namespace HoverGame.Core.Progression;

/// <summary>
/// Craft unlocks: an unlock is a common ownership record plus a verdict, and
/// is only <i>consulted</i> when the player goes to select that craft. A craft
/// without an Unlock block stays selectable from the start.
/// </summary>
public static class CraftUnlockRules
{
    /// <summary>Evaluates a craft's gate against the profile. A craft that
    /// carries no Unlock block reads Unlocked from birth, so a fresh profile is
    /// never locked out of piloting.</summary>
    public static UnlockState Evaluate(CraftTuning craft, PlayerProfile profile)
    {
        if (craft.Unlock is null || profile.OwnsCraft(craft.Id))
            return UnlockState.Unlocked;

        var unlock = craft.Unlock;
        if (!UnlockRules.PrerequisitesMet(unlock, profile))
            return UnlockState.Locked;
        if (unlock.Cost <= 0)
            return UnlockState.Unlocked;
        return profile.Coins >= unlock.Cost ? UnlockState.Purchasable : UnlockState.Visible;
    }

    public static bool IsOwned(CraftTuning craft, PlayerProfile profile) =>
        Evaluate(craft, profile) == UnlockState.Unlocked;

    /// <summary>Attempts to buy the craft. Ownership is recorded on success
    /// and a shortfall leaves the profile untouched.</summary>
    public static bool TryPurchase(CraftTuning craft, PlayerProfile profile)
    {
        switch (Evaluate(craft, profile))
        {
            case UnlockState.Unlocked:
                return true;
            case UnlockState.Purchasable:
                if (!profile.TrySpend(craft.Unlock!.Cost)) return false;
                profile.OwnCraft(craft.Id);
                return true;
            default:
                return false;
        }
    }
}
