/*
 * Track tooling tests on a 12-point ring. They cover the linter's defect codes, and
 * TrackJsonEditor edits that keep hand-written comments and still load through ContentLoader. They
 * also cover route reversal for loop and open tracks, and the layered world's upward and downward
 * probes under and over a collider road.
 */
using System.Numerics;
using HoverGame.Core.Content;
using HoverGame.Core.Racing;
using HoverGame.Core.Simulation;

namespace HoverGame.Tests;

public class TrackGeometryTests
{
    // 12 points on a 200 m circle: every corner has a 200 m radius.
    private static readonly Vector3[] W = Enumerable.Range(0, 12)
        .Select(i => new Vector3(200f * MathF.Cos(i * MathF.PI / 6f), 0f, 200f * MathF.Sin(i * MathF.PI / 6f))).ToArray();

    /// <summary>
    /// The checkpoints lie at 90°, 180°, 270° and 0°, so W[0] is both the start and the lap line.
    /// Branch "b" leaves at W[1] and rejoins at W[2].
    /// </summary>
    private static readonly TrackData Ring = new()
    {
        Id = "ring", Waypoints = W, Checkpoints = [W[3], W[6], W[9], W[0]], StartPosition = W[0],
        ReverseStartPosition = W[6], ReverseStartYawDeg = 90f,
        Branches = [new BranchData { Id = "b", Waypoints = [W[1], new Vector3(150, 0, 150), W[2]] }],
    };

    [Fact]
    public void LinterPassesSoundTrackAndReportsDefects()
    {
        // With the branch removed, the ring lints with no findings.
        Assert.Empty(TrackLinter.Lint(Ring with { Branches = [] }));
        var broken = Ring with
        {
            Branches = [new BranchData { Id = "cut", Waypoints = [W[2], Vector3.Zero] }],
            Bypasses = [[W[1], W[1] + new Vector3(5, 0, 5), W[1] + new Vector3(10, 0, 0)]],
            Survival = new SurvivalData { CollisionDamage = 6f },
            Obstacles = [new ObstacleData { Position = W[4], Radius = 3f }],
        };
        // The codes are deduplicated and sorted, so the test checks which kinds appear, not how
        // many findings there are.
        Assert.Equal(["corner-tight", "obstacle-on-line", "off-line"],
            TrackLinter.Lint(broken).Select(f => f.Code).Distinct().Order());
        // With Loop off, the last checkpoint W[0] sits on the first waypoint rather than the end,
        // and that is the only finding.
        Assert.Equal("finish-off-end", Assert.Single(TrackLinter.Lint(Ring with { Loop = false, Branches = [] })).Code);
    }

    [Fact]
    public void EditsRoundTripThroughTheLoader()
    {
        const string json = """
            {
              // kept by hand
              "id": "t",
              "branches": [ { "id": "b", "waypoints": [[1, 0, 1], [2, 0, 2]] } ],
              "waypoints": [[0, 0, 0], [10, 0, 0]],
              "obstacles": [ { "position": { "x": 5, "y": 1, "z": 5 }, "radius": 4, "kind": "tree" } ],
              "scenery": [ { "center": [0, 0, 0], "radius": 30 } ],
              "width": 9
            }
            """;
        // JSON with no waypoints array cannot be edited, and the call returns false.
        Assert.False(TrackJsonEditor.ReplaceWaypoints("""{ "id": "t" }""", W, out _));
        Assert.True(TrackJsonEditor.ReplaceWaypoints(json, [new(0, 0, 0), new(20, 0, 0), new(20, 0, 20.5f)], out var edited));
        // The obstacle at index 0 is moved, and its radius and kind stay as written.
        TrackJsonEditor.MovePositions(edited, "obstacles", "position", new Dictionary<int, Vector3> { [0] = new(7, 1, 8) }, out edited);
        TrackJsonEditor.ReplaceScenery(edited, [new SceneryData { Center = new(3, 0, 4), Kind = "bones", Seed = 2 }], out edited);
        // The input has no waterfalls, yet the editor writes them and the loader reads them back.
        TrackJsonEditor.ReplaceWaterfalls(edited, [new WaterfallVolume { Position = new(1, 2, 3), YawDeg = 45f }], out edited);

        var track = ContentLoader.LoadTrack(edited);
        Assert.Contains("// kept by hand", edited);
        Assert.Equal(new Vector3(20, 0, 20.5f), track.Waypoints[2]);
        // The branch's own "waypoints" stay untouched, so ReplaceWaypoints edits only the
        // top-level array.
        Assert.Equal(new Vector3(2, 0, 2), track.Branches[0].Waypoints[1]);
        Assert.Equal((new Vector3(7, 1, 8), 4f, "tree"), (track.Obstacles[0].Position, track.Obstacles[0].Radius, track.Obstacles[0].Kind));
        Assert.Equal((new Vector3(3, 0, 4), "bones", 2), (track.Scenery[0].Center, track.Scenery[0].Kind, track.Scenery[0].Seed));
        Assert.Equal((new Vector3(1, 2, 3), 45f), (track.Waterfalls[0].Position, track.Waterfalls[0].YawDeg));
        Assert.Equal(("t", 9f), (track.Id, track.Width));

        // ReplaceObstacles swaps the whole list, leaving a single rock.
        TrackJsonEditor.ReplaceObstacles(edited, [new ObstacleData { Position = new(1, 1, 1), Kind = "rock", Radius = 3f }], out edited);
        var rock = Assert.Single(ContentLoader.LoadTrack(edited).Obstacles);
        Assert.Equal((new Vector3(1, 1, 1), 3f, "rock"), (rock.Position, rock.Radius, rock.Kind));
    }

    [Fact]
    public void ReverseRouteRunsBackwardsFromItsOwnStart()
    {
        // Forward returns the very same instance, untouched.
        Assert.Same(Ring, TrackRoutes.Apply(Ring, TrackDirection.Forward));
        Assert.Equal("ring", TrackRoutes.EffectiveId("ring", TrackDirection.Forward));
        // The reverse route gets an id that differs from the forward one.
        Assert.NotEqual("ring", TrackRoutes.EffectiveId("ring", TrackDirection.Reverse));

        var loop = TrackRoutes.Apply(Ring, TrackDirection.Reverse);
        Assert.Equal((W[6], 90f), (loop.StartPosition, loop.StartYawDeg));
        // Running backwards from W[6], the gates come in the order W[3], W[0], W[9], and W[6]
        // returns as the lap line.
        Assert.Equal([W[3], W[0], W[9], W[6]], loop.Checkpoints);   // the lap line at the reverse start is last
        Assert.Equal(W.Reverse(), loop.Waypoints);
        Assert.Equal(Ring.Branches[0].Waypoints.Reverse(), loop.Branches[0].Waypoints);

        // This is an open track with no reverse start of its own.
        var open = TrackRoutes.Apply(Ring with { Loop = false, Checkpoints = [W[3], W[6], W[9]], ReverseStartPosition = null },
            TrackDirection.Reverse);
        Assert.Equal(W[9], open.StartPosition);                     // starts on the old finish...
        // W[0] is the old start position, which becomes the new last gate.
        Assert.Equal([W[6], W[3], W[0]], open.Checkpoints);          // ...and finishes on the old start
    }

    [Fact]
    public void TheRoofProbeFindsTheDeckOverheadAndTheDownwardProbeItsTop()
    {
        // The road is a collider 14 m wide, running 100 m along Z at height 10.
        var bridge = new TrackData { RoadIsCollider = true, Loop = false, Width = 14f, Waypoints = [new(0, 10, 0), new(0, 10, 100)] };
        var deck = LayeredWorld.FindIn(RaceTests.World(bridge))!;
        Assert.True(deck.Raycast(new Vector3(0, 2, 50), Vector3.UnitY, 12f, out var under));
        // From y = 2 upward, the probe hits 8 m away at y = 10 with a downward normal, the deck's
        // underside.
        Assert.Equal((8f, -1f), (under.Distance, under.Normal.Y));
        Assert.True(deck.Raycast(new Vector3(0, 12, 50), -Vector3.UnitY, 12f, out var top));
        // From y = 12 downward, the probe hits 2 m away, again at y = 10, with an upward normal,
        // the deck's top.
        Assert.Equal((2f, 1f), (top.Distance, top.Normal.Y));
    }
}
