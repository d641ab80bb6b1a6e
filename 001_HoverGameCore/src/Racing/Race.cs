/*
 * Runs a headless hover race in fixed steps. Step reads every entrant's pose before anyone moves
 * into one rival snapshot, which drivers, ability hits, blasts, lightning, projectiles and rocks
 * all resolve against. It then lets each driver produce an intent, steps each craft and applies
 * its force fields in list order. After the loop it applies the deferred weapon fires, hazard
 * drops, wreck blasts and projectile launches, then advances rockfalls, volcanoes and obstacle
 * smashes. Lap progress comes from forward crossings of gate planes on a route graph.
 * ContinuousProgress turns the current gate, plus the projection onto successor segments, into one
 * ranking key for standings, rival views, teratorn targets and the HUD. ResetToGrid,
 * Snapshot/Restore and Add/RemoveEntrant keep the per-entrant sims, start states and id counters
 * in step with the entrant list.
 */
namespace HoverGame.Core.Racing;

/// <summary>
/// The pure, deterministic race simulation: every entrant's craft, the race
/// rules, and the tick loop — with no Godot types. The host drives it with
/// physics deltas and handed-in driver intents; dt-parameterized throughout,
/// so headless tests can simulate whole races in microseconds.
///
/// One tick, in order:
///   1. drivers read the current state (and each other's rival views) → intents
///   2. abilities: intents fire weapons and projectiles, drop hazards and use perks
///   3. each craft steps its simulation
///   4. hazard fields apply their forces to not-yet-finished crafts
///   5. progress (lap / checkpoint / finish) is updated
///   6. stuck or off-road crafts respawn
/// </summary>
public sealed class Race
{
    /// <summary>
    /// Height added to a projectile's spawn point in AimProjectileSpawn, so a spawn at Y 3 launches
    /// from Y 3.6 and is aimed from there.
    /// </summary>
    private const float ProjectileSpawnRaise = 0.6f;
    /// <summary>
    /// Added to a rock's radius for craft contact and for the danger circle drivers see; a rock of
    /// radius 2 touches any craft whose centre is within 3.5 in 3D.
    /// </summary>
    private const float RockCraftHalf = 1.5f;
    /// <summary>
    /// Fraction of horizontal velocity removed when a knocking craft smashes an obstacle or clears
    /// a settled boulder: (10, 0, 5) becomes (8, 0, 4), and vertical speed is untouched.
    /// </summary>
    private const float KnockSpeedScrub = 0.2f;
    /// <summary>
    /// Horizontal speed below which CheckRespawn's stuck clock accumulates; 1.49 counts as stalled,
    /// while 1.5 resets the clock.
    /// </summary>
    private const float StuckSpeed = 1.5f;
    /// <summary>
    /// Seconds of accumulated stall before a forced respawn; at a 1/60 s step that is 180
    /// consecutive slow ticks, since any fast tick resets the count.
    /// </summary>
    private const float StuckLimit = 3f;
    /// <summary>
    /// Multiplier on track width for the off-line respawn distance: a width of 10 lets a craft
    /// stray 40 units (1600 squared) from the nearest waypoint, bypass or branch segment.
    /// </summary>
    private const float RespawnWidthFactor = 4f;
    /// <summary>
    /// Padding added on every axis, height included, around the track's point extent to form the
    /// respawn bounds.
    /// </summary>
    private const float MapEdgeMargin = 120f;
    /// <summary>
    /// Overshoot allowed past a successor segment before SkippedNextGate fires: the projection t
    /// must exceed 1.25 on every successor.
    /// </summary>
    private const float GateSkipMargin = 0.25f;

    private readonly HoverGame.Core.Content.TrackData _track;
    /// <summary>
    /// Shared by every hover sim and queried by PlaceOnGround; the constructor also searches it
    /// once for a water world and a layered road world.
    /// </summary>
    private readonly HoverGame.Core.Ports.IPhysicsWorld _world;
    /// <summary>
    /// Terrain heights used by GroundAt for rock settling and obstacle tops, and handed to the
    /// water force functions.
    /// </summary>
    private readonly HoverGame.Core.Simulation.HeightField _field;
    /// <summary>
    /// Found inside the physics world, if present; Step writes the tide level into it each tick
    /// when the track has water.
    /// </summary>
    private readonly HoverGame.Core.Simulation.WaterWorld? _waterWorld;
    // Spatial index over the trackside blockers (boulders/crates/barriers) for the per-craft
    // static-collision scan. Null when the track has none, so the scan is a cheap no-op.
    private readonly HoverGame.Core.Simulation.SpatialGrid? _obstacleGrid;
    // Cell size of the obstacle grid.
    private const float ObstacleGridCell = 20f;
    // The track's road built as collidable surfaces, when the track is tunneled + the world is
    // the layered one; null otherwise, which skips the ceiling query.
    private readonly HoverGame.Core.Simulation.LayeredWorld? _road;
    // Per-entrant hover sims, decorated with the loadout perf bundle.
    private readonly System.Collections.Generic.Dictionary<int, HoverGame.Core.Simulation.HoverCraftSimulation> _sims;

    // Built once from the track: the lap's gate graph.
    private readonly RouteGraph _route;

    // Squared horizontal half-width within which a gate plane crossing counts.
    private readonly float _gateHalfWidthSq;
    // Whether craft-vs-craft contact is resolved.
    private readonly bool _craftCollisions;

    /// <summary>
    /// Each entrant's state as handed in, or as passed to AddEntrant; ResetToGrid uses it as the
    /// grid pose before it refills tanks, ammo and shield.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, HoverGame.Core.Simulation.CraftState> _startStates;
    /// <summary>
    /// Finish places handed out so far; UpdateProgress pre-increments it, so the first finisher
    /// gets place 1.
    /// </summary>
    private int _finishers;

    // Lightning strike box in world XZ: the waypoints' extent padded by the track width.
    private readonly System.Numerics.Vector2 _strikeMin;
    private readonly System.Numerics.Vector2 _strikeMax;

    // The playable volume: the track's geometry plus a margin. Leaving it forces a respawn.
    private readonly System.Numerics.Vector3 _worldMin;
    private readonly System.Numerics.Vector3 _worldMax;
    /// <summary>
    /// Id counters for hazard zones, projectiles and rocks; they only grow during a race, restart
    /// at 0 in ResetToGrid, and Restore sets the zone and projectile counters back.
    /// </summary>
    private int _nextZoneId;
    private int _nextProjectileId;
    private int _nextRockId;

    /// <summary>
    /// Filtered once from the track hazards in track order, so index i lines up with the armed flag
    /// or last-erupted cycle at the same index.
    /// </summary>
    private readonly System.Collections.Generic.IReadOnlyList<HoverGame.Core.Content.TrackHazard> _rockfallHazards;
    private readonly System.Collections.Generic.IReadOnlyList<HoverGame.Core.Content.TrackHazard> _volcanoHazards;
    /// <summary>
    /// One-shot flags: a rockfall spawns its boulders on the first tick a craft comes near, and
    /// never again until ResetToGrid clears the array.
    /// </summary>
    private bool[] _rockfallArmed = System.Array.Empty<bool>();
    /// <summary>
    /// Last cycle number each volcano erupted on; the constructor and ResetToGrid fill it with -1
    /// as the not-yet-erupted marker.
    /// </summary>
    private int[] _volcanoCycle = System.Array.Empty<int>();
    /// <summary>
    /// Downward acceleration for boulders, shared by FallingRock.Advanced and BallisticTo so that
    /// launch velocities land where they were aimed.
    /// </summary>
    private const float RockGravity = 16f;
    /// <summary>
    /// Incremented at the top of Step, so the first simulated tick is tick 1; weather, tides,
    /// hazards, teratorns and the eruption hash all read time from it.
    /// </summary>
    private long _worldTick;
    private HoverGame.Core.Content.WeatherData? _weatherNow;
    /// <summary>
    /// Tick the cached weather belongs to; long.MinValue never equals a real tick, so the first
    /// read of CurrentWeather always evaluates.
    /// </summary>
    private long _weatherNowTick = long.MinValue;

    private readonly System.Collections.Generic.List<RaceEntrant> _entrants;
    private readonly System.Collections.Generic.List<HazardZone> _hazards = new();
    private readonly System.Collections.Generic.List<Projectile> _projectiles = new();
    private readonly System.Collections.Generic.List<FallingRock> _rockfalls = new();
    /// <summary>
    /// Indices into the track's obstacle list that have been smashed; ApplyObstacles receives this
    /// set, and AdvanceObstacles skips these indices.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<int> _destroyedObstacles = new();
    /// <summary>
    /// Counted smashes per obstacle index; a rock needs two to break, any other kind needs one.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, int> _obstacleHits = new();
    /// <summary>
    /// Rocks hit once but not yet broken; an index leaves this set when it moves to the destroyed
    /// set.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<int> _splitObstacles = new();
    /// <summary>
    /// Rebuilt by BuildDangers each tick and handed by reference to every driver context while
    /// non-empty, so drivers must not hold it across ticks.
    /// </summary>
    private readonly System.Collections.Generic.List<HoverGame.Core.AI.HazardDanger> _dangers = new();

    // Per-tick teratorn states, rebuilt at the top of each Step().
    private HoverGame.Core.Simulation.TeratornState[] _teratorns = System.Array.Empty<HoverGame.Core.Simulation.TeratornState>();

    // per-tick outputs the host's visual layer reads after Step().
    private readonly System.Collections.Generic.List<WeaponShot> _shotsThisTick = new();
    private readonly System.Collections.Generic.List<PerkFired> _perksThisTick = new();
    private readonly System.Collections.Generic.List<CraftCollision> _collisionsThisTick = new();
    private readonly System.Collections.Generic.List<WallContact> _wallHitsThisTick = new();

    /// <summary>
    /// Eruption origins and wormhole exits recorded during the current tick; only the next Step
    /// clears them.
    /// </summary>
    private readonly System.Collections.Generic.List<System.Numerics.Vector3> _eruptionsThisTick = new();
    private readonly System.Collections.Generic.List<System.Numerics.Vector3> _wormholeWarpsThisTick = new();

    /// <summary>Where the target appeared to the firer (e.g. rewound for display lag).
    /// False falls back to the target's current pose.</summary>
    public delegate bool RivalPoseLookup(int firerId, int targetId, out System.Numerics.Vector3 pos);

    public long WorldTick => _worldTick;

    /// <summary>
    /// Weather from the track's base weather and timeline at tick/60 seconds, e.g. tick 600 reads
    /// the timeline at 10 s; caching per tick turns the many reads inside one Step into a single
    /// evaluation.
    /// </summary>
    public HoverGame.Core.Content.WeatherData? CurrentWeather
    {
        get
        {
            if (_weatherNowTick != _worldTick)
            {
                _weatherNow = HoverGame.Core.Content.WeatherTimelineEval.At(
                    _track.Weather, _track.WeatherTimeline, _worldTick * (1f / 60f));
                _weatherNowTick = _worldTick;
            }
            return _weatherNow;
        }
    }

    /// <summary>
    /// Allocates a fresh array on every read, with one position per waterspout at the current
    /// tick's time; empty when the weather has none.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<System.Numerics.Vector3> WaterspoutPositions
    {
        get
        {
            var weather = CurrentWeather;
            if (weather is not { WaterspoutCount: > 0 }) return System.Array.Empty<System.Numerics.Vector3>();
            float seconds = _worldTick * (1f / 60f);
            var positions = new System.Numerics.Vector3[weather.WaterspoutCount];
            for (int i = 0; i < weather.WaterspoutCount; i++)
                positions[i] = CraftFeatures.WaterspoutPos(weather, i, seconds);
            return positions;
        }
    }

    /// <summary>
    /// 0 when the track has no earthquake or its period is not positive; otherwise the tremor level
    /// at the current tick, read at a fixed 1/60 s step.
    /// </summary>
    public float EarthquakeTremor01 =>
        _track.Earthquake is { Period: > 0f } quake
            ? CraftFeatures.EarthquakeTremor01(quake, _worldTick, 1f / 60f)
            : 0f;

    public bool EarthquakeChasmsOpen =>
        _track.Earthquake is { Period: > 0f } quake
        && CraftFeatures.EarthquakeChasmOpen(quake, _worldTick, 1f / 60f);

    /// <summary>
    /// A superstorm means any superstorm strength or any waterspout; it feeds the wormhole's
    /// presence test.
    /// </summary>
    private bool IsSuperstorm =>
        CurrentWeather is { } weather && (weather.Superstorm > 0f || weather.WaterspoutCount > 0);

    /// <summary>
    /// Reads the first player entrant's lap; false when there is no wormhole or no player, since
    /// FirstOrDefault then yields null.
    /// </summary>
    public bool WormholePresent =>
        _track.Wormhole is { } wormhole
        && Entrants.FirstOrDefault(e => e.IsPlayer) is { } player
        && wormhole.Present(player.Progress.Lap, _track.Laps, IsSuperstorm);

    public System.Collections.Generic.IReadOnlyList<System.Numerics.Vector3> WormholeWarpsThisTick => _wormholeWarpsThisTick;

    /// <summary>
    /// Tide height at the current tick, for the host; 0 on a track without water.
    /// </summary>
    public float CurrentWaterLevel =>
        _track.Water is { } water
            ? HoverGame.Core.Simulation.WorldFields.Tide(water, _worldTick, 1f / 60f)
            : 0f;

    /// <summary>
    /// These views wrap the live registries, so their contents change with the next Step or reset.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<RaceEntrant> Entrants => _entrants;
    public System.Collections.Generic.IReadOnlyList<HazardZone> Hazards => _hazards;
    public System.Collections.Generic.IReadOnlyList<Projectile> Projectiles => _projectiles;
    public System.Collections.Generic.IReadOnlyList<FallingRock> Rockfalls => _rockfalls;
    public System.Collections.Generic.IReadOnlyCollection<int> DestroyedObstacles => _destroyedObstacles;
    public System.Collections.Generic.IReadOnlyCollection<int> SplitObstacles => _splitObstacles;

    /// <summary>
    /// First teratorn, or a default state when the track has none this tick.
    /// </summary>
    public HoverGame.Core.Simulation.TeratornState Teratorn =>
        _teratorns.Length == 0 ? default : _teratorns[0];

    public System.Collections.Generic.IReadOnlyList<HoverGame.Core.Simulation.TeratornState> Teratorns => _teratorns;
    public System.Collections.Generic.IReadOnlyList<WeaponShot> ShotsThisTick => _shotsThisTick;
    public System.Collections.Generic.IReadOnlyList<CraftCollision> CraftCollisionsThisTick => _collisionsThisTick;
    public System.Collections.Generic.IReadOnlyList<WallContact> WallHitsThisTick => _wallHitsThisTick;
    public System.Collections.Generic.IReadOnlyList<System.Numerics.Vector3> EruptionsThisTick => _eruptionsThisTick;
    public System.Collections.Generic.IReadOnlyList<PerkFired> PerksThisTick => _perksThisTick;

    /// <param name="checkpointRadius">Horizontal half-width a gate plane must be crossed
    ///   within; twice the track width wins when larger.</param>
    /// <param name="craftCollisions">Resolve craft-vs-craft contact; off by default.</param>
    public Race(
        HoverGame.Core.Content.TrackData track,
        HoverGame.Core.Ports.IPhysicsWorld world,
        System.Collections.Generic.IReadOnlyList<RaceEntrant> entrants,
        float checkpointRadius = 12f,
        bool craftCollisions = false)
    {
        _craftCollisions = craftCollisions;
        _track = track;
        _world = world;
        _field = new HoverGame.Core.Simulation.HeightField(track.Terrain);
        // Rockfall and volcano entries are split out once here, and the armed and cycle arrays are
        // sized to match them.
        _rockfallHazards = track.TrackHazards.Count != 0
            ? track.TrackHazards.Where(h => h.Type == HoverGame.Core.Content.TrackHazardType.Rockfall).ToList()
            : System.Array.Empty<HoverGame.Core.Content.TrackHazard>();
        _rockfallArmed = new bool[_rockfallHazards.Count];
        _volcanoHazards = track.TrackHazards.Count != 0
            ? track.TrackHazards.Where(h => h.Type == HoverGame.Core.Content.TrackHazardType.Volcano).ToList()
            : System.Array.Empty<HoverGame.Core.Content.TrackHazard>();
        _volcanoCycle = new int[_volcanoHazards.Count];
        System.Array.Fill(_volcanoCycle, -1);
        // Null when the physics world holds no water world, which skips the tide write in Step.
        _waterWorld = HoverGame.Core.Simulation.WaterWorld.FindIn(world);
        _obstacleGrid = track.Obstacles.Count > 0
            ? HoverGame.Core.Simulation.SpatialGrid.ForObstacles(track.Obstacles, ObstacleGridCell)
            : null;
        _road = track.Tunnels ? HoverGame.Core.Simulation.LayeredWorld.FindIn(world) : null;
        // Gate crossings count within the larger of the two widths: checkpointRadius 12 and track
        // width 10 give a threshold of 20, stored as 400.
        float thr = System.MathF.Max(checkpointRadius, track.Width * 2f);
        _gateHalfWidthSq = thr * thr;
        // Each entrant's progress and every gate query read this one graph.
        _route = RouteGraph.Build(track);
        (_strikeMin, _strikeMax) = ComputeStrikeBounds(track.Waypoints, track.Width);
        (_worldMin, _worldMax) = ComputeWorldBounds(track, MapEdgeMargin);
        // Copies the handed-in sequence, so AddEntrant and RemoveEntrant change only this race's
        // list.
        _entrants = entrants.ToList();
        // Start states are keyed by id; duplicate ids in the handed-in list make ToDictionary
        // throw.
        _startStates = entrants.ToDictionary(e => e.Id, e => e.State);
        _sims = new System.Collections.Generic.Dictionary<int, HoverGame.Core.Simulation.HoverCraftSimulation>(entrants.Count);
        foreach (var e in entrants)
        {
            e.Progress.UseGraph(_route);
            // Tuning is merged with the loadout's performance bundle when the sim is built, which
            // is why SetLoadout rebuilds it.
            _sims[e.Id] = new HoverGame.Core.Simulation.HoverCraftSimulation(e.Tuning.WithPerf(e.Loadout.Perf), world);
            // Resolves EffectiveSurvival against the track's survival rules before the shield
            // capacity is read.
            e.ResolveSurvival(_track.Survival);
            // Shield charges up to full at the race start, on grid and on respawn.
            e.State.ShieldCharge = e.ShieldCapacity;
        }
    }

    // The waypoints' XZ extent padded by the track width; empty without waypoints.
    private static (System.Numerics.Vector2 min, System.Numerics.Vector2 max) ComputeStrikeBounds(
        System.Collections.Generic.IReadOnlyList<System.Numerics.Vector3> waypoints, float width)
    {
        // Without waypoints both corners are zero, so every lightning strike maps to the world
        // origin.
        if (waypoints.Count == 0) return (System.Numerics.Vector2.Zero, System.Numerics.Vector2.Zero);
        var min = new System.Numerics.Vector2(float.MaxValue, float.MaxValue);
        var max = new System.Numerics.Vector2(float.MinValue, float.MinValue);
        foreach (var p in waypoints)
        {
            min = System.Numerics.Vector2.Min(min, new System.Numerics.Vector2(p.X, p.Z));
            max = System.Numerics.Vector2.Max(max, new System.Numerics.Vector2(p.X, p.Z));
        }
        var pad = new System.Numerics.Vector2(width, width);
        // Example: waypoints (0,0,0) and (100,0,50) with width 8 give a box from (-8,-8) to
        // (108,58) in XZ.
        return (min - pad, max + pad);
    }

    // Box around the start, waypoints, checkpoints and bypasses, padded by the margin.
    private static (System.Numerics.Vector3 min, System.Numerics.Vector3 max) ComputeWorldBounds(
        HoverGame.Core.Content.TrackData track, float margin)
    {
        // Corners start at opposite extremes, so the first Add sets both to that point.
        var min = new System.Numerics.Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        var max = new System.Numerics.Vector3(float.MinValue, float.MinValue, float.MinValue);
        void Add(System.Numerics.Vector3 p)
        {
            min = System.Numerics.Vector3.Min(min, p);
            max = System.Numerics.Vector3.Max(max, p);
        }
        Add(track.StartPosition);
        foreach (var p in track.Waypoints) Add(p);
        foreach (var p in track.Checkpoints) Add(p);
        foreach (var corridor in track.Bypasses)
            foreach (var p in corridor) Add(p);
        if (min.X > max.X) min = max = track.StartPosition; // degenerate: keep the box valid
        var pad = new System.Numerics.Vector3(margin, margin, margin);
        // Example: points spanning X 0..500 with margin 120 give X bounds of -120..620; Y is
        // padded the same way, so a craft 120 below the lowest point is out of bounds.
        return (min - pad, max + pad);
    }

    /// <summary>
    /// Inclusive on every face; CheckRespawn respawns a craft whose position falls outside.
    /// </summary>
    private bool InsideWorld(System.Numerics.Vector3 p) =>
        p.X >= _worldMin.X && p.X <= _worldMax.X &&
        p.Y >= _worldMin.Y && p.Y <= _worldMax.Y &&
        p.Z >= _worldMin.Z && p.Z <= _worldMax.Z;

    // find the player entrant (convention: first IsPlayer).
    public RaceEntrant Player => Entrants.First(e => e.IsPlayer);

    /// <summary>The closest unfinished rival to <paramref name="origin"/> in the XZ plane,
    /// excluding the owner. False when there is no candidate.</summary>
    public bool TryHomingLockTarget(int ownerId, System.Numerics.Vector3 origin, out System.Numerics.Vector3 targetPos) =>
        NearestHomingTarget(ownerId, origin, Entrants.Select(e => (e.Id, e.State.Position, e.Progress.Finished)), out targetPos);

    /// <summary>The nearest-live-rival selection as a pure unit over (id, position, finished)
    /// candidates; on a tie the first candidate is kept.</summary>
    public static bool NearestHomingTarget(int ownerId, System.Numerics.Vector3 origin,
        System.Collections.Generic.IEnumerable<(int id, System.Numerics.Vector3 position, bool finished)> field,
        out System.Numerics.Vector3 targetPos)
    {
        // Squared XZ distance decides, so height differences are ignored; strict less-than keeps
        // the first of several equal candidates.
        float best = float.MaxValue;
        targetPos = default;
        bool found = false;
        foreach (var c in field)
        {
            if (c.id == ownerId || c.finished) continue; // self / finished rival
            var delta = c.position - origin; delta.Y = 0f;
            float dist = delta.LengthSquared();
            if (dist < best) { best = dist; targetPos = c.position; found = true; }
        }
        return found;
    }

    /// <summary>
    /// Returns every entrant to its stored start state with full tanks, loadout ammo and full
    /// shield, and clears every transient registry and counter; the world tick and weather cache
    /// stay as they are.
    /// </summary>
    public void ResetToGrid()
    {
        foreach (var e in _entrants)
        {
            var start = _startStates[e.Id];
            CraftFeatures.FillTanks(e.EffectiveSurvival, ref start);
            // -1 marks a slot with no item; a weapon slot takes the weapon's ammo, or else the
            // projectile's.
            start.DistractionAmmo = e.Loadout.Distraction?.Ammo ?? -1;
            start.WeaponAmmo = e.Loadout.Weapon?.Ammo ?? e.Loadout.Projectile?.Ammo ?? -1;
            start.WeaponAmmo2 = e.Loadout.Weapon2?.Ammo ?? e.Loadout.Projectile2?.Ammo ?? -1;
            start.PerkAmmo = e.Loadout.Perk?.Ammo ?? -1;
            // Shield charges up to full at the race start.
            start.ShieldCharge = e.ShieldCapacity;
            e.State = start;
            e.Progress.Reset();
            e.StuckSeconds = 0f;
            e.Respawns = 0;
            e.LastIntent = HoverGame.Core.Simulation.InputIntent.Neutral;
        }
        _finishers = 0;
        _hazards.Clear();
        _nextZoneId = 0;
        _projectiles.Clear();
        _nextProjectileId = 0;
        _rockfalls.Clear();
        _nextRockId = 0;
        _destroyedObstacles.Clear();
        _obstacleHits.Clear();
        _obstacleSmashTick.Clear();
        _splitObstacles.Clear();
        System.Array.Clear(_rockfallArmed);
        System.Array.Fill(_volcanoCycle, -1);
    }

    /// <summary>
    /// Captures entrants, hazard zones, projectiles, world tick, the zone and projectile id
    /// counters and the finisher count; the two registries are copied into new lists, so later
    /// Steps leave the snapshot's lists unchanged.
    /// </summary>
    public RaceSnapshot Snapshot()
    {
        var entrants = new System.Collections.Generic.List<RaceSnapshot.EntrantState>(_entrants.Count);
        foreach (var e in _entrants)
            entrants.Add(new RaceSnapshot.EntrantState(
                e.Id, e.State, e.Progress.Capture(), e.StuckSeconds, e.Respawns, e.LastIntent));
        return new RaceSnapshot(
            entrants,
            new System.Collections.Generic.List<HazardZone>(_hazards),
            new System.Collections.Generic.List<Projectile>(_projectiles),
            _worldTick, _nextZoneId, _nextProjectileId, _finishers);
    }

    public void Restore(RaceSnapshot snapshot)
    {
        // Snapshot entries whose entrant has since left the race are skipped, and entrants absent
        // from the snapshot keep their current state.
        foreach (var es in snapshot.Entrants)
        {
            var e = FindEntrant(es.Id);
            if (e is null) continue;
            e.State = es.State;
            e.Progress.Restore(es.Progress);
            e.StuckSeconds = es.StuckSeconds;
            e.Respawns = es.Respawns;
            e.LastIntent = es.LastIntent;
        }
        // The hazard and projectile registries are replaced wholesale by the snapshot's contents.
        _hazards.Clear();
        _hazards.AddRange(snapshot.Hazards);
        _projectiles.Clear();
        _projectiles.AddRange(snapshot.Projectiles);
        // Moving the tick also moves CurrentWeather's cache check onto the restored tick.
        _worldTick = snapshot.WorldTick;
        _nextZoneId = snapshot.NextZoneId;
        _nextProjectileId = snapshot.NextProjectileId;
        _finishers = snapshot.Finishers;
    }

    public void AddEntrant(RaceEntrant entrant)
    {
        // An id that already has a sim makes the call do nothing; otherwise it mirrors the
        // constructor's per-entrant setup, so a late joiner gets a sim, a start state, resolved
        // survival, a full shield and the shared route.
        if (_sims.ContainsKey(entrant.Id)) return;
        _entrants.Add(entrant);
        _startStates[entrant.Id] = entrant.State;
        _sims[entrant.Id] = new HoverGame.Core.Simulation.HoverCraftSimulation(entrant.Tuning.WithPerf(entrant.Loadout.Perf), _world);
        entrant.ResolveSurvival(_track.Survival);
        entrant.State.ShieldCharge = entrant.ShieldCapacity;
        entrant.Progress.UseGraph(_route);
    }

    public bool RemoveEntrant(int entrantId)
    {
        // Removes the entrant together with its sim and start state; returns false when no entrant
        // has that id.
        int idx = _entrants.FindIndex(e => e.Id == entrantId);
        if (idx < 0) return false;
        _entrants.RemoveAt(idx);
        _sims.Remove(entrantId);
        _startStates.Remove(entrantId);
        return true;
    }

    public void SetLoadout(int entrantId, HoverGame.Core.Content.CraftLoadout loadout)
    {
        var e = FindEntrant(entrantId);
        if (e is null) return;
        // Ammo is refilled only for slots whose item changed, so swapping the perk keeps the
        // current weapon ammo; Equals on the object overload also handles null slots.
        if (!Equals(e.Loadout.Distraction, loadout.Distraction))
            e.State.DistractionAmmo = loadout.Distraction?.Ammo ?? -1;
        if (!Equals(e.Loadout.Weapon, loadout.Weapon) || !Equals(e.Loadout.Projectile, loadout.Projectile))
            e.State.WeaponAmmo = loadout.Weapon?.Ammo ?? loadout.Projectile?.Ammo ?? -1;
        if (!Equals(e.Loadout.Weapon2, loadout.Weapon2) || !Equals(e.Loadout.Projectile2, loadout.Projectile2))
            e.State.WeaponAmmo2 = loadout.Weapon2?.Ammo ?? loadout.Projectile2?.Ammo ?? -1;
        if (!Equals(e.Loadout.Perk, loadout.Perk))
            e.State.PerkAmmo = loadout.Perk?.Ammo ?? -1;
        e.Loadout = loadout;
        // Rebuilt because the performance bundle is merged into the sim at construction.
        _sims[entrantId] = new HoverGame.Core.Simulation.HoverCraftSimulation(e.Tuning.WithPerf(loadout.Perf), _world);
        // Capacities are read before ResolveSurvival replaces EffectiveSurvival; with no previous
        // survival they count as 0.
        var old = e.EffectiveSurvival;
        float oldTankCapacity = old?.FuelCapacity ?? 0f;
        float oldMaxIntegrity = old?.MaxIntegrity ?? 0f;
        e.ResolveSurvival(_track.Survival);
        if (e.EffectiveSurvival is { } current)
        {
            // A mid-race hull upgrade fills only the capacity it added.
            e.State.Fuel = System.Math.Clamp(
                e.State.Fuel + (current.FuelCapacity - oldTankCapacity),
                0f, current.FuelCapacity);
            // Example: fuel 40 with capacity going from 100 to 150 becomes 90, while a downgrade
            // from 150 to 100 turns 120 into 70; integrity follows the same rule, and both are
            // clamped to 0..capacity.
            e.State.Integrity = System.Math.Clamp(
                e.State.Integrity + (current.MaxIntegrity - oldMaxIntegrity),
                0f, current.MaxIntegrity);
        }
    }

    /// <summary>
    /// Also true for an empty field, because All over no entrants is true.
    /// </summary>
    public bool AllFinished => Entrants.All(e => e.Progress.Finished);

    /// <summary>Finishers first (by finish place), then the rest by continuous progress.</summary>
    public System.Collections.Generic.IReadOnlyList<RaceStanding> Standings()
    {
        // Example: if A finished second, B first, and C leads D on progress, the order is B, A, C,
        // D with positions 1 to 4.
        var ordered = Entrants
            .OrderBy(e => e.Progress.Finished ? 0 : 1)
            .ThenBy(e => e.Progress.Finished ? e.Progress.FinishPlace : int.MaxValue)
            .ThenByDescending(ContinuousProgress);
        var standings = new System.Collections.Generic.List<RaceStanding>(Entrants.Count);
        int pos = 1;
        foreach (var e in ordered)
        {
            var s = e.Progress;
            standings.Add(new RaceStanding(pos++, e.Id, e.Name, e.IsPlayer, s.Lap, s.CheckpointsPassed,
                s.ElapsedSeconds, s.Finished, s.FinishPlace));
        }

        return standings;
    }

    public int PlayerPosition()
    {
        // Returns 0 when no entrant is a player; every call rebuilds the full standings.
        foreach (var s in Standings()) if (s.IsPlayer) return s.Position;
        return 0;
    }

    // Cap on the transient rockfall registry.
    private const int MaxRockfalls = 200;

    /// <summary>
    /// Advances the simulation by dt seconds. <paramref name="poseLookup"/>, when given,
    /// supplies each firer's view of its rivals; null uses their current poses.
    /// </summary>
    public void Step(float dt, RivalPoseLookup? poseLookup = null)
    {
        // The tick advances before anything reads it, so all of this tick's time-based effects use
        // the new value.
        _worldTick++;
        // The host-facing event lists are emptied only here, so between Steps they hold exactly
        // one tick's events.
        _shotsThisTick.Clear();
        _perksThisTick.Clear();
        _collisionsThisTick.Clear();
        _wallHitsThisTick.Clear();
        _eruptionsThisTick.Clear();
        _wormholeWarpsThisTick.Clear();
        // Teratorn targets use each craft's pose before anyone moves this tick, plus whether that
        // pose lies inside a bore.
        var targets = new HoverGame.Core.Simulation.TeratornTarget[Entrants.Count];
        for (int i = 0; i < Entrants.Count; i++)
        {
            var e = Entrants[i];
            targets[i] = new HoverGame.Core.Simulation.TeratornTarget(
                e.State.Position, e.State.Velocity, e.IsPlayer, ContinuousProgress(e),
                e.Id, e.IsWard, HoverGame.Core.Simulation.TeratornEncounter.InBore(_track, e.State.Position));
        }
        var deterrents = CollectDeterrents();
        var teratornConfig = _track.Teratorn;
        int need = teratornConfig is null ? 0 : HoverGame.Core.Simulation.TeratornEncounter.CountFor(teratornConfig, Entrants.Count);
        // The state array is reallocated only when the required count changes; every slot is
        // refilled each tick.
        if (_teratorns.Length != need) _teratorns = new HoverGame.Core.Simulation.TeratornState[need];
        for (int i = 0; i < need; i++)
            _teratorns[i] = HoverGame.Core.Simulation.TeratornEncounter.Evaluate(
                _track, _worldTick, dt, targets, deterrents, i, need);
        // The tide is written before any craft steps, so every sim sees this tick's water level.
        if (_waterWorld is not null && _track.Water is { } w1)
            _waterWorld.Level = HoverGame.Core.Simulation.WorldFields.Tide(w1, _worldTick, dt);

        // Everyone reads everyone: the rival views are taken once from the current
        // states and progress, before any craft moves this tick.
        var snapshot = new HoverGame.Core.AI.RivalView[Entrants.Count];
        // The leader value is the highest ContinuousProgress, finished crafts included; player
        // progress stays 0 without a player.
        float leaderProgress = float.MinValue;
        float playerProgress = 0f;
        for (int i = 0; i < Entrants.Count; i++)
        {
            var e = Entrants[i];
            float cp = ContinuousProgress(e);
            snapshot[i] = new HoverGame.Core.AI.RivalView(e.Id, e.State.Position, e.State.Velocity, cp, e.Progress.Finished);
            if (cp > leaderProgress) leaderProgress = cp;
            if (e.IsPlayer) playerProgress = cp;
        }

        // Race positions and dangers are computed once from the pre-move state and shared by every
        // driver this tick.
        var livePositions = LivePositions();
        BuildDangers(dt);
        // These lists stay null until a craft needs one, so a tick without abilities allocates
        // none.
        System.Collections.Generic.List<PendingFire>? pendingFires = null;
        System.Collections.Generic.List<(int ownerId, HazardSpawn spawn)>? pendingHazards = null;
        System.Collections.Generic.List<(int ownerId, System.Numerics.Vector3 pos)>? pendingBlasts = null;
        System.Collections.Generic.List<(int ownerId, ProjectileSpawn spawn)>? pendingProjectiles = null;
        // Entrants are processed in list order; fires, drops, blasts and projectiles
        // are collected here and resolved after the loop against the snapshot.
        foreach (var e in Entrants)
        {
            // Pads and pickups act before cooldowns and driving, so the driver reads a state that
            // already includes them.
            if (!e.Progress.Finished)
                CraftFeatures.ApplyBoostPads(
                    _track, ref e.State, dt, e.Tuning.BoostCapacity);
            if (!e.Progress.Finished)
                CraftFeatures.ApplyPickups(
                    _track, ref e.State, dt, e.Tuning.BoostCapacity, e.ShieldCapacity);
            CraftAbilities.TickCooldowns(ref e.State, dt);

            var context = BuildContext(e, snapshot, livePositions,
                leaderProgress: leaderProgress,
                playerProgress: playerProgress);
            // The raw intent is filtered by the survival rules and then by status effects;
            // finished crafts skip both filters but still drive.
            var intent = e.Driver.Drive(e.State, context, dt);
            if (!e.Progress.Finished
                && e.EffectiveSurvival is { } survivalForIntent)
                intent = CraftFeatures.ApplySurvival(
                    survivalForIntent, ref e.State, intent, dt);
            // Recorded before ApplyStatus runs, so the grab release receives the grab timer as it
            // stood before this tick's status update.
            float grabBeforeStatus = e.State.GrabTimer;
            if (!e.Progress.Finished)
                intent = CraftAbilities.ApplyStatus(
                    ref e.State, intent, dt, e.ShieldCapacity, e.ShieldRecharge);
            if (!e.Progress.Finished && _track.Teratorn is { GrabSetbackMeters: > 0f } setbackTwc)
                CraftFeatures.ApplyTeratornGrabRelease(
                    _track, ref e.State, e.Tuning.HoverHeight,
                    setbackTwc.GrabSetbackMeters, grabBeforeStatus);
            // Stores the filtered intent, which Snapshot and Restore carry.
            e.LastIntent = intent;

            if (!e.Progress.Finished)
            {
                // A fire keeps the firer's pose from before this tick's sim step; its hits are
                // resolved only after every craft has moved.
                if (CraftAbilities.TryBeginWeapon(e.Loadout, ref e.State, intent))
                    (pendingFires ??= new()).Add(new PendingFire(e.Id, e.State.Position, e.State.Orientation, e.Loadout.Weapon!));
                if (CraftAbilities.TryDropHazard(e.Loadout, ref e.State, intent) is { } hazardSpawn)
                    (pendingHazards ??= new()).Add((e.Id, hazardSpawn));
                if (CraftAbilities.TryBeginProjectile(e.Loadout, ref e.State, intent) is { } projectileSpawn)
                    (pendingProjectiles ??= new()).Add((e.Id, projectileSpawn));
                if (CraftAbilities.TryBeginWeapon2(e.Loadout, ref e.State, intent))
                    (pendingFires ??= new()).Add(new PendingFire(e.Id, e.State.Position, e.State.Orientation, e.Loadout.Weapon2!));
                if (CraftAbilities.TryBeginProjectile2(e.Loadout, ref e.State, intent) is { } projectileSpawn2)
                    (pendingProjectiles ??= new()).Add((e.Id, projectileSpawn2));
                // TryUsePerk applies the perk to the craft state; the host only gets an event.
                if (CraftAbilities.TryUsePerk(e.Loadout, ref e.State, intent, e.EffectiveSurvival))
                    _perksThisTick.Add(new PerkFired(e.Id, e.Loadout.Perk!.Kind));
            }

            // UpdateProgress tests gate crossings on the segment from this position to wherever
            // the sim and every force field leave the craft.
            System.Numerics.Vector3 beforePos = e.State.Position;
            // Finished crafts still step, so they keep moving past the line, without forces,
            // abilities or progress.
            e.State = _sims[e.Id].Step(e.State, intent, dt);

            // Track systems act as force fields after the sim step.
            if (!e.Progress.Finished)
                CraftFeatures.ApplyHazards(_track, ref e.State, dt);
            // Damage-dealing fields get DamageTakenScale, which is 0 while the craft is
            // invulnerable.
            if (!e.Progress.Finished && _track.TrackHazards.Count > 0)
                CraftFeatures.ApplyTrackHazards(_track, ref e.State, dt, _worldTick, e.EffectiveSurvival, DamageTakenScale(e));
            if (!e.Progress.Finished && CurrentWeather is { WaterspoutCount: > 0 } wsWeather)
                CraftFeatures.ApplyWaterspouts(wsWeather, ref e.State, dt, _worldTick, e.EffectiveSurvival, DamageTakenScale(e));
            if (!e.Progress.Finished && _track.Earthquake is { Period: > 0f })
                CraftFeatures.ApplyEarthquake(_track.Earthquake, ref e.State, dt, _worldTick);
            // A warp is recorded only when the wormhole is present for this craft's lap and
            // ApplyWormhole reports a teleport; each warped craft adds the exit position once.
            if (!e.Progress.Finished && _track.Wormhole is { } wh
                && wh.Present(e.Progress.Lap, _track.Laps, IsSuperstorm)
                && CraftFeatures.ApplyWormhole(wh, ref e.State))
                _wormholeWarpsThisTick.Add(wh.Exit);
            if (!e.Progress.Finished && _teratorns.Length > 0)
            {
                // A ward's teratorn damage is scaled by the players' body-block factor: damage
                // scale 1 and a factor of 0.5 mean it takes half.
                float taken = DamageTakenScale(e);
                float teratornScale = e.IsWard ? taken * WardBodyBlock(e) : taken;
                for (int t = 0; t < _teratorns.Length; t++)
                    if (_teratorns[t].Active)
                        CraftFeatures.ApplyTeratorn(
                            in _teratorns[t], ref e.State, dt, e.EffectiveSurvival, teratornScale);
            }
            if (!e.Progress.Finished && _track.Waterfalls.Count > 0)
                CraftFeatures.ApplyWaterfalls(_track, ref e.State, dt);
            if (!e.Progress.Finished && _track.TunnelSections.Count > 0)
                CraftFeatures.ApplyTunnelSection(_track, ref e.State, dt);
            if (!e.Progress.Finished)
            {
                if (CurrentWeather is { } weather)
                    CraftFeatures.ApplyWind(weather, ref e.State, dt, _worldTick);
                if (_track.Water is { } w)
                {
                    CraftFeatures.ApplyWater(
                        w, _field, ref e.State, dt, _worldTick);
                    CraftFeatures.ApplyCurrent(
                        w, _field, ref e.State, dt, _worldTick);
                }
                if (_hazards.Count > 0)
                    CraftAbilities.ApplyHazardZones(_hazards, ref e.State, dt, e.Id);
                if (e.EffectiveSurvival is { } survival)
                {
                    CraftFeatures.ApplyFuelZones(_track, survival, ref e.State, dt);
                    CraftFeatures.ApplyRepairZones(_track, survival, ref e.State, dt);
                }

                // Static collision shares the destroyed set, so smashed obstacles stop blocking.
                if (_track.Obstacles.Count > 0)
                    CraftFeatures.ApplyObstacles(_track, _field, e.Tuning.CollisionRadius, ref e.State,
                        e.EffectiveSurvival, DamageTakenScale(e), _obstacleGrid, _destroyedObstacles,
                        CraftFeatures.KnocksObstacles(e.Tuning), e.Tuning.CollisionBoxes);
                if (_track.Walls)
                    CraftFeatures.ApplyWalls(_track, ref e.State, dt, e.EffectiveSurvival, DamageTakenScale(e),
                        _wallHitsThisTick);
                if (_road is not null)
                    CraftFeatures.ApplyCeiling(
                        _road.Surfaces, _road.SurfaceGrid, e.Tuning.OverheadClearance,
                        ref e.State);
            }

            UpdateProgress(e, beforePos, dt);
            // CheckRespawn returns true only on the tick a craft is wrecked; its position is
            // queued as a blast centre for ResolveBlasts after the loop.
            if (!e.Progress.Finished && CheckRespawn(e, dt))
                    (pendingBlasts ??= new()).Add((e.Id, e.State.Position));
        }

        // Craft-vs-craft contact between everyone involved.
        if (_craftCollisions && Entrants.Count > 1)
        {
            // Built once after every craft has moved, so each craft resolves against the others'
            // post-move poses whatever the list order; with a pose lookup, the others are placed
            // where this craft last saw them.
            var present = new CraftContact[Entrants.Count];
            for (int i = 0; i < Entrants.Count; i++)
            {
                var o = Entrants[i];
                present[i] = new CraftContact(o.Id, o.State.Position, o.State.Velocity,
                    o.Tuning.CollisionRadius, o.Tuning.Mass);
            }
            foreach (var e in Entrants)
            {
                if (e.Progress.Finished) continue;
                var contacts = poseLookup is null ? present : RewindContactsFor(e.Id, present, poseLookup);
                CraftFeatures.ApplyCraftCollisions(ref e.State, e.Id, e.Tuning.CollisionRadius,
                    e.Tuning.Mass, contacts, e.EffectiveSurvival, DamageTakenScale(e), _collisionsThisTick,
                    e.Tuning.CollisionBoxes);
                // Spin is applied only in this pass, so with collisions disabled ApplySpin never
                // runs.
                CraftFeatures.ApplySpin(ref e.State, dt);
            }
        }

        // Mines a rival has reached are spent before this tick's new drops are placed.
        ConsumeTriggeredMines();

        // Handed-in ability effects, registered in entrant order.
        if (pendingHazards is not null)
            foreach (var (ownerId, spawn) in pendingHazards)
                _hazards.Add(new HazardZone(_nextZoneId++, ownerId, spawn.Kind, spawn.Position,
                    spawn.Radius, spawn.Strength, spawn.Lifetime));

        // Fires are tested against the pre-move snapshot or the firer's rewound view, but their
        // impulses and damage land on the current post-move state.
        if (pendingFires is not null)
            ResolveFires(pendingFires, snapshot, poseLookup);

        // Wreck blasts use the centres queued in the loop and the bystanders' snapshot positions.
        if (pendingBlasts is not null)
            ResolveBlasts(pendingBlasts, snapshot);
        ResolveLightning(snapshot, dt);
        // Existing projectiles advance before this tick's launches are added, so a new projectile
        // first moves on the next tick.
        AdvanceProjectiles(snapshot, dt);
        if (pendingProjectiles is not null)
            foreach (var (ownerId, spawn) in pendingProjectiles)
            {
                // The spawn aims itself at the nearest live rival; with none it
                // keeps its launch velocity.
                var aimed = AimProjectileSpawn(spawn, ownerId, snapshot);
                _projectiles.Add(new Projectile(_nextProjectileId++, ownerId, aimed.Position,
                    aimed.Velocity, aimed.Radius, aimed.Impulse, aimed.Damage, aimed.Lifetime,
                    aimed.TurnRate, aimed.BlastRadius));
            }

        // Rockfalls arm from live post-move positions, and the boulders spawned by arming and
        // eruptions advance in this same tick.
        ArmRockfalls();
        EruptVolcanoes(dt);
        AdvanceRockfalls(snapshot, dt);
        if (_track.Obstacles.Count > 0)
            AdvanceObstacles(snapshot);
        // Aging runs last, so a zone dropped this tick has already lost one dt of lifetime when
        // the host reads it.
        AgeHazards(dt);
    }

    private void AdvanceProjectiles(HoverGame.Core.AI.RivalView[] snapshot, float dt)
    {
        // Walks backwards so that RemoveAt does not shift entries still to be visited.
        for (int i = _projectiles.Count - 1; i >= 0; i--)
        {
            var projectile = _projectiles[i];
            // Homing runs before the move and turns the projectile toward the nearest live rival
            // by at most TurnRate times dt radians.
            if (projectile.TurnRate > 0f) projectile = SteerProjectile(projectile, snapshot, dt);
            var moved = projectile.Advanced(dt);
            bool spent = !moved.Alive;
            // A blast projectile detonates on expiry or on contact with a live rival and hits
            // everyone in BlastRadius; a direct projectile hits only the first live rival in
            // snapshot order within Radius, and on expiry vanishes with no effect.
            if (moved.BlastRadius > 0f)
            {
                if (spent || AnyRivalContact(moved, snapshot))
                {
                    ResolveProjectileBlast(moved, snapshot);
                    spent = true;
                }
            }
            else if (!spent)
            {
                foreach (var r in snapshot)
                {
                    if (r.Id == moved.OwnerId) continue;
                    var delta = r.Position - moved.Position; delta.Y = 0;
                    // Contact is horizontal only: a rival 0.5 away on XZ but 10 higher still
                    // counts.
                    if (delta.LengthSquared() >= moved.Radius * moved.Radius) continue;
                    var target = FindEntrant(r.Id);
                    if (target is null || target.Progress.Finished) continue;
                    var dir = moved.Velocity; dir.Y = 0;
                    // The push follows the projectile's horizontal travel; a purely vertical
                    // projectile pushes along +Z.
                    dir = dir.LengthSquared() > 1e-6f ? System.Numerics.Vector3.Normalize(dir) : System.Numerics.Vector3.UnitZ;
                    ApplyProjectileHit(target, dir, moved.Impulse, moved.Damage);
                    spent = true;
                    break;
                }
            }
            if (spent) _projectiles.RemoveAt(i);
            else _projectiles[i] = moved;
        }
    }

    private ProjectileSpawn AimProjectileSpawn(ProjectileSpawn sp, int ownerId, HoverGame.Core.AI.RivalView[] snapshot)
    {
        // Launch speed is kept and only the direction changes; a spawn slower than 1e-4 is
        // returned untouched, without even being raised.
        float speed = sp.Velocity.Length();
        if (speed < 1e-4f) return sp;
        var origin = sp.Position + new System.Numerics.Vector3(0f, ProjectileSpawnRaise, 0f);
        float best = float.MaxValue;
        var targetPos = default(System.Numerics.Vector3);
        bool found = false;
        foreach (var r in snapshot)
        {
            if (r.Id == ownerId) continue;
            var target = FindEntrant(r.Id);
            if (target is null || target.Progress.Finished) continue;
            // Distance here is 3D from the raised origin, unlike the horizontal tests the other
            // projectile code uses.
            float dist2 = (r.Position - origin).LengthSquared();
            if (dist2 < best) { best = dist2; targetPos = r.Position; found = true; }
        }
        if (!found) return sp;
        var aim = targetPos - origin;
        // A rival exactly at the origin gives no direction, so only the raised position is
        // applied.
        if (aim.LengthSquared() < 1e-6f) return sp with { Position = origin };
        return sp with { Position = origin, Velocity = System.Numerics.Vector3.Normalize(aim) * speed };
    }

    private Projectile SteerProjectile(Projectile pr, HoverGame.Core.AI.RivalView[] snapshot, float dt)
    {
        var flat = pr.Velocity; flat.Y = 0;
        // Steering works on horizontal speed alone; a projectile with none keeps its velocity.
        float speed = flat.Length();
        if (speed < 1e-4f) return pr;
        float best = float.MaxValue;
        var targetPos = default(System.Numerics.Vector3);
        bool found = false;
        foreach (var r in snapshot)
        {
            if (r.Id == pr.OwnerId) continue;
            var target = FindEntrant(r.Id);
            if (target is null || target.Progress.Finished) continue;
            var delta = r.Position - pr.Position; delta.Y = 0;
            float dist2 = delta.LengthSquared();
            if (dist2 < best) { best = dist2; targetPos = r.Position; found = true; }
        }
        if (!found) return pr;
        var toTarget = targetPos - pr.Position; toTarget.Y = 0;
        if (toTarget.LengthSquared() < 1e-6f) return pr;
        var want = System.Numerics.Vector3.Normalize(toTarget);
        var heading = flat / speed;
        // Angle between the current heading and the target direction; the clamp stops rounding
        // just outside -1..1 from turning Acos into NaN.
        float angle = System.MathF.Acos(System.Math.Clamp(System.Numerics.Vector3.Dot(heading, want), -1f, 1f));
        if (angle <= 1e-5f) return pr;
        // Capped by the remaining angle so the heading cannot overshoot: TurnRate 3 rad/s at dt
        // 1/60 allows 0.05 rad per tick.
        float turn = System.MathF.Min(pr.TurnRate * dt, angle);
        var left = System.Numerics.Vector3.Transform(heading,
            System.Numerics.Quaternion.CreateFromAxisAngle(System.Numerics.Vector3.UnitY, turn));
        var right = System.Numerics.Vector3.Transform(heading,
            System.Numerics.Quaternion.CreateFromAxisAngle(System.Numerics.Vector3.UnitY, -turn));
        // Both rotations by the allowed angle are tried and the one closer to the target is kept,
        // so no turn-sign convention is needed.
        var turned = System.Numerics.Vector3.Dot(left, want) >= System.Numerics.Vector3.Dot(right, want) ? left : right;
        // Velocity is rebuilt from the horizontal heading and speed, so a steered projectile
        // carries no vertical velocity.
        return pr with { Velocity = turned * speed };
    }

    private bool AnyRivalContact(Projectile pr, HoverGame.Core.AI.RivalView[] snapshot)
    {
        // Same horizontal radius test as a direct hit; a rival inside the radius that has finished
        // does not trigger the blast.
        float r2 = pr.Radius * pr.Radius;
        foreach (var r in snapshot)
        {
            if (r.Id == pr.OwnerId) continue;
            var delta = r.Position - pr.Position; delta.Y = 0;
            if (delta.LengthSquared() >= r2) continue;
            var target = FindEntrant(r.Id);
            if (target is not null && !target.Progress.Finished) return true;
        }
        return false;
    }

    private void ResolveProjectileBlast(Projectile pr, HoverGame.Core.AI.RivalView[] snapshot)
    {
        var travel = pr.Velocity; travel.Y = 0;
        travel = travel.LengthSquared() > 1e-6f ? System.Numerics.Vector3.Normalize(travel) : System.Numerics.Vector3.UnitZ;
        // Every live rival within BlastRadius on XZ takes the full impulse and damage with no
        // falloff, pushed outward from the blast centre; one exactly at the centre is pushed along
        // the projectile's travel.
        float radius2 = pr.BlastRadius * pr.BlastRadius;
        foreach (var r in snapshot)
        {
            if (r.Id == pr.OwnerId) continue;
            var delta = r.Position - pr.Position; delta.Y = 0;
            if (delta.LengthSquared() >= radius2) continue;
            var target = FindEntrant(r.Id);
            if (target is null || target.Progress.Finished) continue;
            var dir = delta.LengthSquared() > 1e-6f ? System.Numerics.Vector3.Normalize(delta) : travel;
            ApplyProjectileHit(target, dir, pr.Impulse, pr.Damage);
        }
    }

    private void ApplyProjectileHit(RaceEntrant victim, System.Numerics.Vector3 dir, float impulse, float damage)
    {
        // The impulse always applies, even to an invulnerable craft; damage applies only under
        // survival rules and outside invulnerability, scaled by DamageScale, with whatever
        // AbsorbShield returns taken from integrity and floored at 0.
        victim.State.Velocity += dir * impulse;
        if (damage > 0f && _track.Survival is not null && victim.State.InvulnTimer <= 0f)
        {
            victim.State.Integrity = System.MathF.Max(0f,
                victim.State.Integrity - CraftFeatures.AbsorbShield(ref victim.State, damage * victim.DamageScale));
        }
    }

    /// <summary>
    /// Craft-vs-craft contacts as seen by <paramref name="resolverId"/>: every other craft is
    /// placed where the lookup says that observer last saw it.
    /// </summary>
    private static CraftContact[] RewindContactsFor(
        int resolverId, CraftContact[] present, RivalPoseLookup poseLookup)
    {
        var contacts = new CraftContact[present.Length];
        for (int i = 0; i < present.Length; i++)
        {
            var c = present[i];
            // The resolver's own entry, and any craft the lookup declines, keep their present
            // pose.
            contacts[i] = c.Id != resolverId && poseLookup(resolverId, c.Id, out var rewound)
                ? c with { Position = rewound }
                : c;
        }
        return contacts;
    }

    private HoverGame.Core.AI.DriverContext BuildContext(
        RaceEntrant e, HoverGame.Core.AI.RivalView[] snapshot,
        System.Collections.Generic.IReadOnlyDictionary<int, int> positions,
        float leaderProgress, float playerProgress)
    {
        // Rivals exclude the driver itself, whose own progress is taken from the same snapshot
        // row.
        var rivals = new System.Collections.Generic.List<HoverGame.Core.AI.RivalView>(snapshot.Length - 1);
        float progress = 0f;
        foreach (var v in snapshot)
        {
            if (v.Id == e.Id) { progress = v.Progress; continue; }
            rivals.Add(v);
        }
        // The positions map must hold every entrant id; LivePositions builds it from Standings,
        // which covers every entrant.
        return new HoverGame.Core.AI.DriverContext(rivals, positions[e.Id], Entrants.Count,
            progress, leaderProgress, playerProgress,
            _dangers.Count > 0 ? _dangers : null,
            e.Loadout.Perk?.Kind,
            e.EffectiveSurvival?.MaxIntegrity ?? 0f);
    }

    /// <summary>Rockfall trigger: arms a hazard once any craft is within its trigger
    /// radius and spawns its Count boulders spread across the approach.</summary>
    private void ArmRockfalls()
    {
        var hazards = _rockfallHazards;
        for (int i = 0; i < hazards.Count; i++)
        {
            if (_rockfallArmed[i]) continue;
            var h = hazards[i];
            // The trigger is an XZ distance from the hazard point to any unfinished craft's
            // current position, inclusive at the radius.
            if (!AnyCraftWithinXZ(h.At, h.TriggerRadius)) continue;
            _rockfallArmed[i] = true;
            var dir = h.Spawn - h.At; dir.Y = 0;
            // Boulders line up across the At-to-Spawn direction, since (-z, 0, x) is that
            // direction turned a quarter turn about Y; a zero horizontal offset falls back to the
            // X axis.
            var axis = dir.LengthSquared() > 1e-4f
                ? System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(-dir.Z, 0f, dir.X))
                : System.Numerics.Vector3.UnitX;
            int span = System.Math.Max(1, h.Count);
            for (int k = 0; k < span; k++)
            {
                // Example: Count 3 and Spread 12 give t of -0.5, 0 and 0.5, so boulders at -6, 0
                // and +6 from Spawn; a Count of 1, or 0 raised to 1, puts one boulder at Spawn.
                float t = span == 1 ? 0f : (float)k / (span - 1) - 0.5f;
                var at = h.Spawn + axis * (t * h.Spread);
                // Boulders start at rest and unsettled, and each receives the hazard's
                // TelegraphLead.
                _rockfalls.Add(new FallingRock(_nextRockId++, at, System.Numerics.Vector3.Zero,
                    h.BoulderRadius, h.TelegraphLead, false, h.Damage, h.Impulse));
            }
        }
    }

    /// <summary>On each new period cycle a volcano erupts a seeded shower of boulders
    /// that arc onto the track as falling-rock registry entries.</summary>
    private void EruptVolcanoes(float dt)
    {
        var hazards = _volcanoHazards;
        for (int i = 0; i < hazards.Count; i++)
        {
            var h = hazards[i];
            // A volcano with no period, or one outside its active window, does nothing this tick.
            if (h.Period <= 0f || !h.ActiveAt(_worldTick, dt)) continue;
            // Cycle index from elapsed time: tick 600 at dt 1/60 is 10 s, which with phase 0 and
            // period 4 is cycle 2; an eruption happens on the first active tick of each new cycle.
            int cycle = (int)System.MathF.Floor((_worldTick * dt + h.PhaseOffset) / h.Period);
            if (cycle == _volcanoCycle[i]) continue;
            _volcanoCycle[i] = cycle;

            _eruptionsThisTick.Add(h.Spawn);

            // A missing or non-positive arc time falls back to 2.5 s.
            float arc = h.ArcSeconds > 0f ? h.ArcSeconds : 2.5f;
            // Every random value below is seeded from the cycle and hazard index, so the same tick
            // always yields the same shower.
            long key = (long)cycle * 1000003L + i;
            // Boulder count: Count 3 adds 0 to 3 for 3..6 in total, because the hash stays below
            // 1; Count 0 gives exactly 1.
            int count = System.Math.Max(1, h.Count + (int)(Hash01(key, 7) * (h.Count + 1)));
            for (int k = 0; k < count; k++)
            {
                long sub = key * 1009 + k;
                float a = Hash01(sub, 0), p = Hash01(sub, 1), q = Hash01(sub, 2), r = Hash01(sub, 3);
                float angle = a * System.MathF.PI * 2f;
                // The square root of a uniform value spreads impacts evenly over the disc's area
                // instead of crowding the centre.
                float radRnd = h.Spread * System.MathF.Sqrt(p);
                // The impact point keeps At's height, because the offset has Y of 0.
                var impactXZ = h.At + new System.Numerics.Vector3(
                    System.MathF.Cos(angle), 0f, System.MathF.Sin(angle)) * radRnd;
                // Flight time is 0.8 to 2.0 times the arc time, and boulder radius 0.5 to 1.6
                // times the hazard's.
                float flight = arc * (0.8f + q * 1.2f);
                float boulder = h.BoulderRadius * (0.5f + r * 1.1f);
                var velocity = BallisticTo(h.Spawn, impactXZ, flight);
                _rockfalls.Add(new FallingRock(_nextRockId++, h.Spawn, velocity, boulder,
                    h.TelegraphLead, false, h.Damage, h.Impulse));
            }
        }
        // Step calls ArmRockfalls first, so this cap covers boulders from both arming and
        // eruptions.
        CapRockfalls();
    }

    /// <summary>Drop oldest settled boulders once the transient registry exceeds the cap.
    /// Telegraphing and falling rocks are never dropped here.</summary>
    private void CapRockfalls()
    {
        int i = 0;
        // Scans from the front, where the oldest rocks sit because rocks are appended, and stops
        // once the count is back at the cap; with too few settled rocks the registry can stay
        // above 200.
        while (_rockfalls.Count > MaxRockfalls && i < _rockfalls.Count)
        {
            if (_rockfalls[i].Settled) _rockfalls.RemoveAt(i);
            else i++;
        }
    }

    /// <summary>Deterministic SplitMix64-style hash of (key,salt) → [0,1).</summary>
    private static float Hash01(long key, int salt)
    {
        unchecked
        {
            // Key and salt are mixed into 64 bits, and unchecked lets the multiplications wrap
            // instead of throwing.
            ulong h = (ulong)(key * 1099511628211L) + (uint)salt;
            h = h * 0x9E3779B97F4A7C15ul + 0x9E3779B97F4A7C15ul;
            h = (h ^ (h >> 30)) * 0xBF58476D1CE4E5B9ul;
            h = (h ^ (h >> 27)) * 0x94D049BB133111EBul;
            h ^= h >> 31;
            // The top 24 bits scaled by 2^-24, so results run from 0 up to just below 1.
            return (h >> 40) * (1f / 16777216f);
        }
    }

    /// <summary>Ballistic initial velocity from <paramref name="from"/> to <paramref name="to"/>
    /// under rock gravity over <paramref name="seconds"/>.</summary>
    private static System.Numerics.Vector3 BallisticTo(
        System.Numerics.Vector3 from, System.Numerics.Vector3 to, float seconds)
    {
        // Solves y(t) = y0 + vy·t - g·t²/2 for vy; horizontal speed is distance over time.
        // Example: a drop of 10 over 2 s with gravity 16 gives vy = -5 + 16 = 11.
        float vy = (to.Y - from.Y) / seconds + 0.5f * RockGravity * seconds;
        return new System.Numerics.Vector3((to.X - from.X) / seconds, vy, (to.Z - from.Z) / seconds);
    }

    private void AdvanceRockfalls(HoverGame.Core.AI.RivalView[] snapshot, float dt)
    {
        // Walks backwards so that removing a cleared boulder does not skip entries.
        for (int i = _rockfalls.Count - 1; i >= 0; i--)
        {
            var r = _rockfalls[i].Advanced(dt, RockGravity);
            if (r.Falling)
            {
                // in-flight boulder; impact on first craft contact or ground.
                int hitId = FirstCraftWithin(snapshot, r.Position, r.Radius + RockCraftHalf, vertical: true);
                var target = hitId >= 0 ? FindEntrant(hitId) : null;
                if (target is not null && target.Progress is { Finished: false })
                {
                    var dir = target.State.Position - r.Position; dir.Y = 0;
                    dir = dir.LengthSquared() > 1e-6f ? System.Numerics.Vector3.Normalize(dir) : System.Numerics.Vector3.UnitZ;
                    ApplyProjectileHit(target, dir, r.Impulse, r.Damage);
                    // The rock settles no lower than the craft it hit: at ground plus radius or at
                    // the craft's height, whichever is higher.
                    r = SettleAt(r, System.MathF.Max(GroundAt(r.Position) + r.Radius, target.State.Position.Y));
                }
                else if (r.Position.Y - r.Radius <= GroundAt(r.Position))
                {
                    r = SettleOnGround(r);
                }
            }
            else if (r.Settled)
            {
                int hitId = FirstCraftWithin(snapshot, r.Position, r.Radius + RockCraftHalf, vertical: true);
                var target = hitId >= 0 ? FindEntrant(hitId) : null;
                if (target is not null && target.Progress is { Finished: false })
                {
                    // A craft that knocks obstacles clears a settled boulder at the
                    // cost of part of its horizontal speed.
                    if (CraftFeatures.KnocksObstacles(target.Tuning))
                    {
                        var travel = target.State.Velocity; travel.Y = 0;
                        target.State.Velocity -= travel * KnockSpeedScrub;
                        // continue skips the write-back below, because this entry is gone.
                        _rockfalls.RemoveAt(i);
                        continue;
                    }
                    // Any other craft gets half the rock's impulse pushing it away, without
                    // damage; a craft exactly at the rock's centre is not pushed.
                    var dir = target.State.Position - r.Position; dir.Y = 0;
                    if (dir.LengthSquared() > 1e-6f)
                        ApplyProjectileHit(target, System.Numerics.Vector3.Normalize(dir), r.Impulse * 0.5f, 0f);
                }
            }
            // Rocks that are neither falling nor settled are only advanced in time here.
            _rockfalls[i] = r;
        }
    }

    /// <summary>Live teratorn-deterrent zones, as this tick's deterrents.</summary>
    private HoverGame.Core.Simulation.DeterrentZone[] CollectDeterrents()
    {
        // Two passes, count and then fill, size the array exactly; with no live deterrent the
        // shared empty array is returned.
        int count = 0;
        foreach (var h in _hazards)
            if (h.Kind == HazardKind.TeratornDeterrent && h.Alive) count++;
        if (count == 0) return System.Array.Empty<HoverGame.Core.Simulation.DeterrentZone>();
        var result = new HoverGame.Core.Simulation.DeterrentZone[count];
        int k = 0;
        foreach (var h in _hazards)
            if (h.Kind == HazardKind.TeratornDeterrent && h.Alive)
                result[k++] = new HoverGame.Core.Simulation.DeterrentZone(h.Position, h.Radius);
        return result;
    }

    /// <summary>A craft that knocks obstacles and meets one below its top hits it: a rock
    /// splits on the first hit and breaks on the second, anything else breaks at once.</summary>
    /// <remarks>
    /// Each obstacle takes at most one hit per <see cref="ObstacleReSmashTicks"/>, so a
    /// craft lingering against it counts as one bump.
    /// </remarks>
    private const long ObstacleReSmashTicks = 40; // ~2/3 s at 60 Hz, one bump per visit

    private readonly System.Collections.Generic.Dictionary<int, long> _obstacleSmashTick = new();

    private void AdvanceObstacles(HoverGame.Core.AI.RivalView[] snapshot)
    {
        var obstacles = _track.Obstacles;
        for (int i = 0; i < obstacles.Count; i++)
        {
            if (_destroyedObstacles.Contains(i)) continue;
            var o = obstacles[i];
            // Crafts at or above the obstacle's top, ground plus height, pass over it.
            float deckY = GroundAt(o.Position) + o.Height;
            foreach (var r in snapshot)
            {
                if (r.Position.Y >= deckY) continue;
                var target = FindEntrant(r.Id);
                if (target is not { Progress: { Finished: false } }) continue;
                if (!CraftFeatures.KnocksObstacles(target.Tuning)) continue;
                var dir = r.Position - o.Position; dir.Y = 0;
                float reach = o.Radius + target.Tuning.CollisionRadius;
                if (dir.LengthSquared() >= reach * reach) continue;
                // Inside the re-smash window, the first qualifying craft ends the scan for this
                // obstacle, so no craft scores a hit.
                if (_obstacleSmashTick.TryGetValue(i, out long smashed)
                    && _worldTick - smashed < ObstacleReSmashTicks) break;
                _obstacleSmashTick[i] = _worldTick;
                int hits = (_obstacleHits.TryGetValue(i, out int prior) ? prior : 0) + 1;
                _obstacleHits[i] = hits;
                // Example: a rock's first hit puts it in the split set and its second destroys it;
                // any other kind is destroyed on the first hit.
                int hitsToBreak = o.Kind == "rock" ? 2 : 1;
                if (hits >= hitsToBreak)
                {
                    _destroyedObstacles.Add(i);
                    _splitObstacles.Remove(i);
                }
                else _splitObstacles.Add(i);
                var travel = target.State.Velocity; travel.Y = 0;
                target.State.Velocity -= travel * KnockSpeedScrub;
                // At most one craft smashes a given obstacle per tick.
                break;
            }
        }
    }

    private bool AnyCraftWithinXZ(System.Numerics.Vector3 p, float radius)
    {
        // Reads live post-move positions rather than the snapshot, and skips finished crafts.
        float r2 = radius * radius;
        foreach (var e in Entrants)
        {
            if (e.Progress.Finished) continue;
            var d = e.State.Position - p; d.Y = 0;
            if (d.LengthSquared() <= r2) return true;
        }
        return false;
    }

    private static int FirstCraftWithin(
        HoverGame.Core.AI.RivalView[] snapshot, System.Numerics.Vector3 p, float radius, bool vertical)
    {
        // Returns the first id in snapshot order within reach, or -1; finished crafts are
        // included, so callers filter them.
        float r2 = radius * radius;
        foreach (var v in snapshot)
        {
            var d = v.Position - p;
            if (!vertical) d.Y = 0;
            if (d.LengthSquared() <= r2) return v.Id;
        }
        return -1;
    }

    /// <summary>
    /// Samples only the terrain height field, not the physics world that PlaceOnGround queries.
    /// </summary>
    private float GroundAt(System.Numerics.Vector3 p) => _field.Height(p.X, p.Z);

    private FallingRock SettleOnGround(FallingRock rock) => SettleAt(rock, GroundAt(rock.Position) + rock.Radius);

    /// <summary>
    /// Pins the rock at the given height with zero velocity and marks it settled.
    /// </summary>
    private static FallingRock SettleAt(FallingRock rock, float y) => rock with
    {
        Position = rock.Position with { Y = y },
        Velocity = System.Numerics.Vector3.Zero,
        Settled = true,
    };

    private void ResolveBlasts(System.Collections.Generic.List<(int ownerId, System.Numerics.Vector3 pos)> blasts,
        HoverGame.Core.AI.RivalView[] snapshot)
    {
        var survival = _track.Survival;
        // Without survival rules or a blast radius, wrecks push and damage nobody.
        if (survival is null || survival.BlastRadius <= 0f) return;
        float radius2 = survival.BlastRadius * survival.BlastRadius;
        foreach (var b in blasts)
        {
            foreach (var r in snapshot)
            {
                if (r.Id == b.ownerId) continue;
                var delta = r.Position - b.pos; delta.Y = 0;
                float dist2 = delta.LengthSquared();
                if (dist2 >= radius2) continue;
                var target = FindEntrant(r.Id);
                if (target is not { Progress: { Finished: false } }) continue;
                float dist = System.MathF.Sqrt(dist2);
                // Linear falloff: radius 10 and distance 4 give 0.6 of the impulse and damage,
                // falling to 0 at the edge.
                float falloff = 1f - dist / survival.BlastRadius;
                // Points from the wreck to the bystander; a bystander on top of it is pushed along
                // +X.
                var dir = dist > 1e-4f ? delta / dist : System.Numerics.Vector3.UnitX;
                target.State.Velocity += dir * (survival.BlastImpulse * falloff);
                if (survival.BlastDamage > 0f)
                    target.State.Integrity = System.MathF.Max(0f, target.State.Integrity
                        - CraftFeatures.AbsorbShield(ref target.State, survival.BlastDamage * falloff * target.DamageScale));
            }
        }
    }

    /// <summary>The strike point is a pure function of the world tick, mapped into the
    /// strike box; every unfinished craft within reach takes falloff damage.</summary>
    private void ResolveLightning(HoverGame.Core.AI.RivalView[] snapshot, float dt)
    {
        var weather = CurrentWeather;
        if (weather is not { LightningDamage: > 0f, LightningRadius: > 0f }) return;
        if (_track.Survival is null) return;
        var (striking, xz) = HoverGame.Core.Simulation.WorldFields.StrikePoint01(weather, _worldTick, dt);
        if (!striking) return;
        // Maps the 0..1 strike coordinates into the strike box: box (-8,-8)..(108,58) with xz
        // (0.5, 0.25) gives a centre at X 50, Z 8.5.
        var p01 = _strikeMin + (_strikeMax - _strikeMin) * xz;
        var center = new System.Numerics.Vector3(p01.X, 0f, p01.Y);
        float radius = weather.LightningRadius;
        float r2 = radius * radius;
        foreach (var r in snapshot)
        {
            // Only horizontal distance counts; the strike gives no impulse, only falloff damage
            // after shield absorption.
            var delta = r.Position - center; delta.Y = 0;
            float dist2 = delta.LengthSquared();
            if (dist2 >= r2) continue;
            var target = FindEntrant(r.Id);
            if (target is not { Progress: { Finished: false } }) continue;
            float dist = System.MathF.Sqrt(dist2);
            float falloff = 1f - dist / radius;
            target.State.Integrity = System.MathF.Max(0f, target.State.Integrity
                - CraftFeatures.AbsorbShield(ref target.State, weather.LightningDamage * falloff * target.DamageScale));
        }
    }

    /// <summary>Current strike center (for the host's VFX layer to place
    /// the bolt). Null when sky is clear or weather lacks lightning fields.</summary>
    public System.Numerics.Vector3? LightningStrikeCenter(float dt)
    {
        var weather = CurrentWeather;
        // Gated only on LightningPeriod, so it can report a strike centre even for weather whose
        // strikes deal no damage.
        if (weather is not { LightningPeriod: > 0f }) return null;
        var (striking, xz) = HoverGame.Core.Simulation.WorldFields.StrikePoint01(weather, _worldTick, dt);
        if (!striking) return null;
        var p01 = _strikeMin + (_strikeMax - _strikeMin) * xz;
        return new System.Numerics.Vector3(p01.X, 0f, p01.Y);
    }

    private void ResolveFires(System.Collections.Generic.List<PendingFire> fires,
        HoverGame.Core.AI.RivalView[] snapshot, RivalPoseLookup? poseLookup)
    {
        // Candidate and hit buffers are cleared and reused for each fire instead of being
        // allocated per shot.
        var candidates = new System.Collections.Generic.List<(int Id, System.Numerics.Vector3 Position)>(snapshot.Length);
        var hits = new System.Collections.Generic.List<WeaponHit>();
        // Each shot reads the rivals as the firer saw them.
        foreach (var f in fires)
        {
            candidates.Clear();
            foreach (var r in snapshot)
            {
                // Candidates include finished rivals; they are filtered out when hits are applied
                // below.
                if (r.Id == f.FirerId) continue;
                var pos = poseLookup is not null && poseLookup(f.FirerId, r.Id, out var rewound)
                    ? rewound
                    : r.Position;
                candidates.Add((r.Id, pos));
            }

            hits.Clear();
            CraftAbilities.ResolveWeaponHits(f.Pos, f.Orientation, f.Weapon, candidates, hits);

            // Forward is local +Z rotated by the firer's orientation and flattened; a straight-up
            // aim falls back to +Z.
            var fireDir = System.Numerics.Vector3.Transform(System.Numerics.Vector3.UnitZ, f.Orientation);
            fireDir.Y = 0;
            fireDir = fireDir.LengthSquared() > 1e-6f ? System.Numerics.Vector3.Normalize(fireDir) : System.Numerics.Vector3.UnitZ;

            bool struck = false;
            var strikePos = default(System.Numerics.Vector3);
            float nearestDist2 = float.MaxValue;
            foreach (var hit in hits)
            {
                var target = FindEntrant(hit.VictimId);
                if (target is null || target.Progress.Finished) continue;
                target.State.Velocity += hit.Impulse;
                // The shield absorbs damage before integrity takes it.
                if (hit.Damage > 0f && _track.Survival is not null && target.State.InvulnTimer <= 0f)
                {
                    target.State.Integrity = System.MathF.Max(0f,
                        target.State.Integrity - CraftFeatures.AbsorbShield(ref target.State, hit.Damage * target.DamageScale));
                }
                // The reported strike point is the nearest victim's current position, which can
                // differ from the pose its hit was tested against.
                var victimPos = target.State.Position;
                float d2 = (victimPos - f.Pos).LengthSquared();
                if (d2 < nearestDist2) { nearestDist2 = d2; strikePos = victimPos; struck = true; }
            }
            // One shot event is added per fire, whether or not anything was hit.
            _shotsThisTick.Add(new WeaponShot(f.Pos, fireDir, f.Weapon.Range, f.FirerId, struck, strikePos));
        }
    }

    private RaceEntrant? FindEntrant(int id)
    {
        // Linear search; returns null for ids no longer in the race.
        foreach (var e in Entrants) if (e.Id == id) return e;
        return null;
    }

    /// <summary>Marks a mine spent once a rival reaches it; the zone is
    /// updated in place rather than the list rebuilt.</summary>
    private void ConsumeTriggeredMines()
    {
        int i = 0;
        while (i < _hazards.Count)
        {
            var h = _hazards[i];
            // Only live mines are checked; any unfinished craft other than the owner that is
            // within the horizontal radius at its post-move position spends the mine.
            if (h.Kind != HazardKind.Mine || !h.Alive) { i++; continue; }
            foreach (var e in Entrants)
            {
                if (e.Id == h.OwnerId || e.Progress.Finished) continue;
                if (!CraftFeatures.WithinHorizontal(e.State.Position, h.Position, h.Radius)) continue;
                // Remaining is zeroed in place; AgeHazards at the end of Step removes zones that
                // are no longer Alive.
                _hazards[i] = h with { Remaining = 0f };
                break;
            }
            i++;
        }
    }

    private void AgeHazards(float dt)
    {
        if (_hazards.Count == 0) return;
        // Walks backwards so that removals do not skip entries.
        for (int i = _hazards.Count - 1; i >= 0; i--)
        {
            var aged = _hazards[i].Aged(dt);
            if (aged.Alive) _hazards[i] = aged;
            else _hazards.RemoveAt(i);
        }
    }

    private void BuildDangers(float dt)
    {
        // Rebuilt from scratch each tick before drivers run; track hazard types not named in the
        // switch add nothing.
        _dangers.Clear();
        var hazards = _track.TrackHazards;
        for (int i = 0; i < hazards.Count; i++)
        {
            var h = hazards[i];
            switch (h.Type)
            {
                case HoverGame.Core.Content.TrackHazardType.IcePatch:
                    _dangers.Add(new HoverGame.Core.AI.HazardDanger(h.At, h.Radius, 0.5f));
                    break;
                case HoverGame.Core.Content.TrackHazardType.Geyser:
                case HoverGame.Core.Content.TrackHazardType.Crumble:
                    if (h.ActiveAt(_worldTick, dt) || h.TelegraphingAt(_worldTick, dt))
                        _dangers.Add(new HoverGame.Core.AI.HazardDanger(h.At, h.Radius, 1f));
                    break;
                case HoverGame.Core.Content.TrackHazardType.CrossJet:
                    if (h.ActiveAt(_worldTick, dt) || h.TelegraphingAt(_worldTick, dt))
                        _dangers.Add(new HoverGame.Core.AI.HazardDanger(h.At, h.Radius, 0.8f));
                    break;
                case HoverGame.Core.Content.TrackHazardType.LavaZone:
                    _dangers.Add(new HoverGame.Core.AI.HazardDanger(h.At, h.Radius, 0.8f));
                    break;
                case HoverGame.Core.Content.TrackHazardType.Magnet:
                    _dangers.Add(new HoverGame.Core.AI.HazardDanger(h.At, h.Radius, 0.8f));
                    break;
            }
        }

        if (CurrentWeather is { WaterspoutCount: > 0 } weather)
        {
            // Waterspouts are placed at tick times dt seconds.
            float dangerSeconds = _worldTick * dt;
            for (int i = 0; i < weather.WaterspoutCount; i++)
                _dangers.Add(new HoverGame.Core.AI.HazardDanger(
                    CraftFeatures.WaterspoutPos(weather, i, dangerSeconds),
                    weather.WaterspoutRadius, 0.8f));
        }
        // without this the AI kept routing into chasms
        if (_track.Earthquake is { Period: > 0f } qd && qd.Chasms.Count > 0
            && (CraftFeatures.EarthquakeChasmOpen(qd, _worldTick, dt)
                || CraftFeatures.EarthquakeTremor01(qd, _worldTick, dt) > 0f))
            foreach (var c in qd.Chasms)
                _dangers.Add(new HoverGame.Core.AI.HazardDanger(c.At, c.Radius, 1f));
        // Telegraphing and falling boulders read as dangers too.
        for (int i = 0; i < _rockfalls.Count; i++)
        {
            var rock = _rockfalls[i];
            if (rock.Telegraphing || rock.Falling)
                _dangers.Add(new HoverGame.Core.AI.HazardDanger(
                    rock.Position, rock.Radius + RockCraftHalf, 1f));
        }
        // Active teratorn attacks: a live swoop is a hard danger, a live sweep a soft one.
        for (int i = 0; i < _teratorns.Length; i++)
        {
            var tw = _teratorns[i];
            if (!tw.Active) continue;
            if (tw.Swoop.Live)
                _dangers.Add(new HoverGame.Core.AI.HazardDanger(
                    tw.Swoop.Center, tw.Swoop.Radius, 1f));
            if (tw.Sweep.Live)
                _dangers.Add(new HoverGame.Core.AI.HazardDanger(
                    tw.Sweep.Center, tw.Sweep.Radius, 0.4f));
        }
    }

    private System.Collections.Generic.Dictionary<int, int> LivePositions()
    {
        // Maps entrant id to its 1-based standing from the pre-move state, with one full sort per
        // tick.
        var result = new System.Collections.Generic.Dictionary<int, int>(Entrants.Count);
        foreach (var s in Standings()) result[s.EntrantId] = s.Position;
        return result;
    }

    /// <summary>
    /// 0 while invulnerable, otherwise the entrant's DamageScale.
    /// </summary>
    private static float DamageTakenScale(RaceEntrant e) => e.State.InvulnTimer > 0f ? 0f : e.DamageScale;

    private float WardBodyBlock(RaceEntrant ward)
    {
        // Smallest body-block factor over all player entrants; 1 when there is none, leaving the
        // damage unscaled.
        float factor = 1f;
        foreach (var e in Entrants)
            if (e.IsPlayer)
                factor = System.MathF.Min(factor, EscortRules.BodyBlockFactor(e.State.Position, ward.State.Position));
        return factor;
    }

    private void PrevGatePos(int currentGate, int lap, out System.Numerics.Vector3 prev)
    {
        // Start of the segment the craft is on: the last gate passed; on a later lap before any
        // gate, the final main gate; on the first lap, the start position.
        if (currentGate >= 0) prev = _route.Position(currentGate);
        else if (lap > 0) prev = _route.Position(_route.MainGateCount - 1);
        else prev = _track.StartPosition;
    }

    /// <summary>Continuous ranking key: laps times stages per lap, plus the current gate's
    /// progress advanced by the best projection onto any successor segment.</summary>
    private float ContinuousProgress(RaceEntrant e)
    {
        // Without route nodes every craft ranks 0.
        if (_route.NodeCount == 0) return 0f;
        var progress = e.Progress;
        int currentGate = progress.CurrentGate;
        float baseFrac = _route.ContProgressAt(currentGate);
        PrevGatePos(currentGate, progress.Lap, out var prev);
        var delta = e.State.Position - prev; delta.Y = 0;
        float best = baseFrac;
        foreach (int node in _route.Successors(currentGate))
        {
            var seg = _route.Position(node) - prev; seg.Y = 0;
            float segLen2 = seg.LengthSquared();
            if (segLen2 < 1e-6f) continue;
            // Projection of the craft onto the segment from the previous gate to this successor,
            // clamped to 0..1.
            float t = System.Math.Clamp(System.Numerics.Vector3.Dot(delta, seg) / segLen2, 0f, 1f);
            float frac = baseFrac + t * (_route.ContProgressAt(node) - baseFrac);
            if (frac > best) best = frac;
        }
        // Example: lap 2, 10 stages per lap, current gate at 3 and a successor at 4, craft halfway
        // along, gives best 3.5 and a result of 23.5; at a branch the best successor wins.
        return progress.Lap * _route.StagesPerLap + best;
    }

    /// <summary>The race's route graph, for hosts that need to reason about its shape.</summary>
    public RouteGraph Route => _route;

    /// <summary>Normalized race progress for the HUD, continuous across
    /// laps via ContinuousProgress.</summary>
    public float Progress01(RaceEntrant e)
    {
        // Laps times stages, at least 1 so the division always has a divisor; 23.5 on a 3-lap,
        // 10-stage track gives about 0.78.
        int total = System.Math.Max(1, _track.Laps * _route.StagesPerLap);
        return System.Math.Clamp(ContinuousProgress(e) / total, 0f, 1f);
    }

    private bool CheckRespawn(RaceEntrant e, float dt)
    {
        // A grabbed craft is held; its stuck clock does not run.
        if (e.State.GrabTimer > 0f)
        {
            e.StuckSeconds = 0f;
            return false;
        }
        // A survival wreck's recovery outranks the stuck watchdog: count it down
        // while disabled, then restart from the last completed checkpoint.
        var survival = _track.Survival;
        if (survival is { WreckDuration: > 0f })
        {
            if (e.State.WreckTimer > 0f)
            {
                // While the wreck timer runs, the method returns false every tick, so the stuck
                // checks below never run on a wreck.
                e.State.WreckTimer = System.MathF.Max(0f, e.State.WreckTimer - dt);
                if (e.State.WreckTimer <= 0f)
                {
                    // When the timer runs out, the craft restarts at its respawn pose with
                    // refilled tanks, counted as a respawn.
                    e.State = RespawnPose(e);
                    e.StuckSeconds = 0f;
                    e.Respawns++;
                }
                return false;
            }
            if (e.State.Integrity <= 0f)
            {
                // Arming the timer sends the next call into the countdown branch; this return is
                // the only path that queues a blast.
                e.State.WreckTimer = survival.WreckDuration;
                return true; // wrecked right now: let the blast reach bystanders
            }
        }

        // Respawn when stalled too long, too far from the racing line, past the
        // next gate, or outside the world bounds. A craft out of fuel counts as stalled.
        var flatVelocity = e.State.Velocity; flatVelocity.Y = 0;
        // Powerless needs survival rules, an empty tank and a hull that is still intact.
        bool powerless = e.EffectiveSurvival is not null && e.State.Fuel <= 0f
            && e.State.Integrity > 0f;
        // Any tick that is neither powerless nor slower than StuckSpeed resets the clock to 0.
        e.StuckSeconds = powerless || flatVelocity.Length() < StuckSpeed
            ? e.StuckSeconds + dt : 0f;

        float maxOffLineSq = _track.Width * RespawnWidthFactor;
        maxOffLineSq *= maxOffLineSq;
        bool tooLong = e.StuckSeconds >= StuckLimit;
        bool offTrack = DistanceToRacingLineSq(e.State.Position) > maxOffLineSq;
        bool skippedGate = SkippedNextGate(e);
        bool outOfBounds = !InsideWorld(e.State.Position); // past the map edge
        if (!tooLong && !offTrack && !skippedGate && !outOfBounds) return false;

        // Forced respawns return false, so only wrecks produce blasts.
        e.State = RespawnPose(e);
        e.StuckSeconds = 0f;
        e.Respawns++;
        return false;
    }

    private HoverGame.Core.Simulation.CraftState RespawnPose(RaceEntrant e)
    {
        var progress = e.Progress;
        int current = progress.CurrentGate;
        // Respawn gate: the current gate; on a later lap before any gate, the final main gate;
        // otherwise -1, meaning the start.
        int gateIdx = current >= 0 ? current
            : progress.Lap > 0 ? _route.MainGateCount - 1 : -1;
        System.Numerics.Vector3 pos;
        float yaw;
        if (_route.NodeCount == 0 || gateIdx < 0)
        {
            pos = _track.StartPosition;
            // At the start, the craft faces the first waypoint, or +Z when there are no waypoints.
            yaw = YawToward(_track.StartPosition, _track.Waypoints.Count > 0
                ? _track.Waypoints[0] : _track.StartPosition + System.Numerics.Vector3.UnitZ);
        }
        else
        {
            pos = _route.Position(gateIdx);
            // Faces the first successor of the current gate, or +Z when there is none.
            var successors = _route.Successors(current);
            var toward = successors.Count > 0 ? _route.Position(successors[0]) : pos + System.Numerics.Vector3.UnitZ;
            yaw = YawToward(pos, toward);
        }

        // A fresh at-rest state at hover height above the ground, with tanks refilled and full
        // shield, while ammo counts carry over from the previous state.
        var state = HoverGame.Core.Simulation.CraftState.AtRest(PlaceOnGround(pos, e.Tuning.HoverHeight), yaw);
        CraftFeatures.FillTanks(e.EffectiveSurvival, ref state);
        state.DistractionAmmo = e.State.DistractionAmmo;
        state.WeaponAmmo = e.State.WeaponAmmo;
        state.WeaponAmmo2 = e.State.WeaponAmmo2;
        state.PerkAmmo = e.State.PerkAmmo;
        state.ShieldCharge = e.ShieldCapacity;
        return state;
    }

    private System.Numerics.Vector3 PlaceOnGround(System.Numerics.Vector3 pos, float hoverHeight)
    {
        // Tracks that need no ground sample keep the gate's own height.
        if (!HoverGame.Core.Simulation.WorldQuery.NeedsGroundSample(_track)) return pos;
        float ground = HoverGame.Core.Simulation.WorldQuery.GroundHeight(_world, pos.X, pos.Z, pos.Y);
        return new System.Numerics.Vector3(pos.X, ground + hoverHeight, pos.Z);
    }

    /// <summary>
    /// True when the craft has gone past the end of every successor segment by more
    /// than the skip margin.
    /// </summary>
    private bool SkippedNextGate(RaceEntrant e)
    {
        if (e.Progress.Finished || _route.NodeCount == 0) return false;
        int current = e.Progress.CurrentGate;
        var successors = _route.Successors(current);
        if (successors.Count == 0) return false;
        PrevGatePos(current, e.Progress.Lap, out var prev);
        var delta = e.State.Position - prev; delta.Y = 0;
        foreach (int node in successors)
        {
            var toward = _route.Position(node) - prev; toward.Y = 0;
            float lengthSq = toward.LengthSquared();
            // A zero-length successor segment disables the check for this craft.
            if (lengthSq < 1e-6f) return false;
            float t = System.Numerics.Vector3.Dot(delta, toward) / lengthSq;
            // Example: with a successor 20 away, the craft counts as past it only beyond 25 along
            // that direction, and it must be past every successor.
            if (t <= 1f + GateSkipMargin) return false;
        }
        return true;
    }

    private float DistanceToRacingLineSq(System.Numerics.Vector3 p)
    {
        var waypoints = _track.Waypoints;
        // With fewer than two waypoints there are no segments and 0 is returned, so the off-track
        // test never fires.
        if (waypoints.Count < 2) return 0f;
        float nearest = float.MaxValue;
        // A looped track adds the closing segment from the last waypoint back to the first.
        int count = _track.Loop ? waypoints.Count : waypoints.Count - 1;
        for (int i = 0; i < count; i++)
        {
            var a = waypoints[i];
            var b = waypoints[(i + 1) % waypoints.Count];
            nearest = System.MathF.Min(nearest, PointSegmentDistanceSq(p, a, b));
        }
        foreach (var corridor in _track.Bypasses)
        {
            for (int i = 0; i + 1 < corridor.Count; i++)
                nearest = System.MathF.Min(nearest,
                    PointSegmentDistanceSq(p, corridor[i], corridor[i + 1]));
        }
        // Branch corridors count as on-route.
        foreach (var branch in _route.Branches)
            nearest = System.MathF.Min(nearest, TrackBranches.CorridorDistanceSq(p, branch.Corridor));
        return nearest;
    }

    private static float PointSegmentDistanceSq(
        System.Numerics.Vector3 p, System.Numerics.Vector3 a, System.Numerics.Vector3 b)
    {
        // Flattened to XZ. Example: p at (5, 5) and segment (0,0)-(10,0) give t 0.5, closest point
        // (5,0) and squared distance 25; a zero-length segment measures to a.
        a.Y = b.Y = p.Y = 0f;
        var segment = b - a;
        float length2 = segment.LengthSquared();
        float t = length2 > 1e-6f
            ? System.Math.Clamp(System.Numerics.Vector3.Dot(p - a, segment) / length2, 0f, 1f)
            : 0f;
        var closest = a + segment * t;
        return (p - closest).LengthSquared();
    }

    private static float YawToward(System.Numerics.Vector3 from, System.Numerics.Vector3 to)
    {
        var delta = to - from; delta.Y = 0;
        // Atan2(x, z) makes yaw 0 face +Z, and facing +X gives π/2; squared offsets under 1e-4
        // yield 0.
        return delta.LengthSquared() < 1e-4f ? 0f : System.MathF.Atan2(delta.X, delta.Z);
    }

    private void UpdateProgress(RaceEntrant e, System.Numerics.Vector3 prevPos, float dt)
    {
        if (!e.Progress.Finished && _route.NodeCount > 0)
        {
            // Before any gate is passed, gate 0 also accepts a crossing
            // along the opening direction.
            bool backwardsOpening = e.Progress.CheckpointsPassed == 0;
            foreach (var node in _route.Successors(e.Progress.CurrentGate))
            {
                // Successors of the current gate are tested in order; the first crossed forward
                // and accepted by OnLineOf is taken, and the rest are ignored this tick.
                if (CrossedNode(prevPos, e.State.Position, node, backwardsOpening)
                    && _route.OnLineOf(e.Progress.CurrentGate, node, e.State.Position))
                {
                    // CrossGate returns true when this crossing finishes the race, which claims
                    // the next finish place.
                    if (e.Progress.CrossGate(node))
                        e.Progress.SetFinishPlace(++_finishers);
                    break;
                }
            }
        }
        // The progress clock ticks for every entrant, finished or not.
        e.Progress.Tick(dt);
    }

    /// <summary>One route node's passage test: a forward crossing of any of its
    /// accepted planes, or, for the first gate, of the opening direction.</summary>
    private bool CrossedNode(System.Numerics.Vector3 prevPos, System.Numerics.Vector3 nowPos,
        int node, bool firstGate)
    {
        var gate = _route.Position(node);
        // A forward crossing of any one accepted plane of the node is enough.
        foreach (var normal in _route.AcceptedNormals(node))
            if (CrossedPlaneForward(prevPos, nowPos, gate, normal)) return true;
        if (firstGate && node == 0
            && CrossedPlaneForward(prevPos, nowPos, gate, _route.FirstGateNormal)) return true;
        return false;
    }

    private bool CrossedPlaneForward(System.Numerics.Vector3 prevPos, System.Numerics.Vector3 nowPos,
        System.Numerics.Vector3 gate, System.Numerics.Vector3 normal)
    {
        // Signed offsets of the previous and current positions along the normal, measured in XZ.
        var a = prevPos - gate; a.Y = 0;
        var b = nowPos - gate; b.Y = 0;
        float sa = System.Numerics.Vector3.Dot(a, normal);
        float sb = System.Numerics.Vector3.Dot(b, normal);
        if (sa > 0 || sb <= 0) return false; // not a forward crossing
        // hit position = b - sb * normal (b minus its plane offset)
        var hit = b - sb * normal;
        // Example: normal +X, gate at the origin, previous (-1, 3), now (0.5, 4) in XZ give sa -1,
        // sb 0.5 and hit (0, 4); 16 is within a squared half-width of 400, so it counts. Starting
        // exactly on the plane counts, ending on it does not.
        return hit.LengthSquared() <= _gateHalfWidthSq;
    }

    /// <summary>
    /// Firer id, pose at fire time and weapon, queued during the entrant loop and resolved by
    /// ResolveFires after every craft has moved.
    /// </summary>
    private readonly record struct PendingFire(
        int FirerId,
        System.Numerics.Vector3 Pos,
        System.Numerics.Quaternion Orientation,
        HoverGame.Core.Content.WeaponEffect Weapon);
}
