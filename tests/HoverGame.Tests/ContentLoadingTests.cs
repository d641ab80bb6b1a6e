/*
 * Feeds ContentLoader small inline JSON documents and checks the values it builds. The cases cover
 * positions written as arrays or as objects, centrelines sampled into waypoints and checkpoints,
 * lenient craft syntax, defaults for unset fields, and ContentLoadException for malformed track
 * input.
 */
using System.Numerics;
using HoverGame.Core.Content;

namespace HoverGame.Tests;

public class ContentLoadingTests
{
    [Fact]
    public void TrackReadsArrayPositions()
    {
        // startPosition uses the [x, y, z] array form and reverseStartPosition the object form,
        // and both must load.
        var track = ContentLoader.LoadTrack("""
            { "id": "t", "laps": 2, "waypoints": [[0,0,0],[100,0,0],[100,0,100]],
              "checkpoints": [[100,0,0]], "startPosition": [1,2,3], "reverseStartPosition": {"x":4,"y":5,"z":6} }
            """);
        Assert.Equal(2, track.Laps);
        Assert.Equal(new Vector3(100, 0, 100), track.Waypoints[2]);
        Assert.Equal(new Vector3(1, 2, 3), track.StartPosition);
        Assert.Equal(new Vector3(4, 5, 6), track.ReverseStartPosition);
    }

    [Fact]
    public void CentrelineTrackIsSampledIntoWaypointsAndCheckpoints()
    {
        const string control = "[[0,0,0],[100,0,0],[100,0,100],[0,0,100]]";
        var loop = ContentLoader.LoadTrack($$"""
            { "centreline": { "control": {{control}}, "samplesPerSegment": 4, "checkpointStride": 4 } }
            """);
        // Four control points on a loop make four segments of four samples each, so there are 16
        // waypoints. Segment k starts at index 4k, which puts the third control point at index 8.
        Assert.Equal(16, loop.Waypoints.Count);
        Assert.Equal(new Vector3(100, 0, 100), loop.Waypoints[8]);   // through every control point
        Assert.True(loop.Waypoints[6].X > 100);                       // curving out between them
        // A checkpoint stride of 4 keeps every fourth waypoint, starting from index 0.
        Assert.Equal([loop.Waypoints[0], loop.Waypoints[4], loop.Waypoints[8], loop.Waypoints[12]], loop.Checkpoints);

        var open = ContentLoader.LoadTrack($$"""
            { "loop": false, "centreline": { "control": {{control}}, "samplesPerSegment": 4, "checkpointStride": 5 } }
            """);
        // As an open course the same points make three segments: 3 × 4 samples plus the closing
        // end point gives 13. A stride of 5 picks indices 0, 5 and 10, and the finish at index 12
        // makes 4 checkpoints.
        Assert.Equal(13, open.Waypoints.Count);
        Assert.Equal(4, open.Checkpoints.Count);
        Assert.Equal(new Vector3(0, 0, 100), open.Checkpoints[^1]);   // an open course ends on its finish
    }

    [Fact]
    public void CraftReadsCommentsTrailingCommasAndEnumNames()
    {
        // The body holds a line comment, trailing commas, a capitalised property name and an enum
        // given by its name, and all of them must parse.
        var craft = ContentLoader.LoadCraft("""
            { // a fast one
              "Id": "dart", "maxSpeed": 52, "style": "LiftFan",
              "unlock": { "cost": 300, "requiredTracks": ["t1"], },
            }
            """);
        Assert.Equal(("dart", 52f, CraftStyle.LiftFan), (craft.Id, craft.MaxSpeed, craft.Style));
        Assert.Equal(300, craft.Unlock.Cost);
        Assert.Equal(["t1"], craft.Unlock.RequiredTracks);
        Assert.Equal(28f, craft.Thrust);                              // unset fields keep their defaults
    }

    [Fact]
    public void UpgradeCatalogFindsNodesById()
    {
        var catalog = ContentLoader.LoadUpgrades("""
            { "nodes": [ { "id": "turbo", "cost": 120, "category": "performance", "effect": { "thrustMul": 1.2 } },
                         { "id": "mine", "category": "distraction", "consumable": true, "effect": { "hazardKind": "mine" } } ] }
            """);
        var turbo = catalog.ById("turbo")!;
        Assert.Equal(120, turbo.Cost);
        // MaxSpeedMul is not given, so it must read as 1.
        Assert.Equal((1.2f, 1f), (turbo.Effect.ThrustMul, turbo.Effect.MaxSpeedMul));
        Assert.True(catalog.ById("mine")!.Consumable);
        Assert.Null(catalog.ById("missing"));
    }

    [Fact]
    public void ResearchMaterialsVoicesAndAssistsLoad()
    {
        var research = ContentLoader.LoadResearch("""{ "nodes": [ { "id": "r1", "completionKind": "races", "amount": 3 } ] }""");
        Assert.Equal(3, research.ById("r1").Amount);
        var materials = ContentLoader.LoadMaterials("""{ "materials": [ { "key": "mud", "tint": [0.4, 0.3, 0.2] } ] }""");
        Assert.Equal(new Vector3(0.4f, 0.3f, 0.2f), materials.Get("mud").Tint);
        var voices = ContentLoader.LoadEngineVoices("""
            [ { "name": "Growl", "idleHz": 40, "revHz": 150, "brightness": 0.3, "detuneCents": 5,
                "noiseMix": 0.3, "pulseHz": 2, "pulseDepth": 0.3, "whirr": 0 } ]
            """);
        Assert.Equal(("Growl", 150f), (voices.Single().Name, voices.Single().RevHz));
        // Only steerGain is given, so every other field must match AssistTuning.Default.
        var assists = ContentLoader.LoadAssistTuning("""{ "steerGain": 2 }""");
        Assert.Equal((2f, AssistTuning.Default.LineLookAhead), (assists.SteerGain, assists.LineLookAhead));
    }

    /// <summary>
    /// Each case is malformed in its own way: empty input, a JSON null, a cut-off document, a
    /// string where a number belongs, positions with two or four components, an object with an
    /// unknown axis key, and a string given as a position. All of them must surface as
    /// ContentLoadException and not as any other exception type.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("null")]
    [InlineData("{ \"laps\": ")]
    [InlineData("{ \"laps\": \"many\" }")]
    [InlineData("{ \"waypoints\": [[1,2]] }")]
    [InlineData("{ \"waypoints\": [[1,2,3,4]] }")]
    [InlineData("{ \"waypoints\": [{ \"x\": 1, \"w\": 2 }] }")]
    [InlineData("{ \"startPosition\": \"here\" }")]
    public void MalformedTrackRaisesContentLoadException(string json) =>
        Assert.Throws<ContentLoadException>(() => ContentLoader.LoadTrack(json));
}
