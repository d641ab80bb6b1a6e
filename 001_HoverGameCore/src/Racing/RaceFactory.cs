using System.Numerics;
using HoverGame.Core.AI;
using HoverGame.Core.Content;
using HoverGame.Core.Ports;
using HoverGame.Core.Simulation;

namespace HoverGame.Core.Racing;

/// <summary>
/// Builds the fields a race is run with: the player's standard race against bots, the escort
/// with its ward, a net-driven human seat for the server, and a ghost run beside the player.
/// Everyone starts on a two-wide grid that stands behind the track's start position, facing its
/// start yaw (or the first gate or waypoint ahead when the track gives none).
/// </summary>
public static class RaceFactory
{
    /// <summary>The player's entrant id; bots and the ward follow from 1.</summary>
    public const int PlayerId = 0;

    /// <summary>The escorted ward, as the expedition's lines call her.</summary>
    private const string WardName = "Fledge";

    private const float GridColumnOffset = 3.5f;
    private const float GridRowSpacing = 8f;
    /// <summary>The rubber band a bot drives with when rubber banding is on and its profile has none.</summary>
    private const float RubberBandRate = 0.2f;

    public sealed record StandardRace(Race Race, HumanDriver PlayerDriver);

    public sealed record EscortRace(Race Race, HumanDriver PlayerDriver, RaceEntrant Ward);

    /// <summary>A ghost run: a race of its own holding only the ghost, stepped beside the real one so
    /// the ghost drives the same physics without touching anyone.</summary>
    public sealed record GhostRace(Race Race, RaceEntrant Ghost, PlaybackDriver Driver);

    /// <summary>
    /// One standard race: the player's craft and loadout at the back of the grid, and
    /// <paramref name="botCount"/> bots ahead of it on opponent tuning i when given (else
    /// <paramref name="botTuning"/>), rubber-banded when asked.
    /// </summary>
    public static StandardRace CreateStandard(TrackData track, CraftTuning botTuning, IPhysicsWorld world, int botCount,
        IReadOnlyList<DriverProfile>? profiles, CraftTuning playerTuning, bool rubberBanding = false,
        CraftLoadout? loadout = null, IReadOnlyList<BotCharacter>? characters = null,
        IReadOnlyList<CraftTuning>? opponentTunings = null, bool craftCollisions = false)
    {
        var entrants = Bots(track, world, botCount, profiles, firstId: PlayerId + 1, firstSlot: 0,
            i => opponentTunings is { Count: > 0 } ? opponentTunings[i % opponentTunings.Count] : botTuning,
            characters, rubberBanding);
        var player = new HumanDriver();
        entrants.Add(Entrant(track, world, PlayerId, "You", player, playerTuning, botCount, isPlayer: true, loadout));
        return new StandardRace(Start(track, world, entrants, craftCollisions), player);
    }

    /// <summary>The escort: the player leads and the ward follows on the line behind, pacing itself
    /// against the player. The ward flies <paramref name="wardTuning"/> (the player's craft when null).</summary>
    public static EscortRace CreateEscort(TrackData track, CraftTuning playerTuning, IPhysicsWorld world,
        CraftLoadout? loadout = null, CraftTuning? wardTuning = null, DriverProfile? wardProfile = null)
    {
        var player = new HumanDriver();
        var tuning = wardTuning ?? playerTuning;
        var ward = Entrant(track, world, PlayerId + 1, WardName,
            new FollowerDriver(track, PlayerId, wardProfile, tuning.NavRadius), tuning, slot: 1, isPlayer: false,
            isWard: true);
        var entrants = new List<RaceEntrant>
        {
            Entrant(track, world, PlayerId, "You", player, playerTuning, slot: 0, isPlayer: true, loadout),
            ward,
        };
        return new EscortRace(Start(track, world, entrants, false), player, ward);
    }

    /// <summary>
    /// A server's field before anyone joins: <paramref name="botCount"/> bots driving
    /// <paramref name="profiles"/> (the ladder when null) and, for an expedition, the ward following
    /// the first human (entrant 0). They are numbered from <paramref name="firstId"/> and gridded from
    /// <paramref name="firstSlot"/>, clear of the ids and places the joining humans take.
    /// <paramref name="wardId"/> is −1 without a ward.
    /// </summary>
    public static Race CreateServerField(TrackData track, CraftTuning tuning, IPhysicsWorld world, int botCount,
        IReadOnlyList<DriverProfile>? profiles, int firstId, int firstSlot, bool withWard, out int wardId)
    {
        var entrants = Bots(track, world, botCount, profiles, firstId, firstSlot, _ => tuning);
        wardId = withWard ? firstId + botCount : -1;
        if (withWard)
            entrants.Add(Entrant(track, world, wardId, WardName, new FollowerDriver(track, PlayerId, null, tuning.NavRadius),
                tuning, firstSlot + botCount, isPlayer: false, isWard: true));
        return Start(track, world, entrants, craftCollisions: true);
    }

    /// <summary>A net-driven human at grid <paramref name="slot"/>, for the server to add as a client joins.</summary>
    public static RaceEntrant CreateHuman(TrackData track, IPhysicsWorld world, CraftTuning tuning, int id, int slot, string name)
        => Entrant(track, world, id, name, new HumanDriver(), tuning, slot, isPlayer: true);

    /// <summary>The ghost of <paramref name="frames"/>, in a race of its own, starting from
    /// <paramref name="start"/> (the player's grid pose, where its run was recorded from).</summary>
    public static GhostRace CreateGhost(TrackData track, IPhysicsWorld world, CraftTuning tuning,
        IReadOnlyList<InputIntent> frames, CraftState start)
    {
        var driver = new PlaybackDriver(frames);
        var ghost = new RaceEntrant(PlayerId, "Ghost", driver, tuning, start,
            new RaceState(track.Laps, track.Checkpoints.Count), isPlayer: false);
        return new GhostRace(Start(track, world, new List<RaceEntrant> { ghost }, false), ghost, driver);
    }

    /// <summary>
    /// <paramref name="botCount"/> bots on the line, bot i numbered firstId + i at grid slot firstSlot + i:
    /// it drives profile i (cycling through <paramref name="profiles"/>, the ladder when null), with
    /// character i when <paramref name="characters"/> are named, on tuning i.
    /// </summary>
    private static List<RaceEntrant> Bots(TrackData track, IPhysicsWorld world, int botCount,
        IReadOnlyList<DriverProfile>? profiles, int firstId, int firstSlot, Func<int, CraftTuning> tuningFor,
        IReadOnlyList<BotCharacter>? characters = null, bool rubberBanding = false)
    {
        var ladder = profiles is { Count: > 0 } ? profiles : DriverProfile.Ladder;
        var bots = new List<RaceEntrant>();
        for (int i = 0; i < botCount; i++)
        {
            var profile = ladder[i % ladder.Count];
            if (characters is { Count: > 0 }) profile = profile.WithCharacter(characters[i % characters.Count]);
            if (rubberBanding && profile.RubberBand <= 0f) profile = profile with { RubberBand = RubberBandRate };
            var tuning = tuningFor(i);
            var driver = new WaypointDriver(track, profile, craftRadius: tuning.NavRadius,
                branches: track.Branches, botIndex: i, botCount: botCount);
            bots.Add(Entrant(track, world, firstId + i, profile.Name, driver, tuning, firstSlot + i, isPlayer: false));
        }
        return bots;
    }

    private static Race Start(TrackData track, IPhysicsWorld world, List<RaceEntrant> entrants, bool craftCollisions)
    {
        var race = new Race(track, world, entrants, craftCollisions: craftCollisions);
        race.ResetToGrid();   // tanks filled, ammo and shields from each loadout
        return race;
    }

    private static RaceEntrant Entrant(TrackData track, IPhysicsWorld world, int id, string name, IDriver driver,
        CraftTuning tuning, int slot, bool isPlayer, CraftLoadout? loadout = null, bool isWard = false)
        => new(id, name, driver, tuning, GridPose(track, world, slot, tuning.HoverHeight),
               new RaceState(track.Laps, track.Checkpoints.Count), isPlayer, loadout, isWard);

    /// <summary>Grid slot <paramref name="slot"/>: rows of two, each row further behind the start.</summary>
    private static CraftState GridPose(TrackData track, IPhysicsWorld world, int slot, float hoverHeight)
    {
        var start = track.StartPosition;
        float yaw;
        if (track.StartYawDeg is { } deg) yaw = deg * MathF.PI / 180f;
        else
        {
            // Toward the first gate or waypoint that lies ahead of the start line, not on it.
            var ahead = track.Checkpoints.Concat(track.Waypoints)
                .FirstOrDefault(p => (p.X - start.X) * (p.X - start.X) + (p.Z - start.Z) * (p.Z - start.Z) > 1f, start + Vector3.UnitZ);
            yaw = MathF.Atan2(ahead.X - start.X, ahead.Z - start.Z);
        }
        var forward = new Vector3(MathF.Sin(yaw), 0f, MathF.Cos(yaw));
        var right = new Vector3(forward.Z, 0f, -forward.X);
        var pos = start + right * ((slot % 2 == 0 ? -1f : 1f) * GridColumnOffset) - forward * ((slot / 2) * GridRowSpacing);
        if (WorldQuery.NeedsGroundSample(track))
            pos.Y = WorldQuery.GroundHeight(world, pos.X, pos.Z, pos.Y) + hoverHeight;
        return CraftState.AtRest(pos, yaw);
    }
}
