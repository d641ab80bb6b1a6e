/*
 * Maps one craft's state and input intent to engine control values, keeping no state between
 * calls. HazardSlow01 measures how deep the player is in a slow zone. The caller passes that value
 * into Player, where DuckThrottle uses it to reduce the throttle. Player also gets the drift level
 * from LateralSpeed01. slow01 defaults to zero, so a caller that omits the hazard step gets an
 * unducked throttle.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using HoverGame.Core.Content;
using HoverGame.Core.Simulation;

namespace HoverGame.Core.Audio;

/// <summary>
/// The pure (host + test) half of the craft engine audio: turns a craft's state and intent
/// into the engine's control values. Every function is pure and deterministic, so it is
/// headless-testable. The perf-override (the slow-mo pads) hurts your engine — so it
/// outputs a duck, never a pitch boost.
/// </summary>
public static class EngineAudioDrive
{
    /// <summary>The throttle ducks by up to this much while the perf-override zone slows you —
    /// a muted, strained engine, never a boost.</summary>
    public const float SlowThrottleDuck = 0.6f;

    /// <summary>The player craft's audio inputs, purely from its state + own intent: the
    /// engine drivers (0..1) and boost noise; the ducked throttle; steering and drift.</summary>
    public static PlayerDrive Player(in CraftState s, InputIntent intent, float maxSpeed, float slow01 = 0f)
    {
        // Speed01 is not clamped and can exceed 1 above maxSpeed. The length also includes
        // vertical velocity. A zero or negative maxSpeed gives 0 instead of dividing by zero.
        var speed01 = maxSpeed > 0f ? s.Velocity.Length() / maxSpeed : 0f;
        var boost01 = s.Boosting ? 1f : 0f;
        // Steering direction is discarded, so full left and full right both give 1. At slow01 1
        // the throttle keeps 40 percent of its value, for example 1 becomes 0.4.
        return new PlayerDrive(DuckThrottle(intent.Throttle, slow01), speed01, boost01,
                               MathF.Abs(intent.Steer), LateralSpeed01(in s, maxSpeed));
    }

    /// <summary>
    /// Duck the throttle for the perf-override: a muted, strained engine rather than a
    /// boost. The slow factor is clamped to [0,1].
    /// </summary>
    public static float DuckThrottle(float throttle01, float slow01)
        => throttle01 * (1f - SlowThrottleDuck * Math.Clamp(slow01, 0f, 1f));

    /// <summary>
    /// The perf-override zone factor ("heavier gravity / time-slow"), 0 = outside, 1 = the
    /// slow field's centre, from the player's position only.
    /// </summary>
    public static float HazardSlow01(IReadOnlyList<TrackFeature>? hazards, Vector3 pos)
    {
        // No hazards means no slowdown.
        if (hazards == null || hazards.Count == 0) return 0f;
        float best = 0f;
        foreach (var h in hazards)
        {
            // Zones with a zero or negative radius are skipped, which avoids dividing by zero
            // below.
            if (h.Radius <= 0f) continue;
            // Distance is measured on the ground plane only, so height above a zone doesn't weaken
            // it.
            var dx = pos.X - h.Position.X; var dz = pos.Z - h.Position.Z;
            var dist = MathF.Sqrt(dx * dx + dz * dz);
            // With radius 10 and distance 4, f is 0.6. Outside the radius f is negative, so best
            // stays 0. Overlapping zones don't add up: the strongest one wins.
            var f = 1f - dist / h.Radius;
            if (f > best) best = f;
        }
        return Math.Clamp(best, 0f, 1f);
    }

    /// <summary>
    /// Lateral speed (sideways to the nose) as 0..1 of <paramref name="maxSpeed"/> — the
    /// drift level. 0 on a straight line, ~1 in a fast slide.
    /// </summary>
    public static float LateralSpeed01(in CraftState s, float maxSpeed)
    {
        if (maxSpeed <= 0f) return 0f;
        // The nose is +Z rotated by the craft's orientation, then flattened onto the ground plane.
        var fwd = Vector3.Transform(Vector3.UnitZ, s.Orientation);
        fwd.Y = 0f;
        // A nose pointing almost straight up or down has no usable horizontal direction, so world
        // +Z is used instead.
        fwd = fwd.LengthSquared() > 1e-6f ? Vector3.Normalize(fwd) : Vector3.UnitZ;
        var v = s.Velocity; v.Y = 0f;
        // Subtracting the forward component leaves the sideways part. For example, velocity
        // (6,0,8) with nose +Z gives (6,0,0), which is 0.2 at maxSpeed 30.
        var lat = v - fwd * Vector3.Dot(v, fwd);
        return Math.Clamp(lat.Length() / maxSpeed, 0f, 1f);
    }

    /// <summary>The player engine's inputs.</summary>
    public readonly record struct PlayerDrive(float Throttle, float Speed01, float Boost01, float Steer01, float Lateral01);
}
