/*
 * Measures how far a track's road surface sits above or below the terrain height field. Analyze
 * resamples the waypoint centerline into evenly spaced points, then walks consecutive point pairs
 * as sections. For each section it builds left and right edges from a perpendicular tangent and
 * takes edge heights from terrain, or from interpolated waypoint Y on bridge roads. Each section
 * is then subsampled along and across to count and locate gaps and burials, while the edge height
 * difference flags cliff sections. An immutable Report carries the tallies and derives percentages
 * and pass flags from them.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using HoverGame.Core.Simulation;

namespace HoverGame.Core.Content;

public static class RoadGroundProfile
{
    public const float RoadY = 0.05f;
    public const float GapThreshold = 1.5f;
    public const float BuryThreshold = 0.5f;
    public const float CliffSlope = 0.80f; // road tilts > 39 degrees

    public readonly record struct Report(
        string TrackId, bool Bridge, int Samples,
        float MaxGap, Vector3 MaxGapAt, int GapSamples,
        float MaxBury, Vector3 MaxBuryAt, int BurySamples,
        float MaxCrossDrop, Vector3 MaxCrossDropAt, int CliffSections, int Sections)
    {
        public float GapPercent => Samples == 0 ? 0 : 100f * GapSamples / Samples;
        public float BuryPercent => Samples == 0 ? 0 : 100f * BurySamples / Samples;
        public float CliffPercent => Sections == 0 ? 0 : 100f * CliffSections / Sections;
        /// <summary>
        /// Bridge decks may float above the terrain, so gaps only fail non-bridge roads; any burial
        /// fails both kinds.
        /// </summary>
        public bool Clean => BurySamples == 0 && (Bridge || GapSamples == 0);
        public bool CliffFree => CliffSections == 0;
    }

    public static Report Analyze(TrackData track, float lengthStep = 2f, int widthSamples = 8,
        int lengthSubs = 2, float gapThreshold = GapThreshold, float buryThreshold = BuryThreshold)
    {
        HeightField field = new(track.Terrain);
        bool bridge = track.RoadIsCollider;
        // Falls back to a fixed width when the track's Width is zero or negative.
        float half = (track.Width > 0 ? track.Width : 14f) * 0.5f;

        // Centerline polyline from the waypoints (with the closing edge for loops), resampled
        // at lengthStep. cay holds the waypoint Y lerped along each edge, used for bridge roads.
        IReadOnlyList<Vector3> wps = track.Waypoints;
        int n = wps.Count;
        var cxz = new List<Vector2>(); var cay = new List<float>();
        int edges = track.Loop ? n : n - 1;
        for (int i = 0; i < edges && n > 1; i++)
        {
            Vector3 A = wps[i], B = wps[(i + 1) % n];
            Vector2 a = new(A.X, A.Z), b = new(B.X, B.Z);
            // For example, a 9-unit edge with lengthStep 2 gives ceil(4.5) = 5 steps at t = 0, 0.2
            // … 0.8. The end point is excluded so the next edge's start isn't duplicated, and a
            // zero-length edge still yields one point.
            int edgeSteps = Math.Max(1, (int)MathF.Ceiling((b - a).Length() / lengthStep));
            for (int s = 0; s < edgeSteps; s++)
            {
                float t = s / (float)edgeSteps;
                cxz.Add(Vector2.Lerp(a, b, t));
                cay.Add(A.Y + (B.Y - A.Y) * t);
            }
        }
        // Edges never emit their end point, so an open road needs its final waypoint appended
        // here.
        if (!track.Loop && n > 0) { cxz.Add(new Vector2(wps[n - 1].X, wps[n - 1].Z)); cay.Add(wps[n - 1].Y); }
        int m = cxz.Count;
        // With fewer than two points there are no sections; the zero counts make every percentage
        // 0.
        if (m < 2) return new Report(track.Id, bridge, 0, 0, default, 0, 0, default, 0, 0, default, 0, 0);

        // How many steps to evaluate: loops close the ring; point-to-point roads do NOT close it
        // (the closure spans empty space between waypoints and reads as a fake chasm).
        int steps = track.Loop ? m : m - 1;
        int total = 0, gap = 0, bury = 0;
        float maxGap = 0, maxBury = 0, maxDrop = 0;
        Vector3 gapAt = default, buryAt = default, dropAt = default;
        int sections = 0, cliffSec = 0;

        // Non-bridge sections whose centerline terrain lies below the water surface at both
        // ends are skipped.
        float? waterLevel = track.Water?.Level;

        for (int i = 0; i < steps; i++)
        {
            int j = (i + 1) % m;
            // Both ends must lie more than 0.2 below the water level for the section to be
            // skipped.
            if (!bridge && waterLevel is { } d
                && field.Height(cxz[i].X, cxz[i].Y) < d - 0.2f
                && field.Height(cxz[j].X, cxz[j].Y) < d - 0.2f)
            {
                continue;
            }
            Vector2 ti = Tangent(i), tj = Tangent(j);
            Vector2 L0 = cxz[i] - ti * half, R0 = cxz[i] + ti * half;
            Vector2 L1 = cxz[j] - tj * half, R1 = cxz[j] + tj * half;
            float yL0 = Edge(L0, i), yR0 = Edge(R0, i), yL1 = Edge(L1, j), yR1 = Edge(R1, j);
            sections++;
            float drop = MathF.Abs(yL0 - yR0);
            if (drop > maxDrop) { maxDrop = drop; dropAt = new Vector3(cxz[i].X, 0.5f * (yL0 + yR0), cxz[i].Y); }
            // Slope is the edge drop over the full road width: at width 10, a drop of 9 gives 0.9,
            // which counts as a cliff.
            if (half > 0.001f && drop / (2f * half) > CliffSlope) cliffSec++;
            // Rows at u = 0 and u = 1 are both sampled, so the shared boundary between
            // neighbouring sections is counted twice.
            for (int k = 0; k <= lengthSubs; k++)
            {
                float u = k / (float)lengthSubs;
                Vector2 L = Vector2.Lerp(L0, L1, u), R = Vector2.Lerp(R0, R1, u);
                float yL = yL0 + (yL1 - yL0) * u, yR = yR0 + (yR1 - yR0) * u;
                for (int s = 0; s <= widthSamples; s++)
                {
                    float t = s / (float)widthSamples;
                    Vector2 p = Vector2.Lerp(L, R, t);
                    float v = yL + (yR - yL) * t;
                    float terrain = field.Height(p.X, p.Y);
                    float diff = v - terrain;
                    total++;
                    // Gap and bury need opposite signs of diff, so one sample never lands in both
                    // tallies.
                    if (diff > gapThreshold) { gap++; if (diff > maxGap) { maxGap = diff; gapAt = new Vector3(p.X, v, p.Y); } }
                    if (-diff > buryThreshold) { bury++; if (-diff > maxBury) { maxBury = -diff; buryAt = new Vector3(p.X, v, p.Y); } }
                }
            }
        }
        return new Report(track.Id, bridge, total, maxGap, gapAt, gap, maxBury, buryAt, bury, maxDrop, dropAt, cliffSec, sections);

        Vector2 Tangent(int i)
        {
            // Open roads clamp the neighbour indices, so the end points use a one-sided
            // difference.
            int pi = track.Loop ? (i - 1 + m) % m : Math.Max(i - 1, 0);
            int ni = track.Loop ? (i + 1) % m : Math.Min(i + 1, m - 1);
            Vector2 d = cxz[ni] - cxz[pi];
            Vector2 e = d.LengthSquared() > 1e-9f ? Vector2.Normalize(d) : new Vector2(0, 1);
            // Rotating the direction by 90 degrees gives the across-road axis; a degenerate
            // direction falls back to a fixed axis.
            return new Vector2(-e.Y, e.X);
        }
        // Bridges use the centerline waypoint Y at both edges, so their cross drop is always zero.
        float Edge(Vector2 edgeXz, int ci) => (bridge ? cay[ci] : field.Height(edgeXz.X, edgeXz.Y)) + RoadY;
    }
}
