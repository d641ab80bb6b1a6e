using System.Numerics;
using HoverGame.Core.AI;
using HoverGame.Core.Content;
using HoverGame.Core.Ports;
using HoverGame.Core.Progression;
using HoverGame.Core.Racing;
using HoverGame.Core.Replay;
using HoverGame.Core.Simulation;

namespace HoverGame.Tests;

public class RaceFactoryTests
{
    private const float Dt = 1f / 60f;

    private static IPhysicsWorld World(TrackData track) => TrackColliders.For(track, new HeightFieldWorld(new HeightField(track.Terrain)));

    /// <summary>Steps the race with the player on a waypoint autopilot, as BalanceProbe drives it.</summary>
    private static void Run(Race race, HumanDriver player, TrackData track, Action? perTick = null, int seconds = 240)
    {
        var pilot = new WaypointDriver(track, DriverProfile.Pro);
        for (int i = 0; i < seconds * 60 && !race.AllFinished; i++)
        {
            player.SetIntent(pilot.Drive(in race.Player.State, DriverContext.None, Dt));
            perTick?.Invoke();
            race.Step(Dt);
        }
    }

    [Fact]
    public void StandardRaceRunsToTheFinishWithEveryonePlaced()
    {
        var track = RaceTests.Square(laps: 1);
        var (race, player) = RaceFactory.CreateStandard(track, new CraftTuning(), World(track), 3, null, new CraftTuning(),
            rubberBanding: true, characters: BotCharacter.Personalities);
        Assert.Equal(4, race.Entrants.Select(e => e.State.Position).Distinct().Count());   // four grid slots
        Run(race, player, track);
        Assert.True(race.AllFinished);
        Assert.Equal(new[] { 1, 2, 3, 4 }, race.Entrants.Select(e => e.Progress.FinishPlace).Order());
    }

    [Fact]
    public void EscortReportsTheWardsOutcome()
    {
        var track = RaceTests.Square(laps: 1);
        var escort = RaceFactory.CreateEscort(track, new CraftTuning(), World(track));
        Assert.True(escort.Ward.IsWard);
        Run(escort.Race, escort.PlayerDriver, track);
        var player = escort.Race.Player;
        Assert.Equal(EscortStatus.Succeeded,
            EscortRules.Evaluate(player.Progress.Finished, escort.Ward.Progress.Finished, EscortRules.WardWreckedNow(escort.Ward)));
    }

    [Fact]
    public void RecordedGhostRetracesTheRun()
    {
        var track = RaceTests.Square(laps: 1);
        var world = World(track);
        var (race, player) = RaceFactory.CreateStandard(track, new CraftTuning(), world, 0, null, new CraftTuning());
        var start = race.Player.State;
        var recorder = new GhostRecorder();
        var path = new List<Vector3>();
        Run(race, player, track, () => { recorder.Record(player.Drive(default, DriverContext.None, Dt)); path.Add(race.Player.State.Position); });
        Assert.True(race.Player.Progress.Finished);

        var storage = new MemoryStorage();
        GhostStore.Save(storage, recorder.Build(track.Id, "default", race.Player.Progress.ElapsedSeconds));
        var loaded = GhostStore.Load(storage, track.Id)!;
        var ghost = RaceFactory.CreateGhost(track, world, new CraftTuning(), loaded.Frames, start);
        for (int i = 0; i < path.Count; i++)
        {
            Assert.True(Vector3.Distance(path[i], ghost.Ghost.State.Position) < 0.5f, $"tick {i}");
            ghost.Race.Step(Dt);
        }
        Assert.True(ghost.Ghost.Progress.Finished);
        Assert.True(ghost.Driver.Exhausted);
    }

    [Fact]
    public void PerkAmmoComesFromTheLoadoutAndSurvivesRespawnsAndRefits()
    {
        var track = RaceTests.Square();
        var loadout = new CraftLoadout { Perk = new PerkEffect(1f, 0f, Ammo: 2, Kind: PerkKind.Overdrive) };
        var (race, _) = RaceFactory.CreateStandard(track, new CraftTuning(), World(track), 0, null, new CraftTuning(), loadout: loadout);
        Assert.Equal(2, race.Player.State.PerkAmmo);
        race.SetLoadout(race.Player.Id, loadout with { Perk = new PerkEffect(1f, 0f, Ammo: 5, Kind: PerkKind.Repair) });
        Assert.Equal(5, race.Player.State.PerkAmmo);
        race.Player.State.Position = new Vector3(5000, 0, 5000);        // off the map: respawned at once
        race.Step(Dt);
        Assert.Equal(1, race.Player.Respawns);
        Assert.Equal(5, race.Player.State.PerkAmmo);
    }

    [Fact]
    public void MovingAPerkTakesItOffTheCraftThatHeldIt()
    {
        var catalog = new UpgradeCatalog { Nodes = new[] { new UpgradeNode { Id = "perk-x", Category = "perk", Cost = 100 } } };
        var profile = new PlayerProfile();
        profile.AddCoins(500);
        profile.PurchaseUpgrade("perk-x");
        var a = new CraftTuning { Id = "a" };
        var b = new CraftTuning { Id = "b" };
        Assert.True(GarageRules.Equip(profile, catalog, a, PlayerProfile.SlotPerk, "perk-x"));
        Assert.True(GarageRules.Equip(profile, catalog, b, PlayerProfile.SlotPerk, "perk-x"));
        Assert.Equal("", profile.GetEquipped("a", PlayerProfile.SlotPerk));
        Assert.Equal("perk-x", profile.GetEquipped("b", PlayerProfile.SlotPerk));
        Assert.Equal(500 - GarageRules.MoveCost(catalog.Nodes[0], b, tuned: false), profile.Coins);
    }

    [Fact]
    public void BalanceProbeFinishesTheRace()
    {
        var track = RaceTests.Square(laps: 1);
        var result = BalanceProbe.Run(track, World(track), new CraftTuning(), CraftLoadout.None, new CraftTuning(), DriverProfile.Pro, 2, 60 * 240);
        Assert.True(result.Finished);
        Assert.Equal(3, result.FieldSize);
        Assert.InRange(result.FinishPlace, 1, 3);
    }
}
