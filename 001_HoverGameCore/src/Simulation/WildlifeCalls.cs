/*
 * Computes where each wildlife group is from the track and elapsed time alone, so any tick can be
 * evaluated directly without stored state. Evaluate reads the track's wildlife config and hashes a
 * salt through Offset01 to pick an anchor waypoint for each group. Herds are then shifted sideways
 * off the route, and Orbit places every group on a circle around its centre. Flocks use odd salts
 * and herds even ones, so the two kinds draw independently. All variation comes from Offset01, so
 * the same inputs give the same groups.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using HoverGame.Core.Content;

namespace HoverGame.Core.Simulation
{
    /// <summary>
    /// Deterministic wildlife — <see cref="WildlifeConfig"/>. Flocks orbit in the air,
    /// herds orbit on the ground; positions are a closed form of (track, tick, dt).
    /// </summary>
    public static class WildlifeCalls
    {
        private const float TwoPi = MathF.PI * 2f;

        /// <summary>A simulated group.</summary>
        public readonly record struct WildlifeGroup(
            WildlifeKind Kind,
            Vector3 Center,
            float Heading,
            int Count,
            int Seed);

        /// <summary>Every live group at <paramref name="tick"/>, flocks first then herds.</summary>
        public static IReadOnlyList<WildlifeGroup> Evaluate(TrackData track, long tick, float dt)
        {
            WildlifeConfig? config = track.Wildlife;
            if (config is null)
            {
                return Array.Empty<WildlifeGroup>();
            }

            // Negative counts are treated as zero, so they never produce a negative list capacity.
            int flocks = Math.Max(0, config.FlockCount);
            int herds = Math.Max(0, config.HerdCount);
            if (flocks + herds == 0)
            {
                return Array.Empty<WildlifeGroup>();
            }

            // Elapsed seconds: for example, tick 120 at a dt of 1/60 gives t = 2.
            float t = tick * dt;
            var groups = new List<WildlifeGroup>(flocks + herds);

            for (int i = 0; i < flocks; i++)
            {
                long salt = i * 2L + 1L;
                Vector3 anchor = Anchor(track, salt);
                // Flock orbit radius falls in [90, 150); a draw of 0.5 gives 120 m.
                groups.Add(Orbit(WildlifeKind.Flock,
                    anchor,
                    config.FlockAltitude,
                    orbitRadius: 90f + 60f * Offset01(i * 17L + 1L),
                    config.DriftSpeed,
                    config.BirdsPerFlock,
                    t,
                    i * 101L + 5L));
            }

            for (int i = 0; i < herds; i++)
            {
                long salt = i * 2L + 2L;
                int idx = AnchorIndex(track, salt);
                // The herd centre is the anchor waypoint pushed HerdOffset metres to one side of
                // the route, with the side chosen per salt.
                Vector3 centre = Anchor(track, salt) + SideOffset(track, idx, config.HerdOffset, salt);
                groups.Add(Orbit(WildlifeKind.Herd,
                    centre,
                    0f,
                    orbitRadius: 70f + 40f * Offset01(i * 23L + 9L),
                    config.DriftSpeed * 0.6f,
                    config.AnimalsPerHerd,
                    t,
                    i * 211L + 13L));
            }

            return groups;
        }

        private static int AnchorIndex(TrackData track, long salt)
        {
            int count = track.Waypoints.Count;
            if (count == 0)
            {
                return 0;
            }

            // Scales the [0,1) draw to an index, and the next line clamps it in case rounding
            // reaches count. For example, a draw of 0.99 with 5 waypoints gives index 4.
            int idx = (int)(Offset01(salt) * count);
            return idx >= count ? count - 1 : idx;
        }

        private static Vector3 Anchor(TrackData track, long salt) =>
            track.Waypoints.Count == 0 ? track.StartPosition : track.Waypoints[AnchorIndex(track, salt)];

        private static Vector3 SideOffset(TrackData track, int idx, float distance, long salt)
        {
            IReadOnlyList<Vector3> waypoints = track.Waypoints;
            if (distance <= 0f || waypoints.Count < 2)
            {
                return Vector3.Zero;
            }

            // Clamping at the ends turns the tangent into a one-sided difference at the first and
            // last waypoints.
            int prev = Math.Max(0, idx - 1);
            int next = Math.Min(waypoints.Count - 1, idx + 1);
            Vector3 tangent = waypoints[next] - waypoints[prev];
            // Zeroing Y keeps the offset horizontal. A near-zero tangent, such as from coincident
            // waypoints, returns no offset instead of normalizing a zero vector.
            tangent.Y = 0f;
            if (tangent.LengthSquared() < 1e-4f)
            {
                return Vector3.Zero;
            }

            // Mapping (x, z) to (-z, x) rotates the tangent 90 degrees in the ground plane.
            Vector3 left = Vector3.Normalize(new Vector3(-tangent.Z, 0f, tangent.X));
            float side = Offset01(salt * 31L + 7L) < 0.5f ? -1f : 1f; // which side of the road this herd grazes
            return left * distance * side;
        }

        private static WildlifeGroup Orbit(
            WildlifeKind kind,
            Vector3 centre,
            float altitude,
            float orbitRadius,
            float speed,
            int count,
            float t,
            long salt)
        {
            float phase = Offset01(salt) * TwoPi;
            float dir = Offset01(salt * 7L + 3L) < 0.5f ? -1f : 1f; // CW or CCW, deterministic per group

            // speed = angular rate * orbitRadius ⇒ the configured DriftSpeed is arc speed in
            // m/s regardless of how big the orbit is.
            float angular = orbitRadius > 1f ? speed / orbitRadius : 0f;
            // For example, a speed of 6 on a 120 m radius gives 0.05 rad/s, so theta advances 1
            // rad after 20 s.
            float theta = phase + dir * angular * t;

            Vector3 position = new(
                centre.X + orbitRadius * MathF.Cos(theta),
                centre.Y + altitude,
                centre.Z + orbitRadius * MathF.Sin(theta));

            // Heading is orthogonal to the radius: the way the group is actually moving.
            float heading = theta + dir * (MathF.PI * 0.5f);

            // Count is raised to at least 1, and the salt doubles as the seed, cast to int.
            return new WildlifeGroup(kind, position, heading, Math.Max(1, count), (int)salt);
        }

        /// <summary>A deterministic [0,1) draw from <paramref name="n"/>, high 24 bits of the mixed hash.</summary>
        private static float Offset01(long n)
        {
            // Multiply and xor-shift steps mix n. The top 24 bits, scaled by 2^-24, convert
            // exactly to a float and stay below 1.
            ulong x = (ulong)n * 0x9E3779B97F4A7C15UL + 0x9E3779B97F4A7C15UL;
            x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
            x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
            x ^= x >> 31;
            return (float)(x >> 40) * (1f / 16777216f);
        }
    }
}
