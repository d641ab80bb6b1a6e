/*
 * Round-trips each NetProtocol message through its writer and matching reader. It also checks that
 * readers refuse bytes of another message type, a cut-off buffer and an empty one. Each write
 * produces a byte array that the matching TryRead method must turn back into an equal value.
 */
using System.Numerics;
using HoverGame.Core.Net;
using HoverGame.Core.Racing;
using HoverGame.Core.Settings;
using HoverGame.Core.Simulation;

namespace HoverGame.Tests;

public class NetProtocolTests
{
    [Fact]
    public void MessagesRoundTripIntact()
    {
        // The boolean flags alternate between true and false, so any two that swap on the wire
        // would show.
        var intent = new InputIntent(0.5f, -0.25f, Boost: true, Brake: false, FireWeapon: true, DropDistraction: false, UsePerk: true);
        Assert.True(NetProtocol.TryReadInput(NetProtocol.WriteInput(new InputCommand(42, intent, 7)), out var cmd));
        Assert.Equal(new InputCommand(42, intent, 7), cmd);

        var welcome = new WelcomeMessage(3, "track-01", RaceMode.Expedition, 9);
        Assert.True(NetProtocol.TryReadWelcome(NetProtocol.WriteWelcome(welcome), out var w));
        Assert.Equal(welcome, w);

        var roster = new RosterMessage(new[] { new RosterEntry(1, "Ada", false, true, true, CraftId: "default"), new RosterEntry(2, "Bot", true, true, false) });
        Assert.True(NetProtocol.TryReadRoster(NetProtocol.WriteRoster(roster), out var r));
        // Assert.Equal compares the two entry sequences element by element.
        Assert.Equal(roster.Entries, r.Entries);

        // Every field the wire carries, each with its own value, so a reader that swaps two shows.
        var state = new CraftState
        {
            Position = new(1, 2, 3), Orientation = new(0.1f, 0.2f, 0.3f, 0.9f), Velocity = new(4, 5, 6), AngularVelocity = new(7, 8, 9),
            HoverHeight = 10, Grounded = true, BoostRemaining = 11, Bank = 12, Fuel = 13, Integrity = 14, WeaponCooldown = 15,
            DistractionCooldown = 16, DistractionAmmo = 17, BlindTimer = 18, EmpTimer = 19, WreckTimer = 20, WeaponAmmo = 21,
            WeaponCooldown2 = 22, WeaponAmmo2 = 23, PerkCooldown = 24, PerkAmmo = 25, InvulnTimer = 26, BoostCharge = 27,
            Boosting = false, GrabTimer = 28, ShieldCharge = 29, PickupCooldown = 30, PhantomTimer = 31,
        };
        // The named arguments Escort and DestroyedObstacles get non-default values, so their
        // encoding is checked too.
        var snap = new WorldSnapshot(100, 42, new[] { new EntrantSnapshot(1, state, new ProgressSnapshot(1, 2, 7, false, 0, 12.5)) },
            RacePhase.Racing, 0f, Escort: EscortStatus.Failed, DestroyedObstacles: new[] { 4 });
        Assert.True(NetProtocol.TryReadSnapshot(NetProtocol.WriteSnapshot(snap), out var s));
        Assert.Equal((100u, 42u, EscortStatus.Failed), (s.ServerTick, s.AckInputTick, s.Escort));
        Assert.Equal(snap.Entrants[0].Progress, s.Entrants[0].Progress);
        Assert.Equal(state, s.Entrants[0].State);
        Assert.Equal(new[] { 4 }, s.DestroyedObstacles);
    }

    [Fact]
    public void ReadersRejectOtherMessagesAndTruncation()
    {
        var welcome = NetProtocol.WriteWelcome(new WelcomeMessage(1, "t"));
        // Welcome bytes must not read as input. Dropping one byte, or sending nothing at all, must
        // make the reader return false, not throw.
        Assert.False(NetProtocol.TryReadInput(welcome, out _));
        Assert.False(NetProtocol.TryReadWelcome(welcome[..^1], out _));
        Assert.False(NetProtocol.TryReadSnapshot(Array.Empty<byte>(), out _));
    }
}
