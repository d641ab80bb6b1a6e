/*
 * Networking tests over MemoryLink, an in-process pair of queues behind INetTransport. The first
 * follows a join as the dedicated server performs it. The server builds its field and adds the
 * human; welcome and roster messages go out; the client joins and readies. Server and client then
 * step in lockstep until the race runs, with the client's predicted position near the server's.
 * The second checks that a loadout given at construction and one sent later with AnnounceLoadout
 * predict identically.
 */
using System.Collections.Concurrent;
using HoverGame.Core.Content;
using HoverGame.Core.Net;
using HoverGame.Core.Ports;
using HoverGame.Core.Racing;
using HoverGame.Core.Settings;
using HoverGame.Core.Simulation;

namespace HoverGame.Tests;

/// <summary>One end of an in-memory datagram link.</summary>
internal sealed class MemoryLink : INetTransport
{
    /// <summary>
    /// Payloads the peer sends land here, and TryReceive removes them in send order.
    /// </summary>
    private readonly ConcurrentQueue<byte[]> _inbox = new();
    private MemoryLink? _peer;

    /// <summary>
    /// The two ends are wired to each other. A MemoryLink made any other way has no peer, so
    /// IsConnected is false and Send dereferences null.
    /// </summary>
    public static (MemoryLink A, MemoryLink B) Pair()
    {
        var a = new MemoryLink();
        var b = new MemoryLink { _peer = a };
        a._peer = b;
        return (a, b);
    }

    public bool IsConnected => _peer is not null;
    /// <summary>
    /// The span is copied to an array because a span cannot be kept in a queue.
    /// </summary>
    public void Send(ReadOnlySpan<byte> payload) => _peer!._inbox.Enqueue(payload.ToArray());
    public bool TryReceive(out byte[] payload) => _inbox.TryDequeue(out payload!);
}

public class SessionTests
{
    private const float Dt = 1f / 60f;

    [Fact]
    public void ClientJoinsReadiesAndRacesOnTheServersWord()
    {
        var track = RaceTests.Square(laps: 1);
        var world = new HeightFieldWorld(new HeightField(track.Terrain));
        var tuning = new CraftTuning();
        // The field as the dedicated server builds it: a bot and the expedition's ward, numbered past the humans.
        var race = RaceFactory.CreateServerField(track, tuning, world, 1, null, 1000, 8, withWard: true, out int wardId);
        // The lobby is 30 s long, yet after five ticks the client sees Countdown, so every human
        // being ready ends the lobby early. The countdown is 0.5 s.
        var server = new GameServer(race, new RacePhaseTimings(Lobby: 30f, Countdown: 0.5f), wardId: wardId, requireReadyStart: true);

        // What the dedicated server does for a connecting peer.
        var (serverEnd, clientEnd) = MemoryLink.Pair();
        var human = RaceFactory.CreateHuman(track, world, tuning, 0, 0, "P0");
        server.Race.AddEntrant(human);
        server.AddClient(serverEnd, human.Id);
        // The welcome is queued before the roster, so the client's first receive is the welcome.
        serverEnd.Send(NetProtocol.WriteWelcome(new WelcomeMessage(human.Id, track.Id, RaceMode.Expedition, wardId)));
        serverEnd.Send(NetProtocol.WriteRoster(server.BuildRoster()));

        Assert.True(clientEnd.TryReceive(out var first));
        Assert.True(NetProtocol.TryReadWelcome(first, out var welcome));
        var client = new GameClient(welcome.EntrantId, clientEnd, tuning, world, track, human.State);
        client.SendJoin("Ada", "default");
        client.SendReady(true);
        for (int i = 0; i < 5; i++) { server.Step(Dt); client.ReceiveSnapshots(Dt); }
        // The roster lists the bot at 1000, the ward at 1001 and the human at 0.
        Assert.Equal(new[] { (1000, true), (1001, true), (0, false) }, client.Roster.Entries.Select(e => (e.Id, e.IsBot)));
        Assert.Equal(1001, welcome.WardId);
        Assert.Equal(RacePhase.Countdown, client.Phase);

        // 120 ticks is 2 s, which covers the 0.5 s countdown and leaves time racing.
        for (int i = 0; i < 120; i++)
        {
            client.SendInput(new InputIntent(5f, float.NaN), Dt);   // out of range: the server clamps it
            server.Step(Dt);
            client.ReceiveSnapshots(Dt);
        }
        Assert.Equal(RacePhase.Racing, client.Phase);
        Assert.Equal(new InputIntent(1f, 0f), human.LastIntent);
        Assert.True(human.State.Position.Z > -10f, $"{human.State.Position}");   // it drove off the grid
        // Client prediction must stay within 2 m of the server's craft.
        Assert.InRange(System.Numerics.Vector3.Distance(client.LocalState.Position, human.State.Position), 0f, 2f);
    }

    [Fact]
    public void ALoadoutAnnouncedBetweenRacesPredictsAsOneGivenAtJoin()
    {
        var track = RaceTests.Square(laps: 1);
        var world = new HeightFieldWorld(new HeightField(track.Terrain));
        var tuning = new CraftTuning();
        // A throwaway human supplies the grid start state for both clients.
        var start = RaceFactory.CreateHuman(track, world, tuning, 0, 0, "P0").State;
        var loadout = CraftLoadout.None with { Perf = new PerfMods(1.5f, 1.5f, 1f, 1f) };
        // Each client sends into an end of its own pair that nothing reads; only local prediction
        // is compared.
        var joined = new GameClient(0, MemoryLink.Pair().A, tuning, world, track, start, loadout);
        var announced = new GameClient(0, MemoryLink.Pair().A, tuning, world, track, start);
        announced.AnnounceLoadout(loadout);
        for (int i = 0; i < 90; i++)
        {
            joined.SendInput(new InputIntent(1f, 0.2f), Dt);
            announced.SendInput(new InputIntent(1f, 0.2f), Dt);
        }
        // The positions must match exactly, not within a tolerance.
        Assert.Equal(joined.LocalState.Position, announced.LocalState.Position);
    }
}
