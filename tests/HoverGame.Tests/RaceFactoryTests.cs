/*
 * Tests races built through RaceFactory on the square track from RaceTests. One checks that an
 * escort race reports success for its ward. One records a player's per-tick intents, saves them
 * through GhostStore, and replays them as a ghost that must retrace the same path. One checks that
 * perk ammo comes from the loadout and outlasts a loadout change and a respawn.
 */
using System.Numerics;
using HoverGame.Core.AI;
using HoverGame.Core.Content;
using HoverGame.Core.Racing;
using HoverGame.Core.Replay;
using HoverGame.Core.Simulation;

namespace HoverGame.Tests;

public class RaceFactoryTests
{
    /// <summary>
    /// One fixed step is shared by recording and replay, so frame i of the ghost lines up with tick
    /// i of the recorded run.
    /// </summary>
    private const float Dt = 1f / 60f;

    [Fact]
    public void EscortReportsTheWardsOutcome()
    {
        var track = RaceTests.Square(laps: 1);
        var escort = RaceFactory.CreateEscort(track, new CraftTuning(), RaceTests.World(track));
        Assert.True(escort.Ward.IsWard);
        RaceTests.RunToTheEnd(escort.Race, track, escort.Race.Player);
        var player = escort.Race.Player;
        // Evaluate receives three facts: whether the player finished, whether the ward finished,
        // and whether the ward is wrecked right now. With both finished and the ward intact, the
        // expected outcome is Succeeded.
        Assert.Equal(EscortStatus.Succeeded,
            EscortRules.Evaluate(player.Progress.Finished, escort.Ward.Progress.Finished, EscortRules.WardWreckedNow(escort.Ward)));
    }

    [Fact]
    public void RecordedGhostRetracesTheRun()
    {
        var track = RaceTests.Square(laps: 1);
        var world = RaceTests.World(track);
        var (race, player) = RaceFactory.CreateStandard(track, new CraftTuning(), world, 0, null, new CraftTuning());
        // Taken before any step and handed to CreateGhost, so the ghost starts where the recorded
        // run started.
        var start = race.Player.State;
        var recorder = new GhostRecorder();
        var path = new List<Vector3>();
        // Here `player` is the driver returned by CreateStandard, not race.Player. The callback
        // runs before each step, so path[i] is the position before tick i and the recorded frame
        // is the intent for that tick.
        RaceTests.RunToTheEnd(race, track, race.Player, () => { recorder.Record(player.Drive(default, DriverContext.None, Dt)); path.Add(race.Player.State.Position); });
        Assert.True(race.Player.Progress.Finished);

        var storage = new MemoryStorage();
        GhostStore.Save(storage, recorder.Build(track.Id, "default", race.Player.Progress.ElapsedSeconds));
        // The null-forgiving operator is needed because Load returns null for a missing or corrupt
        // ghost.
        var loaded = GhostStore.Load(storage, track.Id)!;
        var ghost = RaceFactory.CreateGhost(track, world, new CraftTuning(), loaded.Frames, start);
        // Each position is compared before stepping, the same order in which the path was logged,
        // so frame and position stay paired. A drift over 0.5 m at any tick fails with that tick's
        // index.
        for (int i = 0; i < path.Count; i++)
        {
            Assert.True(Vector3.Distance(path[i], ghost.Ghost.State.Position) < 0.5f, $"tick {i}");
            ghost.Race.Step(Dt);
        }
        Assert.True(ghost.Ghost.Progress.Finished);
        // Once the run is over, the replay driver reports that it has used up its frames.
        Assert.True(ghost.Driver.Exhausted);
    }

    [Fact]
    public void PerkAmmoComesFromTheLoadoutAndSurvivesRespawnsAndRefits()
    {
        var track = RaceTests.Square();
        // The loadout's perk carries an Ammo of 2, and the new craft starts with exactly that
        // much.
        var loadout = new CraftLoadout { Perk = new PerkEffect(1f, 0f, Ammo: 2, Kind: PerkKind.Overdrive) };
        var (race, _) = RaceFactory.CreateStandard(track, new CraftTuning(), RaceTests.World(track), 0, null, new CraftTuning(), loadout: loadout);
        Assert.Equal(2, race.Player.State.PerkAmmo);
        // The with-expression keeps the rest of the loadout and swaps only the perk, so ammo
        // follows the new perk's 5.
        race.SetLoadout(race.Player.Id, loadout with { Perk = new PerkEffect(1f, 0f, Ammo: 5, Kind: PerkKind.Repair) });
        Assert.Equal(5, race.Player.State.PerkAmmo);
        race.Player.State.Position = new Vector3(5000, 0, 5000);        // off the map: respawned at once
        race.Step(Dt);
        // One respawn is counted, and ammo is still 5 afterwards, not reset.
        Assert.Equal(1, race.Player.Respawns);
        Assert.Equal(5, race.Player.State.PerkAmmo);
    }
}
