using System;
using System.Collections.Generic;
using System.Numerics;
using HoverGame.Core.Content;
using HoverGame.Core.Ports;
using HoverGame.Core.Racing;
using HoverGame.Core.Simulation;

namespace HoverGame.Core.Net;

/// <summary>
/// The client side of client-prediction + server-reconciliation.
///
/// Every simulation tick the client does two things at once:
///   1. sends its input to the server stamped with a sequence number, and
///   2. immediately applies the <b>same</b> input to its locally-predicted state – the
///      identical <see cref="HoverCraftSimulation.Step"/> the server runs – so the player's
///      own craft responds with no round-trip of lag.
/// The input is remembered in a pending list, kept until the server acknowledges it.
///
/// Whenever an authoritative snapshot comes back, the client does not blindly snap to it.
/// It snaps its state to the authoritative state at the snapshot's tick, then
/// <b>re-simulates every still-unacknowledged input over that corrected state</b>. The
/// result is where the server believes the craft is <i>now</i>.
///
/// If that differs from what was predicted, the client folds the difference into a small,
/// smoothed <i>render error</i> that decays over the next few ticks rather than being
/// applied at once. The craft is rendered at the predicted state plus that decaying error,
/// so correction lands as a gentle settle instead of a visible pop.
///
/// Other craft have no input stream here, so they are not predicted at all: they are shown
/// by interpolating between the two buffered authoritative samples that bracket a smoothed
/// render tick a little in the past. Each rendered state is an exact sample blended with an
/// exact neighbour – never an estimate – while their motion is still smoothed over the
/// inter-snapshot gap.
/// </summary>
public sealed class GameClient
{
    private readonly int _localId;
    private readonly INetTransport _transport;
    private HoverCraftSimulation _sim;
    private readonly CraftTuning _tuning;
    private readonly IPhysicsWorld _world;
    private readonly TrackData _track;
    private readonly HeightField _field;
    private readonly WaterWorld? _waterWorld;
    private readonly SpatialGrid? _obstacleGrid;
    private readonly LayeredWorld? _road;
    private readonly float _overheadClearance;
    private readonly float _collisionRadius;
    private readonly IReadOnlyList<CollisionBox> _collisionBoxes;
    private readonly float _boostCapacity;
    /// <summary>Hover height used when a ward releases a grabbed craft (set from the local tuning).</summary>
    private readonly float _hoverHeight;
    /// <summary>Whether this craft knocks obstacles aside (set from the local tuning).</summary>
    private readonly bool _knocksObstacles;
    /// <summary>The craft's mass (set from the local tuning), used for craft collisions.</summary>
    private readonly float _mass;
    private readonly bool _craftCollisions;
    private CraftLoadout _loadout;
    private SurvivalData? _survival;
    private float _damageScale;

    // Prediction
    private uint _clientTick;
    private CraftState _predicted;
    // Reconciliation
    private uint _latestServerTick;

    // Interpolation is driven off a smoothed render clock, not raw message arrival: packets
    // come off the transport in bursts under jitter, so indexing the buffer directly drives
    // the remote craft's render rate from unstable timing and makes it lumpy. The clock
    // advances one tick per input step and only nudges toward the wanted value.
    private float _renderTick;           // our current render tick (follows the server, smoothed)
    private const int InterpolationDelayTicks = 4; // ~67 ms at 60 Hz – straddles jitter bursts
    private const float RenderCatchUp = 0.15f;       // fraction of the error corrected each frame
    private const int MaxBufferedSamples = 32;

    // Render-error smoothing: the predicted state is offset by a decaying vector so a
    // correction reads as a settle, not a snap. The error shrinks by this factor each tick.
    private Vector3 _renderError;
    private const float ErrorDecay = 0.87f;
    private const float MaxRenderError = 4f; // snap (no smoothing) only beyond this, e.g. a real collision

    // --- Hunt (expedition) phase replication ---------------------------------
    //
    // The race phase is decided by the host. The client mirrors which phase the race is
    // in, how long that phase has run, and how the escort is going.
    private RacePhase _phase = RacePhase.Racing;
    private float _phaseSeconds;
    private EscortStatus _escort = EscortStatus.Ongoing;
    private readonly bool _huntWard;
    /// <summary>
    /// The ward roster as evaluated locally on each predicted tick. Empty until the
    /// track's ward is first evaluated.
    /// </summary>
    private TeratornState[] _teratorns = Array.Empty<TeratornState>();
    private RosterMessage _roster = RosterMessage.Empty;

    /// <summary>This client's own entrant id in the shared world.</summary>
    public int LocalEntrantId => _localId;

    public GameClient(int localEntrantId, INetTransport transport, CraftTuning localTuning, IPhysicsWorld world, TrackData track, CraftState initialState, CraftLoadout? loadout = null, bool craftCollisions = false, bool isExpedition = false)
    {
        _localId = localEntrantId; _transport = transport;
        _tuning = localTuning; _world = world;
        _craftCollisions = craftCollisions; _huntWard = isExpedition;
        _loadout = loadout ?? CraftLoadout.None;
        _sim = new HoverCraftSimulation(localTuning.WithPerf(_loadout.Perf), world); _track = track; _field = new HeightField(track.Terrain);
        // Resolved once against the world so the water tests here use its level.
        _waterWorld = WaterWorld.FindIn(world);
        // Built once from the track's obstacles for the collision tests.
        _obstacleGrid = track.Obstacles.Count > 0 ? SpatialGrid.ForObstacles(track.Obstacles, 20f) : null;
        _road = track.Tunnels ? LayeredWorld.FindIn(world) : null;
        _overheadClearance = localTuning.OverheadClearance;
        _collisionRadius = localTuning.CollisionRadius;
        _collisionBoxes = localTuning.CollisionBoxes;
        _boostCapacity = localTuning.BoostCapacity;
        _hoverHeight = localTuning.HoverHeight;
        _knocksObstacles = CraftFeatures.KnocksObstacles(localTuning);
        _mass = localTuning.Mass;
        _survival = _track.Survival?.WithCraft(localTuning.Survival, _loadout.Survival);
        // Damage scaling mirrors the authoritative host, including shield mitigation.
        _damageScale = (localTuning.Survival?.DamageScale ?? 1f) * _loadout.Survival.DamageScaleMul * (_loadout.Shield?.DamageScale ?? 1f);
        _predicted = initialState;
    }

    /// <summary>
    /// Announce a new loadout: the predicted ammo counts are reset from it, and the
    /// equip message is re-sent over the next ticks so a lost packet can't leave the
    /// host with the old loadout.
    /// </summary>
    public void AnnounceLoadout(CraftLoadout loadout)
    {
        _loadout = loadout;
        _sim = new HoverCraftSimulation(_tuning.WithPerf(loadout.Perf), _world);
        _survival = _track.Survival?.WithCraft(_tuning.Survival, loadout.Survival);
        _damageScale = (_tuning.Survival?.DamageScale ?? 1f) * loadout.Survival.DamageScaleMul * (loadout.Shield?.DamageScale ?? 1f);
        _predicted.DistractionAmmo = loadout.Distraction?.Ammo ?? -1;
        _predicted.WeaponAmmo = loadout.Weapon?.Ammo ?? loadout.Projectile?.Ammo ?? -1;
        _predicted.WeaponAmmo2 = loadout.Weapon2?.Ammo ?? loadout.Projectile2?.Ammo ?? -1;
        _predicted.PerkAmmo = loadout.Perk?.Ammo ?? -1;
        _equipResendTicks = 120;
    }
    /// <summary>This client's predicted copy of its own craft.</summary>
    public CraftState LocalState => _predicted;

    /// <summary>
    /// The state to <i>draw</i> for the local craft: its predicted state with the present
    /// render error added back in. This is how reconciliation corrections are hidden.
    /// </summary>
    public CraftState LocalRenderState
    {
        get
        {
            var s = _predicted;
            s.Position += _renderError;
            return s;
        }
    }

    /// <summary>The latest locally predicted tick.</summary>
    public long PredictedTick => _clientTick;
    /// <summary>The effective water level: the world's live level, else the track's, else zero.</summary>
    public float CurrentWaterLevel => _waterWorld?.Level ?? _track.Water?.Level ?? 0f;
    /// <summary>Most recent authoritative server tick seen.</summary>
    public uint LatestServerTick => _latestServerTick;

    /// <summary>The race's current phase, as last reported by the host.</summary>
    public RacePhase Phase => _phase;

    /// <summary>Seconds into the current phase, as last reported by the host.</summary>
    public float PhaseSeconds => _phaseSeconds;

    /// <summary>How the Hunt escort is going, as last reported by the host.</summary>
    public EscortStatus Escort => _escort;

    /// <summary>
    /// The first ward of the locally evaluated roster, or the default state while the
    /// roster is empty. The whole roster is <see cref="Teratorns"/>.
    /// </summary>
    public TeratornState Teratorn => _teratorns.Length == 0 ? default : _teratorns[0];

    /// <summary>
    /// The whole ward roster as evaluated locally on the latest predicted tick. Empty until
    /// the track's ward is first evaluated.
    /// </summary>
    public IReadOnlyList<TeratornState> Teratorns => _teratorns;

    /// <summary>
    /// The latest roster received from the server. <see cref="RosterMessage.Empty"/> until
    /// the first one arrives.
    /// </summary>
    public RosterMessage Roster => _roster;

    /// <summary>
    /// Send the join request, with the display name and the chassis to join with.
    /// </summary>
    /// <param name="name">The display name.</param>
    /// <param name="craftId">The chassis to join with, or "" for the default.</param>
    public void SendJoin(string name, string craftId = "") => _transport.Send(NetProtocol.WriteJoin(name, craftId));


    /// <summary>
    /// Send this entrant's ready flag.
    /// </summary>
    /// <param name="ready">True to mark ready, false to withdraw.</param>
    public void SendReady(bool ready) => _transport.Send(NetProtocol.WriteReady(ready));

    /// <summary>Number of locally predicted inputs still awaiting server confirmation.</summary>
    public int PendingInputs => _pending.Count;

    /// <summary>
    /// The zone set actually shaping the local craft: the host's echoed set plus the
    /// smoke this craft has predicted since the last echo, so a dropped distraction
    /// takes effect immediately instead of after a round trip.
    /// </summary>
    public IReadOnlyList<HazardZone> ActiveZones => EffectiveZones();

    private IReadOnlyList<HazardZone> EffectiveZones()
    {
        if (_predictedSmoke.Count == 0) return _zones;
        var merged = new List<HazardZone>(_zones.Count + _predictedSmoke.Count);
        merged.AddRange(_zones);
        merged.AddRange(_predictedSmoke);
        return merged;
    }

    private DeterrentZone[] CollectDeterrents()
    {
        var zones = EffectiveZones();
        int n = 0;
        foreach (var z in zones) if (z.Kind == HazardKind.TeratornDeterrent && z.Alive) n++;
        if (n == 0) return Array.Empty<DeterrentZone>();
        var arr = new DeterrentZone[n];
        int i = 0;
        foreach (var z in zones)
            if (z.Kind == HazardKind.TeratornDeterrent && z.Alive)
                arr[i++] = new DeterrentZone(z.Position, z.Radius);
        return arr;
    }

    /// <summary>Live weapon rounds (server-authoritative, echoed).</summary>
    public IReadOnlyList<Projectile> ActiveProjectiles => _projectiles;
    /// <summary>Live rockfalls (server-authoritative, echoed).</summary>
    public IReadOnlyList<FallingRock> Rockfalls => _rockfalls;
    /// <summary>The authoritative tick's weapon and distraction shots.</summary>
    public IReadOnlyList<WeaponShot> ShotsThisTick => _shots;
    /// <summary>The authoritative tick's fired power-ups.</summary>
    public IReadOnlyList<PerkFired> PerksThisTick => _perks;
    /// <summary>Obstacle indices currently demolished.</summary>
    public IReadOnlyCollection<int> DestroyedObstacles => _destroyedObstacles;

    /// <summary>
    /// Authoritative progress for an entrant; zero if no snapshot has arrived for it yet.
    /// Check <see cref="HasProgress"/> first if the distinction matters.
    /// </summary>
    public ProgressSnapshot ProgressOf(int entrantId) => _progress.TryGetValue(entrantId, out var p) ? p : default;

    /// <summary>True once at least one snapshot has carried this entrant's progress.</summary>
    public bool HasProgress(int entrantId) => _progress.ContainsKey(entrantId);

    /// <summary>Every entrant id for which progress has been received.</summary>
    public IReadOnlyCollection<int> EntrantIds => _progress.Keys;

    private readonly List<(uint Tick, InputIntent Intent)> _pending = new();
    // A short ring of authoritative (tick, state) samples per remote entrant, in arrival
    // order, rendered interpolated a little in the past to smooth their motion without
    // prediction.
    private readonly Dictionary<int, List<(uint Tick, CraftState State)>> _remote = new();
    // Each entrant's authoritative progress as most recently received.
    private readonly Dictionary<int, ProgressSnapshot> _progress = new();

    private IReadOnlyList<HazardZone> _zones = Array.Empty<HazardZone>();
    private IReadOnlyList<Projectile> _projectiles = Array.Empty<Projectile>();
    private IReadOnlyList<FallingRock> _rockfalls = Array.Empty<FallingRock>();
    private IReadOnlyList<WeaponShot> _shots = Array.Empty<WeaponShot>();
    private IReadOnlyList<PerkFired> _perks = Array.Empty<PerkFired>();
    private IReadOnlyCollection<int> _destroyedObstacles = Array.Empty<int>();
    private readonly List<HazardZone> _predictedSmoke = new();
    private int _nextPredictedSmokeId = -1;
    // A few ticks of equip re-announce after a loadout change, so a lost packet can't
    // leave the host believing the craft is unarmed.
    private int _equipResendTicks = 120;

    /// <summary>
    /// Send one tick's input to the server and apply it to the locally predicted craft.
    /// </summary>
    /// <param name="intent">The player's input for this tick.</param>
    /// <param name="dt">The fixed tick length in seconds.</param>
    public void SendInput(InputIntent intent, float dt)
    {
        _clientTick++;
        AdvanceRenderClock();
        _renderError *= ErrorDecay;
        if (_renderError.LengthSquared() < 1e-6f) _renderError = Vector3.Zero;

        if (_equipResendTicks > 0 && _loadout != CraftLoadout.None)
        {
            _equipResendTicks--;
            _transport.Send(NetProtocol.WriteEquip(_loadout));
        }

        var command = new InputCommand(_clientTick, intent, _latestServerTick);
        _transport.Send(NetProtocol.WriteInput(in command));
        _pending.Add((_clientTick, intent));

        for (int i = _predictedSmoke.Count - 1; i >= 0; i--)
        {
            var aged = _predictedSmoke[i].Aged(dt);
            if (aged.Alive) _predictedSmoke[i] = aged;
            else _predictedSmoke.RemoveAt(i);
        }

        var before = _predicted;
        _predicted = Advance(_predicted, intent, dt, _clientTick);

        // A distraction that actually went off this tick (its cooldown just started) is
        // shown at once as predicted smoke behind the craft.
        if (intent.DropDistraction && _loadout.Distraction is { } distraction
            && before.DistractionCooldown <= 0f && _predicted.DistractionCooldown > 0f)
        {
            var forward = CraftAbilities.Forward(before.Orientation);
            forward.Y = 0f;
            forward = forward.LengthSquared() > 1e-6f ? Vector3.Normalize(forward) : Vector3.UnitZ;
            var position = before.Position - forward * distraction.SpawnOffset;
            _predictedSmoke.Add(new HazardZone(_nextPredictedSmokeId--, _localId, distraction.Kind, position, distraction.Radius, distraction.SlowFactor, distraction.Lifetime));
        }
    }

    /// <summary>
    /// Drain the transport: apply every fresh snapshot and roster, buffer the remote craft,
    /// and reconcile the local craft against the newest snapshot.
    /// </summary>
    /// <param name="dt">The fixed tick length in seconds, used to re-simulate pending inputs.</param>
    public void ReceiveSnapshots(float dt)
    {
        var snapshots = new List<WorldSnapshot>();
        while (_transport.TryReceive(out var packet))
        {
            if (NetProtocol.TryReadSnapshot(packet, out var snapshot))
            {
                if (snapshot.ServerTick >= _latestServerTick) snapshots.Add(snapshot);
            }
            else if (NetProtocol.TryReadRoster(packet, out var roster))
            {
                _roster = roster;
            }
        }
        if (snapshots.Count == 0) return;

        snapshots.Sort((x, y) => x.ServerTick.CompareTo(y.ServerTick));
        foreach (var snapshot in snapshots)
        {
            foreach (var entrant in snapshot.Entrants)
            {
                _progress[entrant.Id] = entrant.Progress;
                if (entrant.Id != _localId) BufferRemote(entrant.Id, snapshot.ServerTick, entrant.State);
            }
        }

        var newest = snapshots[^1];
        _latestServerTick = newest.ServerTick;
        _phase = newest.Phase;
        _phaseSeconds = newest.PhaseSeconds;
        _escort = newest.Escort;
        _zones = newest.Zones;
        _projectiles = newest.Projectiles;
        _rockfalls = newest.Rockfalls;
        _shots = newest.Shots;
        _perks = newest.Perks;
        _destroyedObstacles = newest.DestroyedObstacles;

        // Predicted smoke is retired once the host echoes our own zone near the same spot.
        if (_predictedSmoke.Count > 0)
            _predictedSmoke.RemoveAll(p =>
            {
                foreach (var zone in newest.Zones)
                    if (zone.OwnerId == _localId && Vector3.Distance(zone.Position, p.Position) < 2f) return true;
                return false;
            });

        foreach (var entrant in newest.Entrants)
        {
            if (entrant.Id == _localId)
            {
                Reconcile(entrant.State, newest.AckInputTick, dt);
                break;
            }
        }
    }

    private void Reconcile(CraftState authoritative, uint ackInputTick, float dt)
    {
        var before = _predicted.Position;
        _pending.RemoveAll(p => p.Tick <= ackInputTick);
        var state = authoritative;
        foreach (var (tick, intent) in _pending)
            state = Advance(state, intent, dt, tick);
        _predicted = state;
        _renderError += before - _predicted.Position;
        if (_renderError.LengthSquared() > MaxRenderError * MaxRenderError) _renderError = Vector3.Zero;
    }

    private void BufferRemote(int id, uint tick, CraftState state)
    {
        if (!_remote.TryGetValue(id, out var samples))
            _remote[id] = samples = new List<(uint Tick, CraftState State)>();
        samples.Add((tick, state));
        if (samples.Count > MaxBufferedSamples) samples.RemoveRange(0, samples.Count - MaxBufferedSamples);
    }

    private void AdvanceRenderClock()
    {
        if (_latestServerTick == 0) return;
        float wanted = (float)_latestServerTick - InterpolationDelayTicks;
        if (_renderTick <= 0f)
        {
            _renderTick = wanted;
            return;
        }
        _renderTick += 1f;
        if (_renderTick < wanted) _renderTick += (wanted - _renderTick) * RenderCatchUp;
        if (_renderTick > _latestServerTick) _renderTick = _latestServerTick;
    }

    /// <summary>
    /// The state to draw for a remote entrant: its buffered samples interpolated at the
    /// render tick, or the nearest end sample when the render tick lies outside them.
    /// </summary>
    public CraftState RemoteState(int entrantId)
    {
        if (!_remote.TryGetValue(entrantId, out var samples) || samples.Count == 0) return default;
        if (samples.Count == 1) return samples[0].State;

        float renderTick = _renderTick > 0f ? _renderTick : (float)_latestServerTick - InterpolationDelayTicks;
        for (int i = samples.Count - 1; i > 0; i--)
        {
            var newer = samples[i];
            var older = samples[i - 1];
            if (older.Tick <= renderTick && renderTick <= newer.Tick)
            {
                float span = newer.Tick - older.Tick;
                float t = span > 0f ? (renderTick - older.Tick) / span : 0f;
                return Lerp(in older.State, in newer.State, t);
            }
        }
        return renderTick <= samples[0].Tick ? samples[0].State : samples[^1].State;
    }

    private List<CraftContact> RivalContacts()
    {
        var contacts = new List<CraftContact>(_remote.Count);
        foreach (var (id, samples) in _remote)
        {
            if (id == _localId || samples.Count == 0) continue;
            var latest = samples[^1].State;
            var (radius, mass) = RivalCombat(id);
            contacts.Add(new CraftContact(id, latest.Position, latest.Velocity, radius, mass));
        }
        return contacts;
    }

    private (float Radius, float Mass) RivalCombat(int id)
    {
        foreach (var entry in _roster.Entries)
            if (entry.Id == id && entry.Mass > 0f)
                return (entry.CollisionRadius > 0f ? entry.CollisionRadius : _collisionRadius, entry.Mass);
        return (_collisionRadius, _mass);
    }

    private CraftState Advance(CraftState s, InputIntent intent, float dt, long worldTick)
    {
        if (_waterWorld != null && _track.Water is { } tide)
            _waterWorld.Level = WorldFields.Tide(tide, worldTick, dt);

        CraftFeatures.ApplyBoostPads(_track, ref s, dt, _boostCapacity);
        CraftFeatures.ApplyPickups(_track, ref s, dt, _boostCapacity, _loadout.Shield?.Capacity ?? 0f);
        CraftAbilities.TickCooldowns(ref s, dt);
        CraftAbilities.TryBeginWeapon(_loadout, ref s, in intent);
        CraftAbilities.TryBeginProjectile(_loadout, ref s, in intent);
        CraftAbilities.TryBeginWeapon2(_loadout, ref s, in intent);
        CraftAbilities.TryBeginProjectile2(_loadout, ref s, in intent);
        CraftAbilities.TryDropHazard(_loadout, ref s, in intent);
        CraftAbilities.TryUsePerk(_loadout, ref s, in intent, _survival);
        if (_survival != null) intent = CraftFeatures.ApplySurvival(_survival, ref s, intent, dt);

        float grabTimer = s.GrabTimer;
        intent = CraftAbilities.ApplyStatus(ref s, in intent, dt, _loadout.Shield?.Capacity ?? 0f, _loadout.Shield?.Recharge ?? 0f);
        var teratorn = _track.Teratorn;
        if (teratorn != null && teratorn.GrabSetbackMeters > 0f)
            CraftFeatures.ApplyTeratornGrabRelease(_track, ref s, _hoverHeight, teratorn.GrabSetbackMeters, grabTimer);

        s = _sim.Step(s, intent, dt);

        CraftFeatures.ApplyHazards(_track, ref s, dt);
        if (_track.TrackHazards.Count > 0)
            CraftFeatures.ApplyTrackHazards(_track, ref s, dt, worldTick, _survival, _damageScale);

        var weather = WeatherTimelineEval.At(_track.Weather, _track.WeatherTimeline, worldTick * (1f / 60f));
        if (weather != null && weather.WaterspoutCount > 0)
            CraftFeatures.ApplyWaterspouts(weather, ref s, dt, worldTick, _survival, _damageScale);

        var quake = _track.Earthquake;
        if (quake != null && quake.Period > 0f)
            CraftFeatures.ApplyEarthquake(quake, ref s, dt, worldTick);

        if (teratorn != null)
        {
            var target = new TeratornTarget(s.Position, s.Velocity, true, 0f, 0, false, TeratornEncounter.InBore(_track, s.Position));
            var targets = new Span<TeratornTarget>(ref target);
            int count = TeratornEncounter.CountFor(teratorn, _roster.Entries.Length);
            if (_teratorns.Length != count) _teratorns = new TeratornState[count];
            for (int i = 0; i < count; i++)
            {
                _teratorns[i] = TeratornEncounter.Evaluate(_track, worldTick, dt, targets, _huntWard, CollectDeterrents(), i, count);
                CraftFeatures.ApplyTeratorn(in _teratorns[i], ref s, dt, _survival, _damageScale);
            }
        }

        if (_track.Waterfalls.Count > 0) CraftFeatures.ApplyWaterfalls(_track, ref s, dt);
        if (_track.TunnelSections.Count > 0) CraftFeatures.ApplyTunnelSection(_track, ref s, dt);
        if (weather != null) CraftFeatures.ApplyWind(weather, ref s, dt, worldTick);

        var water = _track.Water;
        if (water != null)
        {
            CraftFeatures.ApplyWater(water, _field, ref s, dt, worldTick);
            CraftFeatures.ApplyCurrent(water, _field, ref s, dt, worldTick);
        }

        var zones = EffectiveZones();
        if (zones.Count > 0) CraftAbilities.ApplyHazardZones(zones, ref s, dt, _localId);

        if (_survival != null)
        {
            CraftFeatures.ApplyFuelZones(_track, _survival, ref s, dt);
            CraftFeatures.ApplyRepairZones(_track, _survival, ref s, dt);
        }

        if (_track.Obstacles.Count > 0)
            CraftFeatures.ApplyObstacles(_track, _field, _collisionRadius, ref s, _survival, _damageScale, _obstacleGrid, null, _knocksObstacles, _collisionBoxes);
        if (_track.Walls)
            CraftFeatures.ApplyWalls(_track, ref s, dt, _survival, _damageScale, null);
        if (_road != null)
            CraftFeatures.ApplyCeiling(_road.Surfaces, _road.SurfaceGrid, _overheadClearance, ref s);

        if (_craftCollisions && _remote.Count > 0)
        {
            var contacts = RivalContacts();
            if (contacts.Count > 0)
                CraftFeatures.ApplyCraftCollisions(ref s, _localId, _collisionRadius, _mass, contacts, _survival, _damageScale, null, _collisionBoxes);
        }
        if (_craftCollisions) CraftFeatures.ApplySpin(ref s, dt);

        var survival = _track.Survival;
        if (survival != null && survival.WreckDuration > 0f && s.WreckTimer > 0f)
            s.WreckTimer = MathF.Max(0f, s.WreckTimer - dt);
        return s;
    }

    private static CraftState Lerp(in CraftState a, in CraftState b, float f) => new CraftState
    {
        Position = Vector3.Lerp(a.Position, b.Position, f),
        Orientation = Quaternion.Slerp(a.Orientation, b.Orientation, f),
        Velocity = Vector3.Lerp(a.Velocity, b.Velocity, f),
        AngularVelocity = Vector3.Lerp(a.AngularVelocity, b.AngularVelocity, f),
        HoverHeight = b.HoverHeight,
        Grounded = b.Grounded,
        BoostRemaining = float.Lerp(a.BoostRemaining, b.BoostRemaining, f),
        BoostCharge = float.Lerp(a.BoostCharge, b.BoostCharge, f),
        Boosting = b.Boosting,
        GrabTimer = float.Lerp(a.GrabTimer, b.GrabTimer, f),
        ShieldCharge = float.Lerp(a.ShieldCharge, b.ShieldCharge, f),
        PickupCooldown = float.Lerp(a.PickupCooldown, b.PickupCooldown, f),
        Bank = float.Lerp(a.Bank, b.Bank, f),
        Fuel = b.Fuel,
        Integrity = b.Integrity,
        WeaponCooldown = b.WeaponCooldown,
        WeaponAmmo = b.WeaponAmmo,
        WeaponCooldown2 = b.WeaponCooldown2,
        WeaponAmmo2 = b.WeaponAmmo2,
        DistractionCooldown = b.DistractionCooldown,
        DistractionAmmo = b.DistractionAmmo,
        BlindTimer = b.BlindTimer,
        EmpTimer = b.EmpTimer,
        WreckTimer = b.WreckTimer,
    };
}
