using System.Numerics;
using HoverGame.Core.Content;
using HoverGame.Core.Simulation;

namespace HoverGame.Core.AI;

/// <summary>
/// Applies <see cref="AssistConfig"/> to a raw <see cref="InputIntent"/>, looking at the raw stick, the craft's
/// state and the track's waypoints. Pure and deterministic: the same inputs always give the same intent.
/// </summary>
public static class DrivingAssists
{
    /// <summary>
    /// The driver's intent with the configured assists layered on. With no assist enabled this
    /// returns <paramref name="raw"/>.
    /// </summary>
    /// <param name="tuning">The knobs the corrections are scaled by; null is the shipped defaults.</param>
    public static InputIntent Apply(AssistConfig cfg, IReadOnlyList<System.Numerics.Vector3> waypoints, in CraftState s,
                                    in InputIntent raw, bool loop = true, AssistTuning? tuning = null)
    {
        if (!cfg.Any) return raw;
        var t = tuning ?? AssistTuning.Default;
        var intent = raw;

        if (cfg.AutoAccelerate && raw.Throttle >= 0f)
            intent.Throttle = 1f;

        if (cfg.Steering || cfg.Braking)
        {
            var facing = Vector3.Transform(Vector3.UnitZ, s.Orientation);
            facing.Y = 0f;
            var target = LineTarget(waypoints, s.Position, t.LineLookAhead, loop);
            var toTarget = target - s.Position;
            toTarget.Y = 0f;
            if (facing.LengthSquared() > 1e-6f && toTarget.LengthSquared() > 1e-4f)
            {
                facing = Vector3.Normalize(facing);
                var toTargetN = Vector3.Normalize(toTarget);

                if (cfg.Steering)
                {
                    // Signed turn toward the target. A steer already deflected keeps the lead — assists correct
                    // a neutral stick, they don't fight a driven one.
                    float turn = Math.Clamp(-Vector3.Cross(facing, toTargetN).Y * t.SteerGain, -1f, 1f);
                    float authority = 1f - MathF.Abs(intent.Steer);
                    intent.Steer = Math.Clamp(intent.Steer + authority * turn * t.SteerStrength, -1f, 1f);
                }

                if (cfg.Braking)
                {
                    float alignment = Vector3.Dot(facing, toTargetN);
                    float flatSpeed = new Vector3(s.Velocity.X, 0f, s.Velocity.Z).Length();
                    if (alignment < t.BrakeAlignThreshold && flatSpeed > t.BrakeSpeedThreshold)
                    {
                        intent.Brake = true;
                        intent.Throttle = MathF.Min(intent.Throttle, t.BrakeThrottle);
                    }
                }
            }
        }

        return intent.Sanitized();
    }

    /// <summary>
    /// The point on the racing line a reference rider aims at: find the closest point on the polyline to
    /// the craft, then walk <paramref name="lookAhead"/> metres along it (wrapping on a loop).
    /// </summary>
    public static Vector3 LineTarget(IReadOnlyList<System.Numerics.Vector3> waypoints, System.Numerics.Vector3 position, float lookAhead, bool loop = true)
    {
        int n = waypoints.Count;
        if (n == 0) return position;
        if (n == 1) return waypoints[0];

        float best = float.MaxValue;
        int bestSeg = 0;
        var bestPos = waypoints[0];
        int segCount = loop ? n : n - 1;
        for (int i = 0; i < segCount; i++)
        {
            var c = ClosestOnSegment(position, waypoints[i], waypoints[(i + 1) % n]);
            float d = (position - c).LengthSquared();
            if (d < best) { best = d; bestSeg = i; bestPos = c; }
        }

        var pos = bestPos;
        int seg = bestSeg;
        float remaining = lookAhead;
        for (int guard = 0; guard <= n; guard++)
        {
            if (!loop && seg >= n - 1) return pos;
            var next = waypoints[(seg + 1) % n];
            var toNext = next - pos;
            toNext.Y = 0f;
            float len = toNext.Length();
            if (len >= remaining) return pos + (len > 1e-6f ? toNext / len * remaining : Vector3.Zero);
            remaining -= len;
            pos = next;
            seg = (seg + 1) % n;
        }

        return pos;
    }

    private static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        var ab = b - a;
        float lenSq = ab.LengthSquared();
        float t = lenSq > 1e-6f ? Math.Clamp(Vector3.Dot(p - a, ab) / lenSq, 0f, 1f) : 0f;
        return a + ab * t;
    }
}
