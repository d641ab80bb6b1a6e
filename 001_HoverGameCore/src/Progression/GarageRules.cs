using HoverGame.Core.Content;

namespace HoverGame.Core.Progression;

/// <summary>
/// The on-site garage's economics — pure rules over the profile, so the screen only draws and
/// dispatches.
/// <para>
/// MOVING a part that another craft holds costs a percentage of its sticker, floored at
/// MinMoveFee; consumables move for free.
/// </para>
/// <para>
/// ADAPTING it to a craft it doesn't suit (compatibility factor below 1.0) adds a flat
/// percentage of the sticker to the move, unless the part is already tuned for that craft.
/// </para>
/// <para>
/// TUNING a part for a craft it doesn't suit is charged once per craft, as a percentage of the
/// sticker floored at MinTuneFee.
/// </para>
/// <para>
/// SELLING a part returns half its sticker price.
/// </para>
/// </summary>
public static class GarageRules
{
    public const int BaseMovePercent = 12;
    public const int MinMoveFee = 8;
    public const int AdaptPercent = 35;
    public const int TunePercent = 50;
    public const int MinTuneFee = 30;
    public const int RefundPercent = 50;

    public static int MoveBaseFee(UpgradeNode node) => System.Math.Max(MinMoveFee, node.Cost * BaseMovePercent / 100);

    public static int AdaptFee(UpgradeNode node, CraftTuning craft, bool tuned) =>
        tuned || !(CompatibilityRules.Factor(node, craft, tuned: false) < 1f)
            ? 0 : node.Cost * AdaptPercent / 100;

    public static int MoveCost(UpgradeNode node, CraftTuning craft, bool tuned) =>
        node.Consumable ? 0 : MoveBaseFee(node) + AdaptFee(node, craft, tuned);

    public static int TuneCost(UpgradeNode node) => System.Math.Max(MinTuneFee, node.Cost * TunePercent / 100);

    /// <summary>Equips <paramref name="upgradeId"/> into a slot.
    /// When no spare copy is free and another craft holds the part, charges the move cost
    /// (including the adapt fee if the part doesn't suit this craft and isn't tuned for it) and
    /// takes it off that craft. Returns false when the part can't be equipped or the player can't afford the charge.</summary>
    public static bool Equip(PlayerProfile profile, UpgradeCatalog catalog, CraftTuning craft,
        string slot, string upgradeId)
    {
        string craftId = craft.Id;
        if (string.IsNullOrEmpty(upgradeId))     // blank clears the slot
        {
            profile.SetEquipped(craftId, slot, "");
            return true;
        }
        if (!LoadoutRules.CanEquip(catalog, upgradeId, PlayerProfile.CategoryForSlot(slot), profile))
            return false;

        // A copy is free to use when this craft already holds the part or when fewer copies
        // are equipped than are owned; otherwise it has to be moved from the craft holding it.
        bool spare = profile.CraftHoldsUpgrade(craftId, upgradeId)
            || profile.EquippedCount(upgradeId) < profile.OwnedCopies(upgradeId);
        if (!spare)
        {
            string held = profile.CraftHolding(upgradeId);
            if (held != null && held != craftId)
            {
                UpgradeNode node = catalog.ById(upgradeId);
                if (node == null) return false;          // not in this run's catalog — stale save line
                // Moving costs a percentage of the sticker, plus a gear-fitting charge when
                // the part doesn't suit this craft and isn't tuned for it.
                int fee = MoveCost(node, craft, profile.IsTuned(craftId, upgradeId));
                if (!profile.TrySpend(fee)) return false;
                RemoveFrom(profile, held, upgradeId);
            }
        }
        profile.SetEquipped(craftId, slot, upgradeId);
        return true;
    }

    /// <summary>Tunes a part for a craft: free when it is already tuned or already suits the
    /// craft, otherwise charged once and kept for that craft. Returns false when the part is
    /// unknown or the player can't afford it.</summary>
    public static bool Tune(PlayerProfile profile, UpgradeCatalog catalog, CraftTuning craft, string upgradeId)
    {
        if (profile.IsTuned(craft.Id, upgradeId)) return true;
        UpgradeNode node = catalog.ById(upgradeId);
        if (node == null) return false;                          // not in this run's catalog — stale save line
        if (CompatibilityRules.Factor(node, craft, tuned: false) >= 1f) return true; // already suits the craft
        if (!profile.TrySpend(TuneCost(node))) return false;
        profile.Tune(craft.Id, upgradeId);
        return true;
    }

    public static int RefundValue(UpgradeNode node) => node.Cost * RefundPercent / 100;

    /// <summary>Whether a part can be sold: it must be a known, owned, non-consumable part. A
    /// surplus copy is always sellable; the last copy is not while another owned part lists it
    /// as a prerequisite.</summary>
    public static bool CanSell(PlayerProfile profile, UpgradeCatalog catalog, string upgradeId)
    {
        UpgradeNode node = catalog.ById(upgradeId);
        if (node == null || node.Consumable || !profile.HasUpgrade(upgradeId)) return false;
        if (profile.OwnedCopies(upgradeId) > 1) return true;     // a surplus copy is never required — scrap it
        foreach (UpgradeNode other in catalog.Nodes)
        {
            if (other.Id == upgradeId || !profile.HasUpgrade(other.Id)) continue;   // skip itself and unowned parts
            foreach (string required in other.RequiredUpgrades)
                if (required == upgradeId) return false;         // still needed by something owned
        }
        return true;
    }

    /// <summary>Sells an owned functional upgrade for half its sticker price and returns the coins
    /// gained (0 when not sellable).</summary>
    public static int Sell(PlayerProfile profile, UpgradeCatalog catalog, string upgradeId)
    {
        if (!CanSell(profile, catalog, upgradeId)) return 0;
        int refund = RefundValue(catalog.ById(upgradeId));
        if (profile.OwnedCopies(upgradeId) > 1)
            profile.RemoveUpgradeCopy(upgradeId);      // a surplus copy
        else
            profile.DiscardUpgrade(upgradeId);         // the last copy
        profile.AddCoins(refund);
        return refund;
    }

    private static readonly string[] Slots =
        { "weapon", "shield", "distraction", "decoration", "launcher", "paint", "underglow", "decal", "weapon2", "perk" };

    private static void RemoveFrom(PlayerProfile profile, string craftId, string upgradeId)
    {
        foreach (string slot in Slots)
            if (profile.GetEquipped(craftId, slot) == upgradeId)
                profile.SetEquipped(craftId, slot, "");
    }
}
