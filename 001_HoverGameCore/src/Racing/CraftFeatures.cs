using System.Numerics;
using HoverGame.Core.Content;
using HoverGame.Core.Simulation;

namespace HoverGame.Core.Racing;

/// <summary>
/// Per-tick craft ↔ track-feature interactions: boost pads, pickups, hazards, weather, water, survival
/// bookkeeping and collisions. These are the features whose physics changes how the craft *moves*, so
/// they belong in the deterministic simulation step.
/// </summary>
public static class CraftFeatures
{
    public const float PadFillRate = 6f;             // boost charge / second over a pad
    public const float PickupCollectCooldown = 5f;   // sim-seconds between touch pickups
    private const float SlickRefresh = 0.18f;        // ice slick duration per ticking frame
    private const float HazardVerticalReach = 6f;    // hazards reach craft up to this far above them
    private const float TunnelMargin = 1.6f;         // wall/ceiling clearance inside a tunnel section
    private const float WaterAirborneClearance = 4f; // > this above a wave is "off the water"
    private const float ObstacleRestitution = 0.25f;
    public const float KnockObstacleMinMass = 1000f;

    [ThreadStatic] private static List<int> _candBuf;
    [ThreadStatic] private static HashSet<int> _seenBuf;

    private const float CraftRestitution = 0.2f;
    private const float CraftCollisionBand = 2.5f;
    private const float CraftCollisionDamageScale = 0.5f;
    private const float CraftSpinFactor = 0.5f;
    private const float CraftMaxSpin = 3f;
    private const float BargeBoost = 0.6f;
    private const float BargeCap = 1f;
    private const float CraftSpinDamp = 5f;
    private const float GentleImpactSpeed = 2.5f;
    private const float FullImpactSpeed = 9f;

    /// <summary>
    /// Boost pads pump craft boost charge while the craft overlaps the pad. No-op when the pad list is
    /// empty or the pad is outside the craft's footprint.
    /// </summary>
    public static void ApplyBoostPads(TrackData track, ref CraftState state, float dt, float capacity)
    {
        foreach (var pad in track.BoostPads)
        {
            if (!WithinHorizontal(state.Position, pad.Position, pad.Radius)) continue;
            state.BoostCharge = MathF.Min(capacity, state.BoostCharge + pad.Strength * PadFillRate * dt);
        }
    }

    /// <summary>
    /// Touch-collect supply pickups (*Scavenge*). A craft within a pickup's radius gains its
    /// reward — boost or shield charge — when the per-craft cooldown is clear. Empty list / off-footprint
    /// → no-op. Fuel/repair positions remain zone-kind features (rules-engine owned).
    /// </summary>
    public static void ApplyPickups(TrackData track, ref CraftState state, float dt,
        float boostCapacity, float shieldCapacity)
    {
        if (state.PickupCooldown > 0f)
            state.PickupCooldown = MathF.Max(0f, state.PickupCooldown - dt);
        if (track.Pickups.Count == 0 || state.PickupCooldown > 0f) return;
        foreach (var p in track.Pickups)
        {
            // Artifact pickups are host-collected (the mode's defensive/special slot) — skipped here so
            // the arcade pickup loop never consumes them.
            if (p.Kind == PickupKind.Artifact) continue;
            if (!WithinHorizontal(state.Position, p.Position, p.Radius)) continue;
            switch (p.Kind)
            {
                case PickupKind.Boost:
                    state.BoostCharge = MathF.Min(boostCapacity, state.BoostCharge + p.Amount);
                    break;
                case PickupKind.Shield:
                    state.ShieldCharge = MathF.Min(shieldCapacity, state.ShieldCharge + p.Amount);
                    break;
            }
            state.PickupCooldown = PickupCollectCooldown;
            return;   // one collection per call keeps multi-pickup overlaps deterministic
        }
    }

    /// <summary>
    /// Hazard zones bleed the craft's speed by their strength while it overlaps them.
    /// </summary>
    public static void ApplyHazards(TrackData track, ref CraftState state, float dt)
    {
        foreach (var h in track.Hazards)
        {
            if (!WithinHorizontal(state.Position, h.Position, h.Radius)) continue;
            state.Velocity *= MathF.Max(0f, 1f - h.Strength * dt);
        }
    }

    /// <summary>
    /// Evolved track hazards: ice patches refresh a slick timer + drag, geysers kick the craft upward
    /// while active, crumble zones drag it and pull it down, cross-jets push it sideways, lava zones drag
    /// and burn, magnets pull it toward their centre. All but ice patches gate on the craft being near
    /// the hazard's height.
    /// </summary>
    public static void ApplyTrackHazards(TrackData track, ref CraftState state, float dt,
        long worldTick, SurvivalData survival = null, float damageScale = 1f)
    {
        var list = track.TrackHazards;
        for (var i = 0; i < list.Count; i++)
        {
            var h = list[i];
            switch (h.Type)
            {
                case TrackHazardType.IcePatch:
                    if (WithinHorizontal(state.Position, h.At, h.Radius))
                    {
                        // A hardened (EMP-invulnerable) craft is immune to the freeze.
                        if (state.InvulnTimer <= 0f) state.SlickTimer = MathF.Max(state.SlickTimer, SlickRefresh);
                        if (h.Drag > 0f) state.Velocity *= MathF.Max(0f, 1f - h.Drag * dt);
                    }
                    break;
                case TrackHazardType.Geyser:
                    if (h.ActiveAt(worldTick, dt)
                        && state.Position.Y <= h.At.Y + HazardVerticalReach
                        && WithinHorizontal(state.Position, h.At, h.Radius))
                    {
                        state.Velocity.Y = MathF.Max(state.Velocity.Y, h.Impulse);
                        ApplyHazardDamage(ref state, h.Damage, dt, survival, damageScale);
                    }
                    break;
                case TrackHazardType.Crumble:
                    if (h.ActiveAt(worldTick, dt)
                        && state.Position.Y <= h.At.Y + HazardVerticalReach
                        && WithinHorizontal(state.Position, h.At, h.Radius))
                    {
                        if (h.Drag > 0f) state.Velocity *= MathF.Max(0f, 1f - h.Drag * dt);
                        state.Velocity.Y = MathF.Min(state.Velocity.Y, -h.Impulse);
                        ApplyHazardDamage(ref state, h.Damage, dt, survival, damageScale);
                    }
                    break;
                case TrackHazardType.CrossJet:
                    if (h.ActiveAt(worldTick, dt)
                        && state.Position.Y <= h.At.Y + HazardVerticalReach
                        && WithinHorizontal(state.Position, h.At, h.Radius))
                    {
                        // Directional cross-wind: push along the zone's fixed heading,
                        // or along the local line normal when the zone rides the track.
                        state.Velocity += CrossJetPushDir(track, h) * (h.Impulse * dt);
                        ApplyHazardDamage(ref state, h.Damage, dt, survival, damageScale);
                    }
                    break;
                case TrackHazardType.LavaZone:
                    if (state.Position.Y <= h.At.Y + HazardVerticalReach
                        && WithinHorizontal(state.Position, h.At, h.Radius))
                    {
                        if (h.Drag > 0f) state.Velocity *= MathF.Max(0f, 1f - h.Drag * dt);
                        ApplyHazardDamage(ref state, h.Damage, dt, survival, damageScale);
                    }
                    break;
                case TrackHazardType.Magnet:
                    // Fixed world magnet: horizontal pull toward its centre, strongest
                    // at the core and falling to none at Radius; damages.
                    if (state.Position.Y <= h.At.Y + HazardVerticalReach
                        && WithinHorizontal(state.Position, h.At, h.Radius))
                    {
                        var to = h.At - state.Position; to.Y = 0f;
                        var d = to.Length();
                        if (d > 0.01f)
                        {
                            var fall = MathF.Max(0f, 1f - d / h.Radius);
                            state.Velocity += (to / d) * (h.Impulse * fall * dt);
                        }
                        ApplyHazardDamage(ref state, h.Damage, dt, survival, damageScale);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// The unit push direction of a cross-jet: its fixed <c>HeadingDeg</c> as a compass
    /// bearing (0° = +Z / north, 90° = +X / east), unless it rides the track with
    /// <see cref="HeadingDir.LineNormal"/> — then that bearing is taken relative to the nearest line
    /// segment's normal, falling back to the fixed heading when the track has no segments.
    /// </summary>
    public static Vector3 CrossJetPushDir(TrackData track, TrackHazard h)
    {
        var rad = h.HeadingDeg * (MathF.PI / 180f);
        var fixedDir = new Vector3(MathF.Sin(rad), 0f, MathF.Cos(rad));
        if (h.HeadingMode == HeadingDir.LineNormal)
        {
            if (NearestEdge(track.Waypoints, h.At, track.Loop,
                    out _, out _, out var tangent))
            {
                var n = new Vector3(tangent.Z, 0f, -tangent.X);   // line normal: (zt, -xt)
                return new Vector3(n.X * fixedDir.Z + n.Z * fixedDir.X, 0f,
                                   n.Z * fixedDir.Z - n.X * fixedDir.X);
            }
        }
        return fixedDir;
    }

    /// <summary>
    /// Waterfall mist volumes bleed the craft's speed while it is inside one.
    /// </summary>
    public static void ApplyWaterfalls(TrackData track, ref CraftState state, float dt)
    {
        var falls = track.Waterfalls;
        for (var i = 0; i < falls.Count; i++)
        {
            var f = falls[i];
            if (f.MistDrag > 0f && f.Contains(state.Position))
                state.Velocity *= MathF.Max(0f, 1f - f.MistDrag * dt);
        }
    }

    /// <summary>
    /// Tunnel sections keep the craft inside their walls and under their roof: the position is clamped
    /// with <see cref="TunnelMargin"/> clearance, a roof contact kills upward speed and a wall contact
    /// strips the velocity along the section's side axis.
    /// </summary>
    public static void ApplyTunnelSection(TrackData track, ref CraftState state, float dt)
    {
        var sections = track.TunnelSections;
        for (var i = 0; i < sections.Count; i++)
        {
            var s = sections[i];
            if (!s.WithinLength(state.Position)) continue;
            var (clamped, hitWall, hitCeiling) = s.Clamp(state.Position, TunnelMargin);
            state.Position = clamped;
            if (hitCeiling && state.Velocity.Y > 0f) state.Velocity.Y = 0f;
            if (hitWall)
            {
                var yaw = s.YawDeg * (MathF.PI / 180f);
                var side = new Vector3(-MathF.Sin(yaw), 0f, MathF.Cos(yaw));
                state.Velocity -= side * Vector3.Dot(state.Velocity, side);
            }
        }
    }

    /// <summary>
    /// Spends shield charge against incoming damage and returns what gets through to the hull.
    /// </summary>
    public static float AbsorbShield(ref CraftState state, float damage)
    {
        if (damage <= 0f || state.ShieldCharge <= 0f) return damage;
        var absorbed = MathF.Min(state.ShieldCharge, damage);
        state.ShieldCharge -= absorbed;
        return damage - absorbed;
    }

    /// <summary>
    /// Per-second hazard damage, scaled and shield-absorbed. No-op when survival is off or nothing bites.
    /// </summary>
    private static void ApplyHazardDamage(ref CraftState state, float perSecond, float dt,
        SurvivalData survival, float damageScale)
    {
        if (survival == null || perSecond <= 0f || damageScale <= 0f) return;
        state.Integrity = MathF.Max(0f, state.Integrity
            - AbsorbShield(ref state, perSecond * dt * damageScale));
    }

    // ---------------------------------------------------------------- weather-tier features

    /// <summary>
    /// The roaming centre of waterspout column <paramref name="i"/> at sim time <paramref name="t"/>:
    /// a deterministic Lissajous-style wander of <c>WaterspoutRoam</c> around <c>WaterspoutCenter</c>.
    /// </summary>
    public static Vector3 WaterspoutPos(WeatherData w, int i, float t)
    {
        var period = w.WaterspoutRoamPeriod > 0.1f ? w.WaterspoutRoamPeriod : 16f;
        var phase = i * 2.3999631f;                         // golden angle spreads the columns apart
        var omega = MathF.PI * 2f / period;
        var x = MathF.Cos(t * omega + phase);
        var z = MathF.Sin(t * omega * 0.73f + phase * 1.7f);
        return new Vector3(w.WaterspoutCenter.X + x * w.WaterspoutRoam, w.WaterspoutCenter.Y,
            w.WaterspoutCenter.Z + z * w.WaterspoutRoam);
    }

    /// <summary>
    /// Tornado / waterspout vortex columns. Each column roams deterministically and
    /// pulls the craft radially inward with a tangential swirl, both growing toward the core, and tosses
    /// it upward (<see cref="HoverGame.Core.Content.WeatherData.WaterspoutLift"/>). Inside the pull it bleeds
    /// integrity at a distance-scaled rate (0 at the edge → <see
    /// cref="HoverGame.Core.Content.WeatherData.WaterspoutDamage"/> at the core) when survival is active.
    /// A no-op when the weather carries no columns.
    /// </summary>
    public static void ApplyWaterspouts(WeatherData w, ref CraftState state, float dt,
        long worldTick, SurvivalData survival = null, float damageScale = 1f)
    {
        if (w == null || w.WaterspoutCount <= 0 || w.WaterspoutRadius <= 0f) return;
        var t = worldTick * dt;
        for (var i = 0; i < w.WaterspoutCount; i++)
        {
            var c = WaterspoutPos(w, i, t);
            var to = c - state.Position;
            to.Y = 0f;
            var dist = to.Length();
            if (dist >= w.WaterspoutRadius) continue;
            var fall = 1f - dist / w.WaterspoutRadius;       // full at the core → 0 at the edge
            Vector3 pull;
            if (dist > 0.01f)
            {
                var inward = to / dist;
                var tangent = new Vector3(-inward.Z, 0f, inward.X);
                pull = inward * (w.WaterspoutPull * fall) + tangent * (w.WaterspoutSwirl * fall);
            }
            else pull = Vector3.Zero;
            pull.Y = w.WaterspoutLift * fall;                 // the tornado tosses craft upward
            state.Velocity += pull * dt;
            ApplyHazardDamage(ref state, w.WaterspoutDamage * fall, dt, survival, damageScale);
        }
    }

    /// <summary>Seconds into the current earthquake cycle (0 when the quake has no period).</summary>
    public static float EarthquakeCycle(EarthquakeData eq, long worldTick, float dt)
    {
        if (eq.Period <= 0f) return 0f;
        var time = worldTick * dt + eq.PhaseOffset;
        return time - MathF.Floor(time / eq.Period) * eq.Period;
    }

    /// <summary>Tremor progress 0..1 during the tremor phase, 0 outside it.</summary>
    public static float EarthquakeTremor01(EarthquakeData eq, long worldTick, float dt)
    {
        if (eq.Period <= 0f || eq.TremorSeconds <= 0f) return 0f;
        var cycle = EarthquakeCycle(eq, worldTick, dt);
        return cycle < eq.TremorSeconds ? cycle / eq.TremorSeconds : 0f;
    }

    /// <summary>True while the fissures are open (the phase right after the tremor).</summary>
    public static bool EarthquakeChasmOpen(EarthquakeData eq, long worldTick, float dt)
    {
        if (eq.Period <= 0f) return false;
        var cycle = EarthquakeCycle(eq, worldTick, dt);
        return cycle >= eq.TremorSeconds && cycle < eq.TremorSeconds + eq.OpenSeconds;
    }

    /// <summary>
    /// Earthquake: on a deterministic <c>Period</c>, a tremor phase (a growing shove in
    /// a worldTick-keyed direction — deterministic, no RNG state) then an open phase where any craft
    /// overlapping a fissure <see cref="HoverGame.Core.Content.Chasm"/> is destroyed
    /// (<c>Integrity = 0</c>) and falls, while others survive. A no-op when absent.
    /// </summary>
    public static void ApplyEarthquake(EarthquakeData eq, ref CraftState state, float dt, long worldTick)
    {
        if (eq == null || eq.Period <= 0f) return;
        var cycle = EarthquakeCycle(eq, worldTick, dt);
        if (cycle < eq.TremorSeconds && eq.TremorShake > 0f)
        {
            var blend = eq.TremorSeconds > 0f ? cycle / eq.TremorSeconds : 0f;
            var a = EqHash01(worldTick) * MathF.PI * 2f;
            var dir = new Vector3(MathF.Cos(a), 0f, MathF.Sin(a));
            state.Velocity += dir * (eq.TremorShake * blend * dt);
        }
        if (cycle >= eq.TremorSeconds && cycle < eq.TremorSeconds + eq.OpenSeconds)
        {
            var ch = eq.Chasms;
            for (var i = 0; i < ch.Count; i++)
            {
                var c = ch[i];
                if (state.Position.Y <= c.At.Y + HazardVerticalReach
                    && WithinHorizontal(state.Position, c.At, c.Radius))
                {
                    state.Integrity = 0f;
                    state.Velocity.Y = MathF.Min(state.Velocity.Y, -8f);   // the fall downward
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Wormhole: a craft within <paramref name="wh"/>'s entry ring is teleported to the
    /// exit mouth, re-seated at the exit heading with its horizontal speed preserved along it. Returns
    /// true when the craft was teleported (the caller owns any cooldown).
    /// </summary>
    public static bool ApplyWormhole(WormholeData wh, ref CraftState state)
    {
        if (!WithinHorizontal(state.Position, wh.Entry, wh.EntryRadius)) return false;
        var yaw = wh.ExitHeadingDeg * (MathF.PI / 180f);
        var fwd = new Vector3(MathF.Sin(yaw), 0f, MathF.Cos(yaw));
        var speed = MathF.Sqrt(state.Velocity.X * state.Velocity.X + state.Velocity.Z * state.Velocity.Z);
        state.Position = wh.Exit;
        state.Velocity = fwd * speed;
        state.Orientation = Quaternion.CreateFromYawPitchRoll(yaw, 0f, 0f);
        return true;
    }

    /// <summary>Stateless 64-bit mix of <paramref name="key"/> to a uniform value in [0, 1).</summary>
    private static float EqHash01(long key)
    {
        var x = unchecked((ulong)key * 11400714819323198485UL);
        x = unchecked((x ^ (x >> 30)) * 13787848793156543929UL);
        x = unchecked((x ^ (x >> 27)) * 10723151780598845931UL);
        x ^= x >> 31;
        return (x >> 11) * 1.110223e-16f;
    }

    // -------------------------- survival-tier disasters

    /// <summary>
    /// Teratorn disaster: while <paramref name="t"/> is out, applies its
    /// sub-disasters in place — the sweep buffets a craft away from its centre, the screech stuns
    /// (EMP timer) a non-invulnerable craft inside it, the swoop kicks the craft away and either grabs it
    /// or flings it upward, with damage. Pure and deterministic: reads only the state + the caller's
    /// pre-advanced <see cref="TeratornState"/> snapshot. A no-op while it's resting.
    /// </summary>
    public static void ApplyTeratorn(in TeratornState t, ref CraftState state, float dt,
        SurvivalData survival, float damageScale)
    {
        if (!t.Active) return;
        if (t.Sweep.Active && WithinHorizontal(state.Position, t.Sweep.Center, t.Sweep.Radius))
            state.Velocity += BuffetAway(state.Position, t.Sweep.Center) * t.SweepBuffet * dt;
        if (t.Screech.Active && WithinHorizontal(state.Position, t.Screech.Center, t.Screech.Radius)
            && state.InvulnTimer <= 0f)
            state.EmpTimer = MathF.Max(state.EmpTimer, t.ScreechStun);
        if (t.Swoop.Active && WithinHorizontal(state.Position, t.Swoop.Center, t.Swoop.Radius))
        {
            // A grabbed craft is held (no re-grab) — no kick, no upward fling.
            if (!(t.Grab && t.GrabHold > 0f && state.GrabTimer > 0f))
            {
                // Kick away from the swoop centre; a grab either holds the craft or flings it upward.
                state.Velocity += BuffetAway(state.Position, t.Swoop.Center) * t.SwoopImpulse * dt;
                if (t.Grab)
                {
                    if (t.GrabHold > 0f) state.GrabTimer = MathF.Max(state.GrabTimer, t.GrabHold);
                    else state.Velocity.Y += 0.5f * t.SwoopImpulse * dt;
                }
                ApplyHazardDamage(ref state, t.SwoopDamage, dt, survival, damageScale);
            }
        }
    }

    /// <summary>
    /// Teratorn grab release: once the hold has run out (<c>state.GrabTimer</c> 0)
    /// after a positive <paramref name="grabBefore"/>, drop the craft <paramref name="setbackMeters"/> of
    /// arc-length back along the waypoint path from its nearest point — hovering
    /// <paramref name="hoverHeight"/> above the centreline there, facing along the segment, at rest.
    /// <paramref name="setbackMeters"/> &lt;= 0 or <paramref name="grabBefore"/> &lt;= 0 → no-op. Pure
    /// waypoint math (nearest segment, arc-setback walk).
    /// </summary>
    public static void ApplyTeratornGrabRelease(TrackData track, ref CraftState state,
        float hoverHeight, float setbackMeters, float grabBefore)
    {
        if (setbackMeters <= 0f || grabBefore <= 0f || state.GrabTimer > 0f) return;
        var wps = track.Waypoints;
        var count = wps.Count;
        if (count < 2) return;
        var loop = track.Loop;
        var segs = loop ? count : count - 1;

        // Nearest segment (+ param) to the released craft, in XZ measure.
        var bestSeg = 0;
        var bestT = 0f;
        var bestD2 = float.MaxValue;
        for (var i = 0; i < segs; i++)
        {
            var t = SegParamXZ(state.Position, wps[i], wps[(i + 1) % count]);
            var at = Vector3.Lerp(wps[i], wps[(i + 1) % count], t);
            var dx = state.Position.X - at.X;
            var dz = state.Position.Z - at.Z;
            var d2 = dx * dx + dz * dz;
            if (d2 < bestD2) { bestD2 = d2; bestSeg = i; bestT = t; }
        }

        // Walk path-arc length back from that point, bounded by an iteration guard.
        var seg = bestSeg;
        var u = bestT;
        var remaining = setbackMeters;
        for (var guard = 2 * count + 4; remaining > 0f && guard > 0; guard--)
        {
            var segLen = LengthXZ(wps[(seg + 1) % count] - wps[seg]);
            var segBack = segLen * u;
            if (segLen >= 0.0001f && segBack >= remaining)
            {
                u -= remaining / segLen;
                remaining = 0f;
                break;
            }
            remaining -= segBack;
            var prev = loop ? ((seg - 1 + count) % count) : seg - 1;
            if (prev < 0) { seg = 0; u = 0f; break; }   // open path: clamp at the start
            seg = prev;
            u = 1f;
        }
        u = Math.Clamp(u, 0f, 1f);

        // The release point on the centreline, lifted by the hover height.
        var a = wps[seg];
        var b = wps[(seg + 1) % count];
        var center = Vector3.Lerp(a, b, u);
        var tangent = b - a;
        var yaw = tangent.X * tangent.X + tangent.Z * tangent.Z > 1e-6f
            ? MathF.Atan2(tangent.X, tangent.Z) : 0f;

        state.Position = new Vector3(center.X, center.Y + hoverHeight, center.Z);
        state.Velocity = Vector3.Zero;
        state.Orientation = Quaternion.CreateFromAxisAngle(Vector3.UnitY, yaw);
    }

    private static float SegParamXZ(Vector3 p, Vector3 a, Vector3 b)
    {
        var dx = b.X - a.X; var dz = b.Z - a.Z;
        var d = dx * dx + dz * dz;
        if (d < 1e-6f) return 0f;
        return Math.Clamp(((p.X - a.X) * dx + (p.Z - a.Z) * dz) / d, 0f, 1f);
    }

    private static float LengthXZ(Vector3 v) => MathF.Sqrt(v.X * v.X + v.Z * v.Z);

    private static Vector3 BuffetAway(Vector3 pos, Vector3 center)
    {
        var away = pos - center; away.Y = 0f;
        return away.LengthSquared() > 1e-4f ? Vector3.Normalize(away) : Vector3.UnitX;
    }

    /// <summary>
    /// Adds the world wind force to the craft's velocity. Wind is a pure deterministic field keyed by
    /// worldTick, so this is order/tick-independent and declarative (no RNG).
    /// </summary>
    public static void ApplyWind(WeatherData weather, ref CraftState state, float dt, long worldTick)
    {
        state.Velocity += WorldFields.Wind(weather, state.Position, worldTick, dt) * dt;
    }

    /// <summary>
    /// Hydro: tidal water drag. The water's height pulses slowly (<see cref="WorldFields.Tide"/>),
    /// and a craft over ground that lies below the water's current height is slowed — unless it is more
    /// than <see cref="WaterAirborneClearance"/> above the surface. Ground at or above the water means
    /// no drag. No-op when the water has no drag.
    /// </summary>
    public static void ApplyWater(WaterData water, HeightField field, ref CraftState state, float dt, long worldTick)
    {
        if (water.Drag <= 0f) return;
        var waterY = WorldFields.Tide(water, worldTick, dt);
        var seabed = field.Height(state.Position.X, state.Position.Z);
        if (seabed >= waterY) return;                      // ground above the water — not submerged
        if (state.Position.Y > waterY + WaterAirborneClearance) return;   // clear above the surface
        // Choppiness: a stormy, deterministic wave field scales the drag — the "watch the swell"
        // timing cue.
        var d = water.Drag;
        if (water.ChoppinessDrag > 0f)
            d *= 1f + water.ChoppinessDrag * WorldFields.Choppiness(water, state.Position, worldTick, dt);
        state.Velocity *= MathF.Max(0f, 1f - d * dt);
    }

    /// <summary>
    /// Couriers/Hydro: tidal water current. A field velocity is pushed into a craft drifting on the
    /// water (beneath its surface, in its waterborne band — the same notion as <see cref="ApplyWater"/>);
    /// no-op when the water has no flow.
    /// </summary>
    public static void ApplyCurrent(WaterData water, HeightField field, ref CraftState state, float dt, long worldTick)
    {
        var current = WorldFields.Current(water, state.Position, worldTick, dt);
        if (current == Vector3.Zero) return;
        var waterY = WorldFields.Tide(water, worldTick, dt);
        if (field.Height(state.Position.X, state.Position.Z) >= waterY) return;
        if (state.Position.Y > waterY + WaterAirborneClearance) return;   // clear above the surface
        state.Velocity += current * dt;
    }

    // ---------------------------------------------------------------- survival (no-op when survival == null)

    /// <summary>Refuels and fully repairs the craft. No-op when survival is off.</summary>
    public static void FillTanks(SurvivalData survival, ref CraftState state)
    {
        if (survival == null) return;
        state.Fuel = survival.FuelCapacity;
        state.Integrity = survival.MaxIntegrity;
        state.Disabled = false;
        state.WreckTimer = 0f;
    }

    /// <summary>
    /// Fuel / throttle / wreck bookkeeping. While wrecked (<c>wreckTimer &gt; 0</c>) the craft is held
    /// still with neutral input and stays disabled; otherwise it burns fuel (idle + throttle, + the boost
    /// burn under boost) and trips <c>Disabled</c> when the tank is empty or the hull is gone. Returns
    /// the intent with throttle and boost stripped on a disabled craft.
    /// </summary>
    public static InputIntent ApplySurvival(SurvivalData survival, ref CraftState state, InputIntent intent, float dt)
    {
        intent = intent.Sanitized();
        if (state.WreckTimer > 0f)
        {
            state.Velocity = Vector3.Zero;
            state.AngularVelocity = Vector3.Zero;
            state.Disabled = true;
            return InputIntent.Neutral;
        }

        var throttle = MathF.Abs(intent.Throttle);
        var burn = survival.IdleBurn + survival.ThrottleBurn * throttle
                   + (intent.Boost ? survival.BoostBurn * throttle : 0f);
        state.Fuel = MathF.Max(0f, state.Fuel - burn * dt);
        state.Disabled = state.Fuel <= 0f || state.Integrity <= 0f;
        return state.Disabled
            ? intent with { Throttle = 0f, Boost = false }
            : intent;
    }

    /// <summary>Fuel-zone features top the tank when the craft overlaps one (Cracked Sanctuary).</summary>
    public static void ApplyFuelZones(TrackData track, SurvivalData survival, ref CraftState state, float dt)
    {
        foreach (var z in track.FuelZones)
        {
            if (!WithinHorizontal(state.Position, z.Position, z.Radius)) continue;
            state.Fuel = MathF.Min(survival.FuelCapacity, state.Fuel + z.Strength * dt);
        }
    }

    /// <summary>Repair-zone features mend integrity when the craft overlaps one (Cracked Sanctuary).</summary>
    public static void ApplyRepairZones(TrackData track, SurvivalData survival, ref CraftState state, float dt)
    {
        foreach (var z in track.RepairZones)
        {
            if (!WithinHorizontal(state.Position, z.Position, z.Radius)) continue;
            state.Integrity = MathF.Min(survival.MaxIntegrity, state.Integrity + z.Strength * dt);
        }
    }

    /// <summary>
    /// True when a craft may drive through obstacles: its tuning allows it and it is heavy enough
    /// (<see cref="KnockObstacleMinMass"/>).
    /// </summary>
    public static bool KnocksObstacles(CraftTuning tuning)
        => tuning.CanKnockObstacles && tuning.Mass >= KnockObstacleMinMass;

    /// <summary>
    /// Hull obstacles (Brawl / Siege). Each is a circular wall rising from the track surface to
    /// <c>Height</c>: a craft whose centre is below that top and within the combined radii is shoved back
    /// out to the rim and bounces off, losing integrity scaled by
    /// <see cref="SurvivalData.CollisionDamage"/> when survival is on. <see cref="CraftState.Collided"/>
    /// is set on contact regardless of survival so the cue still fires.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <paramref name="obstacleGrid"/>/<paramref name="destroyed"/> (mode-owned): with a grid only the
    /// obstacles whose cells fall within the craft's reach are tested. A <paramref name="destroyed"/>
    /// obstacle is passable: no shove, no damage, <see cref="CraftState.Collided"/> stays false.
    /// </para>
    /// <para>
    /// <paramref name="craftKnocks"/> (see <see cref="KnocksObstacles"/>) or an active phantom timer lets
    /// the craft drive THROUGH — no shove, no impact damage, no <see cref="CraftState.Collided"/>.
    /// <paramref name="boxes"/> (the craft's footprint boxes) add a circle-vs-rotated-box test per
    /// candidate after the radius test. Both null = the radius-only behavior.
    /// </para>
    /// </remarks>
    public static void ApplyObstacles(TrackData track, HeightField field, float craftRadius,
        ref CraftState state, SurvivalData survival = null, float damageScale = 1f,
        SpatialGrid obstacleGrid = null, IReadOnlySet<int> destroyed = null,
        bool craftKnocks = false, IReadOnlyList<CollisionBox> boxes = null)
    {
        state.Collided = false;
        var obs = track.Obstacles;
        if (obs.Count == 0) return;
        var (cos, sin) = HeadingCosSin(state.Orientation);
        if (craftKnocks || state.PhantomTimer > 0f) return;      // traversable hulls; a phantom passes through too

        if (obstacleGrid == null)
        {
            for (var i = 0; i < obs.Count; i++)
                ResolveObstacle(obs[i], i, field, craftRadius, ref state, survival,
                    damageScale, destroyed, boxes, cos, sin);
        }
        else
        {
            // The query square around the craft grows by the largest obstacle half-extent; the
            // per-obstacle footprint/height gates still decide who actually resolves.
            var cand = _candBuf ??= new List<int>();
            var seen = _seenBuf ??= new HashSet<int>();
            var reach = craftRadius + obstacleGrid.MaxHalfExtent;
            obstacleGrid.Query(state.Position.X - reach, state.Position.Z - reach,
                state.Position.X + reach, state.Position.Z + reach, cand, seen);
            for (var k = 0; k < cand.Count; k++)
                ResolveObstacle(obs[cand[k]], cand[k], field, craftRadius, ref state, survival,
                    damageScale, destroyed, boxes, cos, sin);
        }
    }

    /// <summary>
    /// Resolves one circular hull. The height gate compares the craft's centre with the obstacle's top
    /// above the road surface at the obstacle's centre.
    /// </summary>
    private static void ResolveObstacle(ObstacleData obs, int index, HeightField field,
        float craftRadius, ref CraftState state, SurvivalData survival, float damageScale,
        IReadOnlySet<int> destroyed, IReadOnlyList<CollisionBox> boxes, float cos, float sin)
    {
        // A destroyed obstacle is passable: no shove, no damage, no Collided.
        if (destroyed != null && destroyed.Contains(index)) return;

        var surfaceY = field.Height(obs.Position.X, obs.Position.Z);
        if (state.Position.Y >= surfaceY + obs.Height) return;    // craft is above this hull's top

        var toC = state.Position - obs.Position;
        toC.Y = 0f;
        var r = obs.Radius + craftRadius;
        var d2 = toC.LengthSquared();
        if (d2 >= r * r) return;                                   // outside the flat reach

        // OBB guide: a craft carrying collision boxes only touches the obstacle where
        // at least one of its boxes overlaps the obstacle circle.
        if (!BoxesOverlapCircle(boxes, state.Position, cos, sin, obs.Position.X, obs.Position.Z, obs.Radius))
            return;

        var dist = MathF.Sqrt(d2);
        var n = dist > 1e-4f ? toC / dist : Vector3.UnitX;
        state.Position += n * (r - dist);                         // snap back to the rim

        var vn = Vector3.Dot(state.Velocity, n);
        if (vn < 0f)
        {
            // Bounce off with restitution ObstacleRestitution (removes (1 + e) of the inward speed).
            state.Velocity -= n * (vn * 1.25f);
            if (survival != null && survival.CollisionDamage > 0f)
            {
                var damage = -(vn * survival.CollisionDamage * damageScale
                               * ImpactDamageFactor(-vn));
                state.Integrity = MathF.Max(0f, state.Integrity - AbsorbShield(ref state, damage));
            }
        }
        state.Collided = true;
    }

    /// <summary>
    /// Impact speed → damage factor: 0 up to <see cref="GentleImpactSpeed"/>, a smoothstep ramp to 1 at
    /// <see cref="FullImpactSpeed"/> and beyond. Shared by the obstacle and craft resolvers. Pure
    /// function of the impact speed.
    /// </summary>
    public static float ImpactDamageFactor(float impactSpeed)
    {
        const float Lo = GentleImpactSpeed, Hi = FullImpactSpeed;
        if (impactSpeed <= Lo) return 0f;
        if (impactSpeed >= Hi) return 1f;
        var t = (impactSpeed - Lo) / (Hi - Lo);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Circle-on-circle craft collisions (Brawl). Each contact (every craft's start-of-step snapshot,
    /// this craft excluded by <paramref name="selfId"/>) within overlapping radii and a height band is
    /// resolved CENTRE-TO-CENTRE: push out along the normal — weighted by the OTHER craft's mass share
    /// (the heavy barge barely budges, the light one is bumped away) — bounce on the closing relative
    /// speed, damage at half the obstacle rate (<see cref="SurvivalData.CollisionDamage"/>), the
    /// tangential rub into a deterministic spin kick (the bumper-car read), and this craft's Collided
    /// flag set so the cue shows.
    /// </summary>
    public static void ApplyCraftCollisions(ref CraftState state, int selfId, float selfRadius, float selfMass,
        IReadOnlyList<CraftContact> contacts, SurvivalData survival = null, float damageScale = 1f,
        List<CraftCollision> collisions = null, IReadOnlyList<CollisionBox> selfBoxes = null)
    {
        var (cos, sin) = HeadingCosSin(state.Orientation);
        for (var i = 0; i < contacts.Count; i++)
        {
            var other = contacts[i];
            if (other.Id == selfId) continue;
            var toOther = state.Position - other.Position;
            if (MathF.Abs(toOther.Y) > CraftCollisionBand) continue;   // too far apart vertically
            toOther.Y = 0f;
            var r = selfRadius + other.Radius;
            var d2 = toOther.LengthSquared();
            if (d2 >= r * r) continue;
            // OBB pair guide: with collision boxes the bump only happens where one of
            // this craft's boxes overlaps the other's circle. Without boxes the radius decision stands.
            if (!BoxesOverlapCircle(selfBoxes, state.Position, cos, sin, other.Position.X, other.Position.Z, other.Radius))
                continue;

            var dist = MathF.Sqrt(d2);
            var n = dist > 1e-4f ? toOther / dist : Vector3.UnitX;    // other → self
            var pushShare = selfMass + other.Mass > 1e-3f ? other.Mass / (selfMass + other.Mass) : 0.5f;
            // Barge boost: a heavier other craft shoves this one farther than its mass share alone,
            // growing with the mass ratio up to BargeBoost; no effect at equal weight.
            var bargeMult = 1f + BargeBoost
                * MathF.Min(1f, MathF.Max(0f, other.Mass / MathF.Max(selfMass, 1f) - 1f));
            var recoilShare = pushShare * bargeMult;                  // this craft's multiplied recoil weight
            state.Position += n * ((r - dist) * recoilShare);         // separate by that weighted share

            var rel = state.Velocity - other.Velocity;                // closing test is RELATIVE
            var vn = Vector3.Dot(rel, n);
            if (vn < 0f)
            {
                state.Velocity -= n * (vn * 1.2f * recoilShare);      // bounce with CraftRestitution
                if (survival != null && survival.CollisionDamage > 0f)
                {
                    // Half the obstacle rate, ramped by the closing speed via the shared curve.
                    var damage = -(vn * survival.CollisionDamage * CraftCollisionDamageScale * damageScale
                                   * ImpactDamageFactor(-vn));
                    state.Integrity = MathF.Max(0f, state.Integrity - AbsorbShield(ref state, damage));
                }
                // Spin kick — the bumper-car read — from the TANGENTIAL rub of the relative velocity.
                var tangential = rel - n * vn;
                var rot = n.Z * tangential.X - n.X * tangential.Z;
                state.SpinKick = Math.Clamp(state.SpinKick + CraftSpinFactor * recoilShare * rot,
                    -CraftMaxSpin, CraftMaxSpin);
                if (collisions != null && selfId < other.Id)          // one event per contact — lower id records it
                    collisions.Add(new CraftCollision((state.Position + other.Position) * 0.5f, -vn));
            }
            state.Collided = true;
        }
    }

    /// <summary>
    /// Integrates the accumulated <see cref="CraftState.SpinKick"/> into a visual yaw spin and decays it
    /// (exponential, ~5/s). A no-op once the kick has decayed to ~zero.
    /// </summary>
    public static void ApplySpin(ref CraftState state, float dt)
    {
        if (state.SpinKick == 0f) return;
        state.Orientation = Quaternion.Normalize(
            Quaternion.CreateFromAxisAngle(Vector3.UnitY, state.SpinKick * dt) * state.Orientation);
        state.SpinKick *= 1f - MathF.Min(1f, CraftSpinDamp * dt);
        if (MathF.Abs(state.SpinKick) < 1e-4f) state.SpinKick = 0f;
    }

    /// <summary>
    /// Track walls (Canyon Gauntlet): a craft whose XZ centre drifts more than
    /// <c>Width/2</c> from its centreline is snapped back to the edge and bounces off, losing most of the
    /// outward velocity. Pure waypoint math. No-op when <see cref="TrackData.Walls"/> is false or the
    /// track has no segments.
    /// </summary>
    public static void ApplyWalls(TrackData track, ref CraftState state, float dt,
        SurvivalData survival = null, float damageScale = 1f, List<WallContact> contacts = null)
    {
        if (!track.Walls) return;
        // With obstacles present, the obstacle resolver already reset Collided this tick.
        if (track.Obstacles.Count == 0) state.Collided = false;
        if (!NearestEdge(track.Waypoints, state.Position, track.Loop,
                out var outward, out var lateral, out _)) return;
        var limit = track.Width * 0.5f;
        if (lateral <= limit) return;
        state.Position -= outward * (lateral - limit);            // snap back to the edge
        var vn = Vector3.Dot(state.Velocity, outward);
        if (vn > 0f)
        {
            // Bounce off the wall, keeping a quarter of the outward speed as rebound.
            state.Velocity -= outward * (vn * 1.25f);
            if (survival != null && survival.CollisionDamage > 0f)
                state.Integrity = MathF.Max(0f, state.Integrity
                    - AbsorbShield(ref state, vn * survival.CollisionDamage * damageScale));
            contacts?.Add(new WallContact(state.Position, vn));    // outward closing speed — the contact cue's strength
        }
        state.Collided = true;
    }

    /// <summary>
    /// Bridge & gateway underside. Casts straight up from the craft against the given
    /// ceiling surfaces; when the nearest hit is closer than <paramref name="clearance"/>, the craft is
    /// pushed down until it sits exactly <paramref name="clearance"/> below it and loses any upward
    /// velocity. <paramref name="grid"/> is the surfaces' prebuilt index, or null for the brute force;
    /// empty surfaces or clearance &lt;= 0 → no-op.
    /// </summary>
    public static void ApplyCeiling(IReadOnlyList<Triangle> surfaces,
        SpatialGrid grid, float clearance, ref CraftState state)
    {
        if (surfaces.Count == 0 || clearance <= 0f) return;
        var pos = state.Position;
        var nearest = float.MaxValue;
        if (grid != null)
        {
            var cand = _candBuf ??= new List<int>();
            var seen = _seenBuf ??= new HashSet<int>();
            grid.Query(pos.X - 1e-3f, pos.Z - 1e-3f, pos.X + 1e-3f, pos.Z + 1e-3f, cand, seen);
            for (var k = 0; k < cand.Count; k++)
            {
                if (surfaces[cand[k]].RaycastUp(pos, Vector3.UnitY, clearance, out var hit)
                    && hit.Distance < nearest) nearest = hit.Distance;
            }
        }
        else
        {
            for (var k = 0; k < surfaces.Count; k++)
            {
                if (surfaces[k].RaycastUp(pos, Vector3.UnitY, clearance, out var hit)
                    && hit.Distance < nearest) nearest = hit.Distance;
            }
        }
        if (nearest < clearance)
        {
            // Push the craft down until it is exactly `clearance` below the ceiling, and strip any
            // upward velocity (no bounce).
            state.Position = new Vector3(pos.X, pos.Y - (clearance - nearest), pos.Z);
            if (state.Velocity.Y > 0f) state.Velocity.Y = 0f;
        }
    }

    /// <summary>
    /// Walks the waypoint list for the segment nearest this point. <paramref name="tangent"/> is its
    /// unit XZ direction; <paramref name="outwardNormal"/> the in-plane (flat-XZ) direction toward this
    /// point from the nearest point on that segment — degenerates to a perpendicular of the tangent
    /// only when the point sits exactly on the centreline.
    /// </summary>
    private static bool NearestEdge(IReadOnlyList<Vector3> waypoints, Vector3 pos, bool loop,
        out Vector3 outwardNormal, out float lateral, out Vector3 tangent)
    {
        outwardNormal = Vector3.Zero;
        lateral = 0f;
        tangent = Vector3.UnitZ;
        var count = waypoints.Count;
        if (count < 2) return false;
        var p = new Vector3(pos.X, 0f, pos.Z);
        var best = float.MaxValue;
        var bestClosest = default(Vector3);
        var bestTangent = Vector3.UnitZ;
        var segs = loop ? count : count - 1;
        for (var i = 0; i < segs; i++)
        {
            var a = waypoints[i]; a.Y = 0f;
            var b = waypoints[(i + 1) % count]; b.Y = 0f;
            var ab = b - a;
            var len2 = ab.LengthSquared();
            var t = len2 > 1e-6f ? Math.Clamp(Vector3.Dot(p - a, ab) / len2, 0f, 1f) : 0f;
            var closest = a + ab * t;
            var d2 = (p - closest).LengthSquared();
            if (d2 < best)
            {
                best = d2;
                bestClosest = closest;
                bestTangent = len2 > 1e-6f ? ab / MathF.Sqrt(len2) : Vector3.UnitZ;
            }
        }
        var outward = p - bestClosest;
        lateral = outward.Length();
        outwardNormal = lateral > 1e-4f ? outward / lateral : new Vector3(bestTangent.Z, 0f, -bestTangent.X);
        tangent = bestTangent;
        return true;
    }

    public static bool WithinHorizontal(Vector3 a, Vector3 b, float radius)
    {
        var d = a - b;
        d.Y = 0f;
        return d.LengthSquared() <= radius * radius;
    }

    /// <summary>
    /// Heading cos/sin from a yaw quaternion: transform +Z (chassis forward) by orientation, normalise XZ.
    /// </summary>
    private static (float cos, float sin) HeadingCosSin(Quaternion orientation)
    {
        var f = Vector3.Transform(Vector3.UnitZ, orientation);
        var len = MathF.Sqrt(f.X * f.X + f.Z * f.Z);
        return len > 1e-6f ? (f.Z / len, f.X / len) : (1f, 0f);
    }

    /// <summary>
    /// True when the circle overlaps at least one body box's XZ footprint — or when no footprint is
    /// loaded (null/empty boxes), which leaves the circle test alone.
    /// </summary>
    private static bool BoxesOverlapCircle(IReadOnlyList<CollisionBox> boxes, Vector3 pos,
        float cos, float sin, float cx, float cz, float r)
    {
        if (boxes == null || boxes.Count == 0) return true;
        for (int i = 0; i < boxes.Count; i++)
            if (boxes[i].OverlapsCircle(pos.X, pos.Z, cos, sin, cx, cz, r)) return true;
        return false;
    }
}
