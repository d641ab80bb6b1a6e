using System;

namespace HoverGame.Core.Progression;

/// <summary>Per-track mastery ladder rules. Tier N claim: unlocked once the player's races on that track ≥
/// <see cref="RacesRequired"/>(N); costs <see cref="CostFor"/>(N) Coins ("Upgrade Tokens" in the UI), paid in
/// full from Coins.</summary>
public static class MasteryRules
{
    public const int MaxTier = 5;
    public const int BaseCost = 100;
    public const float CostGrowth = 1.5f;
    public const int RacesPerTier = 2;

    /// <summary>Coins ("Upgrade Tokens" in the UI) to claim tier <paramref name="tier"/> (1-5). Σ over all tiers = 1 319.</summary>
    public static int CostFor(int tier)
        => tier is < 1 or > MaxTier
            ? 0
            : (int)Math.Round(BaseCost * Math.Pow(CostGrowth, tier - 1), MidpointRounding.AwayFromZero);

    /// <summary>Races on the track required to unlock tier <paramref name="tier"/>.</summary>
    public static int RacesRequired(int tier) => tier < 1 ? 0 : RacesPerTier * tier;

    /// <summary>The tier a claim would grant next (current tier + 1, may exceed
    /// <see cref="MaxTier"/> → maxed).</summary>
    public static int NextTier(PlayerProfile p, string trackId) => p.MasteryTier(trackId) + 1;

    /// <summary>True once the track is fully mastered (tier 5).</summary>
    public static bool IsMaxed(PlayerProfile p, string trackId) => p.MasteryTier(trackId) >= MaxTier;

    /// <summary>True if the player has raced the track enough to claim the next tier.</summary>
    public static bool NextTierUnlocked(PlayerProfile p, string trackId)
        => !IsMaxed(p, trackId) && p.TrackRaces(trackId) >= RacesRequired(NextTier(p, trackId));

    /// <summary>Races still needed before the next tier unlocks — the lock hint (0 if already unlocked/maxed).</summary>
    public static int RacesToUnlock(PlayerProfile p, string trackId)
        => IsMaxed(p, trackId) ? 0 : Math.Max(0, RacesRequired(NextTier(p, trackId)) - p.TrackRaces(trackId));

    /// <summary>True if the next tier is unlocked AND the player can afford it.</summary>
    public static bool CanClaim(PlayerProfile p, string trackId)
        => NextTierUnlocked(p, trackId) && p.Coins >= CostFor(NextTier(p, trackId));

    /// <summary>Claim the next tier: spend its Coins and record the tier.
    /// False — and nothing spent — unless unlocked, affordable, and not maxed.</summary>
    public static bool Claim(PlayerProfile p, string trackId)
    {
        if (!CanClaim(p, trackId)) return false;
        int tier = NextTier(p, trackId);
        if (!p.TrySpend(CostFor(tier))) return false; // defence-in-depth; CanClaim already proved affordability
        p.SetMasteryTier(trackId, tier);
        return true;
    }

    /// <summary>Medal name for tiers 0-5 (Unranked/Bronze/Silver/Gold/Platinum/Diamond); above 5 → "Diamond", below 1 → "Unranked".</summary>
    public static string Rank(int tier) => tier switch
    {
        1 => "Bronze",
        2 => "Silver",
        3 => "Gold",
        4 => "Platinum",
        >= 5 => "Diamond",
        _ => "Unranked",
    };
}
