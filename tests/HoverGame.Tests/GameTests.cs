/*
 * Checks three engine-free parts of the game: server command-line parsing, the host load meter's
 * windowed statistics, and the tutorial director's progress through its steps. Each test drives
 * its part with plain values and compares the records or text that come out.
 */
using HoverGame.Core.AI;
using HoverGame.Core.Onboarding;
using HoverGame.Core.Settings;
using HoverGame.Core.Simulation;
using HoverGame.Game;
using HoverGame.Game.Net;

namespace HoverGame.Tests;

/// <summary>The game assembly's engine-free parts: the dedicated server's arguments, the host's load meter
/// and the tutorial's director.</summary>
public class GameTests
{
    /// <summary>
    /// The defaults are port 7777, track-01, 8 players, no bots, Standard and Medium. The rows
    /// check a full set of flags with lowercase enum names, and the clamps: 70000 becomes 65535, 0
    /// players becomes 1, and −2 bots becomes 0. PurePvP forces bots to 0. Unknown flags, unknown
    /// values and a trailing --port with no value are ignored. Unparseable values stay at their
    /// defaults.
    /// </summary>
    [Theory]
    [InlineData("", 7777, "track-01", 8, 0, RaceMode.Standard, FieldDifficulty.Medium, "", "")]
    [InlineData("--port 9000 --track track-02 --players 4 --bots 3 --discovery http://127.0.0.1:8080 --name Den --mode expedition --difficulty hard",
        9000, "track-02", 4, 3, RaceMode.Expedition, FieldDifficulty.Hard, "http://127.0.0.1:8080", "Den")]
    [InlineData("--port 70000 --players 0 --bots -2", 65535, "track-01", 1, 0, RaceMode.Standard, FieldDifficulty.Medium, "", "")]
    [InlineData("--mode PurePvP --bots 5", 7777, "track-01", 8, 0, RaceMode.PurePvP, FieldDifficulty.Medium, "", "")]
    [InlineData("--server --warp 9 --mode Sideways --port", 7777, "track-01", 8, 0, RaceMode.Standard, FieldDifficulty.Medium, "", "")]
    [InlineData("--port 77o7 --players eight --difficulty tough", 7777, "track-01", 8, 0, RaceMode.Standard, FieldDifficulty.Medium, "", "")]
    public void ServerArgsParseWithDefaultsAndClamps(string line, int port, string track, int players, int bots,
        RaceMode mode, FieldDifficulty difficulty, string discovery, string name)
    {
        var args = ServerBoot.ParseArgs(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal(new ServerBoot.ServerArgs(port, track, players, bots, discovery, name, mode, difficulty), args);
    }

    [Fact]
    public void HostLoadWindowRollsUpIntoTheHudAndCsvLines()
    {
        var meter = new HostLoadMeter();
        Assert.False(meter.Tick(2.0, 1, 1024, 2, 1, ticksPerWindow: 3));
        Assert.False(meter.Tick(4.0, 1, 1024, 2, 1, ticksPerWindow: 3));
        Assert.False(meter.HasSample);
        // The third tick closes the three-tick window. Step times 2, 4 and 3 give a 3.00 ms
        // average and a 4.00 ms peak, and three sends total 3 × 1024 = 3072 bytes. Peers and the
        // send interval come from the last tick.
        Assert.True(meter.Tick(3.0, 1, 1024, 3, 2, ticksPerWindow: 3));
        Assert.Equal("HOST  step 3.00ms avg · 4.00ms peak\nsend  3/s · 3.0 KB/s · every 2 tick(s)\npeers 3", meter.Hud());
        // The CSV line holds the given 60, then peers, send interval, average, peak, sends and
        // bytes.
        Assert.Equal("60,3,2,3.000,4.000,3,3072", meter.CsvLine(60));

        // The next window starts empty: its peak is its own.
        for (int i = 0; i < 3; i++) meter.Tick(1.0, 0, 0, 3, 2, ticksPerWindow: 3);
        Assert.Equal("120,3,2,1.000,1.000,0,0", meter.CsvLine(120));
    }

    [Fact]
    public void TutorialStepsThroughTheScriptOnObservedPlay()
    {
        // With a weapon and no perk, the steps complete in the order Drive, ReachGate, Boost,
        // Fire, Finish. Begin records 2 gates as the baseline, so only a count above 2 clears
        // ReachGate. Each Tick returns the step just completed, or null.
        var director = new TutorialDirector(TutorialRules.Script(hasWeapon: true, hasPerk: false));
        var idle = InputIntent.Neutral;
        director.Begin(gatesCleared: 2);

        Assert.Null(director.Tick(2, 3f, idle, false));                             // too slow to count as driving
        Assert.Equal(TutorialGoal.Drive, director.Tick(2, 8f, idle, false)?.Goal);
        Assert.Null(director.Tick(2, 8f, idle with { Boost = true }, false));         // a boost, but no gate yet
        Assert.Equal(TutorialGoal.ReachGate, director.Tick(3, 8f, idle, false)?.Goal);
        Assert.Null(director.Tick(3, 8f, idle, false));                              // the earlier boost does not carry over
        Assert.Equal(TutorialGoal.Boost, director.Tick(3, 8f, idle with { Boost = true }, false)?.Goal);
        Assert.Equal(TutorialGoal.Fire, director.Tick(3, 8f, idle with { FireWeapon = true }, false)?.Goal);
        Assert.Equal(TutorialGoal.Finish, director.Tick(4, 8f, idle, true)?.Goal);
        Assert.True(director.Done);
        Assert.Null(director.Current);
        Assert.Null(director.Tick(4, 8f, idle, true));
    }
}
