using System.Diagnostics;
using System.Text;
using Godot;
using HoverGame.Core.AI;
using HoverGame.Core.Content;
using HoverGame.Core.Discovery;
using HoverGame.Core.Net;
using HoverGame.Core.Ports;
using HoverGame.Core.Progression;
using HoverGame.Game.Net;
using HoverGame.Core.Racing;
using HoverGame.Core.Settings;
using HoverGame.Core.Simulation;
using NetProtocol = HoverGame.Core.Net.NetProtocol;

namespace HoverGame.Game;

/// <summary>
/// Dedicated authoritative game server (T07): clients connect over ENet, each joins the race
/// as a human entrant, and the server steps the race at 60 Hz and sends snapshots and roster
/// updates to every connected client.
/// </summary>
public partial class Server : Node
{
    private const float Dt = 1f / 60f;

    private string _trackId = "track-01";
    private GameServer? _game;
    private EnetServer? _net;
    private TrackData? _track;
    private IPhysicsWorld? _world;
    private CraftTuning? _tuning;
    private int _nextHumanId = 0;                                   // entrant ids == net connection ids (entrant order convention)
    private int _nextSlot = 0;
    private const int FieldFirstId = 1000;                          // the bot crew's and the ward's ids start here
    private int _wardId = -1;                                        // warden entrant sent in the welcome (-1 = none)
    private readonly Dictionary<EnetServer.PeerLink, int> _assigned = new();

    // --- Session manager wiring (headless code path) ---
    public ServerBoot.ServerArgs? PendingArgs { get; set; }
    private ServerBoot.ServerArgs _args;
    private string _serverName = "Teratorn Server";
    private DiscoveryClient? _discovery;
    private const float HeartbeatSeconds = 10f;
    private float _heartbeatTimer = 0f;

    /// <summary>
    /// LAN beacon: when on, the server broadcasts its offer on the LAN so a client's
    /// BROWSE SERVERS menu can see it.
    /// </summary>
    public bool BroadcastLan { get; set; }

    private LanBeacon? _beacon;
    private float _beaconTimer = 0f;
    private const float BeaconSeconds = 2f;

    private ServerInfo BuildInfo() => new()
    {
        Name = _serverName, Port = _args.Port, Track = _trackId,
        Players = _assigned.Count, MaxPlayers = _args.Players, Bots = _args.Bots,
        Mode = _args.Mode, Difficulty = _args.Difficulty,
    };

    /// <summary>--log-csv: write the host-load measurement to a CSV instead of only the console.</summary>
    public bool LogCsv { get; set; }

    /// <summary>
    /// The host's OWN load, measured for real: what one whole physics step costs in
    /// milliseconds and the snapshot bytes it sends.
    /// </summary>
    public HostLoadMeter Load => _meter;

    /// <summary>The snapshot cadence in physics steps. Toggle it between runs and the load numbers
    /// carry it on every line (no restart needed to A/B the bandwidth).</summary>
    public int SnapshotInterval => _game!.SnapshotInterval;

    /// <summary>Flip 60↔30 Hz snapshots between measurements — reads back on the next CSV line.</summary>
    public void ToggleSnapshotInterval() => _game!.SnapshotInterval = _game.SnapshotInterval == 1 ? 2 : 1;

    private readonly HostLoadMeter _meter = new();
    private readonly Stopwatch _stepWatch = new();
    private System.Text.StringBuilder? _csv;
    private uint _hostTick;

    /// <summary>
    /// Brings the host up: the arguments (handed in when hosting, else the command line), the track
    /// and stock craft, the world as the single-player race builds it, the bot crew and the ward the
    /// mode asks for, the authoritative session, the ENet port, and the optional discovery
    /// heartbeat, LAN beacon and load CSV.
    /// </summary>
    public override void _Ready()
    {
        string[] cmdline = OS.GetCmdlineUserArgs();
        _args = PendingArgs ?? ServerBoot.ParseArgs(cmdline);
        LogCsv |= Array.IndexOf(cmdline, "--log-csv") >= 0;
        if (!string.IsNullOrWhiteSpace(_args.Name)) _serverName = _args.Name.Trim();
        _trackId = _args.Track;
        try
        {
            _track = GameContent.LoadTrack(_trackId);
        }
        catch (ContentLoadException)
        {
            Godot.GD.Print($"[server] track '{_trackId}' did not load — hosting track-01 instead.");
            _trackId = "track-01";
            _track = GameContent.LoadTrack(_trackId);
        }
        _tuning = GameContent.LoadCraft("default");
        _world = TrackColliders.For(_track, new HeightFieldWorld(new HeightField(_track.Terrain)));

        // Humans take ids and grid slots from 0 as they join; the bots and the ward are numbered past any
        // human id and stand behind the human places.
        var race = RaceFactory.CreateServerField(_track, _tuning, _world, _args.Bots, DriverProfile.FieldFor(_args.Difficulty),
            FieldFirstId, _args.Players, _args.Mode == RaceMode.Expedition, out _wardId);
        var upgrades = GameContent.LoadUpgrades();
        _game = new GameServer(race, RacePhaseTimings.Default, LoadoutRules.Bounds(upgrades),
            LoadoutRules.KindStrengthBounds(upgrades), _wardId, LoadoutRules.PerkMagnitudeBounds(upgrades));

        _net = new EnetServer();
        var err = _net.Listen(_args.Port, _args.Players);
        if (err != Error.Ok)
        {
            Godot.GD.PrintErr($"[server] could not listen on UDP {_args.Port}: {err}");
            SetPhysicsProcess(false);
            if (PendingArgs is null) GetTree().Quit(1);   // a dedicated server has nothing else to do
            return;
        }
        _net.PeerConnected += OnClientConnected;
        _net.PeerDisconnected += OnClientDisconnected;

        if (!string.IsNullOrWhiteSpace(_args.Discovery)) _discovery = new DiscoveryClient(_args.Discovery);
        if (BroadcastLan) _beacon = new LanBeacon();
        if (LogCsv) _csv = new StringBuilder(HostLoadMeter.CsvHeader()).Append('\n');
        Godot.GD.Print($"[server] '{_serverName}' listening on UDP {_args.Port}: track '{_trackId}', {_args.Mode}, " +
            $"{_args.Difficulty}, up to {_args.Players} player(s), {_args.Bots} bot(s)" +
            (_wardId >= 0 ? $", ward {_wardId}" : "") +
            (_discovery != null ? $", registering with {_args.Discovery}" : "") +
            (_beacon != null ? ", LAN beacon on" : "") + (LogCsv ? ", load CSV at user://host-load.csv" : "") + ".");
    }

    /// <summary>
    /// Keeps every connected client current with the whole field — authority stays host-side.
    /// The roster goes out every 15 physics steps (4 Hz).
    /// </summary>
    private int _rosterTick = 0;

    private void OnClientConnected(EnetServer.PeerLink link)
    {
        if (_assigned.Count >= _args.Players)
        {
            Godot.GD.Print("[server] a client connected but the field is full — ignoring it.");
            return;
        }
        var id = _nextHumanId++;
        var human = RaceFactory.CreateHuman(_track!, _world!, _tuning!, id, _nextSlot++, $"P{id}");
        _game!.Race.AddEntrant(human);
        _game.AddClient(link, id);
        _assigned[link] = id;
        var welcome = new WelcomeMessage(id, _trackId, _args.Mode, _wardId);
        link.Send(NetProtocol.WriteWelcome(welcome));
        Godot.GD.Print($"[server] client joined as entrant {id} ({_assigned.Count} player(s) now connected).");
    }

    private void OnClientDisconnected(EnetServer.PeerLink link)
    {
        if (!_assigned.Remove(link, out var id)) return;
        _game!.RemoveClient(link);
        _game.Race.RemoveEntrant(id);
        Godot.GD.Print($"[server] client (entrant {id}) left ({_assigned.Count} player(s) remain).");
    }

    public override void _PhysicsProcess(double delta)
    {
        _net!.Poll();
        // The whole measured body is ONE physics step. Poll stays outside on purpose: it's
        // transport, and charging it here would inflate the step cost.
        _stepWatch.Restart();
        _game!.Step(Dt);
        _stepWatch.Stop();
        _hostTick++;
        if (_meter.Tick(_stepWatch.Elapsed.TotalMilliseconds, _game.SnapshotsSentLastStep,
                _game.SnapshotBytesLastStep, _assigned.Count, _game.SnapshotInterval)
            && _csv != null)
            FlushCsv();

        // Roster sync for joined clients (every 15 steps, tick-driven like snapshots):
        // who's in the field, the track, the mode — so a client renders the
        // whole race and ends it on the host's word, not its own.
        _rosterTick++;
        if (_rosterTick % 15 == 0 && _assigned.Count > 0)
        {
            var roster = _game.BuildRoster();
            var bytes = NetProtocol.WriteRoster(roster);
            foreach (var link in _assigned.Keys) link.Send(bytes);
        }

        // LAN beacon: emitted to the LAN on a short tick so a client's BROWSE SERVERS sees it.
        if (_beacon != null)
        {
            _beaconTimer -= (float)delta;
            if (_beaconTimer <= 0f) { _beaconTimer = BeaconSeconds; _beacon.Broadcast(BuildInfo()); }
        }

        // Register-mode heartbeat: keep announcing to the discovery service so the server stays listed.
        if (_discovery != null)
        {
            _heartbeatTimer -= (float)delta;
            if (_heartbeatTimer <= 0f)
            {
                _heartbeatTimer = HeartbeatSeconds;
                _discovery.Heartbeat(BuildInfo());
            }
        }
    }

    /// <summary>Append this window's load row to the csv and flush it — a killed host keeps its data
    /// up to the last window either way (the Godot app lifecycle may never run _ExitTree).</summary>
    private void FlushCsv()
    {
        _csv!.Append(_meter.CsvLine(_hostTick)).Append('\n');
        using var f = Godot.FileAccess.Open("user://host-load.csv", Godot.FileAccess.ModeFlags.Write);
        if (f == null)
        {
            Godot.GD.PrintErr("[server] the host-load csv won't open for write (user://host-load.csv)");
            return;
        }
        f.StoreString(_csv.ToString());
    }

    public override void _ExitTree() => _beacon?.Dispose();
}
