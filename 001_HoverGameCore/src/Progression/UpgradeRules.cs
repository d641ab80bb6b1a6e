using System.Linq;
using HoverGame.Core.Content;

namespace HoverGame.Core.Progression;

/// <summary>
/// Upgrade purchase rules. Two kinds (decompiled <c>upgradeable::permanent</c> vs <c>::consumable</c>):
/// <em>permanent</em> nodes buy once — either instantly or by being build races completed — while
/// <em>consumable</em> nodes are stock-piled up to a cap and never flip to owned.
///
/// <para><b>Completion is proof, not automation</b> (same calibration as research completion): the
/// coins are committed when construction starts, and the owned flag is granted by play — a builds
/// node out of the live simulation, a consumable straight at the shop.</para>
/// </summary>
public static class UpgradeRules
{
    /// <summary>Max stockable copies of a consumable (decompiled cap 99 — upgradeables shop + race-fuel stack clamp).</summary>
    public const int MaxStock = 99;

    /// <summary>
    /// One-time gift of ten of each stocked consumable a pre-feature save already owned
    /// (decompiled <c>#race_assets::aux_fuel_1</c> legacy migration, <c>GMWin_Base_EventLogic:9423-9428</c>)
    /// — older players get a taste of the gated catalogue.
    /// </summary>
    public const int GrandfatherStock = 10;

    /// <summary>Whether the node has been built / bought.</summary>
    public static bool IsPurchased(UpgradeNode node, PlayerProfile profile) =>
        profile.HasUpgrade(node.Id);

    /// <summary>Whether the node builds through <c>tech_eng2_*</c> research (decompiled <c>engineering_tech</c> path — upgradeables table column 11: build races gated by research <em>rather than</em> build races; engineering I/II/III/IV/VI are the workshop's gates).</summary>
    public static bool RequiresEngineering(UpgradeNode node) =>
        node.Requirements?.RequiredResearch is { Count: > 0 };

    /// <summary>True when all prerequisite upgrades (and any generic unlock requirements) are met.</summary>
    public static bool PrerequisitesMet(UpgradeNode node, PlayerProfile profile)
    {
        foreach (var prereq in node.RequiredUpgrades)
            if (!profile.HasUpgrade(prereq)) return false;
        if (node.Requirements is { } req && !UnlockRules.PrerequisitesMet(req, profile)) return false;
        return true;
    }

    /// <summary>Whether the node could be started now: not owned (or, consumables, below the cap), prerequisites met, enough coin.</summary>
    public static bool IsAvailable(UpgradeNode node, PlayerProfile profile) =>
        (node.Consumable ? profile.GetStock(node.Id) < MaxStock : !IsPurchased(node, profile))
        && PrerequisitesMet(node, profile)
        && profile.Coins >= node.Cost;

    /// <summary>
    /// Commits an upgrade: a consumable spends then stocks <paramref name="quantity"/> (decompiled
    /// stock shop — amounts up to 99, pricing +50 from stock 50, carriers always at 50;
    /// re-callable, no owned gate); a permanent node with a build-race requirement starts
    /// construction (spend now, grant when the races are run); an instant one spends and grants.
    /// </summary>
    public static bool TryPurchase(UpgradeCatalog catalog, string id, PlayerProfile profile,
        int quantity = 1)
    {
        var node = catalog.ById(id);
        if (node is null) return false;
        if (node.Consumable)
        {
            // Buy ×1/5/10/25/50/99 — all-or-nothing on the cap and the funds.
            if (quantity < 1 || profile.GetStock(id) + quantity > MaxStock) return false;
            if (!PrerequisitesMet(node, profile)) return false;
            // Cost widens past int range across hundreds of claims — widen the total before spending.
            var totalCost = (long)node.Cost * quantity;
            if (totalCost > int.MaxValue || !profile.TrySpend((int)totalCost)) return false;
            profile.AddStock(id, quantity);
            profile.PurchaseUpgrade(node.Id);
            return true;
        }
        if (IsPurchased(node, profile)) return true;
        if (!PrerequisitesMet(node, profile)) return false;
        if (node.BuildRaces > 0)   // engineering build — progress live on the engineering team
        {
            if (profile.IsEngineering(node.Id)) return true;
            if (!profile.TrySpend(node.Cost)) return false;
            profile.BeginEngineering(node.Id, node.BuildRaces);
            return true;
        }
        if (!profile.TrySpend(node.Cost)) return false;
        profile.PurchaseUpgrade(node.Id);
        return true;
    }

    /// <summary>
    /// Buys a second copy of an owned craft in its build-a-copy dialog (decompiled
    /// <c>upgradeable_copy_N</c> — <c>track_scout/_buy.gml:8</c> coin price, re-purchasable past
    /// one copy, no per-copy race gate) — granted at once, only for owned non-consumable crafts.
    /// </summary>
    public static bool TryBuyCopy(UpgradeCatalog catalog, string id, PlayerProfile profile)
    {
        var node = catalog.ById(id);
        if (node is null || node.Consumable || !profile.HasUpgrade(id)) return false;
        // base dialog: 1 + duplicates + extras against the <=8 slot usable mask (GMWin_UI_TrackMenu_stepStart)
        if (profile.OwnedCopies(id) >= System.Math.Max(1, profile.OwnedCraftCount)) return false;
        if (!profile.TrySpend(node.Cost)) return false;
        return profile.AddUpgradeCopy(id);
    }

    /// <summary>The pre-feature gift (decompiled <c>GMWin_Base_EventLogic:9423-9428</c>): ten of every
    /// stocked consumable an owner without a stock record already has, paid for by reading the save.</summary>
    public static bool GrandfatherConsumables(UpgradeCatalog catalog, PlayerProfile profile)
    {
        var granted = false;
        foreach (var node in catalog.Nodes)
        {
            if (!node.Consumable || !profile.HasUpgrade(node.Id) || profile.HasStockRecord(node.Id))
                continue;
            profile.AddStock(node.Id, GrandfatherStock);
            granted = true;
        }
        return granted;
    }
}
