/*
 * Works through the progression rules against PlayerProfile: race payouts and achievements, entry
 * fees, track and craft unlocks, upgrade purchases and build times, the garage, loadout resolution
 * and clamping, research, and mastery. Holding makes a profile with a given coin balance, and
 * Catalog wraps nodes in an UpgradeCatalog. Most tests alternate a rule call with checks of coins
 * and ownership, so each charge can be traced step by step.
 */
using HoverGame.Core.AI;
using HoverGame.Core.Content;
using HoverGame.Core.Progression;

namespace HoverGame.Tests;

public class ProgressionTests
{
    static PlayerProfile Holding(int coins) { var p = new PlayerProfile(); p.AddCoins(coins); return p; }

    static UpgradeCatalog Catalog(params UpgradeNode[] nodes) => new() { Nodes = nodes };

    [Fact]
    public void FinishedRacePaysThePurseAndFirstTimeBountiesOnce()
    {
        var profile = new PlayerProfile();
        var win = new RaceOutcome("t1", 1, 4, false, FieldDifficulty.Medium, 1);
        // The balance after the first result is compared with TotalCoins, the figure that includes
        // the first-time bounties, not with RaceCoins.
        var first = EconomyRules.ApplyResult(profile, win);
        Assert.Equal(120, first.RaceCoins);                              // (20 finish + 60 win) x 1.5 for Medium
        // A win in a field of four earns first-finish, first-win and podium, in that order.
        Assert.Equal(["first-finish", "first-win", "podium"], first.NewAchievements.Select(a => a.Id));
        Assert.Equal(first.TotalCoins, profile.Coins);
        Assert.True(profile.HasCompleted("t1"));
        Assert.Empty(EconomyRules.ApplyResult(profile, win).NewAchievements);
        // Repeating the same race earns no new achievement and adds only the 120 purse.
        Assert.Equal(first.TotalCoins + 120, profile.Coins);
    }

    /// <summary>
    /// Across these tests Easy pays ×1, Medium ×1.5 and Hard ×2. The complexity factor multiplies
    /// on top, so a lone win worth 20 + 60 at 1.25 gives 100.
    /// </summary>
    [Theory]
    [InlineData(4, 4, false, FieldDifficulty.Easy, 1, 1f, 20)]      // last place keeps the 20 finish base
    [InlineData(2, 3, true, FieldDifficulty.Hard, 3, 1f, 180)]      // (20 + 30 place + 10 laps + 30 record) x 2
    [InlineData(1, 1, false, FieldDifficulty.Easy, 1, 1.25f, 100)]  // a lone win keeps its bonus; complexity scales
    public void RaceCoinsFollowPlaceLapsRecordDifficultyAndComplexity(int place, int field, bool record,
        FieldDifficulty difficulty, int laps, float complexity, int coins) =>
        Assert.Equal(coins, EconomyRules.CoinsFor(new RaceOutcome("t", place, field, record, difficulty, laps) { Complexity = complexity }));

    [Fact]
    public void RepairsNeverExceedThePurseAndTheFreeTierKeepsItsFloor()
    {
        // A full wreck in last place on Easy earns the 20 base, and its repair cost of 20 takes
        // the whole purse, leaving 0. On the free tier the same race keeps all 20.
        var wreck = new RaceOutcome("t", 4, 4, false, FieldDifficulty.Easy, 1) { DamageFraction = 1f };
        var paid = EconomyRules.ApplyResult(new PlayerProfile(), wreck);
        Assert.Equal((0, 20), (paid.RaceCoins, paid.RepairCost));
        Assert.Equal(20, EconomyRules.ApplyResult(new PlayerProfile(), wreck with { IsFreeTier = true }).RaceCoins);
    }

    [Fact]
    public void EntryFeeGrowsWithUnlockedTracksAndUngatedTracksAreFree()
    {
        var profile = new PlayerProfile();
        var gated = new TrackData { Unlock = new UnlockData() };
        // A track with no Unlock data is free, and a gated track starts at 25.
        Assert.Equal(0, EconomyRules.EntryFee(new TrackData(), profile));
        Assert.Equal(25, EconomyRules.EntryFee(gated, profile));
        profile.Unlock("a");
        profile.Unlock("b");
        Assert.Equal(40, EconomyRules.EntryFee(gated, profile));   // 25 x (1 + 0.3 x 2)
    }

    [Fact]
    public void TrackUnlockNeedsItsPrerequisitesThenTheCoins()
    {
        var track = new TrackData { Id = "t2", Unlock = new UnlockData { Cost = 100, RequiredTracks = ["t1"] } };
        var profile = Holding(60);
        // The track stays Locked until t1 is completed. It then shows as Visible while 60 coins
        // fall short of the 100 cost, and a failed purchase leaves the coins alone. At 110 coins
        // it is Purchasable, and buying it leaves 10.
        Assert.Equal(UnlockState.Locked, UnlockRules.Evaluate(track, profile));
        profile.MarkCompleted("t1");
        Assert.Equal(UnlockState.Visible, UnlockRules.Evaluate(track, profile));
        Assert.False(UnlockRules.TryPurchase(track, profile));
        Assert.Equal(60, profile.Coins);
        profile.AddCoins(50);
        Assert.Equal(UnlockState.Purchasable, UnlockRules.Evaluate(track, profile));
        Assert.True(UnlockRules.TryPurchase(track, profile));
        Assert.Equal(10, profile.Coins);
        Assert.True(UnlockRules.IsUnlocked(track, profile));
    }

    [Fact]
    public void AnArtifactFoundInARaceOpensTheTrackThatNeedsIt()
    {
        var track = new TrackData { Id = "roost", Unlock = new UnlockData { RequiredArtifacts = ["bonefield-resonator"] } };
        var profile = new PlayerProfile();
        // With no coin cost, finding the required artifact moves the track straight from Locked to
        // Unlocked.
        Assert.Equal(UnlockState.Locked, UnlockRules.Evaluate(track, profile));
        Assert.True(profile.DiscoverArtifact("bonefield-resonator"));
        Assert.False(profile.DiscoverArtifact("bonefield-resonator"));   // only the first find counts
        Assert.Equal(UnlockState.Unlocked, UnlockRules.Evaluate(track, profile));
    }

    [Theory]
    [InlineData(true, false, false, new[] { "first-finish", "first-win", "first-cry" })]
    [InlineData(true, true, true, new[] { "first-finish", "first-win", "first-cry", "first-sighting", "survived-the-roost" })]
    public void TheCreatureHeardAndSeenInARaceEarnsItsAchievements(bool heard, bool saw, bool survived, string[] earned)
    {
        var outcome = new RaceOutcome("t", 1, 1, false, FieldDifficulty.Easy, 1)
        {
            HeardCreature = heard, SawCreature = saw, SurvivedRoost = survived,
        };
        // A lone win in a field of one earns first-finish and first-win but not podium. Hearing
        // the creature adds first-cry, seeing it adds first-sighting, and surviving the roost adds
        // survived-the-roost.
        Assert.Equal(earned, EconomyRules.ApplyResult(new PlayerProfile(), outcome).NewAchievements.Select(a => a.Id));
    }

    [Fact]
    public void CraftIsVisibleUntilAffordableThenPurchasable()
    {
        var craft = new CraftTuning { Id = "dart", Unlock = new UnlockData { Cost = 300 } };
        var profile = Holding(299);
        // At 299 coins the 300-coin craft is Visible and cannot be bought. One more coin makes it
        // Purchasable, and buying it leaves 0 coins and marks the craft owned.
        Assert.Equal(UnlockState.Visible, CraftUnlockRules.Evaluate(craft, profile));
        Assert.False(CraftUnlockRules.TryPurchase(craft, profile));
        profile.AddCoins(1);
        Assert.Equal(UnlockState.Purchasable, CraftUnlockRules.Evaluate(craft, profile));
        Assert.True(CraftUnlockRules.TryPurchase(craft, profile));
        Assert.Equal((true, 0), (profile.OwnsCraft("dart"), profile.Coins));
        Assert.Equal(UnlockState.Unlocked, CraftUnlockRules.Evaluate(craft, profile));
    }

    [Fact]
    public void UpgradePurchasesNeedCoinsPrerequisitesAndStockRoom()
    {
        var catalog = Catalog(
            new UpgradeNode { Id = "turbo", Cost = 100 },
            new UpgradeNode { Id = "hull", Cost = 50, BuildRaces = 2, RequiredUpgrades = ["turbo"] },
            new UpgradeNode { Id = "mine", Cost = 10, Consumable = true });
        var profile = Holding(90);
        // From 90 coins, turbo at 100 is unaffordable and hull lacks turbo. Five mines at 10 each
        // cost 50 and leave 40, and a further 95 mines are refused.
        Assert.False(UpgradeRules.TryPurchase(catalog, "turbo", profile));       // short of coins
        Assert.False(UpgradeRules.TryPurchase(catalog, "hull", profile));        // prerequisite unmet
        Assert.True(UpgradeRules.TryPurchase(catalog, "mine", profile, 5));
        Assert.False(UpgradeRules.TryPurchase(catalog, "mine", profile, 95));    // past the stock cap
        Assert.Equal((5, 40), (profile.GetStock("mine"), profile.Coins));
        profile.AddCoins(110);
        // With 150 coins, turbo and then hull spend exactly all of it. Hull has a BuildRaces of 2,
        // so it is reported and owned only after the second TickEngineering.
        Assert.True(UpgradeRules.TryPurchase(catalog, "turbo", profile));
        Assert.True(UpgradeRules.TryPurchase(catalog, "hull", profile));         // paid now, built over two races
        Assert.Equal((0, false), (profile.Coins, profile.HasUpgrade("hull")));
        profile.TickEngineering();
        Assert.Equal(["hull"], profile.TickEngineering());
        Assert.True(profile.HasUpgrade("hull"));
    }

    [Fact]
    public void GarageChargesToMoveAPartBetweenCraftAndRefundsHalfOnSale()
    {
        var catalog = Catalog(new UpgradeNode { Id = "gun", Cost = 200, Category = "weapon", Manufacturer = "Acme" },
            new UpgradeNode { Id = "overdrive", Cost = 100, Category = "perk" });
        var stock = new CraftTuning { Id = "default", Manufacturer = "Acme" };
        var dart = new CraftTuning { Id = "dart", Manufacturer = "Zed" };
        var profile = Holding(200);
        Assert.True(UpgradeRules.TryPurchase(catalog, "gun", profile));
        // The balance is 0 here, so equipping the part on a craft from its own manufacturer costs
        // nothing.
        Assert.True(GarageRules.Equip(profile, catalog, stock, "weapon", "gun"));
        // Moving the part to the other maker's craft costs 94 in total. The move charge is 12% of
        // the price in both cases here: 24 of 200, and 12 of 100 for the perk below.
        Assert.False(GarageRules.Equip(profile, catalog, dart, "weapon", "gun"));   // 24 to move + 70 to adapt
        profile.AddCoins(94);
        Assert.True(GarageRules.Equip(profile, catalog, dart, "weapon", "gun"));
        Assert.Equal((0, "", "gun"), (profile.Coins, profile.GetEquipped("default", "weapon"), profile.GetEquipped("dart", "weapon")));
        // Selling refunds half of the 200 price and clears the part from the craft that held it.
        Assert.Equal(100, GarageRules.Sell(profile, catalog, "gun"));
        Assert.Equal(("", 100), (profile.GetEquipped("dart", "weapon"), profile.Coins));

        // A perk moves off the craft that held it too, for 12 to move.
        profile.AddCoins(12);
        Assert.True(UpgradeRules.TryPurchase(catalog, "overdrive", profile));
        Assert.True(GarageRules.Equip(profile, catalog, stock, PlayerProfile.SlotPerk, "overdrive"));
        Assert.True(GarageRules.Equip(profile, catalog, dart, PlayerProfile.SlotPerk, "overdrive"));
        Assert.Equal((0, "", "overdrive"),
            (profile.Coins, profile.GetEquipped("default", PlayerProfile.SlotPerk), profile.GetEquipped("dart", PlayerProfile.SlotPerk)));
    }

    [Fact]
    public void LoadoutResolvesOwnedPartsAndClampsToTheCatalogBounds()
    {
        var catalog = Catalog(
            new UpgradeNode { Id = "turbo", Category = "performance", Manufacturer = "Zed", Effect = new AbilityEffect { ThrustMul = 1.4f } },
            new UpgradeNode { Id = "gun", Category = "weapon", Effect = new AbilityEffect { Range = 30, Cooldown = 2, Damage = 10 } });
        var profile = new PlayerProfile();
        profile.PurchaseUpgrade("turbo");
        profile.PurchaseUpgrade("gun");
        profile.SetEquipped("default", "weapon", "gun");
        var loadout = LoadoutRules.Resolve(profile, catalog, "default", new CraftTuning());
        // A part from another manufacturer than the craft's gives half its bonus: 1 + (1.4 − 1) /
        // 2 = 1.2.
        Assert.Equal(1.2f, loadout.Perf.ThrustMul, 4);                  // another maker's part works at half effect
        Assert.Equal(new WeaponEffect(30, 0, 0, 2, 10), loadout.Weapon);

        var claimed = loadout with
        {
            Perf = loadout.Perf with { ThrustMul = 9f },
            Survival = new SurvivalMods(5f, 5f, 0.1f),
            Weapon = new WeaponEffect(999, 0, 0, 0.1f, float.NaN, 5),
            PaintId = new string('x', 40),
        };
        // Bounds builds the limits from the catalog's parts, and Clamp pulls each claimed value
        // back inside them.
        var clamped = LoadoutRules.Clamp(claimed, LoadoutRules.Bounds(catalog));
        // The claimed 9 falls to the catalog's best, 1.4.
        Assert.Equal(1.4f, clamped.Perf.ThrustMul);
        Assert.Equal(SurvivalMods.Identity, clamped.Survival);            // no survival parts: no stronger than stock
        Assert.Equal(new WeaponEffect(30, 0, 0, 2, 0, 5), clamped.Weapon);   // capped, cooldown floored, NaN dropped
        Assert.Equal(32, clamped.PaintId.Length);
    }

    [Fact]
    public void ResearchWaitsForCapacityAndCompletesThroughPlay()
    {
        var catalog = new ResearchCatalog
        {
            Nodes = [new ResearchNode { Id = "a", Cost = 10, CompletionKind = "races", Amount = 2 },
                     new ResearchNode { Id = "b", Cost = 10, CompletionKind = "races", Amount = 1 },
                     new ResearchNode { Id = "c", Cost = 10 }],
        };
        var profile = Holding(30);
        // From 30 coins, a takes the single research slot and b is refused without a charge. c has
        // no completion kind, so it finishes at once. The final balance of 10 shows that only a
        // and c were paid for.
        Assert.True(ResearchRules.TryResearch(catalog, "a", profile));
        Assert.False(ResearchRules.TryResearch(catalog, "b", profile));   // the one research slot is busy
        Assert.True(ResearchRules.TryResearch(catalog, "c", profile));    // instant nodes need no slot
        Assert.True(profile.HasResearched("c"));
        Assert.Empty(ResearchRules.TickResearch(catalog, profile, new ResearchTick(60, 0, 1)));
        // a needs two races, so the first tick completes nothing and the second reports it.
        Assert.Equal(["a"], ResearchRules.TickResearch(catalog, profile, new ResearchTick(60, 0, 1)));
        Assert.Equal(10, profile.Coins);
    }

    [Fact]
    public void MasteryTierNeedsRacesOnTheTrackAndItsPrice()
    {
        var profile = Holding(100);
        profile.RecordTrackRace("t");
        // Tier 1 needs two races on the track and costs 100, which takes the balance to 0. After
        // four races the next claim fails, because the tier 2 price of 150 cannot be met from 0.
        Assert.False(MasteryRules.Claim(profile, "t"));   // two races for tier 1
        profile.RecordTrackRace("t");
        Assert.True(MasteryRules.Claim(profile, "t"));
        Assert.Equal((1, 0), (profile.MasteryTier("t"), profile.Coins));
        profile.RecordTrackRace("t");
        profile.RecordTrackRace("t");
        Assert.False(MasteryRules.Claim(profile, "t"));   // tier 2 costs 150
    }
}
