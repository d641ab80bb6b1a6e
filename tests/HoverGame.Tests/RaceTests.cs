/*
 * Race-rule tests on a synthetic square track, plus helpers the other test classes share (Square,
 * Entrant, World, RunToTheEnd). Cross places a craft half a metre before a point, moving through
 * it, and steps once, so gate logic can be tested without steering. RunToTheEnd flies a
 * HumanDriver by feeding it a WaypointDriver's intent each tick and collects the gates held. The
 * tests cover gate direction and order, a branch rejoin, finishing forked tracks, a human joining
 * a server-built field, and the bundled track.
 */
using System.Numerics;
using HoverGame.Core.AI;
using HoverGame.Core.Content;
using HoverGame.Core.Ports;
using HoverGame.Core.Racing;
using HoverGame.Core.Simulation;

namespace HoverGame.Tests;

public class RaceTests
{
    private const float Dt = 1f / 60f;

    /// <summary>A 240 m square loop, waypoints every 60 m, a gate mid-way along each side and the
    /// lap line at the start; optional shortcut branch across the second side.</summary>
    internal static TrackData Square(int laps = 2, bool branch = false)
    {
        // Four points per side at k/4 gives 16 waypoints 60 m apart. Side 0 yields z = 0, 60, 120,
        // 180, and its corner at z = 240 arrives as the first point of side 1. The `% 4` closes
        // the last side back onto the origin.
        var wps = new List<Vector3>();
        Vector3[] corners = { new(0, 0, 0), new(0, 0, 240), new(240, 0, 240), new(240, 0, 0) };
        for (int c = 0; c < 4; c++)
            for (int k = 0; k < 4; k++)
                wps.Add(Vector3.Lerp(corners[c], corners[(c + 1) % 4], k / 4f));
        // The five checkpoints are the four side midpoints followed by the origin, so the lap line
        // is the last gate. The start sits 20 m behind it on the -Z side.
        return new TrackData
        {
            Id = "square", Laps = laps, Width = 14f, Waypoints = wps,
            Checkpoints = new[] { new Vector3(0, 0, 120), new Vector3(120, 0, 240), new Vector3(240, 0, 120), new Vector3(120, 0, 0), new Vector3(0, 0, 0) },
            StartPosition = new Vector3(0, 1.5f, -20), StartYawDeg = 0,
            ReverseStartPosition = new Vector3(20, 1.5f, 0), ReverseStartYawDeg = 90,
            Branches = branch
                ? new[] { new BranchData { Id = "cut", Waypoints = new[] { new Vector3(0, 0, 180), new Vector3(60, 0, 150), new Vector3(120, 0, 150), new Vector3(180, 0, 180), new Vector3(240, 0, 180) }, BotShare = 1f } }
                : Array.Empty<BranchData>(),
        };
    }

    /// <summary>
    /// The craft starts at rest with yaw 0, and RaceState is sized from the track's lap and
    /// checkpoint counts.
    /// </summary>
    internal static RaceEntrant Entrant(int id, TrackData track, IDriver driver, bool player, Vector3 at)
        => new(id, "e" + id, driver, new CraftTuning(), CraftState.AtRest(at, 0f),
               new RaceState(track.Laps, track.Checkpoints.Count), player);

    /// <summary>
    /// The world is built from the bare height field, without the TrackColliders that World adds.
    /// </summary>
    private static Race NewRace(TrackData track, params RaceEntrant[] entrants)
        => new(track, new HeightFieldWorld(new HeightField(track.Terrain)), entrants);

    [Fact]
    public void TheBundledRaceRunsToTheFinishAsTheExampleRunsIt()
    {
        var track = ContentLoader.LoadTrack(BundledContentTests.Read("tracks/track-01.json"));
        var craft = ContentLoader.LoadCraft(BundledContentTests.Read("craft/default.json"));
        // FieldSize 4 is asserted below. 60 * 60 * 10 equals 36000, ten minutes of ticks at this
        // 1/60 s step.
        var result = BalanceProbe.Run(track, World(track), craft, CraftLoadout.None, craft, DriverProfile.Pro, 3, 60 * 60 * 10);
        Assert.True(result.Finished);                       // every lap of track-01 completed
        Assert.Equal(4, result.FieldSize);
        Assert.InRange(result.FinishPlace, 1, 4);
    }

    /// <summary>Puts the craft just short of <paramref name="gate"/> moving through it along <paramref name="dir"/>, and steps.</summary>
    private static void Cross(Race race, RaceEntrant e, Vector3 gate, Vector3 dir)
    {
        // The craft starts 0.5 m before the point and 1.5 m up. Yaw comes from Atan2(dir.X,
        // dir.Z), so +Z gives 0 and +X gives π/2. At 60 m/s, one 1/60 s step carries it about 1 m,
        // ending roughly 0.5 m past the point.
        e.State = CraftState.AtRest(gate - dir * 0.5f + new Vector3(0, 1.5f, 0), MathF.Atan2(dir.X, dir.Z));
        e.State.Velocity = dir * 60f;
        race.Step(Dt);
    }

    [Fact]
    public void GatesCountOnlyForwardAndInOrder()
    {
        var track = Square(laps: 1);
        var e = Entrant(1, track, new HumanDriver(), true, track.StartPosition);
        var race = NewRace(track, e);

        Cross(race, e, track.Checkpoints[0], -Vector3.UnitZ);         // backwards through gate 0
        // CurrentGate stays at -1 until a first gate is held, so the reversed crossing counted for
        // nothing.
        Assert.Equal(-1, e.Progress.CurrentGate);
        Cross(race, e, track.Checkpoints[1], Vector3.UnitX);          // gate 1 before gate 0
        Assert.Equal(-1, e.Progress.CurrentGate);
        Cross(race, e, track.Checkpoints[0], Vector3.UnitZ);
        Assert.Equal(0, e.Progress.CurrentGate);
        Cross(race, e, track.Checkpoints[1], Vector3.UnitX);
        Cross(race, e, track.Checkpoints[2], -Vector3.UnitZ);
        Cross(race, e, track.Checkpoints[3], -Vector3.UnitX);
        Assert.False(e.Progress.Finished);
        Cross(race, e, track.Checkpoints[4], Vector3.UnitZ);          // the lap line ends the one-lap race
        Assert.True(e.Progress.Finished);
    }

    [Fact]
    public void BranchRejoinsWithProgressComparableToTheMainLine()
    {
        var track = Square(branch: true);
        var e = Entrant(1, track, new HumanDriver(), true, track.StartPosition);
        var race = NewRace(track, e);
        Cross(race, e, track.Checkpoints[0], Vector3.UnitZ);
        // Skip(1) and SkipLast(1) drop the branch ends, which lie on the main line at z = 180.
        // This leaves (60,150), (120,150) and (180,180), each crossed heading +X.
        foreach (var p in track.Branches[0].Waypoints.Skip(1).SkipLast(1))
            Cross(race, e, p, Vector3.Normalize(new Vector3(1, 0, 0)));
        Cross(race, e, track.Checkpoints[2], -Vector3.UnitZ);
        Assert.Equal(2, e.Progress.CurrentGate);
        // Three checkpoints are counted (gates 0, 1 and 2), although the branch bypassed gate 1 at
        // (120,0,240).
        Assert.Equal(3, e.Progress.CheckpointsPassed);
    }

    /// <summary>Forked squares that once held the field: the lap line on a corner with the shortcut;
    /// the lap line moved off the corner and a fork hugging the main line that nobody takes; the
    /// shortcut with a fork off it that everyone takes.</summary>
    private static TrackData Forked(string name)
    {
        // The "offCorner" variant replaces the last checkpoint (the corner lap line) with (60,0,0)
        // via SkipLast(1). Its start moves to (80,1.5,0) with yaw 270, facing -X toward that line.
        var square = Square(laps: 1, branch: true);
        var offCorner = square with
        {
            Checkpoints = [.. square.Checkpoints.SkipLast(1), new Vector3(60, 0, 0)],
            StartPosition = new Vector3(80, 1.5f, 0), StartYawDeg = 270,
        };
        // "untaken" adds a branch from (0,0,180) to (60,0,240) with no BotShare set. "nested" adds
        // a "dip" branch off "cut" between (60,150) and (120,150), listed before its parent. Any
        // other name returns the plain forked square.
        return name switch
        {
            "untaken" => offCorner with { Branches = [new BranchData { Id = "cornercut", Waypoints = [new(0, 0, 180), new(15, 0, 215), new(25, 0, 225), new(60, 0, 240)] }] },
            "nested" => square with { Branches = [new BranchData { Id = "dip", ParentBranch = "cut", BotShare = 1f, Waypoints = [new(60, 0, 150), new(90, 0, 110), new(120, 0, 150)] }, .. square.Branches] },
            _ => square,
        };
    }

    /// <summary>
    /// Unlike NewRace, this world layers TrackColliders.For over the height field, and World is
    /// what the factory-built races here use.
    /// </summary>
    internal static IPhysicsWorld World(TrackData track) => TrackColliders.For(track, new HeightFieldWorld(new HeightField(track.Terrain)));

    /// <summary>Steps <paramref name="race"/> to its end, <paramref name="human"/> flown by a waypoint pilot
    /// that takes the forks its bots would, with <paramref name="perTick"/> before each step; returns the
    /// gates the human held.</summary>
    internal static HashSet<Vector3> RunToTheEnd(Race race, TrackData track, RaceEntrant human, Action? perTick = null)
    {
        var pilot = new WaypointDriver(track, DriverProfile.Pro, branches: track.Branches, botCount: 1);
        var held = new HashSet<Vector3>();
        // The loop is capped at 60 * 200 = 12000 ticks, 200 seconds at this step, and stops early
        // once every entrant has finished.
        for (int i = 0; i < 60 * 200 && !race.AllFinished; i++)
        {
            ((HumanDriver)human.Driver).SetIntent(pilot.Drive(in human.State, DriverContext.None, Dt));
            perTick?.Invoke();
            race.Step(Dt);
            // Route.Position turns the held gate index into a point, which can be a branch gate.
            // This is how the theory tells which fork the human took.
            if (human.Progress.CurrentGate >= 0) held.Add(race.Route.Position(human.Progress.CurrentGate));
        }
        return held;
    }

    /// <summary>
    /// Each case gives a track name, the coordinates of one branch gate, and whether the human
    /// should have held it: on "cut", on the untaken "cornercut", and on the nested "dip".
    /// </summary>
    [Theory]
    [InlineData("corner", 60, 150, true)]
    [InlineData("untaken", 15, 215, false)]
    [InlineData("nested", 90, 110, true)]
    public void EveryEntrantFinishesATrackWithForks(string name, float x, float z, bool branchGateHeld)
    {
        var track = Forked(name);
        var (race, _) = RaceFactory.CreateStandard(track, new CraftTuning(), World(track), 2, [DriverProfile.Pro], new CraftTuning());
        var held = RunToTheEnd(race, track, race.Player);
        Assert.True(race.AllFinished);
        // Sorted finish places of exactly 1, 2, 3 mean all three entrants finished and none share
        // a place.
        Assert.Equal([1, 2, 3], race.Entrants.Select(e => e.Progress.FinishPlace).Order());
        Assert.Equal(branchGateHeld, held.Contains(new Vector3(x, 0, z)));
    }

    [Fact]
    public void AnEntrantJoiningTheServersFieldRacesTheFork()
    {
        var track = Forked("corner");
        // The human is built separately and added to a field that already exists, the way a
        // joining peer is.
        var race = RaceFactory.CreateServerField(track, new CraftTuning(), World(track), 2, null, 1000, 1, false, out _);
        var human = RaceFactory.CreateHuman(track, World(track), new CraftTuning(), 0, 0, "P0");
        race.AddEntrant(human);
        var held = RunToTheEnd(race, track, human);
        Assert.True(human.Progress.Finished);
        // (60,0,150) is a waypoint of the "cut" branch, so holding it shows the late joiner took
        // the fork.
        Assert.Contains(new Vector3(60, 0, 150), held);
    }
}
