/*
 * Save-and-load tests for settings, records, stats and profile, each stored under its own key in
 * MemoryStorage. They pin the bounds applied on load: values are clamped, blank or negative fields
 * fall back, and an old flat loadout moves onto the stock craft. Corrupt text loads as a fresh
 * object instead of throwing.
 */
using HoverGame.Core.AI;
using HoverGame.Core.Progression;
using HoverGame.Core.Settings;

namespace HoverGame.Tests;

public class SavesTests
{
    [Fact]
    public void SettingsSurviveASaveAndLoadWithinTheirBounds()
    {
        var store = new MemoryStorage();
        new GameSettings { MusicVolume = 0.3f, BotCount = 12, Difficulty = FieldDifficulty.Hard, ServerHost = " ", TimeTrial = true }.Save(store);
        var back = GameSettings.Load(store);
        Assert.Equal((0.3f, 7, FieldDifficulty.Hard, "127.0.0.1", RaceMode.TimeTrial),
            (back.MusicVolume, back.BotCount, back.Difficulty, back.ServerHost, back.Mode));
        // Hand-written JSON goes straight into storage to exercise the load-side limits.
        store[GameSettings.StorageKey] = """{ "botCount": 0, "textScale": 2, "mode": "Expedition" }""";
        back = GameSettings.Load(store);
        // botCount 0 is raised to 1, textScale 2 is lowered to 1.6, and the mode string is read by
        // name.
        Assert.Equal((1, 1.6f, RaceMode.Expedition), (back.BotCount, back.TextScale, back.Mode));
    }

    [Fact]
    public void RecordsKeepAllTimeAndWeeklyBestsAcrossASave()
    {
        var records = new PlayerRecords();
        Assert.True(records.SubmitRace("t", 60, weekId: 10));
        Assert.False(records.SubmitRace("t", 65, weekId: 11));   // no all-time best, but this week's first time
        // A zero time returns false and never enters the loaded all-time bests below.
        Assert.False(records.SubmitRace("u", 0));
        var store = new MemoryStorage();
        records.Save(store);
        var back = PlayerRecords.Load(store);
        Assert.Equal(new Dictionary<string, double> { ["t"] = 60 }, back.BestRaceTimes);
        // The week entry holds the latest week, 11, with 65, and week 10's 60 is gone.
        Assert.Equal(new WeeklyBest(11, 65), back.WeekBests["t"]);
    }

    [Fact]
    public void StatsTallyFinishesAndTheWeeklyWinsAcrossASave()
    {
        var stats = new PlayerStats();
        stats.RecordStart();
        stats.RecordFinish(new RaceOutcome("t", 1, 3, false, FieldDifficulty.Easy, 1), 1200, 90, weekId: 5);
        // The -5 distance leaves DistanceMetres at 1200. The play seconds still add up, 90 + 80 =
        // 170.
        stats.RecordFinish(new RaceOutcome("t", 2, 2, false, FieldDifficulty.Easy, 1), -5, 80, weekId: 6);
        stats.RecordAdaptiveResult(easyWin: true);
        var store = new MemoryStorage();
        stats.Save(store);
        var back = PlayerStats.Load(store);
        // The weekly counter follows the latest week, 6, whose race was not a win, so it reads 0.
        Assert.Equal((1, 2, 1, 1, 1200.0, 170.0, 1, 6, 0),
            (back.RacesStarted, back.RacesFinished, back.Wins, back.Podiums, back.DistanceMetres, back.PlaySeconds,
             back.EasyWinStreak, back.WeeklyWinsWeek, back.WeeklyWins));
        store[PlayerStats.StorageKey] = """{ "wins": -3, "finished": 2 }""";
        // A negative win count loads as 0, while the valid finished count is kept.
        Assert.Equal((0, 2), (PlayerStats.Load(store).Wins, PlayerStats.Load(store).RacesFinished));
    }

    [Fact]
    public void ProfileRoundTripsThroughStorage()
    {
        var profile = new PlayerProfile { DisplayName = "Ace" };
        profile.AddCoins(150);
        profile.MarkCompleted("t1");
        profile.Unlock("t2");
        profile.OwnCraft("dart");
        profile.PurchaseUpgrade("gun");
        profile.AddUpgradeCopy("gun");
        profile.SetEquipped("dart", PlayerProfile.SlotWeapon, "gun");
        // These calls fill every section of the profile, so comparing the two saved strings below
        // covers all of it.
        profile.BeginEngineering("hull", 2);
        profile.AddStock("mine", 4);
        profile.SetMasteryTier("t1", 2);
        profile.BeginResearch("r");
        profile.AddResearchProgress("r", 1.5);
        var store = new MemoryStorage();
        profile.Save(store);
        var back = PlayerProfile.Load(store);
        // OwnedCopies is 2: one from the purchase plus the added copy.
        Assert.Equal((profile.PlayerId, "Ace", 150, 2, "gun"),
            (back.PlayerId, back.DisplayName, back.Coins, back.OwnedCopies("gun"), back.GetEquipped("dart", "weapon")));
        var again = new MemoryStorage();
        back.Save(again);
        Assert.Equal(store[PlayerProfile.StorageKey], again[PlayerProfile.StorageKey]);   // nothing lost on the way
    }

    [Fact]
    public void OldFlatLoadoutMovesOntoTheStockCraft()
    {
        // A profile in the older flat shape gets its equipped weapon moved onto DefaultCraftId,
        // and negative coins load as 0.
        var store = new MemoryStorage { [PlayerProfile.StorageKey] = """{ "coins": -5, "equippedWeapon": "gun" }""" };
        var profile = PlayerProfile.Load(store);
        Assert.Equal((0, "gun"), (profile.Coins, profile.GetEquipped(PlayerProfile.DefaultCraftId, "weapon")));
    }

    [Fact]
    public void CorruptSavesStartFresh()
    {
        var store = new MemoryStorage
        {
            [GameSettings.StorageKey] = "{ broken", [PlayerRecords.StorageKey] = "[", [PlayerRecords.WeekStorageKey] = "7",
            [PlayerStats.StorageKey] = "nope", [PlayerProfile.StorageKey] = "{",
        };
        // Every loader falls back to its fresh default instead of throwing.
        Assert.Equal(new GameSettings(), GameSettings.Load(store));
        Assert.Empty(PlayerRecords.Load(store).BestRaceTimes);
        Assert.Empty(PlayerRecords.Load(store).WeekBests);
        Assert.Equal(0, PlayerStats.Load(store).RacesStarted);
        Assert.Equal(0, PlayerProfile.Load(store).Coins);
    }
}
