/*
 * Covers the offline discovery pieces: the LAN beacon byte codec, the ghost repository's ranking
 * and persistence, and leaderboards built from public profiles. Ghost and Pilot build small
 * fixtures keyed by a player id, so each ordering assertion reads as a list of ids.
 */
using HoverGame.Core.Discovery;
using HoverGame.Core.Progression;
using HoverGame.Core.Settings;
using HoverGame.Core.Simulation;

namespace HoverGame.Tests;

public class DiscoveryTests
{
    [Fact]
    public void LanBeaconRoundTrips()
    {
        var info = new ServerInfo { Name = "Den", Port = 7800, Track = "canyon", Players = 2, MaxPlayers = 6, Bots = 3, Mode = RaceMode.TimeTrial };
        Assert.Equal(info, LanBeaconCodec.TryDecode(LanBeaconCodec.Encode(info)));
    }

    [Fact]
    public void ForeignOrCorruptBeaconIsRejected()
    {
        // Encodes a default ServerInfo and overwrites one byte. The cases below put the magic at
        // byte 0 and the version at byte 4.
        byte[] Beacon(int index, byte value) { var b = LanBeaconCodec.Encode(new ServerInfo()); b[index] = value; return b; }
        Assert.Null(LanBeaconCodec.TryDecode(Beacon(0, (byte)'X')));   // wrong magic
        Assert.Null(LanBeaconCodec.TryDecode(Beacon(4, 2)));            // wrong version
        Assert.Null(LanBeaconCodec.TryDecode(LanBeaconCodec.Encode(new ServerInfo())[..^1]));   // truncated
        // Keeps the first five bytes and appends 0xFF bytes where the name length is read, so the
        // declared length cannot fit the buffer.
        Assert.Null(LanBeaconCodec.TryDecode([.. LanBeaconCodec.Encode(new ServerInfo())[..5], 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF]));   // broken name length
    }

    static SharedGhost Ghost(string player, double time, string track = "t") =>
        new(player, player, track, "default", time, [new InputIntent(1f, 0f)]);

    [Fact]
    public void GhostRepositoryKeepsEachPlayersBestAndTheFastestUnderItsCap()
    {
        // With a cap of 2, a player's 55 replaces that player's own 60, and a second player's 55
        // fills the board. A 70 is slower than both and is refused. A 50 then enters, and the tie
        // at 55 is settled by id, so the earlier id keeps its place.
        var repo = new GhostRepository { PerTrackCap = 2 };
        Assert.True(repo.Put(Ghost("amy", 60)));
        Assert.False(repo.Put(Ghost("amy", 60)));    // an equal time is not faster
        Assert.True(repo.Put(Ghost("amy", 55)));
        Assert.True(repo.Put(Ghost("bob", 55)));
        Assert.False(repo.Put(Ghost("cat", 70)));    // slower than a full board: culled at once
        Assert.True(repo.Put(Ghost("dan", 50)));     // bumps the slowest; amy beats bob on the tie by id
        Assert.Equal(["dan", "amy"], repo.Top("t", 5).Select(g => g.PlayerId));
        Assert.Equal(2, repo.Count);
    }

    [Fact]
    public void GhostRepositoryRejectsMalformedGhostsAndSurvivesARestart()
    {
        var repo = new GhostRepository();
        Assert.False(repo.Put(Ghost(" ", 50)));
        Assert.False(repo.Put(Ghost("amy", 0)));
        Assert.False(repo.Put(Ghost("amy", 50) with { Frames = [] }));
        repo.Put(Ghost("amy", 50));
        repo.Put(Ghost("bob", 40, "u"));
        var restored = GhostRepository.FromJson(repo.ToJson());
        Assert.Equal(40, restored.Best("u")!.Time);
        Assert.Equal(Ghost("amy", 50).Frames, restored.Get("t", "amy")!.Frames);
        // Unparseable JSON must give an empty repository and must not throw.
        Assert.Equal(0, GhostRepository.FromJson("{ oops").Count);
    }

    static PublicProfile Pilot(string id, int wins, int week, params (string Track, double Seconds)[] bests) => new()
    {
        Id = id, Name = id.ToUpperInvariant(), Wins = wins, WeekWins = wins, WeekWinsWeek = week,
        BestTimes = bests.Select(b => new TrackBest(b.Track, b.Seconds)).ToList(),
        WeekBests = bests.Select(b => new TrackWeekBest(b.Track, week, b.Seconds)).ToList(),
    };

    [Fact]
    public void LeaderboardsRankByTimeOrWinsWithTiesById()
    {
        var pilots = new[]
        {
            Pilot("cat", 1, 6, ("t", 50)), Pilot("amy", 3, 7, ("t", 50), ("t", 45)),
            Pilot("bob", 7, 7, ("t", 50), ("u", 10)), Pilot("dan", 0, 7, ("t", 0)),
        };
        // Each pilot's best on track t counts once, so 45 beats that pilot's own 50. The tie at 50
        // goes to the earlier id.
        Assert.Equal([(1, "amy", 45.0), (2, "bob", 50.0)], Leaderboard.ByTrack(pilots, "t", 2).Select(e => (e.Rank, e.Id, e.Value)));
        // The global board ranks by wins (7, 3, 1, 0) and keeps the pilot with none.
        Assert.Equal(["bob", "amy", "cat", "dan"], Leaderboard.Global(pilots, 10).Select(e => e.Id));
        // The weekly boards count only this week's bests and wins (cat's are from week 6).
        Assert.Equal(["amy", "bob"], Leaderboard.ByTrackWeekly(pilots, "t", 10, currentWeek: 7).Select(e => e.Id));
        // The weekly global board drops the zero-win pilot as well as the one whose wins date from
        // week 6.
        Assert.Equal(["bob", "amy"], Leaderboard.GlobalWeekly(pilots, 10, currentWeek: 7).Select(e => e.Id));
    }
}
