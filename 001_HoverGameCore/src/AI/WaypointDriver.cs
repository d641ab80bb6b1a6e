using System.Numerics;
using HoverGame.Core.Content;
using HoverGame.Core.Ports;
using HoverGame.Core.Racing;
using HoverGame.Core.Simulation;

namespace HoverGame.Core.AI;

/// <summary>
/// Drives a craft around a track by pure-pursuit: a target is placed a <c>LookAhead</c> ahead on
/// the track line (advancing across segment boundaries), throttle from the heading error blended
/// with the profile's pace, and boost on a clear straight or when approaching a leap gap.
/// </summary>
public sealed class WaypointDriver : IDriver
{
    // A swappable local so a short-cutting rival can take a forking line without disturbing the
    // shared track definition — see ConsiderForkRoute.
    private IReadOnlyList<Vector3> _waypoints;
    private readonly bool _loop;
    private readonly DriverProfile _profile;
    private readonly float _trackWidth;
    private readonly bool _enableRecovery;
    private readonly IReadOnlyList<ObstacleData> _obstacles;
    private readonly IReadOnlyList<TrackFeature> _fuelZones;
    private readonly bool _roadIsCollider;    // ribbon case: constrain steering to the road
    private readonly bool _hasWalls;          // stadium case: constrain steering to the road between walls
    private readonly float _fuelCapacity;
    private readonly float _craftRadius;
    private readonly HeightField _field;
    private readonly IReadOnlyList<Triangle> _deck; // the ribbon overhead-clearance surface ([] off a tunnel track)
    private readonly IReadOnlyList<(Vector3 From, Vector3 To)> _leapLegs; // the leap gaps
    private const float LookAheadSeconds = 0.2f;
    private const float MaxLookAhead = 16f;
    // A ribbon road needs a short carrot and a small lateral bias: the lookahead arc otherwise rounds
    // the bends. The bias is capped as a fraction of the track width so it can never steer the craft
    // past the edge.
    private const float RibbonMaxLookAhead = 9f;
    private const float RibbonLateralFactor = 0.28f;

    // Self-recovery: a craft that has come nearly to rest facing away from the line backs off to
    // recover it.
    private const float RecoverySpeed = 4f;        // below this, the craft counts as stuck
    private const float RecoveryAlign = -0.15f;    // facing this far off the line also counts
    private const float RecoveryReverse = 0.6f;    // reverse throttle when recovering

    // Obstacle avoidance: when an obstacle lies ahead squarely within the craft's path, the chosen
    // lateral offset is overridden to steer to whichever side opens a gap — unless the existing
    // lateral already pulls further the same way.
    private const float ObstacleScanRange = 36f;      // how far ahead an obstacle counts (m)
    private const float ObstacleClearMargin = 3.5f;   // extra buffer around the obstacle (m)

    // Fuel economics (Survival only — FuelCapacity == 0 elsewhere): nurse a depleted tank by lifting
    // off, and diverge for a fuel pad when low. Conserve below one fraction; detour below the other.
    private const float FuelConserveFraction = 0.35f;
    private const float FuelDetourFraction = 0.2f;
    private const float FuelConserveThrottle = 0.7f;

    // Tunnel run limit: an up probe at and ahead of the craft reports a deck close above it; within
    // TunnelScanClearance the driver eases throttle and drops boost until the overhead opens up.
    private const float TunnelScanClearance = 4.5f;
    private const float TunnelScanAhead = 11f;     // second probe origin ahead of the craft
    private const float TunnelEaseThrottle = 0.55f;

    // Corner anticipation: a fixed lookahead is blind to the road until the carrot reaches a bend.
    // Instead we measure how straight the road ahead is by aiming a longer, speed-scaled target
    // up-track and reading its cosine to the current heading: 1 dead ahead, 0 once it is ±90° off.
    private const float CornerScanDistance = 32f;   // the shortest scan distance
    private const float CornerScanSeconds = 1.1f;   // ~seconds of travel ahead to scan at speed
    private const float CornerBrakeAlign = 0.55f;   // road way off heading -> brake
    private const float CornerClearAlign = 0.9f;    // road near-straight ahead -> safe to open boost

    // Predictive rival avoidance: a craft ahead roughly in its path gets dodged before contact.
    // The profile's Aggression (0..1) scales how wide the dodge is; 0 disables it.
    private const float AvoidRange = 26f;            // how far ahead a rival counts (m)
    private const float AvoidCorridor = 7f;          // considered in roughly our path this far each side
    private const float BargeAhead = 6f;             // along-track window for an adjacent craft
    private const float BargeMinSide = 1.6f;         // a craft must sit at least this far to the side...
    private const float BargeMaxSide = 5.5f;         // ...and no farther, to count as an adjacent barge
    private const float BargeMagnitude = 0.5f;       // steer bias at a full Barge

    // Ability use: only a close rival dead ahead or dead astern is worth the charge.
    private const float AbilityFireRange = 15f;      // only a close, directly-ahead rival is worth the charge
    private const float AbilityFireAhead = 0.8f;     // rival within ~37° of dead ahead
    private const float AbilityDropRange = 13f;      // and only a close one behind
    private const float AbilityDropBehind = -0.6f;   // rival within ~53° of dead astern
    private readonly BotPerkTuning _perkTuning;   // race difficulty, scaled again by _profile.PerkSkill when the driver is built

    // Rubber-band difficulty: scale throttle by the gap to the player. Each rival carries its own
    // RubberBand rate; ahead of the player the pace is shed faster than it is gained when behind.
    private const float RubberBandRange = 1.5f;         // gap normalised to ±this many lead-lengths…
    private const float RubberBandBoostGap = 0.6f;      // …boost allowed once even this far behind
    private const float RubberBandEaseFactor = 2.5f;    // how fast the pace is shed when ahead

    // Forked-track navigation: runtime branches from TrackData.Branches, each with this bot's
    // disposition toward it, considered in road order as the craft nears each fork.
    private readonly List<RuntimeBranch>? _runtimeBranches;     // the track's top-level forks, in road order
    private int _nextBranch;                                    // the next not-yet-passed fork
    // Nested forks: a child branch whose junctions lie on its parent branch's line, keyed by the
    // parent's id. Only reachable by taking the parent first — spliced in by SpliceNestedChildren.
    private readonly Dictionary<string, List<RuntimeBranch>>? _nestedByParent;
    private const float ForkDecisionRange = 28f;                // decide when a fork is within this of the craft
    private const float HazardRouteMargin = 4f;                 // extra width the hazard check adds around a line
    private const float LeapLegFactor = 2.2f;                   // a leg this many times the median is a gap
    private const float LeapMinLength = 60f;                    // ...and at least this long
    private const float LeapApproachRange = 45f;                // a gap start within this of the craft counts as "before it"
    private const float LeapSpanMargin = 25f;                   // slack for the craft already being inside the gap
    private const float BlindSwayRate = 7f;                     // blinded: steer sway frequency (rad/s)
    private const float BlindSwayAmplitude = 0.85f;             // and how hard it pulls (normalised steer)
    private const float BlindSteerRetention = 0.35f;            // the driver keeps this of its own steering
    private const float BlindThrottle = 0.6f;                   // and eases off while blinded

    /// <summary>One fork, pre-resolved: its branch feature, its two junctions, the line a bot takes to
    /// follow it, the host-line stretch it bypasses, and this bot's lifelong disposition toward it.</summary>
    private readonly record struct RuntimeBranch(
        BranchData Branch,
        Vector3 Fork,
        Vector3 Rejoin,
        IReadOnlyList<Vector3> Corridor,
        IReadOnlyList<Vector3> BypassedMain,
        bool Disposed);

    /// <param name="profile">Personality dials. If null, <see cref="DriverProfile.Pro"/> is used.</param>
    /// <param name="enableRecovery">Whether a stuck craft reverses back toward the line.</param>
    /// <param name="lineOverride">The line to follow in place of <c>track.Waypoints</c>; ignored
    /// unless it has at least two points. When given, forks are not considered.</param>
    /// <param name="branches">The track's authored forks (<c>TrackData.Branches</c>), weighed only
    /// when <paramref name="botCount"/> &gt; 0.</param>
    /// <param name="botIndex">Which rival this bot is, for dealing its lifelong disposition
    /// (<see cref="RouteChoice.Disposed"/>).</param>
    /// <param name="botCount">How many bots the dispositions are dealt among — 0 never takes a fork.</param>
    /// <param name="perkTuning">The race's tunables for bot perks. Null keeps
    /// <see cref="BotPerkTuning.Default"/>.</param>
    public WaypointDriver(
        TrackData track,
        DriverProfile? profile = null,
        bool enableRecovery = true,
        float craftRadius = 1.8f,
        IReadOnlyList<Vector3>? lineOverride = null,
        IReadOnlyList<BranchData>? branches = null,
        int botIndex = 0,
        int botCount = 0,
        BotPerkTuning? perkTuning = null)
    {
        _waypoints = lineOverride is { Count: >= 2 } ? lineOverride : track.Waypoints;
        if (lineOverride is not { Count: >= 2 } && branches is { Count: > 0 } && botCount > 0)
            (_runtimeBranches, _nestedByParent) = BuildRuntimeBranches(track.Waypoints, branches, botIndex, botCount);
        _loop = track.Loop;
        _profile = profile ?? DriverProfile.Pro;
        _perkTuning = (perkTuning ?? BotPerkTuning.Default).ScaledBy(_profile.PerkSkill);
        _trackWidth = track.Width;
        _enableRecovery = enableRecovery;
        _obstacles = track.Obstacles;
        _fuelZones = track.FuelZones;
        _roadIsCollider = track.RoadIsCollider;
        _hasWalls = track.Walls;
        _fuelCapacity = track.Survival?.FuelCapacity ?? 0f;
        _craftRadius = craftRadius;
        _field = new HeightField(track.Terrain);
        // The tunnel-clearance probe surface — built once here rather than per step in
        // OverheadClearance. Off a tunnel track it is empty, which skips the probe.
        _deck = track.Tunnels
            ? RoadRibbon.Surface(track.Waypoints, track.Width, track.Loop)
            : Array.Empty<Triangle>();
        _leapLegs = ComputeLeapLegs(track.Waypoints, track.Loop);
    }

    /// <summary>Splits the track's authored forks ONCE into their runtime descriptors and deals this
    /// bot's lifelong <see cref="RouteChoice.Disposed"/> toward each. A fork with fewer than two
    /// points is dropped.</summary>
    private static (List<RuntimeBranch>, Dictionary<string, List<RuntimeBranch>>) BuildRuntimeBranches(
        IReadOnlyList<Vector3> main, IReadOnlyList<BranchData> branches, int botIndex, int botCount)
    {
        var byId = new Dictionary<string, BranchData>(StringComparer.Ordinal);
        foreach (var branch in branches) byId[branch.Id] = branch;
        var global = new List<RuntimeBranch>();
        var nested = new Dictionary<string, List<RuntimeBranch>>(StringComparer.Ordinal);
        foreach (var branch in branches)
        {
            if (branch.Waypoints.Count < 2) continue;
            var host = main; // a parentless fork junctions the main line; a nested one, its parent branch's
            if (!string.IsNullOrEmpty(branch.ParentBranch)
                && byId.TryGetValue(branch.ParentBranch, out var parent) && parent.Waypoints.Count >= 2)
                host = parent.Waypoints;
            var runtime = new RuntimeBranch(branch, branch.Waypoints[0], branch.Waypoints[^1], branch.Waypoints,
                TrackBranches.BypassedMain(host, branch),
                RouteChoice.Disposed(botIndex, botCount, branch.BotShare));
            if (string.IsNullOrEmpty(branch.ParentBranch)) global.Add(runtime);
            else
            {
                if (!nested.TryGetValue(branch.ParentBranch, out var children)) nested[branch.ParentBranch] = children = new List<RuntimeBranch>();
                children.Add(runtime);
            }
        }
        return (global, nested);
    }

    /// <summary>Re-evaluates <paramref name="parentId"/>'s nested children the instant the parent is
    /// taken — hazards on the child's line and on the stretch it bypasses, and the child's own
    /// <see cref="RouteChoice.TakeBranch"/> — and splices each winner into the line, recursively for
    /// deeper nesting. Inert when the track has no nesting.</summary>
    private void SpliceNestedChildren(string parentId, in DriverContext ctx)
    {
        if (_nestedByParent is null || !_nestedByParent.TryGetValue(parentId, out var children)) return;
        foreach (var child in children)
        {
            var childHazard = RouteChoice.HazardOnLine(ctx.ActiveDangers, child.Corridor, _craftRadius + HazardRouteMargin);
            var mainHazard = RouteChoice.HazardOnLine(ctx.ActiveDangers, child.BypassedMain, _craftRadius + HazardRouteMargin);
            if (RouteChoice.TakeBranch(child.Disposed, in ctx, childHazard, mainHazard))
            {
                _waypoints = TrackBranches.SpliceLine(_waypoints, child.Branch);
                SpliceNestedChildren(child.Branch.Id, in ctx);
            }
        }
    }

    /// <summary>As the craft nears a not-yet-passed fork, decides ONCE whether to take it — weighing
    /// hazards on the fork line and on the main stretch it bypasses (<see cref="RouteChoice.HazardOnLine"/>)
    /// with this bot's disposition (<see cref="RouteChoice.TakeBranch"/>) — and on taking splices the
    /// fork's line into <see cref="_waypoints"/> permanently via <see cref="TrackBranches.SpliceLine"/>.
    /// A fork whose rejoin is already closer than its junction has been passed and is skipped.</summary>
    private void ConsiderForkRoute(Vector3 pos, in DriverContext ctx)
    {
        while (_nextBranch < _runtimeBranches!.Count)
        {
            var branch = _runtimeBranches[_nextBranch];
            var forkD = HorizontalDistanceSq(pos, branch.Fork);
            var rejoinCloser = HorizontalDistanceSq(pos, branch.Rejoin) < forkD;
            if (!rejoinCloser && forkD > ForkDecisionRange * ForkDecisionRange) return; // the next fork is still ahead
            if (!rejoinCloser) // else: the junction has passed to this craft's rear — skip it below
            {
                var forkHazard = RouteChoice.HazardOnLine(ctx.ActiveDangers, branch.Corridor, _craftRadius + HazardRouteMargin);
                var mainHazard = RouteChoice.HazardOnLine(ctx.ActiveDangers, branch.BypassedMain, _craftRadius + HazardRouteMargin);
                if (RouteChoice.TakeBranch(branch.Disposed, in ctx, forkHazard, mainHazard))
                {
                    _waypoints = TrackBranches.SpliceLine(_waypoints, branch.Branch);
                    SpliceNestedChildren(branch.Branch.Id, in ctx);
                }
            }
            _nextBranch++;
        }
    }

    /// <summary>Squared planar distance (y zeroed).</summary>
    private static float HorizontalDistanceSq(Vector3 a, Vector3 b)
    {
        a.Y = b.Y = 0f;
        return (a - b).LengthSquared();
    }

    public InputIntent Drive(in CraftState self, in DriverContext ctx, float dt)
    {
        if (_waypoints.Count == 0) return InputIntent.Neutral;

        // Take any fork this bot is disposed to, as the craft nears it.
        if (_runtimeBranches is not null) ConsiderForkRoute(self.Position, in ctx);

        // Shared frame: speed and the craft's planar forward, its planar right, and where the target
        // sits. The lateral bias below is applied through the right axis.
        var speed = self.Velocity.Length();
        var fwdRaw = Vector3.Transform(Vector3.UnitZ, self.Orientation);
        fwdRaw.Y = 0f;
        if (fwdRaw.LengthSquared() < 1e-6f) return InputIntent.Neutral;
        var fwd = Vector3.Normalize(fwdRaw);
        var right = new Vector3(fwd.Z, 0f, -fwd.X);

        var fuelFrac = _fuelCapacity > 0f ? Math.Clamp(self.Fuel / _fuelCapacity, 0f, 1f) : 1f;

        // Lookahead grows with speed, capped shorter on a ribbon road so the carrot does not round
        // the bends.
        var lookAheadCap = _roadIsCollider ? RibbonMaxLookAhead : MaxLookAhead;
        var lookAhead = MathF.Min(_profile.LookAhead + speed * LookAheadSeconds, lookAheadCap);
        var target = PurePursuitTarget(self.Position, lookAhead);

        var lateral = RivalAvoidanceLateral(self.Position, fwd, right, ctx.Rivals);

        // Adjacent-barge: a craft sitting roughly beside us is shouldered toward its side.
        lateral += BargeLateral(self.Position, fwd, right, ctx.Rivals);

        // If an obstacle is ahead in our path, steer to open the gap well before we reach it.
        if (_obstacles.Count > 0)
            lateral = ComposeObstacleAvoidance(in self, fwd, right, lateral);

        // Hazard swerve: an active danger ahead is dodged in proportion to how much it should be avoided.
        if (ctx.ActiveDangers.Count > 0)
            lateral = ComposeHazardAvoidance(self.Position, fwd, right, lateral, ctx.ActiveDangers);

        // Low fuel: if a fuel pad is ahead while we're low on tank, blend the lateral offset toward
        // it. Only applies in Survival — every other mode's fuel fraction is 1.
        if (_fuelCapacity > 0f && fuelFrac < FuelDetourFraction)
            lateral += FuelDetourLateral(self.Position, fwd, right, fuelFrac);

        // On a ribbon road or between walls the lateral offset is bounded to a fraction of the
        // track width, so the target always stays on the road.
        if (_roadIsCollider || _hasWalls)
        {
            var maxLateral = RibbonLateralFactor * _trackWidth;
            lateral = Math.Clamp(lateral, -maxLateral, maxLateral);
        }
        var steerTarget = target + right * lateral;
        var toTarget = steerTarget - self.Position;
        toTarget.Y = 0f;
        if (toTarget.LengthSquared() < 0.0001f) return InputIntent.Neutral;
        var desired = Vector3.Normalize(toTarget);

        // How straight the road ahead is: the cosine between the heading and a longer scan target.
        var scanDistance = MathF.Max(CornerScanDistance, speed * CornerScanSeconds);
        var scanTarget = PurePursuitTarget(self.Position, scanDistance);
        var toScan = scanTarget - self.Position;
        toScan.Y = 0f;
        var cornerAlign = toScan.LengthSquared() > 0.0001f ? Vector3.Dot(fwd, Vector3.Normalize(toScan)) : 1f;

        var steer = Math.Clamp(Vector3.Cross(fwd, desired).Y * _profile.SteerGain, -1f, 1f);

        // Reverse-recovery: if the craft is nearly stationary and facing away from the line, back it
        // off toward the line.
        var align = Vector3.Dot(fwd, desired);
        if (_enableRecovery && align < RecoveryAlign && speed < RecoverySpeed)
            return new InputIntent(-RecoveryReverse, -steer, false, false, false, false, false);

        var throttle = Math.Clamp(align, 0.15f, 1f) * _profile.ThrottleScale;

        // Rubber band: gap > 0 = player ahead, so throttle rises to chase in. An ahead-of-player
        // craft sheds pace faster.
        var playerGap = 0f;
        if (_profile.RubberBand > 0f)
        {
            playerGap = Math.Clamp(-ctx.GapToPlayer / RubberBandRange, -1f, 1f);
            var rate = playerGap >= 0f ? _profile.RubberBand : _profile.RubberBand * RubberBandEaseFactor;
            throttle *= 1f + playerGap * rate;
        }

        var moving = speed > 10f; // 36 kmh — only worth braking / boosting when actually moving
        var brake = moving && (align < _profile.BrakeAlignment || cornerAlign < CornerBrakeAlign);
        var clearStraight = moving && align > 0.96f && cornerAlign > CornerClearAlign;
        var leap = self.BoostCharge > 0f && ApproachingLeap(self.Position, fwd, align);
        var boost = leap || clearStraight && self.BoostCharge > 0f && (_profile.UseBoost || playerGap > RubberBandBoostGap);

        // Fuel management (Survival only): conserve when low — no boost, eased throttle.
        if (_fuelCapacity > 0f && fuelFrac < FuelConserveFraction)
        {
            boost = false;
            throttle *= FuelConserveThrottle;
        }

        // Tunnel run limit: if a deck is close overhead, lift off boost and ease throttle until the
        // overhead clearance opens up. Outside a tunnel the probe reports open sky.
        if (_deck.Count > 0)
        {
            var overDeckClearance = OverheadClearance(self.Position, fwd);
            if (overDeckClearance < TunnelScanClearance)
            {
                boost = false;
                var ease = TunnelEaseThrottle + 0.45f * Math.Clamp(overDeckClearance / TunnelScanClearance, 0f, 1f);
                throttle *= ease;
            }
        }

        var (fireAhead, dropBehind) = DecideAbilities(self.Position, fwd, ctx.Rivals);

        var imminentHit = ImminentDamagingHit(self.Position, ctx.ActiveDangers);

        var perkRequest = DecidePerk(in self, in ctx, clearStraight, imminentHit);

        // Blinded: the steering sways, only part of the driver's own steering is kept, and it eases
        // off without boost.
        if (self.BlindTimer > 0f)
        {
            var sway = MathF.Sin(self.BlindTimer * BlindSwayRate) * BlindSwayAmplitude;
            steer = Math.Clamp(steer * BlindSteerRetention + sway, -1f, 1f);
            throttle *= BlindThrottle;
            boost = false;
        }

        // A leap gap always needs the boost to clear it.
        if (leap) boost = true;

        return new InputIntent(throttle, -steer, boost, brake, fireAhead, dropBehind, perkRequest);
    }

    InputIntent IDriver.Drive(in CraftState self, in DriverContext ctx, float dt) => Drive(in self, in ctx, dt);

    /// <summary>True when the craft, roughly aligned, is inside a leap gap or closing on the start of one.</summary>
    private bool ApproachingLeap(Vector3 pos, Vector3 fwd, float alignment)
    {
        if (_leapLegs.Count == 0 || alignment < 0.85f) return false;
        var flatPos = pos;
        flatPos.Y = 0f;
        foreach (var (from, to) in _leapLegs)
        {
            var start = from;
            start.Y = 0f;
            var end = to;
            end.Y = 0f;
            var toStart = Vector3.Distance(flatPos, start);
            if (toStart + Vector3.Distance(flatPos, end) <= Vector3.Distance(start, end) + LeapSpanMargin) return true;
            if (toStart > 0.001f && toStart < LeapApproachRange && Vector3.Dot(fwd, Vector3.Normalize(start - flatPos)) > 0.5f) return true;
        }
        return false;
    }

    /// <summary>The legs of the line far longer than the median leg — the gaps a craft must leap.</summary>
    private static IReadOnlyList<(Vector3 From, Vector3 To)> ComputeLeapLegs(IReadOnlyList<Vector3> wps, bool loop)
    {
        var count = wps.Count;
        if (count < 3) return Array.Empty<(Vector3, Vector3)>();
        var legCount = loop ? count : count - 1;
        var lengths = new float[legCount];
        for (var i = 0; i < legCount; i++)
        {
            var a = wps[i];
            a.Y = 0f;
            var b = wps[(i + 1) % count];
            b.Y = 0f;
            lengths[i] = Vector3.Distance(a, b);
        }
        var sorted = (float[])lengths.Clone();
        Array.Sort(sorted);
        var median = sorted[sorted.Length / 2];
        var legs = new List<(Vector3 From, Vector3 To)>();
        for (var i = 0; i < legCount; i++)
            if (lengths[i] > LeapMinLength && lengths[i] > median * LeapLegFactor)
                legs.Add((wps[i], wps[(i + 1) % count]));
        return legs;
    }

    /// <summary>Whether to fire the held perk now.</summary>
    private bool DecidePerk(in CraftState self, in DriverContext ctx, bool clearStraight, bool imminentHit)
    {
        return ctx.Perk switch
        {
            PerkKind.Repair => ctx.MaxIntegrity > 0f && self.Integrity > 0f
                && self.Integrity < _perkTuning.RepairFraction * ctx.MaxIntegrity,
            PerkKind.Cleanse => self.EmpTimer > _perkTuning.CleanseFloor
                || self.BlindTimer > _perkTuning.CleanseFloor
                || self.SlickTimer > _perkTuning.CleanseFloor,
            PerkKind.Overdrive => clearStraight && self.BoostRemaining <= _perkTuning.OverdriveBoostFloor,
            PerkKind.Surge => imminentHit,
            _ => false,
        };
    }

    /// <summary>True when a danger worth avoiding is already within reach of the craft.</summary>
    private bool ImminentDamagingHit(Vector3 pos, IReadOnlyList<HazardDanger> dangers)
    {
        for (var i = 0; i < dangers.Count; i++)
        {
            var danger = dangers[i];
            if (danger.Avoid < _perkTuning.SurgeAvoidFloor) continue;
            var to = danger.Position - pos;
            to.Y = 0f;
            var reach = danger.Radius + _craftRadius + _perkTuning.SurgeImminentMargin;
            if (to.LengthSquared() <= reach * reach) return true;
        }
        return false;
    }

    /// <summary>Fires at a close rival in the cone ahead and drops behind for a close rival in the
    /// cone astern.</summary>
    private static (bool FireAhead, bool DropBehind) DecideAbilities(
        Vector3 position, Vector3 fwd, IReadOnlyList<RivalView> rivals)
    {
        var fireAhead = false;
        var dropBehind = false;
        foreach (var rival in rivals)
        {
            var to = rival.Position - position;
            to.Y = 0f;
            var dist = to.Length();
            if (dist < 1e-3f) continue;
            var along = Vector3.Dot(to, fwd) / dist;
            if (along > AbilityFireAhead && dist < AbilityFireRange) fireAhead = true;
            if (along < AbilityDropBehind && dist < AbilityDropRange) dropBehind = true;
        }
        return (fireAhead, dropBehind);
    }

    /// <summary>The point <paramref name="lookAhead"/> (planar) along the line from the closest point
    /// on it to <paramref name="position"/>.</summary>
    private Vector3 PurePursuitTarget(Vector3 position, float lookAhead)
    {
        var count = _waypoints.Count;
        if (count == 1) return _waypoints[0];

        var bestSq = float.MaxValue;
        var bestSegment = 0;
        var bestPoint = _waypoints[0];
        var segments = _loop ? count : count - 1;
        for (var i = 0; i < segments; i++)
        {
            var a = _waypoints[i];
            var b = _waypoints[(i + 1) % count];
            var closest = ClosestOnSegment(position, a, b);
            var distSq = (position - closest).LengthSquared();
            if (distSq < bestSq)
            {
                bestSq = distSq;
                bestSegment = i;
                bestPoint = closest;
            }
        }

        var point = bestPoint;
        var segment = bestSegment;
        var remaining = lookAhead;
        for (var guard = 0; guard <= count; guard++)
        {
            if (!_loop && segment >= count - 1) return point;
            var next = _waypoints[(segment + 1) % count];
            var step = next - point;
            step.Y = 0f;
            var length = step.Length();
            if (length >= remaining)
                return point + (length > 1e-6f ? step / length * remaining : Vector3.Zero);
            remaining -= length;
            point = next;
            segment = (segment + 1) % count;
        }
        return point;
    }

    /// <summary>A sideways dodge away from the nearest unfinished rival ahead in our corridor,
    /// stronger the closer it is.</summary>
    private float RivalAvoidanceLateral(Vector3 position, Vector3 fwd, Vector3 right, IReadOnlyList<RivalView> rivals)
    {
        if (_profile.Aggression <= 0f || rivals.Count == 0) return 0f;
        var urgency = 0f;
        var side = 0f;
        foreach (var rival in rivals)
        {
            if (rival.Finished) continue;
            var to = rival.Position - position;
            to.Y = 0f;
            var along = Vector3.Dot(to, fwd);
            if (along <= 0f || along > AvoidRange) continue;
            var across = Vector3.Dot(to, right);
            if (MathF.Abs(across) > AvoidCorridor) continue;
            var closeness = 1f - along / AvoidRange;
            if (closeness > urgency)
            {
                urgency = closeness;
                side = across >= 0f ? -1f : 1f;
            }
        }
        if (urgency <= 0f) return 0f;
        var magnitude = urgency * _profile.Aggression * (_trackWidth * 0.6f);
        return side * magnitude;
    }

    /// <summary>A steer toward the nearest unfinished rival sitting beside the craft.</summary>
    private float BargeLateral(Vector3 position, Vector3 fwd, Vector3 right, IReadOnlyList<RivalView> rivals)
    {
        if (_profile.Barge <= 0f || rivals.Count == 0) return 0f;
        var nearest = float.MaxValue;
        var side = 0f;
        foreach (var rival in rivals)
        {
            if (rival.Finished) continue;
            var to = rival.Position - position;
            to.Y = 0f;
            if (MathF.Abs(Vector3.Dot(to, fwd)) > BargeAhead) continue;
            var across = Vector3.Dot(to, right);
            var sideDist = MathF.Abs(across);
            if (sideDist < BargeMinSide || sideDist > BargeMaxSide) continue;
            if (sideDist < nearest)
            {
                nearest = sideDist;
                side = across >= 0f ? 1f : -1f;
            }
        }
        if (nearest == float.MaxValue) return 0f;
        return side * _profile.Barge * BargeMagnitude * (_trackWidth * 0.25f);
    }

    /// <summary>Steers clear of the nearest obstacle ahead in the path that the craft cannot pass over.</summary>
    private float ComposeObstacleAvoidance(in CraftState self, Vector3 fwd, Vector3 right, float lateral)
    {
        var position = self.Position;
        var nearest = float.MaxValue;
        var offset = 0f;
        for (var i = 0; i < _obstacles.Count; i++)
        {
            var obstacle = _obstacles[i];
            var ground = _field.Height(obstacle.Position.X, obstacle.Position.Z);
            if (position.Y >= ground + obstacle.Height) continue; // already above it
            var to = obstacle.Position - position;
            to.Y = 0f;
            var along = Vector3.Dot(to, fwd);
            if (along <= 0f || along > ObstacleScanRange) continue;
            var clearance = obstacle.Radius + _craftRadius + ObstacleClearMargin;
            var across = Vector3.Dot(to, right);
            if (MathF.Abs(across) > clearance) continue;
            if (along < nearest)
            {
                nearest = along;
                var direction = across >= 0f ? -1f : 1f;
                offset = direction * (clearance - MathF.Abs(across));
            }
        }
        if (nearest == float.MaxValue) return lateral;
        return MathF.Sign(offset) == MathF.Sign(lateral) && MathF.Abs(lateral) > MathF.Abs(offset) ? lateral : offset;
    }

    /// <summary>Steers clear of the nearest danger ahead in the path, scaled by how much it should be avoided.</summary>
    private float ComposeHazardAvoidance(Vector3 position, Vector3 fwd, Vector3 right, float lateral, IReadOnlyList<HazardDanger> dangers)
    {
        var nearest = float.MaxValue;
        var offset = 0f;
        for (var i = 0; i < dangers.Count; i++)
        {
            var danger = dangers[i];
            var to = danger.Position - position;
            to.Y = 0f;
            var along = Vector3.Dot(to, fwd);
            if (along <= 0f || along > ObstacleScanRange) continue;
            var clearance = danger.Radius + _craftRadius + ObstacleClearMargin;
            var across = Vector3.Dot(to, right);
            if (MathF.Abs(across) > clearance) continue;
            if (along < nearest)
            {
                nearest = along;
                var direction = across >= 0f ? -1f : 1f;
                offset = direction * (clearance - MathF.Abs(across)) * Math.Clamp(danger.Avoid, 0f, 1f);
            }
        }
        if (nearest == float.MaxValue) return lateral;
        return MathF.Sign(offset) == MathF.Sign(lateral) && MathF.Abs(lateral) > MathF.Abs(offset) ? lateral : offset;
    }

    /// <summary>A pull toward the nearest fuel pad ahead, growing as the tank empties below the detour fraction.</summary>
    private float FuelDetourLateral(Vector3 position, Vector3 fwd, Vector3 right, float fuelFrac)
    {
        if (_fuelZones.Count == 0) return 0f;
        var nearestSq = float.MaxValue;
        TrackFeature? pad = null;
        for (var i = 0; i < _fuelZones.Count; i++)
        {
            var to = _fuelZones[i].Position - position;
            to.Y = 0f;
            if (Vector3.Dot(to, fwd) < 0f) continue;
            var distSq = to.LengthSquared();
            if (distSq < nearestSq)
            {
                nearestSq = distSq;
                pad = _fuelZones[i];
            }
        }
        if (pad is null) return 0f;
        var toPad = pad.Position - position;
        toPad.Y = 0f;
        var across = Vector3.Dot(toPad, right);
        var urgency = Math.Clamp((FuelDetourFraction - fuelFrac) / FuelDetourFraction, 0f, 1f);
        return across * urgency;
    }

    /// <summary>The closest deck above the craft or above a point ahead of it.</summary>
    private float OverheadClearance(Vector3 position, Vector3 fwd)
    {
        var here = ProbeUp(position);
        var ahead = ProbeUp(position + fwd * TunnelScanAhead);
        return MathF.Min(here, ahead);
    }

    private float ProbeUp(Vector3 origin)
    {
        var nearest = float.MaxValue;
        for (var i = 0; i < _deck.Count; i++)
        {
            if (_deck[i].RaycastUp(origin, Vector3.UnitY, TunnelScanClearance, out RayHit hit) && hit.Distance < nearest)
                nearest = hit.Distance;
        }
        return nearest;
    }

    private static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        var ab = b - a;
        var ap = p - a;
        var lengthSq = ab.LengthSquared();
        var t = lengthSq > 1e-6f ? Math.Clamp(Vector3.Dot(ap, ab) / lengthSq, 0f, 1f) : 0f;
        return a + ab * t;
    }
}
