using System.Numerics;
using HoverGame.Core.Content;

namespace HoverGame.Tests;

public class ContentLoadingTests
{
    [Fact]
    public void TrackReadsArrayPositions()
    {
        var track = ContentLoader.LoadTrack("""
            { "id": "t", "laps": 2, "waypoints": [[0,0,0],[100,0,0],[100,0,100]],
              "checkpoints": [[100,0,0]], "startPosition": [1,2,3], "reverseStartPosition": {"x":4,"y":5,"z":6} }
            """);
        Assert.Equal(2, track.Laps);
        Assert.Equal(new Vector3(100, 0, 100), track.Waypoints[2]);
        Assert.Equal(new Vector3(1, 2, 3), track.StartPosition);
        Assert.Equal(new Vector3(4, 5, 6), track.ReverseStartPosition);
    }
}
