/*
 * Tests the replay storage layer. GhostRecorder sanitizes and trims raw inputs, and GhostStore
 * saves, loads and deletes one ghost per track id in MemoryStorage. Malformed ghost JSON loads as
 * null, and SharedGhost round-trips its JSON while rejecting frames that don't parse or a missing
 * player.
 */
using HoverGame.Core.Discovery;
using HoverGame.Core.Replay;
using HoverGame.Core.Simulation;

namespace HoverGame.Tests;

public class ReplayTests
{
    [Fact]
    public void RecordedGhostIsSavedLoadedAndDeletedPerTrack()
    {
        var recorder = new GhostRecorder();
        recorder.Record(new InputIntent(2f, float.NaN, Boost: true));                    // raw input is sanitized
        recorder.Record(new InputIntent(-0.5f, 0.25f, Brake: true, FireWeapon: true));   // buttons beyond boost/brake aren't kept
        var store = new MemoryStorage();
        GhostStore.Save(store, recorder.Build("canyon", "dart", 61.5));
        var ghost = GhostStore.Load(store, "canyon")!;
        Assert.Equal(("canyon", "dart", 61.5), (ghost.TrackId, ghost.CraftId, ghost.Time));
        // Throttle 2 came back as 1, the NaN as 0, and FireWeapon was dropped; only boost and
        // brake survive.
        Assert.Equal([new InputIntent(1f, 0f, Boost: true), new InputIntent(-0.5f, 0.25f, Brake: true)], ghost.Frames);
        GhostStore.Delete(store, "canyon");
        Assert.Null(GhostStore.Load(store, "canyon"));
    }

    [Theory]
    [InlineData("{ nope")]
    [InlineData("{ \"t\": \"t\", \"f\": [1, 0] }")]
    public void CorruptGhostLoadsAsNull(string json) =>
        Assert.Null(GhostStore.Load(new MemoryStorage { [GhostStore.KeyFor("t")] = json }, "t"));

    [Fact]
    public void SharedGhostFileRoundTripsAndRejectsWhatIsNotALap()
    {
        var ghost = new SharedGhost("p1", "Ace", "canyon", "dart", 61.5, [new InputIntent(1f, -0.5f, Boost: true, Brake: true)]);
        var back = SharedGhost.FromJson(ghost.ToJson())!;
        Assert.Equal(ghost.Meta, back.Meta);
        Assert.Equal(ghost.Frames, back.Frames);
        Assert.Null(SharedGhost.FromJson("""{ "p": "p1", "t": "canyon", "f": [1, 0] }"""));   // ragged frames
        Assert.Null(SharedGhost.FromJson("""{ "t": "canyon", "f": [] }"""));                  // no player
        // The metadata list uses full camelCase names, unlike the short "p"/"t"/"f" keys of the
        // ghost file itself.
        Assert.Equal(61.5, GhostMeta.ListFromJson("""[ { "playerId": "p1", "trackId": "canyon", "time": 61.5 } ]""").Single().Time);
    }
}
