using System;
using System.Numerics;
using HoverGame.Core.Content;

namespace HoverGame.Core.Simulation;

/// <summary>
/// The <see cref="TeratornState"/> clock. One bird (or a small flock, see <see cref="CountFor"/>)
/// circles the track's footprint and runs three seed-only schedules: a shadow sweep, a screech
/// and, from Tier 3, a swoop (a talon grab when <c>TalonGrab</c> is on). Each schedule has a
/// telegraph, an active window and a pose-recovery tail. A strike lands on a waypoint or, when
/// targets are given, on a picked target led by its own velocity; a swoop whose centre lies
/// inside a deterrent is dropped.
/// </summary>
public static partial class TeratornEncounter
{
    // --- The three schedules -------------------------------------------------
    private const float LeadIn = 0.30f;
    private const float JitterSpan = 0.55f;

    private const float SweepTelegraph = 2.6f;
    private const float SweepActive = 1.6f;
    private const float ScreechTelegraph = 1.4f;
    private const float ScreechActive = 1.1f;
    private const float SwoopTelegraph = 1.9f;
    private const float SwoopActive = 0.55f;

    /// <summary>Seconds the pose takes to ease back after an active window.</summary>
    private const float PoseRecovery = 1.2f;

    private const float FlapHz = 0.55f;

    // --- Target slot shares --------------------------------------------------
    private const float PlayerSlotShare = 0.75f;
    private const float CraftSlotShare = 0.34f;
    private const float WardSlotShare = 0.70f;
    private const float WardThenPlayerShare = 0.95f;

    /// <summary>One tick of the field with no targets and no deterrents.</summary>
    public static TeratornState Evaluate(TrackData track, long tick, float dt)
        => Evaluate(track, tick, dt, ReadOnlySpan<TeratornTarget>.Empty, false, default, 0, 1);

    /// <summary>
    /// True when <paramref name="pos"/> is inside any of <paramref name="track"/>'s own
    /// <c>TunnelSections</c>.
    /// </summary>
    public static bool InBore(TrackData track, System.Numerics.Vector3 pos)
    {
        var sections = track.TunnelSections;
        for (var i = 0; i < sections.Count; i++)
            if (sections[i].WithinLength(pos)) return true;
        return false;
    }

    /// <summary>
    /// How many teratorns fly this track: one when <c>MaxCount</c> allows no more; otherwise one,
    /// plus one from Tier 3, plus one for a field of six or more, capped by <c>MaxCount</c>.
    /// Seed-only, so every peer agrees.
    /// </summary>
    public static int CountFor(TeratornConfig cfg, int fieldSize)
    {
        var max = Math.Max(1, cfg.MaxCount);
        if (max <= 1) return 1;
        var count = 1;
        if (cfg.Tier >= 3) count++;
        if (fieldSize >= 6) count++;
        return Math.Clamp(count, 1, max);
    }

    /// <summary>
    /// One tick of the field over <paramref name="targets"/>, deterrent-aware; the ward is hunted
    /// when one is among the targets.
    /// </summary>
    public static TeratornState Evaluate(TrackData track, long tick, float dt,
        ReadOnlySpan<TeratornTarget> targets,
        ReadOnlySpan<DeterrentZone> deterrents = default,
        int birdIndex = 0, int birdCount = 1)
        => Evaluate(track, tick, dt, targets, HasWard(targets), deterrents,
            birdIndex, birdCount);

    /// <summary>
    /// One tick of the field with an explicit <paramref name="huntWard"/> gate. Birds after the
    /// lead (<paramref name="birdIndex"/> &gt; 0) salt their schedules and shift their orbit phase
    /// by their index.
    /// </summary>
    public static TeratornState Evaluate(TrackData track, long tick, float dt,
        ReadOnlySpan<TeratornTarget> targets, bool huntWard,
        ReadOnlySpan<DeterrentZone> deterrents = default,
        int birdIndex = 0, int birdCount = 1)
    {
        var cfg = track.Teratorn;
        if (cfg is null || tick <= 0) return default;
        var (centre, radius) = Footprint(track);

        var t = tick * dt;
        // The birds after the lead drift their schedules by an index-derived salt and
        // their orbit by an index-derived phase.
        var salt = birdIndex <= 0 ? 0L : (long)(uint)birdIndex * unchecked((long)0x9E3779B97F4A7C15);
        var birdPhase = birdCount > 1 ? (float)birdIndex / birdCount : 0f;
        var sweep = ScheduleTimeline(track, cfg, cfg.SweepPeriod, t,
            SweepTelegraph, SweepActive, cfg.SweepRadius, 0x5177L ^ salt, targets, huntWard, birdIndex);
        var screech = ScheduleTimeline(track, cfg, cfg.ScreechPeriod, t,
            ScreechTelegraph, ScreechActive, cfg.ScreechRadius, 0x9E37L ^ salt, targets, huntWard, birdIndex);
        var swoop = default(ActionTimeline);
        if (cfg.Tier >= 3)
        {
            // The swoop's active window is the grab's hold time when the talon grab is on,
            // never shorter than 0.55 s.
            var grabHold = cfg.TalonGrab && cfg.GrabHoldSeconds > 0f
                ? MathF.Max(SwoopActive, cfg.GrabHoldSeconds)
                : SwoopActive;
            swoop = ScheduleTimeline(track, cfg, cfg.SwoopPeriod, t,
                SwoopTelegraph, grabHold, cfg.SwoopRadius, 0xC2B2L ^ salt, targets, huntWard, birdIndex);
        }
        if (swoop.PoseLive && Deterred(swoop.PoseCenter, deterrents)) swoop = default;

        // Priority: a swoop in its window wins; else a screech; else a sweep; else
        // the bird is circling.
        var talonGrab = cfg.Tier >= 3 && cfg.TalonGrab;
        TeratornAction action;
        float telegraph;
        if (swoop.Zone.Live)
        {
            action = talonGrab ? TeratornAction.TalonGrab : TeratornAction.Swoop;
            telegraph = swoop.Telegraph;
        }
        else if (screech.Zone.Live)
        {
            action = TeratornAction.Screech;
            telegraph = screech.Telegraph;
        }
        else if (sweep.Zone.Live)
        {
            action = TeratornAction.ShadowSweep;
            telegraph = sweep.Telegraph;
        }
        else
        {
            action = TeratornAction.Circling;
            telegraph = 0f;
        }

        // The pose follows the same priority over whichever action's pose is live.
        TeratornAction poseAction;
        Vector3 poseCenter;
        float poseCommit;
        Vector3 quarryVel;
        if (swoop.PoseLive)
        {
            poseAction = talonGrab ? TeratornAction.TalonGrab : TeratornAction.Swoop;
            poseCenter = swoop.PoseCenter;
            poseCommit = swoop.PoseCommit;
            quarryVel = swoop.QuarryVel;
        }
        else if (screech.PoseLive)
        {
            poseAction = TeratornAction.Screech;
            poseCenter = screech.PoseCenter;
            poseCommit = screech.PoseCommit;
            quarryVel = screech.QuarryVel;
        }
        else if (sweep.PoseLive)
        {
            poseAction = TeratornAction.ShadowSweep;
            poseCenter = sweep.PoseCenter;
            poseCommit = sweep.PoseCommit;
            quarryVel = sweep.QuarryVel;
        }
        else
        {
            poseAction = TeratornAction.Circling;
            poseCenter = Vector3.Zero;
            poseCommit = 0f;
            quarryVel = Vector3.Zero;
        }
        var (pos, heading) = Pose(centre, radius, cfg, t, poseAction, poseCenter, poseCommit, quarryVel, birdPhase);

        var flapPhase = Frac(t * FlapHz);
        return new TeratornState(true, pos, heading, flapPhase, action, telegraph,
            sweep.Zone, screech.Zone, swoop.Zone,
            cfg.SweepBuffet, cfg.ScreechStun, cfg.SwoopDamage, cfg.SwoopImpulse, talonGrab,
            cfg.GrabHoldSeconds);
    }

    private readonly record struct ActionTimeline(TeratornZone Zone, float Telegraph, Vector3 QuarryVel,
        bool PoseLive, float PoseCommit, Vector3 PoseCenter);

    // --- the shared per-action timeline --------------------------------------

    /// <summary>
    /// Walk one schedule's windows back from the present: the first window whose active,
    /// telegraph or recovery span covers <paramref name="t"/> wins. An occluded target
    /// suppresses the whole timeline.
    /// </summary>
    private static ActionTimeline ScheduleTimeline(TrackData track, TeratornConfig cfg,
        float period, float t, float telegraphLead, float activeSpan, float radius,
        long salt, ReadOnlySpan<TeratornTarget> targets, bool huntWard, int birdIndex)
    {
        if (period <= 0f) return default;
        var k0 = (long)MathF.Floor(t / period);
        static float Start(long k, float period, long salt)
            => (k + LeadIn + JitterSpan * Offset01(k * 0x9E3779B1L ^ salt)) * period;
        for (var k = k0 + 1; k >= k0 - 1; k--)
        {
            if (k < 0) break;
            var start = Start(k, period, salt);
            var inActive = t >= start && t < start + activeSpan;
            var inPending = !inActive && t >= start - telegraphLead && t < start;
            var inRecovery = !inActive && !inPending && t >= start + activeSpan
                && t < start + activeSpan + PoseRecovery;
            if (!inActive && !inPending && !inRecovery) continue;
            var center = StrikeCenter(track, cfg, k, salt, targets, huntWard, birdIndex,
                out var quarryVel, out var suppressed);
            if (suppressed) return default;
            if (inActive)
                return new ActionTimeline(new TeratornZone(false, true, center, radius),
                    1f, quarryVel, true, 1f, center);
            if (inPending)
            {
                var telegraph = (t - (start - telegraphLead)) / telegraphLead;
                return new ActionTimeline(new TeratornZone(true, false, center, radius),
                    telegraph, quarryVel, true, Smooth(telegraph), center);
            }
            var recovery = (t - (start + activeSpan)) / PoseRecovery;
            return new ActionTimeline(default, 0f, quarryVel, true, Smooth(1f - recovery), center);
        }
        return default;
    }

    /// <summary>
    /// A window's strike centre and quarry velocity. With no targets, or in
    /// <c>TargetMode.Ward</c> without hunting the ward, the centre is a seeded waypoint with zero
    /// velocity. Otherwise a per-window hash in [0,1) picks the target by slot shares: a following
    /// bird (index &gt; 0) takes the ward when hunting it, else its own rival; the lead takes the
    /// ward, then a player, then a rival when hunting the ward, else a player or a rival by mode.
    /// The centre is the target's position plus its velocity times <c>TargetLeadSeconds</c>; an
    /// occluded target suppresses the window.
    /// </summary>
    private static Vector3 StrikeCenter(TrackData track, TeratornConfig cfg, long k, long salt,
        ReadOnlySpan<TeratornTarget> targets,
        bool huntWard, int birdIndex, out Vector3 quarryVel, out bool suppressed)
    {
        quarryVel = Vector3.Zero;
        suppressed = false;
        if ((cfg.TargetMode == TeratornTargetMode.Ward && !huntWard)
            || targets.Length == 0)
            return WaypointFor(track, k, salt);
        var h = Offset01(k * 0x85EBCA6BL ^ salt ^ 0x51EDL);
        int i;
        if (birdIndex > 0)
        {
            i = huntWard && h < WardSlotShare ? PickWard(targets)
                : PickRivalNth(targets, k, salt, birdIndex - 1);
        }
        else if (huntWard)
        {
            i = h < WardSlotShare ? PickWard(targets)
                : h < WardThenPlayerShare ? PickPlayer(targets)
                : PickRival(targets, k, salt);
        }
        else
        {
            var playerShare = cfg.TargetMode == TeratornTargetMode.Player
                ? PlayerSlotShare : CraftSlotShare;
            i = h < playerShare ? PickPlayer(targets) : PickRival(targets, k, salt);
        }
        if (i < 0) return WaypointFor(track, k, salt);
        var target = targets[i];
        if (target.Occluded)
        {
            suppressed = true;
            return target.Position; // ignored — the caller drops a suppressed window
        }
        quarryVel = target.Velocity;
        return target.Position + target.Velocity * cfg.TargetLeadSeconds;
    }

    /// <summary>
    /// Turns from <paramref name="tangent"/> toward the horizontal direction from
    /// <paramref name="from"/> to <paramref name="target"/> by <paramref name="commit"/>.
    /// </summary>
    private static float FaceHeading(Vector3 from, Vector3 target, float tangent, float commit)
    {
        var to = target - from;
        to.Y = 0f;
        var face = to.LengthSquared() > 1e-4f
            ? MathF.Atan2(to.Z, to.X) : tangent;
        return LerpAngle(tangent, face, commit);
    }

    /// The fixed orbit and its two committed poses — the swoop/grab's dive along a
    /// quadratic arc onto the pass point above its centre, or the screech's descent
    /// toward its centre. <paramref name="phaseOffset"/> shifts the orbit's starting
    /// phase so several birds share one circle.
    private static (Vector3 Position, float Heading) Pose(Vector3 centre, float radius,
        TeratornConfig cfg, float t,
        TeratornAction action, Vector3 strikeCenter, float commit, Vector3 quarryVel, float phaseOffset = 0f)
    {
        var orbitAngle = (t / MathF.Max(1f, cfg.OrbitPeriod)) * (MathF.PI * 2f)
            + phaseOffset * (MathF.PI * 2f);
        var radial = centre + new Vector3(
            (radius + cfg.OrbitRadius) * MathF.Cos(orbitAngle),
            cfg.Altitude,
            (radius + cfg.OrbitRadius) * MathF.Sin(orbitAngle));
        // Heading along the orbit's direction of travel.
        var tangent = orbitAngle + MathF.PI / 2f;
        if (action is not (TeratornAction.Swoop or TeratornAction.TalonGrab or TeratornAction.Screech)
            || commit <= 0f) return (radial, tangent);
        if (action is TeratornAction.Swoop or TeratornAction.TalonGrab)
        {
            // The dive approaches along the quarry's horizontal velocity (or the orbit's
            // radial direction when the quarry is nearly still) and ends at a pass point
            // above the strike centre.
            var horiz = quarryVel;
            horiz.Y = 0f;
            var approach = horiz.LengthSquared() > 1f ? Vector3.Normalize(horiz)
                : new Vector3(MathF.Cos(orbitAngle), 0f, MathF.Sin(orbitAngle));
            var passAlt = MathF.Max(10f, cfg.Altitude * 0.18f);
            var passPoint = strikeCenter with { Y = strikeCenter.Y + passAlt };
            // The arc's control point sits at orbit altitude, the clamped orbit radius
            // out along the approach.
            const float ArcRadiusMin = 45f, ArcRadiusMax = 90f;
            var arcRadius = Math.Clamp(cfg.OrbitRadius, ArcRadiusMin, ArcRadiusMax);
            var arcControl = passPoint + approach * arcRadius;
            arcControl.Y = radial.Y;
            var arcCommit = ApproachEase(commit, cfg.SwoopApproachTaper);
            var commanded = Bezier(radial, arcControl, passPoint, arcCommit);
            return (commanded, FaceHeading(commanded, passPoint, tangent, arcCommit));
        }
        // The screech descends from the orbit toward a point above its centre, facing it.
        var lowered = strikeCenter with { Y = strikeCenter.Y + cfg.Altitude * 0.55f };
        return (Vector3.Lerp(radial, lowered, commit),
            FaceHeading(Vector3.Lerp(radial, lowered, commit), lowered, tangent, commit));
    }

    /// <summary>
    /// Eases <paramref name="commit"/> out by <paramref name="taper"/>; a taper of 1 or less
    /// leaves it linear.
    /// </summary>
    private static float ApproachEase(float commit, float taper)
        => taper <= 1f ? commit : 1f - MathF.Pow(1f - commit, taper);

    // Quadratic Bezier.
    private static Vector3 Bezier(Vector3 p0, Vector3 p1, Vector3 p2, float u)
    {
        var inverse = 1f - u;
        return inverse * inverse * p0 + 2f * inverse * u * p1 + u * u * p2;
    }

    private static float Smooth(float x) => x * x * (3f - 2f * x);

    private static float LerpAngle(float a, float b, float u)
    {
        var delta = (b - a) % (MathF.PI * 2f);
        if (delta > MathF.PI) delta -= MathF.PI * 2f;
        else if (delta < -MathF.PI) delta += MathF.PI * 2f;
        return a + (delta * u);
    }

    // Seed-only pseudo-random waypoint pick, so every client derives the identical pick.
    private static Vector3 WaypointFor(TrackData track, long ordinal, long salt)
    {
        var count = track.Waypoints.Count;
        if (count == 0) return track.StartPosition;
        // Top bits of the mixed hash.
        var index = (int)(((ulong)((ordinal * 0x9E3779B1L) ^ salt) >> 33) % (ulong)count);
        return track.Waypoints[index];
    }

    // Ground-plane bounding circle (centre = corner midpoint).
    private static (Vector3 Centre, float Radius) Footprint(TrackData track)
    {
        if (track.Waypoints.Count == 0) return (track.StartPosition, 0f);
        var min = track.Waypoints[0];
        var max = track.Waypoints[0];
        foreach (var w in track.Waypoints)
        {
            min = Vector3.Min(min, w);
            max = Vector3.Max(max, w);
        }
        return ((min + max) * 0.5f, Vector3.Distance(min, max) * 0.5f);
    }

    // A zone is deterred when its centre lies within a deterrent's radius on the ground plane.
    private static bool Deterred(Vector3 center, ReadOnlySpan<DeterrentZone> deterrents)
    {
        for (var i = 0; i < deterrents.Length; i++)
        {
            var deterrent = deterrents[i];
            var dx = center.X - deterrent.Center.X;
            var dz = center.Z - deterrent.Center.Z;
            if ((dx * dx) + (dz * dz) > deterrent.Radius * deterrent.Radius) continue;
            return true;
        }
        return false;
    }

    private static float Frac(float x) => x - MathF.Floor(x);
    private static ulong Mix64(ulong z)
    {
        unchecked
        {
            z += 11400714819323198485UL;
            z = (z ^ (z >> 30)) * 13787848793156543929UL;
            z = (z ^ (z >> 27)) * 10723151780598845931UL;
            return z ^ (z >> 31);
        }
    }
    private static float Offset01(long n)
    {
        unchecked
        {
            var z = (ulong)(n * -7046029254386353131L + -7046029254386353131L);
            z = (z ^ (z >> 30)) * 13787848793156543929UL;
            z = (z ^ (z >> 27)) * 10723151780598845931UL;
            z ^= z >> 31;
            return (z >> 40) * (1f / (1L << 24));
        }
    }
}
