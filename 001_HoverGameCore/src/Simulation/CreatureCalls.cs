/*
 * Schedules creature cries for a track from the tick count alone. Cry k falls at (k + 0.25 +
 * 0.65·r)·period, where r is a hash of k in [0, 1). Evaluate reports a cry when that time falls
 * inside the current tick. SourceFor places the cry on a ring outside the waypoint bounds, with a
 * hashed bearing, distance and height. No state is kept, so identical track, tick and dt give
 * identical events.
 */
using System;
using System.Numerics;
using HoverGame.Core.Content;

namespace HoverGame.Core.Simulation;



public static class CreatureCalls
{
    private const float LeadIn = 0.25f;

    private const float JitterSpan = 0.65f;

    private const float MinDistance = 350f;

    private const float DistanceSpread = 320f;

    private const float MinHeight = 60f;

    private const float HeightSpread = 90f;


    /// <summary>
    /// Tick n covers the interval (t0, t1]. Each cry lies in [0.25, 0.9) of its own period, so only
    /// cry floor(t1/period) or the one before it can land in that interval. Example: period 10 and
    /// dt 0.1 at tick 30 give t1 3.0 and highest 0. If cry 0 falls at 5.2, ordinal becomes -1 and
    /// nothing is reported.
    /// </summary>
    public static CryEvent Evaluate(TrackData track, long tick, float dt)
    {
        var period = track.CreatureCryPeriod;
        if (period <= 0f || tick <= 0L) return default;

        float t1 = tick * dt, t0 = (tick - 1) * dt;

        long highest = (long)MathF.Floor(t1 / period);
        long ordinal = CryTime(highest) <= t1 ? highest : highest - 1;
        if (ordinal < 0) return default;

        float ct = CryTime(ordinal);
        if (!(ct > t0 && ct <= t1)) return default;
        return new CryEvent(true, (int)ordinal, SourceFor(track, ordinal));

        float CryTime(long k) => (k + LeadIn + JitterSpan * Offset01(k)) * period;
    }



    /// <summary>
    /// Hashing distinct affine inputs of the ordinal gives the bearing, distance and height
    /// separate values. The source sits 350 to 670 units beyond the footprint radius, and 60 to 150
    /// units above the center.
    /// </summary>
    private static Vector3 SourceFor(TrackData track, long ordinal)
    {
        var (center, radius) = Footprint(track);
        float bearing = Offset01(ordinal * 31L + 7L) * MathF.Tau;
        float distance = radius + MinDistance + DistanceSpread * Offset01(ordinal * 53L + 19L);
        float height = MinHeight + HeightSpread * Offset01(ordinal * 71L + 3L);
        return new Vector3(
            center.X + distance * MathF.Cos(bearing),
            center.Y + height,
            center.Z + distance * MathF.Sin(bearing));
    }


    /// <summary>
    /// Returns the center and half-diagonal of the waypoints' axis-aligned bounding box. With no
    /// waypoints it returns the start position and radius 0.
    /// </summary>
    private static (Vector3 Center, float Radius) Footprint(TrackData track)
    {
        if (track.Waypoints.Count == 0) return (track.StartPosition, 0f);
        var lo = track.Waypoints[0];
        var hi = track.Waypoints[0];
        foreach (var p in track.Waypoints)
        {
            lo = Vector3.Min(lo, p);
            hi = Vector3.Max(hi, p);
        }
        var center = (lo + hi) * 0.5f;
        return (center, Vector3.Distance(lo, hi) * 0.5f);
    }


    /// <summary>
    /// Mixes n with wrapping multiplies and xor-shifts and keeps the top 24 bits. The result
    /// therefore lies in [0, 1) in steps of 2^-24.
    /// </summary>
    private static float Offset01(long n)
    {
        ulong z = (ulong)(n * unchecked((long)0x9E3779B97F4A7C15L) + unchecked((long)0x9E3779B97F4A7C15L));
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        z ^= z >> 31;
        return (z >> 40) * (1f / (1 << 24));
    }


    public readonly record struct CryEvent(bool Cry, int Seed, Vector3 Position);
}
