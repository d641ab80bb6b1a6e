/*
 * Runs an online race on this machine. It connects through an ENet client, first starting a local
 * listen server when hosting. It waits for the server's welcome, builds the track scene from it,
 * and then, every 60 Hz physics tick, sends input to a GameClient and copies that client's
 * predicted and remote state into visuals, audio, camera and HUD. Control passes through a small
 * phase machine (Connecting, Joining, Racing, Disconnected) that only _PhysicsProcess advances, so
 * nothing that touches _client or the track renderers runs before StartRace has built them. Each
 * decided race is paid into the session profile once, guarded by _awarded, which a fresh countdown
 * clears. The payout, escort-nudge, workshop and chase-camera helpers are internal static and take
 * everything they use as parameters.
 */
using Godot;
using HoverGame.Core.Audio;
using HoverGame.Core.Simulation;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HoverGame.Core;
using HoverGame.Core.AI;
using HoverGame.Core.Content;
using HoverGame.Core.Net;
using HoverGame.Core.Progression;
using HoverGame.Core.Ports;
using HoverGame.Core.Racing;
using HoverGame.Core.Settings;
using HoverGame.Game.Adapters;
using HoverGame.Game.Input;
using HoverGame.Game.Net;
using HoverGame.Game.Ui;
using HoverGame.Game.Visuals;

namespace HoverGame.Game;

public partial class OnlineMain : Node3D
{
    /// <summary>Player colors, by entrant id, wrapping after six.</summary>
    private static readonly Color[] Palette =
    {
        new(0.95f, 0.30f, 0.25f), new(0.30f, 0.55f, 0.95f), new(0.9f, 0.8f, 0.2f),
        new(0.40f, 0.85f, 0.45f), new(0.80f, 0.45f, 0.95f), new(0.95f, 0.6f, 0.25f),
    };

    /// <summary>
    /// Connecting moves to Joining once the peer connects, and Joining moves to Racing on the first
    /// welcome packet. Fail can move any phase to Disconnected, which stays until the player leaves
    /// for the menu.
    /// </summary>
    private enum Phase { Connecting, Joining, Racing, Disconnected }

    /// <summary>
    /// Fixed step in seconds. Timers, prediction and every tick-to-seconds conversion here use it
    /// instead of the engine's delta; _Ready sets 60 physics ticks per second so the two agree. For
    /// example, tick 600 × Dt is 10 s of race time.
    /// </summary>
    private const float Dt = 1f / 60f;

    /// <summary>Each racer's visual, keyed by entrant id.</summary>
    private readonly Dictionary<int, CraftVisual> _visuals = new();

    /// <summary>This machine's loadout, as last announced to the server.</summary>
    private CraftLoadout _localLoadout = CraftLoadout.None;

    /// <summary>Each visual's kit, remembered so a rival switching loadouts lets
    /// us rebuild theirs to match.</summary>
    private readonly Dictionary<int, VisualKit> _visualKits = new();

    /// <summary>Each visual's craft id, remembered for the same reason: a rival's
    /// shape comes from their announced craft, not ours.</summary>
    private readonly Dictionary<int, string> _visualCrafts = new();

    /// <summary>Craft tunings by id, loaded on demand — rivals spread across the
    /// catalog, and loading the same craft per rider would be waste.</summary>
    private readonly Dictionary<string, CraftTuning> _craftCache = new();

    private Phase _phase = Phase.Connecting;
    /// <summary>
    /// Seconds left before Connecting gives up. It drops by Dt each tick, so 8 s is 480 physics
    /// ticks.
    /// </summary>
    private float _connectTimeout = 8f;
    /// <summary>
    /// Set once the local result, or an expedition failure, has been handled, so the per-tick
    /// checks in StepRacing never award twice. A new countdown clears it.
    /// </summary>
    private bool _awarded;
    /// <summary>
    /// Distraction ammo at the last settle point, or -1 when the loadout has no distraction.
    /// SettleConsumables passes it together with the current ammo and then moves it to that value,
    /// so each settle covers only the span since the one before.
    /// </summary>
    private int _distractionAmmoBaseline = -1;

    /// <summary>The result text handed to the results panel, once the race is
    /// decided. It lives here so a failed expedition has somewhere to leave it too.</summary>
    private string? _awardNote;

    /// <summary>Metres this client has driven while racing, fed to stats and research.</summary>
    private double _onlineDistance;

    /// <summary>
    /// Fields marked null! get their values in _Ready or StartRace. Those set in StartRace exist
    /// only once _phase has reached Racing.
    /// </summary>
    private GodotInputAdapter _input = null!;
    private GameClient? _client;
    private EnetClient _net = null!;
    private TrackData _track = null!;
    private CraftTuning _playerCraft = null!;
    /// <summary>
    /// Filled lazily by DefaultCraft, so the default craft is loaded at most once.
    /// </summary>
    private CraftTuning? _defaultCraft;
    private Camera3D _camera = null!;
    private Hud _hud = null!;
    private Toast _toast = null!;
    private Button _readyButton = null!;
    /// <summary>
    /// The local ready flag. The READY button toggles it, and auto-drive sets it once in the lobby.
    /// </summary>
    private bool _ready;
    private HazardRenderer _hazardRenderer = null!;
    private readonly List<TeratornRenderer> _teratorns = new();
    private BlindOverlay _blind = null!;
    private ProjectileRenderer _projectiles = null!;
    private TrackHazardRenderer _trackHazards = null!;
    private WildlifeRenderer _wildlife = null!;
    private WeaponRenderer _weapons = null!;
    private RockfallRenderer _rockfall = null!;
    /// <summary>
    /// Ids of rocks that were settled on the previous tick. Comparing this set with
    /// _settledRocksNow finds rocks that have only just landed, so the impact sound plays once per
    /// rock.
    /// </summary>
    private readonly HashSet<int> _prevSettledRocks = new();
    /// <summary>
    /// Scratch set refilled each tick and copied into _prevSettledRocks, so neither set is
    /// reallocated.
    /// </summary>
    private readonly HashSet<int> _settledRocksNow = new();
    private PickupRenderer _pickups = null!;
    private CheckpointRenderer _checkpoints = null!;
    private WakeRenderer _wake = null!;
    // Reused every physics tick so building the wake list allocates nothing.
    private readonly List<(int id, Vector3 pos, bool onWater, float speed)>
        _wakeScratch = new();

    /// <summary>
    /// How close, squared on the ground plane, a grabbed craft must sit to a
    /// grabbing teratorn to be drawn as the one it carries.
    /// </summary>
    private const float GrabPinMaxDistSq = 60f * 60f;

    // Reused every frame, so asking "which craft is held?" allocates nothing.
    private readonly List<Vector3> _grabbedScratch = new();
    /// <summary>
    /// Whether the local craft was held by a teratorn on the previous tick, so the grab and release
    /// toasts fire only when that state changes.
    /// </summary>
    private bool _wasGrabbed;
    /// <summary>
    /// Within this many metres on the ground plane of a live swoop's centre,
    /// the coming dive is announced.
    /// </summary>
    private const float SwoopNoticeRadius = 32f;

    /// <summary>
    /// Gate connectivity built from the track. It gives the next gates to highlight after the local
    /// entrant's current one.
    /// </summary>
    private RouteGraph _route = null!;
    private ObstacleField _obstacleField = null!;
    private ObstacleSmashFx _smashFx = null!;
    private bool _inWaterfall; // are we inside a waterfall volume right now (for mist flash on entry)
    private GodotAudio _audio = null!;
    private LayeredWorld? _roadDeck;   // the routed route's deck surface — what counts as "the road" for the acoustic probe
    private HeightField _heightField = null!; // terrain-backed accessor for ground height and canyon-wall rays
    private MeshInstance3D? _sea;      // the sea's mesh; rides the tide
    /// <summary>
    /// Per-teratorn flags, indexed the same way as client.Teratorns. They start with length 1, and
    /// NotifyTeratornEvents grows them to the bird count but never shrinks them.
    /// </summary>
    private bool[] _swoopAtPlayer = new bool[1];
    private bool[] _swoopConnected = new bool[1];
    private RaceSceneBuilder.RaceWeatherRig _weatherRig = null!; // this track's weather rig
    private AssistTuning _assistTuning = AssistTuning.Default;
    private bool _headlightsOn; // low visibility — decided once per race
    private long _lastFlashTick = -1L; // lightning flash dedupe: the same sim tick always produces the same flash
    /// <summary>
    /// False until the first camera update, which places the camera at once instead of easing it in
    /// from its starting position.
    /// </summary>
    private bool _cameraPlaced;
    /// <summary>
    /// Mix from 0 to 1 between the normal chase view and the pulled-back grab view. ChaseFrame
    /// eases it.
    /// </summary>
    private float _grabCamBlend;

    private RaceMode _mode;
    /// <summary>
    /// Entrant id of the escort ward, taken from the welcome. -1 means the race has no ward.
    /// </summary>
    private int _wardId = -1;
    /// <summary>
    /// Ward cue flags. Each holds last tick's condition so a toast fires only when the condition
    /// turns true.
    /// </summary>
    private bool _wardNeedsHelp;
    private bool _wardObjectiveShown;
    private bool _wardUnderAttackCued;
    /// <summary>
    /// Escort milestone reached: 0 means none yet, 1 means the halfway toast was shown, 2 means the
    /// home-stretch toast was shown. NudgeEscort advances it.
    /// </summary>
    private int _wardMilestone;

    /// <summary>
    /// The server tick whose shots and perks were last voiced, so one server tick seen over several
    /// client ticks is heard once.
    /// </summary>
    private uint _lastViewTick;
    /// <summary>
    /// Used squared, so the comparisons are against 70² = 4900.
    /// </summary>
    private const float BlastAudibleRange = 70f;
    /// <summary>
    /// Last tick's live projectiles by id. A projectile new to this map is a launch, and one
    /// missing from the new list has ended.
    /// </summary>
    private readonly Dictionary<int, Projectile> _prevProjectiles = new();
    /// <summary>
    /// Rivals within earshot paired with their squared distance. It is reused each tick and sorted
    /// to pick the nearest.
    /// </summary>
    private readonly List<(float distSq, RivalEngineState state)> _rivalScratch = new();

    /// <summary>
    /// Set from the --autodrive user argument. A waypoint driver then steers, and the lobby ready
    /// is sent automatically.
    /// </summary>
    private bool _autoDrive;
    private WaypointDriver? _autoDriver;

    /// <summary>
    /// Sets up everything that does not depend on the track: input actions, session, camera, HUD,
    /// ready button, touch controls and the connection. The track scene waits for the server's
    /// welcome in StartRace.
    /// </summary>
    public override void _Ready()
    {
        InputActions.EnsureRegistered();
        Session.EnsureLoaded();
        // Matching the engine's physics rate to Dt keeps the connect timeout and every
        // tick-to-seconds conversion true to wall time.
        Engine.PhysicsTicksPerSecond = 60;
        // Godot's GetCmdlineUserArgs returns only the arguments after "--" on the command line, so
        // the flag must come after that separator.
        _autoDrive = System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--autodrive") >= 0;

        _camera = new Camera3D { Fov = 70f, Current = true, Position = new Vector3(0f, 6f, -12f) };
        AddChild(_camera);
        _hud = new Hud { Quality = Session.Settings.VfxQuality };
        AddChild(_hud);
        // Fail writes its reason to the HUD, which is why the HUD exists before the connection is
        // attempted below.
        _hud.SetBanner("Connecting…", 64);
        _toast = new Toast();
        AddChild(_toast);

        var layer = new CanvasLayer();
        AddChild(layer);
        // Anchored at the bottom centre. The offsets give a 200 × 52 px button whose bottom edge
        // sits 44 px above the bottom of the screen.
        _readyButton = new Button
        {
            Text = "READY",
            Theme = UiTheme.Shared,
            Visible = false,
            AnchorLeft = 0.5f,
            AnchorRight = 0.5f,
            AnchorTop = 1f,
            AnchorBottom = 1f,
            OffsetLeft = -100f,
            OffsetRight = 100f,
            OffsetTop = -96f,
            OffsetBottom = -44f,
            GrowHorizontal = Control.GrowDirection.Both,
        };
        _readyButton.AddThemeFontSizeOverride("font_size", 24);
        // The button only flips the local flag and tells the server. The lobby visibility of the
        // button is managed each tick in UpdatePhaseBanner.
        _readyButton.Pressed += ToggleReady;
        layer.AddChild(_readyButton);

        var touch = new TouchControls();
        AddChild(touch);
        // The touch layout shows a button only for each ability the current loadout actually has.
        var loadout = Session.PlayerLoadout();
        touch.ShowAbilities(loadout.Weapon != null, loadout.Distraction != null, Hud.HazardLabel(loadout.Distraction),
            loadout.Perk != null, Hud.PerkLabel(loadout.Perk));
        _input = new GodotInputAdapter(touch);
        _playerCraft = GameContent.LoadCraft(Session.SelectedCraftId);

        string host = Session.Settings.ServerHost;
        int port = Session.Settings.ServerPort;
        // Hosting path. The listen server runs as a child of this scene and the client joins it
        // over loopback. PendingHost is cleared so that loading this scene again later does not
        // start a second server.
        if (Session.PendingHost is { } args)
        {
            // Hosting: run the listen server in this scene and join it locally.
            var server = new Server { PendingArgs = args, BroadcastLan = true };
            AddChild(server);
            AddChild(new HostLoadHud(server));
            Session.PendingHost = null;
            host = "127.0.0.1";
            // The client connects to the port the hosted server was given, not to the one in
            // settings.
            port = args.Port;
            GD.Print($"[host] listen-server up on UDP {port}, broadcasting on the LAN — connecting locally.");
        }

        _net = new EnetClient();
        // Connect reports only errors in setting up. Whether the server answers is watched each
        // tick in _PhysicsProcess through IsConnected and Status.
        var err = _net.Connect(host, port);
        if (err != Error.Ok)
        {
            Fail($"Connect failed ({err})");
            return;
        }
        GD.Print($"[client] connecting to {host}:{port} …");
    }

    /// <summary>
    /// The menu action always leaves. Restart leaves only after a disconnect, when there is no race
    /// to restart.
    /// </summary>
    public override void _UnhandledInput(InputEvent @event)
    {
        if (@event.IsActionPressed("menu")
            || (@event.IsActionPressed("restart") && _phase == Phase.Disconnected))
            ToMenu();
    }

    private void ToMenu()
    {
        // The ENet client is disposed before the scene change. _ExitTree, which runs as the scene
        // is torn down, settles consumables from the GameClient's last local state.
        _net?.Dispose();
        GetTree().ChangeSceneToFile("res://scenes/MainMenu.tscn");
    }

    public override void _ExitTree()
    {
        // Leaving mid-race still charges the distraction ammo spent since the last settle. When
        // the race never started, _client is null and nothing is settled.
        if (_client is { } client)
            SettleConsumables(client);
    }

    private static VisualKit RosterKit(GameClient client, int id)
    {
        // Linear scan of the roster. VisualKit.None when the id is not listed.
        foreach (var entry in client.Roster.Entries)
            if (entry.Id == id) return entry.Kit;
        return VisualKit.None;
    }

    private static string RosterCraft(GameClient client, int id)
    {
        // An empty string when the id is not listed, which CraftFor turns into the default craft.
        foreach (var entry in client.Roster.Entries)
            if (entry.Id == id) return entry.CraftId;
        return "";
    }

    /// <summary>
    /// Returns the tuning for a rival's announced craft. A craft that fails to load is cached as
    /// the default craft, so the failing load is not retried on every visual rebuild.
    /// </summary>
    private CraftTuning CraftFor(string craftId)
    {
        if (string.IsNullOrEmpty(craftId)) return DefaultCraft();
        if (_craftCache.TryGetValue(craftId, out var tuning)) return tuning;
        try
        {
            tuning = GameContent.LoadCraft(craftId);
        }
        catch (ContentLoadException)
        {
            tuning = DefaultCraft();
        }
        _craftCache[craftId] = tuning;
        return tuning;
    }

    private void SettleConsumables(GameClient client)
    {
        // Charges ammo spent since the baseline and then moves the baseline to what is left.
        // Settling twice in a row therefore charges nothing the second time.
        int ammoLeft = client.LocalState.DistractionAmmo;
        Session.SettleConsumables(Session.SelectedCraftId, _distractionAmmoBaseline, ammoLeft);
        _distractionAmmoBaseline = ammoLeft;
    }

    /// <summary>
    /// Reports a terminal failure. After this, _PhysicsProcess only polls the connection and
    /// refreshes the debug text, and the banner keeps the reason with a hint to press M.
    /// </summary>
    private void Fail(string why)
    {
        GD.PushWarning("[client] " + why);
        _phase = Phase.Disconnected;
        _hud.SetBanner(why + "\nM: menu", 64);
    }

    public override void _PhysicsProcess(double delta)
    {
        // Polled first so that connection status and queued packets are current before the phase
        // logic reads them.
        _net.Poll();
        switch (_phase)
        {
            case Phase.Connecting:
                // Disconnected status is checked before the timeout, so a refused connection is
                // reported as unreachable and not as a timeout.
                if (_net.IsConnected)
                {
                    _phase = Phase.Joining;
                    _hud.SetBanner("Joining race…", 64);
                }
                else if (_net.Status == MultiplayerPeer.ConnectionStatus.Disconnected)
                    Fail("Could not reach server");
                else if ((_connectTimeout -= Dt) <= 0f)
                    Fail("Connection timed out");
                break;
            case Phase.Joining:
                TryJoin();
                break;
            case Phase.Racing:
                // A dropped connection mid-race ends the run here instead of stepping a client
                // that can no longer hear the server.
                if (_net.Status == MultiplayerPeer.ConnectionStatus.Disconnected)
                    Fail("Lost connection");
                else
                    StepRacing();
                break;
            case Phase.Disconnected:
                break;
        }
        // Runs in every phase, so the debug text also shows the phase while connecting or after a
        // failure.
        UpdateDebug();
    }

    private void UpdateDebug()
    {
        if (!Session.Settings.DebugMode)
        {
            _hud.SetDebug(null);
            return;
        }
        // With debug mode off the text is cleared every tick. Without a client only the phase is
        // shown.
        int fps = (int)Engine.GetFramesPerSecond();
        if (_client == null)
        {
            _hud.SetDebug($"FPS {fps}\n{_phase}");
            return;
        }
        // Unacknowledged inputs turned into a rough latency: 6 pending inputs × Dt × 1000 ≈ 100
        // ms.
        int pending = _client.PendingInputs;
        _hud.SetDebug($"FPS {fps}\n"
            + $"net {pending} pending (~{pending * Dt * 1000f:0} ms)\n"
            + $"srv tick {_client.LatestServerTick}");
    }

    private void TryJoin()
    {
        // Drains the receive queue until a welcome arrives and drops any packet before it. It
        // returns right after StartRace, leaving later packets queued.
        while (_net.TryReceive(out var packet))
        {
            if (!NetProtocol.TryReadWelcome(packet, out var welcome)) continue;
            StartRace(welcome);
            return;
        }
    }

    /// <summary>
    /// Builds the whole track scene from the welcome and then creates the GameClient. Renderers
    /// made here are the ones StepRacing syncs each tick, so Racing is entered only at the end.
    /// </summary>
    private void StartRace(WelcomeMessage welcome)
    {
        try
        {
            _track = GameContent.LoadTrack(welcome.TrackId);
        }
        catch (ContentLoadException)
        {
            // An unknown or broken track id falls back to track-01, so a mismatch with the server
            // still gives the client a scene to drive in.
            _track = GameContent.LoadTrack("track-01");
        }

        var materials = new MaterialLibrary(GameContent.LoadMaterials(), Session.Settings.VfxQuality);
        var timeOfDay = RaceConfig.ResolveTimeOfDay(Session.Settings.TimeOfDay, _track.DefaultTimeOfDay);
        // Headlights are decided once per race from the time of day and the weather, and every
        // craft visual built later uses that decision.
        _headlightsOn = RaceSceneBuilder.LowVisibility(timeOfDay, _track.Weather);
        _weatherRig = RaceSceneBuilder.BuildEnvironment(this, _track, Session.Settings.VfxQuality, timeOfDay);
        RaceSceneBuilder.BuildGround(this, _track, materials);
        _sea = RaceSceneBuilder.BuildWater(this, _track, Session.Settings.VfxQuality, timeOfDay);
        RaceSceneBuilder.BuildShoreSpray(this, _track, Session.Settings.VfxQuality);
        // BuildWater can return null, and the cast can fail, so the weather rig may be given null
        // here.
        _weatherRig.BindSea(_sea?.MaterialOverride as ShaderMaterial);
        RaceSceneBuilder.BuildTrack(this, _track, Session.Settings.VfxQuality, materials);
        RaceSceneBuilder.BuildBranches(this, _track, Session.Settings.VfxQuality);
        _hud.SetupMinimap(_track.Waypoints, new Color(0.8f, 0.85f, 1f, 0.6f), _track.Loop);
        // Branch routes get their own minimap lines only when the track has branches.
        if (_track.Branches.Count > 0)
            _hud.SetMinimapBranches(_track.Branches
                .Select<BranchData, IReadOnlyList<System.Numerics.Vector3>>(b => b.Waypoints).ToList());
        _obstacleField = RaceSceneBuilder.BuildObstacles(this, _track, Session.Settings.VfxQuality, materials);
        _smashFx = new ObstacleSmashFx();
        AddChild(_smashFx);
        RaceSceneBuilder.BuildScenery(this, _track, Session.Settings.VfxQuality, materials);
        RaceSceneBuilder.BuildWaterfalls(this, _track, Session.Settings.VfxQuality);
        RaceSceneBuilder.BuildTunnelSections(this, _track, Session.Settings.VfxQuality);
        RaceSceneBuilder.BuildVolcanoes(this, _track, Session.Settings.VfxQuality);
        // The route graph is built before the checkpoints, which take it as an input.
        _route = RouteGraph.Build(_track);
        _checkpoints = RaceSceneBuilder.BuildCheckpoints(this, _track, _route);
        // Starts with an empty gate set. StepRacing supplies the next gates once the local entrant
        // has progress.
        _checkpoints.Sync(System.Array.Empty<int>());
        _pickups = RaceSceneBuilder.BuildPickups(this, _track);
        _wake = new WakeRenderer();
        AddChild(_wake);
        _hazardRenderer = new HazardRenderer();
        AddChild(_hazardRenderer);
        _blind = new BlindOverlay();
        AddChild(_blind);
        _projectiles = new ProjectileRenderer();
        AddChild(_projectiles);
        _weapons = new WeaponRenderer();
        AddChild(_weapons);
        _rockfall = new RockfallRenderer();
        AddChild(_rockfall);
        // One teratorn renderer is made up front. SyncTeratorns adds more when the server reports
        // more birds.
        _teratorns.Add(NewTeratornRenderer());
        _trackHazards = new TrackHazardRenderer();
        AddChild(_trackHazards);

        _audio = new GodotAudio();
        AddChild(_audio);
        _audio.SetVolumes(Session.Settings.MasterVolume, Session.Settings.MusicVolume,
            Session.Settings.SfxVolume, Session.Settings.AmbienceVolume);
        // The engine voice is chosen from the local craft's tuning.
        _audio.ConfigureEngine(EngineVoice.For(_playerCraft, null, GameContent.EngineVoices));
        _assistTuning = GameContent.LoadAssistTuning();
        _audio.PlayMusic("music-race");
        // Each lava zone becomes a positional ambient loop at its centre, with the zone's radius.
        var loops = new List<AmbientLoop>();
        foreach (var hazard in _track.TrackHazards)
            if (hazard.Type == TrackHazardType.LavaZone)
                loops.Add(new AmbientLoop("lava", hazard.At, hazard.Radius));
        _audio.SetAmbientLoops(loops);

        // The GroundHeight lambdas read _heightField when they are called, not when they are
        // built, so the teratorn renderer made above also sees this field.
        _heightField = new HeightField(_track.Terrain);
        _wildlife = new WildlifeRenderer
        {
            GroundHeight = (x, z) => _heightField.Height(x, z),
            MemberScale = _track.Wildlife?.MemberScale ?? 1f,
            Emissive = _track.Wildlife?.Emissive ?? false,
        };
        AddChild(_wildlife);

        // The track's colliders over the terrain height field. Prediction runs against this, and
        // the road deck is found in it for the acoustic roof probe.
        var world = TrackColliders.For(_track, new HeightFieldWorld(_heightField));
        _roadDeck = LayeredWorld.FindIn(world);
        float ground = WorldQuery.GroundHeight(world, _track.StartPosition.X, _track.StartPosition.Z, 0f);
        // The craft starts at rest, raised to its hover height above the ground at the track's
        // start point.
        var start = CraftState.AtRest(new System.Numerics.Vector3(
            _track.StartPosition.X, ground + _playerCraft.HoverHeight, _track.StartPosition.Z));
        var loadout = Session.PlayerLoadout();
        _localLoadout = loadout;
        // Tanks are filled from the track's survival rules combined with the craft and loadout,
        // when the track has survival rules at all.
        CraftFeatures.FillTanks(_track.Survival?.WithCraft(_playerCraft.Survival, loadout.Survival), ref start);
        // -1 marks a loadout with no distraction. The same value becomes the settle baseline.
        start.DistractionAmmo = loadout.Distraction?.Ammo ?? -1;
        _distractionAmmoBaseline = start.DistractionAmmo;

        // The final flag marks an expedition, taken from the welcome's mode.
        _client = new GameClient(welcome.EntrantId, _net, _playerCraft, world, _track, start, loadout, true,
            welcome.Mode == RaceMode.Expedition);
        _client.SendJoin(Session.Profile.DisplayName, Session.SelectedCraftId);
        if (_autoDrive)
            _autoDriver = new WaypointDriver(_track, null, true, 1.8f, null, null, 0, 0, null);

        _mode = welcome.Mode;
        _wardId = welcome.WardId;
        // The phase changes only after every renderer and the client exist, because the Racing
        // branch of _PhysicsProcess uses them all.
        _phase = Phase.Racing;
        _hud.SetBanner("", 64);
        GD.Print($"[client] joined as entrant {welcome.EntrantId} on track '{welcome.TrackId}'"
            + (_mode == RaceMode.Expedition ? " (expedition — lead Fledge home)." : "."));
    }

    /// <summary>
    /// One client tick. It reads snapshots, sends input, awards results, then refreshes craft
    /// visuals, world renderers, teratorns, audio, camera and HUD. Later steps read data earlier
    /// ones fill, such as _grabbedScratch for SyncTeratorns.
    /// </summary>
    private void StepRacing()
    {
        var client = _client!;
        // Snapshots are applied before anything else reads client state, so everything below sees
        // this tick's view.
        client.ReceiveSnapshots(Dt);

        // A fresh countdown after a decided race: settle what was spent and
        // announce the current loadout for the next one.
        if (client.Phase == RacePhase.Countdown && (_awarded || _onlineDistance > 0d))
        {
            // Any driving (_onlineDistance > 0) or any award marks the previous race as over. So
            // even a race left without an award is settled before the next one, and the loadout is
            // announced again.
            _awarded = false;
            _awardNote = null;
            _onlineDistance = 0d;
            SettleConsumables(client);
            var loadout = Session.PlayerLoadout();
            client.AnnounceLoadout(loadout);
            _localLoadout = loadout;
            _distractionAmmoBaseline = loadout.Distraction?.Ammo ?? -1;
        }

        // Only the Racing phase takes real input. In every other phase SendInput still runs, but
        // with neutral intent.
        bool racing = client.Phase == RacePhase.Racing;
        var assist = new AssistConfig(Session.Settings.SteeringAssist, Session.Settings.AutoAccelerate,
            Session.Settings.BrakingAssist);
        InputIntent intent;
        if (!racing)
        {
            intent = InputIntent.Neutral;
        }
        else if (_autoDrive)
        {
            var state = client.LocalState;
            var context = DriverContext.None;
            // The driver and the assists work on a copy of the local state. Only the intent they
            // return reaches the client.
            intent = _autoDriver!.Drive(ref state, ref context, Dt);
        }
        else
        {
            var state = client.LocalState;
            var raw = _input.Sample();
            intent = DrivingAssists.Apply(assist, _track.Waypoints, ref state, ref raw, true, _assistTuning);
        }
        client.SendInput(intent, Dt);
        if (racing)
            _onlineDistance += client.LocalState.Velocity.Length() * Dt;

        if (!_awarded)
        {
            // Expeditions are decided by the escort status, not by the local finish. While the
            // escort is still undecided the ward panel is refreshed.
            if (_mode == RaceMode.Expedition)
            {
                if (client.Escort == EscortStatus.Succeeded)
                    AwardLocalResult(client, true);
                else if (client.Escort == EscortStatus.Failed)
                    AwardExpeditionFailed(client);
                else if (racing)
                    UpdateWardHud(client);
            }
            else if (client.ProgressOf(client.LocalEntrantId).Finished)
            {
                // Regular races award as soon as the local entrant is marked finished.
                // AwardLocalResult sets _awarded, so this runs once.
                AwardLocalResult(client);
            }
        }

        // Both scratch lists are rebuilt in the entrant loop below. The wake renderer and
        // NearestGrabbed read them afterwards.
        _wakeScratch.Clear();
        _grabbedScratch.Clear();
        foreach (int id in client.EntrantIds)
        {
            bool show = ShouldRender(client, id);
            bool local = id == client.LocalEntrantId;
            // The local craft's kit and craft come from this machine. Rivals' come from the roster
            // they announced.
            var kit = local ? VisualKit.From(_localLoadout) : RosterKit(client, id);
            string craftId = local ? Session.SelectedCraftId : RosterCraft(client, id);

            // A rival who changed craft or kit gets a fresh visual.
            if (_visuals.TryGetValue(id, out var visual)
                && ((_visualKits.TryGetValue(id, out var oldKit) && oldKit != kit)
                    || (_visualCrafts.TryGetValue(id, out var oldCraft) && oldCraft != craftId)))
            {
                // A change of kit or craft frees the old visual, and the code below builds a new
                // one with the announced look.
                visual.QueueFree();
                _visuals.Remove(id);
                visual = null;
            }

            if (visual == null)
            {
                // A hidden entrant with no visual is skipped entirely. It gets a visual only once
                // it is shown.
                if (!show) continue;
                var tuning = local ? _playerCraft : CraftFor(craftId);
                // Colours wrap by entrant id: id 7 uses Palette[7 % 6] = Palette[1].
                visual = CraftVisual.Build(Palette[id % Palette.Length], tuning, Session.Settings.VfxQuality,
                    local ? _localLoadout : kit.ToStub(), 0f);
                visual.SetHeadlights(_headlightsOn);
                if (!local)
                {
                    visual.AddNameplate(RivalName(client, id), Session.Settings.TextScale);
                    visual.EnableDistanceLod(Session.Settings.VfxQuality);
                }
                _visuals[id] = visual;
                _visualKits[id] = kit;
                _visualCrafts[id] = craftId;
                AddChild(visual);
            }

            visual.Visible = show;
            // During Results visuals keep their last pose and add nothing to the wake or grab
            // lists.
            if (!show || client.Phase == RacePhase.Results) continue;

            // The local craft is drawn from its render state, and rivals from their remote states.
            var state = local ? client.LocalRenderState : client.RemoteState(id);
            float lift = RaceSceneBuilder.WaterRideLift(_track.Water, _heightField, state.Position, client.PredictedTick, Dt);
            visual.WaterLift = lift;
            bool overWater = RaceSceneBuilder.IsOverWater(_track.Water, _heightField, state.Position, client.PredictedTick, Dt);
            visual.OverWater = overWater;
            visual.SprayDrop = RaceSceneBuilder.WaterSurfaceDrop(_track.Water, state.Position, lift, client.PredictedTick, Dt);
            visual.Sync(in state);
            var velocity = state.Velocity;
            _wakeScratch.Add((id, GodotConvert.ToGodot(state.Position), overWater,
                Mathf.Sqrt(velocity.X * velocity.X + velocity.Z * velocity.Z)));
            // Held crafts are recorded here so NearestGrabbed can pin one to a grabbing bird.
            if (state.GrabTimer > 0f)
                _grabbedScratch.Add(GodotConvert.ToGodot(state.Position));
        }

        _wake.SetWater(_track.Water, client.PredictedTick, Dt);
        _wake.Sync(_wakeScratch);
        _hazardRenderer.Sync(client.ActiveZones);
        _checkpoints.SetWaterLevel(client.CurrentWaterLevel);
        _checkpoints.SetSeaTick(client.PredictedTick);
        // Gate highlights follow the local entrant's progress. They stop updating in Results or
        // before progress exists.
        if (client.Phase != RacePhase.Results && client.HasProgress(client.LocalEntrantId))
            _checkpoints.Sync(_route.Successors(client.ProgressOf(client.LocalEntrantId).CurrentGate));

        // The pickup renderer reports a pickup the local craft collected this tick, and a toast is
        // shown for the kind it was.
        var picked = _pickups.Sync(GodotConvert.ToGodot(client.LocalState.Position), client.LocalState.PickupCooldown);
        if (picked is { } kind)
        {
            bool shield = kind == PickupKind.Shield;
            _hud.ShowEvent(shield ? "SHIELD UP" : "BOOST UP",
                shield ? new Color(0.4f, 0.8f, 1f) : new Color(1f, 0.7f, 0.2f));
        }
        _blind.Update(client.LocalState.BlindTimer);
        // While the blind effect reports the HUD lost, the whole HUD is hidden.
        _hud.Visible = !_blind.HudLost;
        _projectiles.Sync(client.ActiveProjectiles);
        _weapons.Sync(client.ShotsThisTick, Dt);
        _rockfall.Sync(client.Rockfalls);

        _settledRocksNow.Clear();
        foreach (var rock in client.Rockfalls)
        {
            if (!rock.Settled) continue;
            _settledRocksNow.Add(rock.Id);
            // 900 is 30² on squared distance, so only rocks that land within 30 m make the impact
            // sound.
            if (!_prevSettledRocks.Contains(rock.Id)
                && (rock.Position - client.LocalState.Position).LengthSquared() < 900f)
                _audio.PlayOneShot("rock-impact");
        }
        // Copied, not swapped, so both sets keep their own storage for the next tick.
        _prevSettledRocks.Clear();
        _prevSettledRocks.UnionWith(_settledRocksNow);

        // Each obstacle index returned here bursts into smash effects, and the sound plays when it
        // is within 30 m.
        foreach (int index in _obstacleField.Sync(client.DestroyedObstacles, System.Array.Empty<int>(), Dt))
        {
            var obstacle = _track.Obstacles[index];
            _smashFx.Burst(GodotConvert.ToGodot(obstacle.Position), obstacle.Radius);
            if ((obstacle.Position - client.LocalState.Position).LengthSquared() < 900f)
                _audio.PlayOneShot("smash");
        }

        // Runs after the entrant loop because NearestGrabbed reads the held positions filled
        // there.
        SyncTeratorns(client);
        UpdateTeratornMarker(client);
        _trackHazards.Sync(_track.TrackHazards, client.PredictedTick, Dt, _track);
        _wildlife.Sync(WildlifeCalls.Evaluate(_track, client.PredictedTick, Dt), client.PredictedTick * Dt);

        // The mist flash fires only on entering a waterfall volume, not on every tick spent inside
        // one.
        if (_track.Waterfalls.Count > 0)
        {
            bool inside = false;
            foreach (var fall in _track.Waterfalls)
            {
                if (fall.Contains(client.LocalState.Position))
                {
                    inside = true;
                    break;
                }
            }
            if (inside && !_inWaterfall)
                _hud.Flash(new Color(0.7f, 0.85f, 0.95f, 0.45f));
            _inWaterfall = inside;
        }

        // Hazards that slow the craft also shape the engine sound, through HazardSlow01 from the
        // craft's position.
        float hazardSlow = EngineAudioDrive.HazardSlow01(_track.Hazards, client.LocalState.Position);
        var self = client.LocalState;
        var drive = EngineAudioDrive.Player(ref self, intent, _playerCraft.MaxSpeed, hazardSlow);
        _audio.SetEngineState(drive.Throttle, drive.Speed01, drive.Boost01, drive.Steer01, drive.Lateral01);
        UpdateRivalEngines(client);

        var listener = client.LocalState.Position;
        // An upward ray of up to 8 m against the road deck gives a roof amount. A hit 2 m up gives
        // 1 − 2/8 = 0.75, and no deck or no hit gives 0.
        float roof = _roadDeck != null && _roadDeck.Raycast(listener, System.Numerics.Vector3.UnitY, 8f, out var hit)
            ? Mathf.Clamp(1f - hit.Distance / 8f, 0f, 1f)
            : 0f;
        var forward = System.Numerics.Vector3.Transform(System.Numerics.Vector3.UnitZ, client.LocalState.Orientation);
        // The canyon amount comes from terrain heights around the listener along the craft's
        // facing, and it also drives the canyon wind bed.
        float canyon = AudioEnvironmentProbe.CanyonEnclosure01(listener, forward, _heightField.Height, 14f, 14f);
        var env = AudioEnvironmentProbe.Resolve(listener, _track, roof, canyon);
        _audio.SetEnvironment(env.Kind, env.Amount01, env.Flange01, env.WallDistance);
        // The storm wind follows the weather at the current predicted sim time. The second
        // argument is wall-clock seconds.
        _audio.SetBed("storm-wind", WeatherAudio.WindBedGain(
            WeatherTimelineEval.At(_track.Weather, _track.WeatherTimeline, client.PredictedTick * Dt),
            Time.GetTicksMsec() / 1000f));
        _audio.SetBed("canyon-wind", canyon * 0.9f);

        // The camera holds still during Results.
        if (client.Phase != RacePhase.Results)
            UpdateCamera();
        UpdateCombat(client);
        UpdateHud();
        UpdatePhaseBanner(client);
    }

    private void UpdateCombat(GameClient client)
    {
        // The lock reticle is refreshed every tick. The shot and perk sounds play at most once per
        // server tick.
        UpdateLockReticle(client);
        var self = client.LocalState.Position;

        // Shots and perks are announced once per server tick.
        if (client.LatestServerTick != _lastViewTick)
        {
            _lastViewTick = client.LatestServerTick;
            foreach (var shot in client.ShotsThisTick)
            {
                // Own shots are always heard. Others are heard only within 70 m of where they were
                // fired.
                if (shot.FirerId == client.LocalEntrantId
                    || (shot.Origin - self).LengthSquared() <= BlastAudibleRange * BlastAudibleRange)
                    _audio.PlayOneShot("weapon");
            }
            foreach (var perk in client.PerksThisTick)
            {
                // A local perk also flashes green. A rival's perk is only heard, and only when it
                // is drawn and within range.
                if (perk.CraftId == client.LocalEntrantId)
                {
                    _audio.PlayOneShot("perk");
                    _hud.Flash(new Color(0.45f, 0.95f, 0.55f, 0.3f));
                }
                else if (ShouldRender(client, perk.CraftId)
                         && (client.RemoteState(perk.CraftId).Position - self).LengthSquared()
                            <= BlastAudibleRange * BlastAudibleRange)
                {
                    _audio.PlayOneShot("perk");
                }
            }
        }

        var projectiles = client.ActiveProjectiles;
        // A projectile id missing from last tick's map is a launch. Only the local player's
        // launches get a sound, a seeker sound for homing shots (turn rate above 0) and a bolt
        // sound otherwise.
        foreach (var projectile in projectiles)
        {
            if (!_prevProjectiles.ContainsKey(projectile.Id) && projectile.OwnerId == client.LocalEntrantId)
                _audio.PlayOneShot(projectile.TurnRate > 0f ? "seeker" : "bolt");
        }

        // Ids still live this tick. A previous projectile missing from this set has ended.
        var live = new HashSet<int>();
        foreach (var projectile in projectiles)
            live.Add(projectile.Id);
        // A projectile that vanished with a blast radius went off.
        foreach (var (id, gone) in _prevProjectiles)
        {
            // Only a projectile with a blast radius that ends within 70 m plays a blast.
            if (!live.Contains(id) && gone.BlastRadius > 0f
                && (gone.Position - self).LengthSquared() <= BlastAudibleRange * BlastAudibleRange)
                _audio.PlayOneShot("blast");
        }
        // The map is rebuilt from this tick's list so the next tick compares against it.
        _prevProjectiles.Clear();
        foreach (var projectile in projectiles)
            _prevProjectiles[projectile.Id] = projectile;
    }

    /// <summary>
    /// Shows a reticle on the nearest homing target, but only when a homing weapon is fitted. Each
    /// step that rules out a target hides the reticle and returns.
    /// </summary>
    private void UpdateLockReticle(GameClient client)
    {
        var loadout = Session.PlayerLoadout();
        bool homing1 = loadout.Projectile is { TurnRate: > 0f };
        bool homing2 = loadout.Projectile2 is { TurnRate: > 0f };
        if (!homing1 && !homing2)
        {
            _hud.SetLockReticle(false, default, false, false);
            return;
        }

        // Candidates are the local entrant and every drawn rival. NearestHomingTarget receives the
        // local id and whether each one has finished.
        var candidates = client.EntrantIds
            .Where(id => id == client.LocalEntrantId || ShouldRender(client, id))
            .Select(id => (id,
                (id != client.LocalEntrantId ? client.RemoteState(id) : client.LocalState).Position,
                client.ProgressOf(id).Finished));
        if (!Race.NearestHomingTarget(client.LocalEntrantId, client.LocalState.Position, candidates, out var target))
        {
            _hud.SetLockReticle(false, default, false, false);
            return;
        }

        // The aim point is 0.6 m above the target's origin.
        var aim = GodotConvert.ToGodot(target) + Vector3.Up * 0.6f;
        // The behind check must come first: UnprojectPosition still returns a screen point for
        // positions behind the camera.
        if (_camera.IsPositionBehind(aim))
        {
            _hud.SetLockReticle(false, default, false, false);
            return;
        }
        var size = GetViewport().GetVisibleRect().Size;
        var screen = _camera.UnprojectPosition(aim);
        if (screen.X < 0f || screen.X > size.X || screen.Y < 0f || screen.Y > size.Y)
        {
            _hud.SetLockReticle(false, default, false, false);
            return;
        }
        var state = client.LocalState;
        // Ready when either homing weapon's cooldown has run out.
        bool ready = (homing1 && state.WeaponCooldown <= 0f) || (homing2 && state.WeaponCooldown2 <= 0f);
        _hud.SetLockReticle(true, screen, ready, !Session.Settings.ReduceMotion);
    }

    /// <summary>The three nearest rivals' engines, with doppler, for the mix.</summary>
    private void UpdateRivalEngines(GameClient client)
    {
        // Rivals beyond 110 m are left out. The rest are sorted by distance, and at most three
        // reach the mix.
        _rivalScratch.Clear();
        var self = client.LocalState;
        var listener = self.Position;
        // Every rival's speed is scaled by the default craft's top speed and voiced with the
        // default voice. A rival at 25 m/s against a top speed of 50 m/s gives speed01 = 0.5.
        float maxSpeed = DefaultCraft().MaxSpeed;
        var voice = EngineVoice.For(DefaultCraft(), null, GameContent.EngineVoices);
        foreach (int id in client.EntrantIds)
        {
            if (id == client.LocalEntrantId || !ShouldRender(client, id)) continue;
            var rival = client.RemoteState(id);
            float distSq = (rival.Position - listener).LengthSquared();
            if (distSq > 110f * 110f) continue;
            float speed01 = maxSpeed > 0f ? Mathf.Clamp(rival.Velocity.Length() / maxSpeed, 0f, 1f) : 0f;
            float boost01 = rival.Boosting ? 1f : 0f;
            float doppler = SpatialAudio.DopplerFactor(listener, self.Velocity, rival.Position, rival.Velocity, 0.7f, 1.4f);
            _rivalScratch.Add((distSq, new RivalEngineState(id, rival.Position, 0f, speed01, boost01, voice, doppler)));
        }
        // The list is sorted nearest first, so the first three entries are the three closest
        // rivals.
        _rivalScratch.Sort((x, y) => x.distSq.CompareTo(y.distSq));
        var nearest = new List<RivalEngineState>();
        for (int i = 0; i < _rivalScratch.Count && i < 3; i++)
            nearest.Add(_rivalScratch[i].state);
        _audio.SetRivalEngines(nearest);
    }

    private void UpdatePhaseBanner(GameClient client)
    {
        // The READY button appears only in the lobby, and never in auto-drive.
        _readyButton.Visible = client.Phase == RacePhase.Lobby && !_autoDrive;
        switch (client.Phase)
        {
            case RacePhase.Lobby:
                _hud.SetBanner(LobbyText(client), 26);
                // Auto-drive sends ready once. _ready keeps it from resending every tick.
                if (_autoDrive && !_ready)
                {
                    _ready = true;
                    client.SendReady(true);
                }
                break;
            case RacePhase.Countdown:
                // Countdown seconds round up: 2.3 shows 3, 0.4 shows 1, and 0 shows GO!.
                int seconds = Mathf.CeilToInt(client.PhaseSeconds);
                _hud.SetBanner(seconds > 0 ? seconds.ToString() : "GO!", 64);
                break;
            case RacePhase.Racing:
                bool finished = client.ProgressOf(client.LocalEntrantId).Finished;
                _hud.SetBanner(_mode == RaceMode.Expedition
                    ? (finished ? "Wait for Fledge…" : "Lead Fledge home")
                    : (finished ? "FINISHED — hold on…" : ""), 64);
                break;
            case RacePhase.Results:
                // _awardNote holds the reward or failure text. With no award the panel is titled
                // RESULTS.
                _hud.ShowResults(BuildStandings(client), true, _awardNote ?? "RESULTS");
                break;
        }
    }

    /// <summary>
    /// Flips the local ready flag, updates the button text, sends a join with an empty craft id and
    /// then the new ready state. Nothing is sent before a client exists.
    /// </summary>
    private void ToggleReady()
    {
        _ready = !_ready;
        _readyButton.Text = _ready ? "READY ✓" : "READY";
        _client?.SendJoin(Session.Profile.DisplayName, "");
        _client?.SendReady(_ready);
    }

    private static string LobbyText(GameClient client)
    {
        // An empty roster shows a waiting message with the seconds left, clamped at zero.
        var roster = client.Roster.Entries;
        if (roster.Length == 0)
            return $"WAITING FOR PLAYERS\nStarting in {Mathf.Max(0, Mathf.CeilToInt(client.PhaseSeconds))}";

        var sb = new StringBuilder();
        sb.AppendLine("LOBBY");
        foreach (var entry in roster)
        {
            // Bots are always listed. Human players are listed only while connected.
            if (!entry.IsBot && !entry.Connected) continue;
            string status = entry.IsBot ? "(bot)" : entry.Ready ? "✓" : "…";
            string marker = entry.Id == client.LocalEntrantId ? "▶ " : "   ";
            sb.AppendLine($"{marker}{entry.Name}  {status}");
        }
        sb.Append($"\nStarting in {Mathf.Max(0, Mathf.CeilToInt(client.PhaseSeconds))}");
        return sb.ToString();
    }

    /// <summary>Self, bots and connected players are drawn; a player who left is not.</summary>
    private static bool ShouldRender(GameClient client, int id)
    {
        // The local entrant is always drawn. With no roster yet, or an id missing from the roster,
        // the entrant is drawn too.
        if (id == client.LocalEntrantId) return true;
        var roster = client.Roster.Entries;
        if (roster.Length == 0) return true;
        foreach (var entry in roster)
            if (entry.Id == id) return entry.IsBot || entry.Connected;
        return true;
    }

    private void AwardLocalResult(GameClient client, bool escorted = false)
    {
        // Returns without awarding unless the local entrant is marked finished, even on the escort
        // path.
        var progress = client.ProgressOf(client.LocalEntrantId);
        if (!progress.Finished) return;
        _awarded = true;
        _hud.SetWardPanel(false, 0f, 0f, 0f);

        int fieldSize = ActiveFieldSize(client);
        // Escorts always count as first place. A race with no finish place recorded (0) is also
        // treated as first.
        int place = escorted ? 1 : progress.FinishPlace > 0 ? progress.FinishPlace : 1;
        double elapsed = progress.ElapsedSeconds;

        // Only races submit lap records. An escort never sets a record.
        bool newRecord = !escorted && Session.Records.SubmitRace(_track.Id, elapsed,
            WeekId.FromUnixSeconds(System.DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        if (newRecord)
            Session.SaveRecords();

        // One outcome carries everything the economy rules read: the place out of the active
        // field, the record, the difficulty, the laps, the complexity, the week and day ids and
        // whether the track is free.
        var outcome = new RaceOutcome(_track.Id, place, fieldSize, newRecord, Session.Settings.Difficulty, _track.Laps)
        {
            Complexity = EconomyRules.ComplexityOf(_track),
            Escorted = escorted,
            WeekId = WeekId.FromUnixSeconds(System.DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
            DayId = DayId.FromUnixSeconds(System.DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
            IsFreeTier = _track.Unlock == null,
        };

        var reward = PayOut(_toast, _hud, outcome);

        Session.Stats.RecordFinish(outcome, _onlineDistance, elapsed,
            WeekId.FromUnixSeconds(System.DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        Session.SaveStats();

        // The upgrade catalog is passed as a function so it is loaded only when a part was
        // engineered. A load error gives an empty catalog.
        TickWorkshop(_toast, GameContent.LoadResearch(), () =>
        {
            try
            {
                return GameContent.LoadUpgrades();
            }
            catch (ContentLoadException)
            {
                return new UpgradeCatalog();
            }
        }, new ResearchTick(elapsed, _onlineDistance, escorted ? 0 : 1));

        // Settled after paying out, so ammo spent in this race is charged before the next race
        // starts.
        SettleConsumables(client);
        ProfilePublisher.Publish(this, (ok, msg) => GD.Print("[profile] auto-publish: " + msg));

        // The same reward lines go to the results panel and the log.
        var lines = RewardLines(escorted, newRecord, reward);
        _awardNote = string.Join("\n", lines);
        GD.Print("[result] online " + (escorted ? "expedition" : $"place {place}/{fieldSize}")
            + "  " + string.Join("  ", lines));
    }

    /// <summary>Pays <paramref name="outcome"/> into the profile and announces it: the toasts for the
    /// reward and for the tracks it brought in reach, and the results panel.</summary>
    internal static RewardSummary PayOut(Toast toast, Hud hud, RaceOutcome outcome)
    {
        // Takes the set of reachable tracks before and after the result is applied. Their
        // difference is the set of tracks this reward just brought within reach.
        var reachableBefore = RewardToasts.ReachableTracks(Session.Profile);
        var reward = EconomyRules.ApplyResult(Session.Profile, outcome);
        Session.SaveProfile();
        var newlyReachable = RewardToasts.ReachableTracks(Session.Profile);
        newlyReachable.ExceptWith(reachableBefore);
        RewardToasts.Announce(toast, reward, newlyReachable);
        hud.ShowRewards("EARNED", RewardToasts.PanelRows(reward, newlyReachable, Session.Profile.Coins, null));
        return reward;
    }

    /// <summary>The escort's mid-run nudges at <paramref name="journey"/> (0..1) of the ward's run:
    /// halfway once and the home stretch once.</summary>
    internal static void NudgeEscort(Toast toast, ref int milestone, float journey)
    {
        // else-if shows at most one nudge per call. A journey that jumps from 0.4 to 0.9 shows the
        // halfway toast now and the home-stretch toast on the next call.
        if (milestone < 1 && journey >= 0.5f)
        {
            milestone = 1;
            toast.Show("Halfway — keep her moving.", new Color(0.8f, 0.95f, 0.8f));
        }
        else if (milestone < 2 && journey >= 0.85f)
        {
            milestone = 2;
            toast.Show("Almost home — stay close to Fledge.", new Color(0.8f, 0.95f, 0.8f));
        }
    }

    /// <summary>Ticks research and engineering on a finished run and toasts each that completes;
    /// <paramref name="upgrades"/> is read only when a part was engineered.</summary>
    internal static void TickWorkshop(Toast toast, ResearchCatalog research, System.Func<UpgradeCatalog> upgrades, ResearchTick tick)
    {
        // The profile is saved only when research completed. The same holds for engineering below.
        var researched = ResearchRules.TickResearch(research, Session.Profile, tick);
        if (researched.Count > 0)
        {
            Session.SaveProfile();
            foreach (string id in researched)
                toast.Show("Researched: " + (research.ById(id)?.DisplayName ?? id), UiTheme.Accent);
        }

        var engineered = Session.Profile.TickEngineering();
        if (engineered.Count > 0)
        {
            Session.SaveProfile();
            var catalog = upgrades();
            foreach (string id in engineered)
                toast.Show("Engineered: " + (catalog.ById(id)?.DisplayName ?? id), new Color(0.7f, 0.85f, 1f));
        }
    }

    /// <summary>The results lines of a finished run: the escort, a record, the coins and what was earned.</summary>
    internal static List<string> RewardLines(bool escorted, bool newRecord, RewardSummary reward)
    {
        // Order: expedition line, record line, coins with the wallet total, then achievements,
        // challenges and dailies.
        var lines = new List<string>();
        if (escorted)
            lines.Add("EXPEDITION COMPLETE — Fledge is safe.");
        if (newRecord)
            lines.Add("NEW RECORD!");
        lines.Add($"+{reward.TotalCoins} coins  (wallet {Session.Profile.Coins})");
        foreach (var achievement in reward.NewAchievements)
            lines.Add("★ " + achievement.Name);
        foreach (var challenge in reward.Challenges)
            lines.Add($"◈ Challenge: {challenge.Name} (+{challenge.Reward})");
        foreach (var daily in reward.DailyChallenges)
            lines.Add($"◈ Daily: {daily.Name} (+{Challenges.DailyReward})");
        return lines;
    }

    /// <summary>
    /// Ends an expedition the ward did not survive. No reward is paid, but consumables are still
    /// settled and the failure text goes to the results panel.
    /// </summary>
    private void AwardExpeditionFailed(GameClient client)
    {
        _awarded = true;
        _hud.SetWardPanel(false, 0f, 0f, 0f);
        _awardNote = "EXPEDITION FAILED\nFledge was lost on the way home.";
        _audio.PlayOneShot("hazard");
        SettleConsumables(client);
        GD.Print("[result] online expedition FAILED — Fledge lost.");
    }

    /// <summary>
    /// The escort panel and its cues: the ward's health, the threat on her,
    /// the distance to the goal, and toasts when she needs help, is under
    /// attack, or passes the journey's milestones.
    /// </summary>
    private void UpdateWardHud(GameClient client)
    {
        // Does nothing without a ward, or while the ward is not among the current entrants.
        bool wardLive = _wardId >= 0 && client.EntrantIds.Contains(_wardId);
        if (!wardLive) return;
        var ward = client.RemoteState(_wardId);
        var local = client.LocalState;

        if (!_wardObjectiveShown)
        {
            _wardObjectiveShown = true;
            _toast.Show("Lead Fledge home — keep her safe.", new Color(0.7f, 0.9f, 1f));
        }

        // Without survival rules the max is 0 and health shows as full.
        float maxIntegrity = _track.Survival?.MaxIntegrity ?? 0f;
        float integrity = maxIntegrity > 0f ? ward.Integrity / maxIntegrity : 1f;
        float threat = 0f;
        // The threat is the highest that any bird poses to the ward. Each state is copied because
        // WardThreat takes it by ref.
        foreach (var t in client.Teratorns)
        {
            var tState = t;
            threat = Mathf.Max(threat,
                EscortRules.WardThreat(ref tState, local.Position, ward.Position, ward.Integrity, maxIntegrity));
        }
        float objective = 0f;
        if (_track.Waypoints.Count > 0)
        {
            // Distance left is measured on the ground plane from the ward to the last waypoint. It
            // stays 0 for a track without waypoints.
            var toEnd = ward.Position - _track.Waypoints[^1];
            toEnd.Y = 0f;
            objective = toEnd.Length();
        }
        _hud.SetWardPanel(true, integrity, threat, objective);

        var toLocal = local.Position - ward.Position;
        toLocal.Y = 0f;
        // Hurt on its own is a help call, as is straying too far from her.
        bool hurt = maxIntegrity > 0f && ward.Integrity < maxIntegrity * 0.35f;
        // Either being hurt or being more than 110 m from the player on the ground plane counts as
        // needing help. The toast fires only when that turns true.
        bool needsHelp = toLocal.Length() > 110f || hurt;
        if (needsHelp && !_wardNeedsHelp)
        {
            _audio.PlayOneShot("hazard");
            _toast.Show("Fledge needs you!", new Color(1f, 0.65f, 0.25f));
        }
        _wardNeedsHelp = needsHelp;

        // A threat above 0.75 counts as an attack. It is cued once per spell.
        bool underAttack = threat > 0.75f;
        if (underAttack && !_wardUnderAttackCued)
        {
            _audio.PlayOneShot("hazard");
            _toast.Show("They're diving on Fledge!", new Color(1f, 0.4f, 0.2f));
        }
        _wardUnderAttackCued = underAttack;

        // The mid-run nudges: halfway once and the home stretch once.
        int gateTotal = System.Math.Max(1, _track.Laps * _track.Checkpoints.Count);
        float journey = client.ProgressOf(_wardId).CheckpointsPassed / (float)gateTotal;
        NudgeEscort(_toast, ref _wardMilestone, journey);
    }

    private TeratornRenderer NewTeratornRenderer()
    {
        // Ground height is read through the shared height field.
        var renderer = new TeratornRenderer { GroundHeight = (x, z) => _heightField.Height(x, z) };
        AddChild(renderer);
        return renderer;
    }

    private void SyncTeratorns(GameClient client)
    {
        // Renderers only grow with the bird count. A renderer beyond the current count gets a
        // default state.
        var birds = client.Teratorns;
        while (_teratorns.Count < birds.Count)
            _teratorns.Add(NewTeratornRenderer());
        for (int i = 0; i < _teratorns.Count; i++)
        {
            // A renderer with no bird behind it gets an empty state.
            var bird = i < birds.Count ? birds[i] : default;
            _teratorns[i].Sync(in bird, NearestGrabbed(in bird));
        }
        // Event toasts run after the renderers are synced, from the same teratorn list.
        NotifyTeratornEvents(client);
    }

    /// <summary>
    /// The grabbed craft a grabbing teratorn is drawn carrying — the nearest
    /// one on the ground plane. Null when the bird holds nothing, or nothing
    /// grabbed is close enough to be the right one.
    /// </summary>
    private Vector3? NearestGrabbed(in TeratornState bird)
    {
        // Only a bird that grabs, mid-grab, carries a craft.
        if (!bird.Grab || bird.Action != TeratornAction.TalonGrab || _grabbedScratch.Count == 0)
            return null;
        // Starts at the 60 m pin limit squared, so a held craft must be strictly nearer than that.
        // The nearest one wins.
        Vector3? best = null;
        float bestSq = GrabPinMaxDistSq;
        foreach (var held in _grabbedScratch)
        {
            float dx = held.X - bird.Position.X, dz = held.Z - bird.Position.Z;
            float d2 = dx * dx + dz * dz;
            if (d2 < bestSq) { bestSq = d2; best = held; }
        }
        return best;
    }

    /// <summary>
    /// Event toasts for this craft: being grabbed and let go, a swoop coming
    /// at it, and a swoop that passed without landing.
    /// </summary>
    private void NotifyTeratornEvents(GameClient client)
    {
        // Grab state comes from the render state, the same state the local visual is drawn from.
        var local = client.LocalRenderState;
        var localPos = GodotConvert.ToGodot(local.Position);

        bool grabbed = local.GrabTimer > 0f;
        if (grabbed && !_wasGrabbed)
            _hud.ShowEvent("TIME TO FLY!", TeratornToast);
        else if (!grabbed && _wasGrabbed)
            _hud.ShowEvent("BACK ON TRACK!", SafeToast);
        _wasGrabbed = grabbed;

        var birds = client.Teratorns;
        // The flag arrays grow to match the bird count, and their existing entries keep their
        // values.
        if (_swoopAtPlayer.Length < birds.Count)
        {
            System.Array.Resize(ref _swoopAtPlayer, birds.Count);
            System.Array.Resize(ref _swoopConnected, birds.Count);
        }
        for (int i = 0; i < birds.Count; i++)
        {
            var bird = birds[i];
            // An inactive bird has no dive tracked against the player.
            if (!bird.Active) { _swoopAtPlayer[i] = false; continue; }

            // A dive is a live swoop or talon grab.
            bool diving = (bird.Action == TeratornAction.Swoop
                || bird.Action == TeratornAction.TalonGrab) && bird.Swoop.Live;

            // First sighting of a dive aimed near us.
            if (diving
                && WithinXZ(localPos, GodotConvert.ToGodot(bird.Swoop.Center), SwoopNoticeRadius)
                && !_swoopAtPlayer[i])
            {
                // Flagged once per dive, when its centre is first within 32 m of the craft on the
                // ground plane. A talon grab announces talons.
                _swoopAtPlayer[i] = true;
                _swoopConnected[i] = false;
                _hud.ShowEvent(bird.Grab ? "INCOMING — TALONS!" : "INCOMING!", TeratornToast);
            }
            if (!_swoopAtPlayer[i]) continue;

            // A swoop that ends with the craft held is the grab, not a near miss.
            if (grabbed)
                _swoopConnected[i] = true;

            // The swoop counts as connected when its active area reaches the craft, or when the
            // craft ends up held.
            if (bird.Swoop.Active
                && WithinXZ(localPos, GodotConvert.ToGodot(bird.Swoop.Center), bird.Swoop.Radius))
                _swoopConnected[i] = true;

            // The dive is over: if it never reached us, it missed.
            if (!diving)
            {
                // When the dive ends without ever connecting, and the craft is not held, it was a
                // near miss.
                if (!_swoopConnected[i] && !grabbed)
                    _hud.ShowEvent("NEAR MISS!", SafeToast);
                _swoopAtPlayer[i] = false;
            }
        }
    }

    /// <summary>
    /// Distance test on the ground plane only, with the radius inclusive.
    /// </summary>
    internal static bool WithinXZ(Vector3 a, Vector3 b, float r)
    {
        float dx = a.X - b.X;
        float dz = a.Z - b.Z;
        return dx * dx + dz * dz <= r * r;
    }

    internal static readonly Color TeratornToast = new(1f, 0.45f, 0.18f);
    internal static readonly Color SafeToast = new(0.55f, 0.9f, 1f);

    /// <summary>
    /// An edge-of-screen marker pointing at the off-screen teratorn whose
    /// attack telegraph is furthest along.
    /// </summary>
    private void UpdateTeratornMarker(GameClient client)
    {
        // Among active, telegraphing birds that are off screen, the one with the highest telegraph
        // is chosen. Circling birds and birds with no action are ignored.
        var size = GetViewport().GetVisibleRect().Size;
        var centre = size * 0.5f;
        float best = -1f;
        bool bestBehind = false;
        Vector2 bestAt = default;
        foreach (var bird in client.Teratorns)
        {
            if (!bird.Active || bird.Telegraph <= 0f
                || bird.Action == TeratornAction.None || bird.Action == TeratornAction.Circling)
                continue;
            var at = GodotConvert.ToGodot(bird.Position);
            bool behind = _camera.IsPositionBehind(at);
            var screen = _camera.UnprojectPosition(at);
            bool onScreen = !behind && screen.X >= 0f && screen.X <= size.X && screen.Y >= 0f && screen.Y <= size.Y;
            // Birds that are already visible get no marker.
            if (!onScreen && bird.Telegraph > best)
            {
                best = bird.Telegraph;
                bestBehind = behind;
                bestAt = screen;
            }
        }
        if (best < 0f)
        {
            _hud.SetTeratornMarker(false, default, 0f, false);
            return;
        }

        // A point behind the camera projects mirrored, so its direction from the centre is
        // flipped.
        var dir = bestBehind ? centre - bestAt : bestAt - centre;
        // A zero direction would not normalize, so it is replaced with straight up.
        if (dir.LengthSquared() < 0.001f)
            dir = Vector2.Up;
        dir = dir.Normalized();
        // The marker is kept 54 px inside the edges. On a 1920 × 1080 view, half is (906, 486),
        // and a direction of (1, 0) reaches 906 px to the right of centre.
        var half = size * 0.5f - new Vector2(54f, 54f);
        float reach = Mathf.Min(half.X / Mathf.Max(0.001f, Mathf.Abs(dir.X)), half.Y / Mathf.Max(0.001f, Mathf.Abs(dir.Y)));
        // The arrow art points up, so turn it a quarter further.
        _hud.SetTeratornMarker(true, centre + dir * reach, Mathf.Atan2(dir.Y, dir.X) + Mathf.Pi * 0.5f, best >= 1f);
    }

    /// <summary>Entrants actually in the race: finished, moving through gates, or us.</summary>
    private static int ActiveFieldSize(GameClient client)
    {
        // Entrants count toward the field only if they finished, passed a gate, or are the local
        // player. The result is at least 1.
        int count = 0;
        foreach (int id in client.EntrantIds)
        {
            var snap = client.ProgressOf(id);
            if (snap.Finished || snap.CheckpointsPassed > 0 || id == client.LocalEntrantId)
                count++;
        }
        return System.Math.Max(1, count);
    }

    private static List<RaceStanding> BuildStandings(GameClient client)
    {
        // Finished entrants come first, by finish place. Everyone else follows by gates passed,
        // most first.
        var order = client.EntrantIds
            .Select(id => (id, snap: client.ProgressOf(id))).ToList();
        order.Sort((x, y) =>
        {
            if (x.snap.Finished != y.snap.Finished) return x.snap.Finished ? -1 : 1;
            if (x.snap.Finished && y.snap.Finished) return x.snap.FinishPlace.CompareTo(y.snap.FinishPlace);
            return y.snap.CheckpointsPassed.CompareTo(x.snap.CheckpointsPassed);
        });

        var rows = new List<RaceStanding>(order.Count);
        int place = 1;
        foreach (var (id, snap) in order)
        {
            bool local = id == client.LocalEntrantId;
            // Places are numbered in sorted order. Rivals are labelled P plus one more than their
            // id, so id 0 is P1.
            rows.Add(new RaceStanding(place++, id, local ? "You" : $"P{id + 1}", local,
                snap.Lap, snap.CheckpointsPassed, snap.ElapsedSeconds, snap.Finished, snap.FinishPlace));
        }
        return rows;
    }

    /// <summary>
    /// Loaded on first use and kept in _defaultCraft.
    /// </summary>
    private CraftTuning DefaultCraft() => _defaultCraft ??= GameContent.LoadCraft("default");

    private static string RivalName(GameClient client, int id)
    {
        foreach (var entry in client.Roster.Entries)
            if (entry.Id == id) return entry.Name;
        // Falls back to the same P-number label the standings use.
        return $"P{id + 1}";
    }

    private void UpdateCamera()
    {
        // Step is Dt × 1.6, so a full blend into or out of the grab view takes 1/1.6 ≈ 0.63 s,
        // about 38 ticks.
        var (eye, lookAt) = ChaseFrame(_client!.LocalRenderState, ref _grabCamBlend, Dt * 1.6f);
        bool snap = !_cameraPlaced;
        _cameraPlaced = true;
        // Each tick the camera moves 18 % of the way to the target eye. The first frame snaps
        // fully and resets physics interpolation so no glide from the start position is drawn.
        _camera.GlobalPosition = _camera.GlobalPosition.Lerp(eye, snap ? 1f : 0.18f);
        _camera.LookAt(lookAt, Vector3.Up);
        if (snap)
            _camera.ResetPhysicsInterpolation();
    }

    /// <summary>The chase camera's eye and look-at behind the craft; while it is grabbed the camera
    /// pulls back and up to show the bird, <paramref name="grabBlend"/> easing by <paramref name="step"/>.</summary>
    internal static (Vector3 Eye, Vector3 LookAt) ChaseFrame(in CraftState state, ref float grabBlend, float step)
    {
        // Returns the eye and look-at for the chase camera from a craft state, easing grabBlend
        // toward the grab view while the craft is held.
        var pos = GodotConvert.ToGodot(state.Position);
        var fwd = GodotConvert.ToGodot(System.Numerics.Vector3.Transform(System.Numerics.Vector3.UnitZ, state.Orientation));
        // The facing is flattened to the ground plane. A craft pointing straight up or down would
        // give a near-zero vector, so the code then falls back to Forward.
        fwd = new Vector3(fwd.X, 0f, fwd.Z).Normalized();
        if (fwd.LengthSquared() < 0.01f)
            fwd = Vector3.Forward;

        var lookAt = pos + Vector3.Up * 1.5f;
        // The normal view sits 9 m behind and 4.5 m above, looking 1.5 m above the craft.
        var eye = pos - fwd * 9f + Vector3.Up * 4.5f;
        // While grabbed, pull back and up to show the bird.
        bool grabCam = state.GrabTimer > 0f && OS.GetEnvironment("HOVERGAME_NO_GRABCAM").Length == 0;
        grabBlend = Mathf.MoveToward(grabBlend, grabCam ? 1f : 0f, step);
        if (grabBlend > 0.001f)
        {
            // The grab view is 26 m back and 13 m up, looking 6 m above the craft, and the blend
            // eases between the two views.
            eye = eye.Lerp(pos - fwd * 26f + Vector3.Up * 13f, grabBlend);
            lookAt = lookAt.Lerp(pos + Vector3.Up * 6f, grabBlend);
        }
        return (eye, lookAt);
    }

    private void UpdateHud()
    {
        var client = _client!;
        var progress = client.ProgressOf(client.LocalEntrantId);
        int field = 0;
        int place = 1;
        // The place is one plus the number of entrants with strictly more gates passed. Ties do
        // not lower the local place.
        foreach (int id in client.EntrantIds)
        {
            field++;
            if (id != client.LocalEntrantId && client.ProgressOf(id).CheckpointsPassed > progress.CheckpointsPassed)
                place++;
        }

        var self = client.LocalState;
        // Speed in m/s × 3.6 gives km/h.
        float kmh = self.Velocity.Length() * 3.6f;
        _hud.SetStats(kmh, field > 0 ? place : 0, field, progress.Lap, _track.Laps, progress.ElapsedSeconds, -1f);

        _hud.MinimapBegin();
        foreach (int id in client.EntrantIds)
        {
            // The ward's minimap dot is larger and gold. Other rivals use their palette colour.
            if (id == client.LocalEntrantId || !ShouldRender(client, id)) continue;
            bool ward = id == _wardId;
            _hud.MinimapDot(client.RemoteState(id).Position,
                ward ? new Color(1f, 0.85f, 0.5f) : Palette[id % Palette.Length], ward ? 5f : 3f);
        }
        foreach (var bird in client.Teratorns)
            if (bird.Active)
                _hud.MinimapDot(bird.Position, new Color(0.95f, 0.25f, 0.2f), 6f);
        _hud.MinimapDot(client.LocalState.Position, Palette[client.LocalEntrantId % Palette.Length], 4.5f);

        _hud.SetCraftGauges(_track.Survival, self, Session.PlayerLoadout(), _playerCraft.BoostCapacity);

        var weather = _track.Weather;
        // The wind gauge is shown only when the weather has steady wind, gusts or lightning
        // pulses.
        if (weather != null
            && (weather.Wind.LengthSquared() > 1e-6f || weather.GustStrength > 0f || weather.LightningWindPulse > 0f))
        {
            var (windDir, strength, gust) = WorldFields.WindIndicator(weather, self.Position, client.PredictedTick, Dt);
            _hud.SetWind(true, windDir, strength, gust);
        }
        else
        {
            _hud.SetWind(false, System.Numerics.Vector2.Zero, 0f, 0f);
        }

        long tick = client.PredictedTick;
        // The sea mesh rises and falls with the tide, and its shader time follows the predicted
        // tick.
        if (_sea != null && _track.Water is { } water)
        {
            var seaPos = _sea.Position;
            seaPos.Y = WorldFields.Tide(water, tick, Dt);
            _sea.Position = seaPos;
            (_sea.MaterialOverride as ShaderMaterial)?.SetShaderParameter("sea_time", tick * Dt);
        }

        // The weather is evaluated at the predicted sim time, so weather and lightning follow the
        // race clock.
        var now = WeatherTimelineEval.At(_track.Weather, _track.WeatherTimeline, tick * Dt);
        if (now != null)
        {
            _weatherRig.Apply(now, tick, Dt);
            float storm = WorldFields.StormPhase(now, tick, Dt).Item1;
            // A lightning flash needs a lightning tick, a storm phase above 0.5 and a tick not
            // already flashed. The tick check stops a repeated predicted tick from flashing twice.
            if (WorldFields.Lightning(now, tick, Dt).Item1 && tick != _lastFlashTick && storm > 0.5f)
            {
                _lastFlashTick = tick;
                _hud.Flash(new Color(0.85f, 0.9f, 1f, 0.7f));
            }
        }
    }
}
