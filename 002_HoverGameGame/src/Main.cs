/*
 * Builds and hosts one race scene. _Ready first folds command-line overrides into
 * Session.Settings, then loads the selected track and applies route, lap, weather, fuel and damage
 * settings to it. It builds the environment and physics world, assembles the player loadout, and
 * creates the race through RaceFactory (an escort race in Expedition mode, a standard race
 * otherwise). The renderers, HUD, touch input, audio and optional tutorial are attached after that
 * and read the finished race and track. _ExitTree undoes the frame-capture subscription that
 * _Ready may have made, then settles consumables.
 */
using System.Collections.Generic;
using System.Linq;
using HoverGame.Core.AI;
using HoverGame.Core.Audio;
using HoverGame.Core.Content;
using HoverGame.Core.Onboarding;
using HoverGame.Core.Ports;
using HoverGame.Core.Progression;
using HoverGame.Core.Racing;
using HoverGame.Core.Settings;
using HoverGame.Core.Simulation;
using HoverGame.Game.Adapters;
using HoverGame.Game.Input;
using HoverGame.Game.Visuals;
using HoverGame.Game.Ui;
using Godot;
using System;

namespace HoverGame.Game;

public partial class Main : Node3D
{
    /// <summary>
    /// Fixed simulation step of one sixtieth of a second, matching the 60 physics ticks per second
    /// set in _Ready.
    /// </summary>
    private const float Dt = 1f / 60f;
    /// <summary>
    /// Length in seconds of the pre-race countdown.
    /// </summary>
    private const float CountdownSeconds = 3f;
    /// <summary>
    /// Seconds the GO cue stays up after the countdown ends.
    /// </summary>
    private const float GoHoldSeconds = 0.7f;
    /// <summary>
    /// Camera field of view in degrees before any speed or effect widening.
    /// </summary>
    private const float BaseFov = 70f;
    /// <summary>A grabbed enemy pinned within this range (60 m) counts as clutched.</summary>
    private const float GrabPinMaxDistSq = 3600f;
    /// <summary>Blasts are heard across the whole race; an arena is only ~38 m wide — long out of sight, inside earshot.</summary>
    private const float BlastAudibleRange = 70f;
    /// <summary>
    /// Static, so it is shared by every Main instance and keeps its value when the race scene is
    /// rebuilt.
    /// </summary>
    private static bool _hapticsFailed;

    /// <summary>
    /// Assigned in _Ready; the null-forgiving initialisers only hold until then.
    /// </summary>
    private Race _race = null!;
    private HumanDriver _player = null!;
    private GodotInputAdapter _input = null!;
    private TrackData _track = null!;
    /// <summary>
    /// Assist settings currently in force, set through RecomputeAssists.
    /// </summary>
    private AssistConfig _activeAssists;
    // Ally escort (Escort mode): the escorted entrant and its objective / cue state.
    private RaceEntrant? _ward;
    /// <summary>
    /// Escort cue flags; each one keeps its message from firing more than once.
    /// </summary>
    private bool _wardWrecked;
    private bool _wardHelpCued;
    private bool _wardObjectiveShown;
    private int _wardMilestone;
    private bool _wardUnderAttackCued;
    private HazardRenderer _hazardRenderer = null!;
    private BlindOverlay _blind = null!;
    private WeaponRenderer _weapons = null!;
    private ProjectileRenderer _projectiles = null!;
    private ScorchRenderer _scorch = null!;
    private RockfallRenderer _rockfall = null!;
    private ObstacleField _obstacleField = null!;
    private ObstacleSmashFx _smashFx = null!;
    private TrackHazardRenderer _trackHazards = null!;
    private CheckpointRenderer _checkpoints = null!;
    private PickupRenderer _pickups = null!;
    private WaterspoutRenderer _waterspouts = null!;
    private EarthquakeRenderer _earthquake = null!;
    private WormholeRenderer _wormhole = null!;
    private WakeRenderer _wake = null!;
    private WildlifeRenderer _wildlife = null!;
    /// <summary>
    /// Countdown to the next ambient wildlife call.
    /// </summary>
    private float _wildlifeCallTimer;
    /// <summary>
    /// Previous-frame state flags, used to spot changes from one tick to the next.
    /// </summary>
    private bool _prevChasmsOpen;
    private bool _inWaterfall;
    private MeshInstance3D? _sea;
    private HeightField? _heightField;
    private RaceSceneBuilder.RaceWeatherRig? _weatherRig;
    private bool _headlightsOn;
    private bool _heardCreature;
    private bool _sawCreature;
    private bool _wasGrabbed;
    /// <summary>
    /// Player race position on the previous tick.
    /// </summary>
    private int _prevPos;
    /// <summary>
    /// Radius in metres within which a swooping creature is noticed.
    /// </summary>
    private const float SwoopNoticeRadius = 32f;
    /// <summary>
    /// Ghost race and its visual; both stay null when no ghost is set up.
    /// </summary>
    private RaceFactory.GhostRace? _ghost;
    private CraftVisual? _ghostVisual;
    private TutorialDirector? _tutorial;
    private double _playerDistance;
    // Session QA hooks (dev/screenshot tooling only; no player-facing UI):
    //   --track <id>  --craft <id>   race a specific track/craft
    //   --timeofday / --weather / --direction / --mode / --bots   override race settings
    //   --collisions  opponents physically collide with the player
    //   --tutorial    start the race with the guided tutorial
    //   --autodrive   drive the player with a waypoint driver
    //   --captureframe <dir> <t1,t2,...>  save frames at those physics ticks
    private bool _autoDrive;
    /// <summary>
    /// Only created when --autodrive is present.
    /// </summary>
    private WaypointDriver? _autoDriver;
    /// <summary>
    /// Physics ticks at which frames are saved; _captureIndex points at the next tick still to
    /// capture.
    /// </summary>
    private int[]? _captureTicks;
    private int _captureIndex;
    private bool _quitAfterCapture;
    private bool _noHud;
    private string? _pendingCapturePath;
    private RaceSnapshot? _captureSnapshot;
    /// <summary>
    /// QA flags that layer extra loadout or presentation overrides on top of the player's saved
    /// loadout.
    /// </summary>
    private bool _armWeapon;
    private bool _armProjectile;
    private bool _armCosmetics;
    private bool _armKit;
    private bool _axisMarker;
    private bool _solo;
    /// <summary>
    /// Zero means no engine paint override.
    /// </summary>
    private uint _enginePaint;
    private bool _lodSelf;
    /// <summary>
    /// Optional camera overrides used while capturing frames.
    /// </summary>
    private Vector3? _capCamEye;
    private Vector3? _capCamTargetPos;
    private Vector3? _capCamRel;
    private bool _creature;
    /// <summary>
    /// Layered road deck found in the physics world; null when the world has none.
    /// </summary>
    private LayeredWorld? _roadDeck;

    // Visuals (render-only).
    private Camera3D _camera = null!;
    /// <summary>
    /// Camera shake intensity.
    /// </summary>
    private float _trauma;
    private float _shakeScale;
    /// <summary>
    /// Blend factor for the camera while the player is grabbed.
    /// </summary>
    private float _grabCamBlend;

    // HUD / audio / phase.
    private Hud _hud = null!;
    private Toast _toast = null!;
    private GodotAudio _audio = null!;
    private TouchRaceMenu _touchMenu = null!;
    private ConfirmationDialog? _restartConfirm;
    /// <summary>
    /// Races open in the countdown phase.
    /// </summary>
    private Phase _phase = Phase.Countdown;
    private float _postRaceAmbient;
    private bool _paused;

    /// <summary>
    /// Extra note shown with the result.
    /// </summary>
    private string? _resultNote;
    /// <summary>
    /// Set in _Ready when the race differs from the standard setup for this track.
    /// </summary>
    private bool _customConfig;
    private int _prevCheckpoint;
    private int _prevRespawns;
    private bool _prevBoost;
    private bool _prevInHazard;
    private bool _prevCollided;
    private bool _prevDisabled;
    /// <summary>
    /// Makes sure the finish cue plays only once.
    /// </summary>
    private bool _finishCued;
    private float _engineThrottle;
    /// <summary>
    /// Idle time counter; _idleQuipped keeps the idle quip from repeating.
    /// </summary>
    private float _idleSeconds;
    private bool _idleQuipped;

    // Perf HUD.
    private double _stepMs;

    public override void _Ready()
    {
        // Input actions and session data must exist before the command-line overrides below write
        // into Session.
        InputActions.EnsureRegistered();
        Session.EnsureLoaded();
        // Pins the physics rate to the 60 Hz that Dt assumes.
        Engine.PhysicsTicksPerSecond = 60;

        // --track <folder> / --craft <folder> — convenient defaults from the command
        // line (mostly for quick screenshot tours). godot4 forwards unknown args after
        // `--` in OS.CommandLineUserArgs.
        var args = Godot.OS.GetCmdlineUserArgs();
        // Each valued flag is read only when a value follows it; a missing value is ignored.
        int ti = Array.IndexOf(args, "--track");
        if (ti >= 0 && ti + 1 < args.Length) Session.SelectedTrackId = args[ti + 1];
        int ci = Array.IndexOf(args, "--craft");
        if (ci >= 0 && ci + 1 < args.Length) Session.SelectedCraftId = args[ci + 1];
        // An enum override applies only when Enum.TryParse succeeds (case-insensitive), so an
        // unknown word such as "--weather foo" leaves the setting unchanged.
        int todi = Array.IndexOf(args, "--timeofday");
        if (todi >= 0 && todi + 1 < args.Length &&
            Enum.TryParse(args[todi + 1], ignoreCase: true, out TimeOfDay tod))
            Session.Settings = Session.Settings with { TimeOfDay = tod };
        int wei = Array.IndexOf(args, "--weather");
        if (wei >= 0 && wei + 1 < args.Length &&
            Enum.TryParse(args[wei + 1], ignoreCase: true, out WeatherChoice wx))
            Session.Settings = Session.Settings with { Weather = wx };
        // Presence-only flags take no value.
        if (Array.IndexOf(args, "--collisions") >= 0)
            Session.Settings = Session.Settings with { OpponentCollisions = true };
        if (Array.IndexOf(args, "--tutorial") >= 0)
            Session.TutorialActive = true;
        int diri = Array.IndexOf(args, "--direction");
        if (diri >= 0 && diri + 1 < args.Length &&
            Enum.TryParse(args[diri + 1], ignoreCase: true, out TrackDirection dirVal))
            Session.Settings = Session.Settings with { Direction = dirVal };
        int modi = Array.IndexOf(args, "--mode");
        if (modi >= 0 && modi + 1 < args.Length &&
            Enum.TryParse(args[modi + 1], ignoreCase: true, out RaceMode modeVal))
            Session.Settings = Session.Settings with { Mode = modeVal };
        int boti = Array.IndexOf(args, "--bots");
        // The bot count is only checked for being an integer; no range is enforced here.
        if (boti >= 0 && boti + 1 < args.Length && int.TryParse(args[boti + 1], out int botsN))
            Session.Settings = Session.Settings with { BotCount = botsN };
        // Fills the capture and QA fields that later steps read.
        ParseCaptureArgs(args);

        // Loaded after the overrides, so --track has already taken effect.
        TrackData trackData = GameContent.LoadTrack(Session.SelectedTrackId);
        // Snapshot taken after every override above has been applied.
        GameSettings settings = Session.Settings;
        // The retraced route applies first and then the length/weather/fuel/damage
        // config on top; the fastest check compares by effective id.
        TrackData routed = TrackRoutes.Apply(trackData, settings.Direction);
        // The effective id combines track and direction, so one track raced in two directions
        // counts as two keys.
        _trackKey = TrackRoutes.EffectiveId(trackData.Id, settings.Direction);
        // Per-launch seed that mixes the microsecond clock with Godot's random generator.
        uint seed = (uint)Godot.Time.GetTicksUsec() ^ GD.Randi();
        WeatherChoice weatherResolved = RaceConfig.ResolveWeatherChoice(settings.Weather, seed);
        // One time-of-day for the whole race: an explicit pick wins, else the track's
        // default applies, else the seed rolls one.
        TimeOfDay resolvedTime = RaceConfig.ResolveRandomTimeOfDay(settings.TimeOfDay, (seed * 2654435761u) + 1u);
        // Both calls may return a new TrackData, and _customConfig depends on that.
        _track = RaceConfig.ApplyTo(routed, settings.RaceLaps, weatherResolved, settings.FuelMode, settings.DamageMode);
        _track = RaceConfig.MaybeDramaticArrival(_track, settings.Weather, weatherResolved, seed);
        // Collisions are forced when either the player setting or the track turns them on.
        bool forceCollisions = settings.OpponentCollisions || _track.CraftCollisions;
        // Reference inequality shows that the config steps changed the track. For example, default
        // opponents and speed class with no collisions still give true when ApplyTo returns a new
        // track.
        _customConfig = !ReferenceEquals(_track, routed) || settings.Opponents != OpponentCraft.Default ||
            forceCollisions || SpeedClassRules.IsNonStandard(settings.SpeedClass);

        var materials = new MaterialLibrary(GameContent.LoadMaterials(), settings.VfxQuality);
        // The explicit or rolled pick from above, otherwise the track's default.
        TimeOfDay resolved = RaceConfig.ResolveTimeOfDay(resolvedTime, _track.DefaultTimeOfDay);
        // Headlights start on for low-visibility combinations of time and weather.
        _headlightsOn = RaceSceneBuilder.LowVisibility(resolved, _track.Weather);
        _weatherRig = RaceSceneBuilder.BuildEnvironment(this, _track, settings.VfxQuality, resolved);
        RaceSceneBuilder.BuildGround(this, _track, materials);
        _sea = RaceSceneBuilder.BuildWater(this, _track, settings.VfxQuality, resolved);
        RaceSceneBuilder.BuildShoreSpray(this, _track, settings.VfxQuality);
        // The sea may be null, and the as-cast gives null when its material is not a
        // ShaderMaterial, so BindSea can receive null.
        _weatherRig.BindSea(_sea?.MaterialOverride as ShaderMaterial);

        CraftTuning defaultTuning = GameContent.LoadCraft("default");
        // Only the player's craft gets the speed-class modifiers.
        CraftTuning playerTuning = GameContent.LoadCraft(Session.SelectedCraftId).WithPerf(SpeedClassRules.Mods(settings.SpeedClass));
        // SameAsPlayer yields one tuning, Random yields every listed craft, and any other choice
        // passes null.
        CraftTuning[]? opponentTunings = settings.Opponents switch
        {
            OpponentCraft.SameAsPlayer => new[] { playerTuning },
            OpponentCraft.Random => GameContent.ListCraft().Select(id => GameContent.LoadCraft(id)).ToArray(),
            _ => null,
        };
        // The height field backs both physics and wildlife ground placement.
        _heightField = new HeightField(_track.Terrain);
        // Track colliders are layered over the terrain physics world.
        IPhysicsWorld world = TrackColliders.For(_track, new HeightFieldWorld(_heightField));
        _roadDeck = LayeredWorld.FindIn(world);
        RaceMode mode = Session.Settings.Mode;
        // Time trial runs without an adaptive floor (see the CreateStandard call).
        bool soloMode = mode == RaceMode.TimeTrial;
        var loadout = Session.PlayerLoadout();
        // Overrides apply in order, and later ones replace fields set earlier: the projectile
        // override clears Weapon, and the full kit replaces weapon, projectile, distraction and
        // perk.
        if (_armWeapon)
            loadout = loadout with {
                Weapon = new WeaponEffect(Range: 18f, ConeDegrees: 40f, Impulse: 22f, Cooldown: 0.6f, Damage: 6f, Ammo: -1),
            };
        if (_armProjectile)
            loadout = loadout with {
                Weapon = null,
                Projectile = new ProjectileEffect(60f, 1f, 4f, 20f, 0.5f, 15f, 2.5f, Ammo: -1),
            };
        // The hazard word sets radius and slow factor. Vortex gives radius 14 and factor 45, mine
        // gives 8 and 2.2, emp gives 8 and 2, and any other word gives 8 and 2.5.
        if (_armHazard.Length > 0)
        {
            var hk = LoadoutRules.ParseHazardKind(_armHazard);
            loadout = loadout with
            {
                Distraction = new DistractionEffect(
                    Radius: _armHazard == "vortex" ? 14f : 8f,
                    Lifetime: 12f,
                    SlowFactor: _armHazard == "mine" ? 2.2f : _armHazard == "emp" ? 2f : _armHazard == "vortex" ? 45f : 2.5f,
                    Cooldown: 2.5f,
                    SpawnOffset: -12f,
                    Ammo: -1,
                    Kind: hk),
            };
        }
        // Perk magnitude is 2.2 for overdrive, 0 for cleanse and 35 for any other perk word.
        if (_armPerk.Length > 0)
        {
            var pk = LoadoutRules.ParsePerkKind(_armPerk);
            loadout = loadout with
            {
                Perk = new PerkEffect(
                    Magnitude: _armPerk == "overdrive" ? 2.2f : _armPerk == "cleanse" ? 0f : 35f,
                    Cooldown: 2.5f,
                    Ammo: -1,
                    Kind: pk),
            };
        }
        if (_armCosmetics)
            loadout = loadout with
            {
                PaintId = "ember",
                UnderglowId = "violet",
                DecalId = "raptor",
                DecorationId = "neon-trim",
            };
        // Paint finish / engine paint overrides for presentation QA.
        if (_paintFinish.Length > 0) loadout = loadout with { PaintFinish = _paintFinish };
        if (_enginePaint != 0) loadout = loadout with { EnginePaintColor = _enginePaint };
        // Debug/QA-only full kit.
        if (_armKit)
            loadout = loadout with
            {
                Weapon = new WeaponEffect(18f, 40f, 22f, 0.6f, 6f, Ammo: 8),
                Projectile = new ProjectileEffect(60f, 1f, 4f, 20f, 0.5f, 15f, 2.5f, Ammo: -1),
                Weapon2 = new WeaponEffect(18f, 40f, 22f, 1.2f, 6f),
                Shield = new ShieldEffect(DamageScale: 0.6f),
                Distraction = new DistractionEffect(8f, 12f, 2.2f, 2.5f, -12f, Ammo: -1, Kind: HazardKind.Mine),
                Perk = new PerkEffect(35f, 2.5f),
                Perf = new PerfMods(1.2f, 1.18f, 1.15f, 1.2f),
            };
        // Applied last, so a part override sits on top of the kit and cosmetics.
        if (_armPart.Length > 0) loadout = ApplyArmPart(loadout, _armPart);
        // Only Expedition builds an escort race with a ward; every other mode leaves _ward null.
        if (mode == RaceMode.Expedition)
        {
            var escort = RaceFactory.CreateEscort(_track, playerTuning, world, loadout, null, null);
            _race = escort.Race;
            _player = escort.PlayerDriver;
            _ward = escort.Ward;
        }
        else
        {
            // Adaptive: bot profiles + the easy-winning floor.
            // Autodrive (devtest QA): the adaptive floor stays 0 so scripted runs
            // don't tighten the pack.
            int easyWinStreak = _autoDrive ? 0 : Session.Stats.EasyWinStreak;
            // Returns bot profiles and an adaptive floor from difficulty, bot count and the
            // easy-win streak.
            var (profiles, adaptiveFloor) = AdaptiveDifficulty.Adjust(
                Session.Settings.Difficulty, Session.Settings.BotCount, easyWinStreak);
            // The floor passed in is 0 for time trial or --solo, and adaptiveFloor otherwise.
            var standard = RaceFactory.CreateStandard(
                _track, defaultTuning, world, soloMode || _solo ? 0 : adaptiveFloor,
                profiles, playerTuning, Session.Settings.RubberBanding, loadout,
                BotCharacter.Resolve(Session.Settings.BotCharacter)!,
                opponentTunings, forceCollisions);
            _race = standard.Race;
            _player = standard.PlayerDriver;
        }
        // With a hazard override, each non-player entrant's loadout is replaced by one holding
        // only a distraction. It differs from the player's: radius 6, lifetime 15, cooldown 3, a
        // spawn offset of +6 instead of -12, and a vortex factor of 35 instead of 45.
        if (_armHazard.Length > 0)
        {
            var hk = LoadoutRules.ParseHazardKind(_armHazard);
            var proof = new DistractionEffect(
                6f, 15f, _armHazard == "mine" ? 2.2f : _armHazard == "emp" ? 2f : _armHazard == "vortex" ? 35f : 2.5f,
                3f, 6f, Ammo: -1, Kind: hk);
            foreach (var entrant in _race.Entrants)
            {
                if (entrant.IsPlayer) continue;
                _race.SetLoadout(entrant.Id, new CraftLoadout { Distraction = proof });
            }
        }
        // Records starting distraction ammo, or -1 when the loadout has no distraction.
        _distractionAmmoBaseline = loadout.Distraction?.Ammo ?? -1;
        // _autoDrive is set from the arguments here, after the race has been created.
        _autoDrive = Array.IndexOf(OS.GetCmdlineUserArgs(), "--autodrive") >= 0;
        if (_autoDrive)
            _autoDriver = new WaypointDriver(_track, profile: null, branches: _track.Branches, botIndex: 0, botCount: 1);

        // Scene geometry is built after the race exists; checkpoints below need _race.Route.
        RaceSceneBuilder.BuildTrack(this, _track, Session.Settings.VfxQuality, materials);
        RaceSceneBuilder.BuildBranches(this, _track, Session.Settings.VfxQuality);
        RaceSceneBuilder.BuildDestination(this, _track, Session.Settings.VfxQuality);
        _obstacleField = RaceSceneBuilder.BuildObstacles(this, _track, Session.Settings.VfxQuality, materials);
        _smashFx = new ObstacleSmashFx();
        AddChild(_smashFx);
        RaceSceneBuilder.BuildScenery(this, _track, Session.Settings.VfxQuality, materials);
        RaceSceneBuilder.BuildWaterfalls(this, _track, Session.Settings.VfxQuality);
        RaceSceneBuilder.BuildTunnelSections(this, _track, Session.Settings.VfxQuality);
        RaceSceneBuilder.BuildVolcanoes(this, _track, Session.Settings.VfxQuality);

        // Checkpoints are placed from the race's route, so they follow the chosen direction.
        _checkpoints = RaceSceneBuilder.BuildCheckpoints(this, _track, _race.Route);
        _pickups = RaceSceneBuilder.BuildPickups(this, _track);

        // Storm waterspouts (none unless the track's weather carries some).
        _waterspouts = new WaterspoutRenderer();
        AddChild(_waterspouts);
        WeatherData wd = _track.Weather;
        // Weather may be null; spouts are built only for a positive count.
        if (wd is not null && wd.WaterspoutCount > 0)
            _waterspouts.Build(wd.WaterspoutCount, wd.WaterspoutRadius, settings.VfxQuality);

        // Earthquake rifts (none unless the track carries a quake record).
        _earthquake = new EarthquakeRenderer();
        AddChild(_earthquake);
        EarthquakeData quake = _track.Earthquake;
        // A quake with a period of zero or less builds nothing.
        if (quake is not null && quake.Period > 0f)
            _earthquake.Build(quake, settings.VfxQuality);

        // Wormholes (none unless the track carries a wormhole record).
        _wormhole = new WormholeRenderer();
        AddChild(_wormhole);
        WormholeData wormholeData = _track.Wormhole;
        // The renderer is still added to the tree when there is no wormhole record; it just stays
        // unbuilt.
        if (wormholeData is not null)
            _wormhole.Build(wormholeData);

        _hazardRenderer = new HazardRenderer();
        AddChild(_hazardRenderer);
        _blind = new BlindOverlay();
        AddChild(_blind);
        _weapons = new WeaponRenderer();
        AddChild(_weapons);
        _projectiles = new ProjectileRenderer();
        _scorch = new ScorchRenderer();
        AddChild(_scorch);
        AddChild(_projectiles);
        _rockfall = new RockfallRenderer();
        AddChild(_rockfall);
        _wake = new WakeRenderer();
        AddChild(_wake);
        _teratorns.Add(NewTeratornRenderer());
        _trackHazards = new TrackHazardRenderer();
        AddChild(_trackHazards);
        // The lambda reads _heightField each time it is called, and the field was assigned above.
        _wildlife = new WildlifeRenderer
        {
            GroundHeight = (x, z) => _heightField.Height(x, z),
            MemberScale = _track.Wildlife?.MemberScale ?? 1f,
            Emissive = _track.Wildlife?.Emissive ?? false,
        };
        AddChild(_wildlife);

        // Craft visuals come before the ghost and camera.
        BuildCraftVisuals();
        SetupGhost(world, soloMode);
        BuildCamera();

        // On-screen touch controls.
        var touch = new TouchControls();
        AddChild(touch);
        // Ability buttons appear only for the equipment the final loadout carries.
        touch.ShowAbilities(loadout.Weapon != null, loadout.Distraction != null, Hud.HazardLabel(loadout.Distraction),
        loadout.Perk != null, Hud.PerkLabel(loadout.Perk));
        // Input reads both devices and the on-screen touch controls.
        _input = new GodotInputAdapter(touch);

        // In-race pause menu.
        _touchMenu = new TouchRaceMenu();
        // Pause, resume, restart and menu requests from the touch menu are routed to this scene.
        _touchMenu.PauseRequested += () => SetPaused(true);
        _touchMenu.ResumeRequested += () => SetPaused(false);
        _touchMenu.RestartRequested += RestartRace;
        _touchMenu.MenuRequested += ToMenu;
        AddChild(_touchMenu);

        _hud = new Hud { Quality = settings.VfxQuality };
        AddChild(_hud);
        // Loop tells the minimap whether to close the route.
        _hud.SetupMinimap(_track.Waypoints, new Color(0.8f, 0.85f, 1f, 0.6f), _track.Loop);
        if (_track.Branches.Count > 0)
            _hud.SetMinimapBranches(_track.Branches.Select(b => b.Waypoints).ToList());
        _toast = new Toast();
        AddChild(_toast);

        // Driving assists.
        _assistTuning = GameContent.LoadAssistTuning();
        // Assists count as on when the settings enable any assist; RecomputeAssists then derives
        // the active set.
        _assistsOn = AssistsFromSettings().Any;
        RecomputeAssists();

        _audio = new GodotAudio();
        AddChild(_audio);
        // Volumes come straight from settings.
        _audio.SetVolumes(Session.Settings.MasterVolume, Session.Settings.MusicVolume,
            Session.Settings.SfxVolume, Session.Settings.AmbienceVolume);
        // The engine voice is chosen from the player's tuning.
        _audio.ConfigureEngine(EngineVoice.For(playerTuning, null, GameContent.EngineVoices));
        _audio.PlayMusic("music-race");
        var ambient = new List<AmbientLoop>();
        // Ambient loops pair a sound with a position and a radius.
        foreach (var h in _track.TrackHazards)
            // Lava pools use the hazard's own radius.
            if (h.Type == TrackHazardType.LavaZone) ambient.Add(new AmbientLoop("lava", h.At, h.Radius));
        foreach (var f in _track.Waterfalls)
            ambient.Add(new AmbientLoop("waterfall", f.Position, System.MathF.Max(f.Width, f.Height) * 0.7f));
        // Ten shore points each get a 30 m wave loop, converted to System.Numerics vectors for the
        // audio layer.
        foreach (var p in RaceSceneBuilder.ShorePoints(_track, 10))
            ambient.Add(new AmbientLoop("waves", new System.Numerics.Vector3(p.X, p.Y, p.Z), 30f));
        _audio.SetAmbientLoops(ambient);
        // One caught flag per track hazard, in index order.
        _hazardCaught = new bool[_track.TrackHazards.Count];
        // Baselines for checkpoint and respawn tracking, so the first tick does not read the
        // starting state as a change.
        _prevCheckpoint = _race.Player.Progress.CurrentGate;
        _prevRespawns = _race.Player.Respawns;
        // Artifact pickups are collected into their own list.
        for (int i = 0; i < _track.Pickups.Count; i++)
            if (_track.Pickups[i].Kind == PickupKind.Artifact) _artifacts.Add(_track.Pickups[i]);

        if (Session.TutorialActive)
        {
            // Tutorial is single-use: start it now and clear the static flag.
            Session.TutorialActive = false;
            var lo = _race.Player.Loadout;
            // The script depends on whether the player carries a weapon or projectile and whether
            // they carry a perk.
            _tutorial = new TutorialDirector(TutorialRules.Script(lo.Weapon != null || lo.Projectile != null, lo.Perk != null));
            // Starts counting from the checkpoints already passed.
            _tutorial.Begin(_race.Player.Progress.CheckpointsPassed);
            var first = _tutorial.Current;
            // A script with no first step shows no coach prompt.
            if (first is not null)
            {
                _hud.SetCoach(first.Prompt);
                _toast.Show(first.Prompt, TutorialBlue);
            }
        }

        // Subscribed only when capture ticks were given; _ExitTree unsubscribes under the same
        // condition.
        if (_captureTicks is not null)
        {
            // Capture after the game viewport's frame is fully drawn so the frame is complete.
            RenderingServer.Singleton.FramePostDraw += OnFramePostDraw;
        }
        // Syncs visuals and snaps the camera so the first drawn frame already matches the starting
        // race state.
        SyncVisuals();
        UpdateCamera(snap: true);
    }

    public override void _ExitTree()
    {
        // Mirrors the subscription in _Ready so a leftover handler does not outlive the scene.
        if (_captureTicks is not null)
            RenderingServer.Singleton.FramePostDraw -= OnFramePostDraw;

        // Settle unused consumables when leaving the race.
        SettleConsumables();
    }
}
