/*
 * Classifies the acoustic surroundings of a position as open, cave or canyon, with a strength and
 * a wall-feed level. Resolve clamps the tunnel and canyon inputs and calls WallProximity, which
 * measures horizontal distance to the nearest waypoint segment. CanyonEnclosure01 separately turns
 * terrain heights on either side of a heading into a 0–1 value.
 */
using System;
using System.Numerics;
using HoverGame.Core.Content;

namespace HoverGame.Core.Audio;

public static class AudioEnvironmentProbe
{
    public static (float wallDist, float lateral01) WallProximity(Vector3 pos, TrackData track)
    {
        // With no walls, fewer than two waypoints or no width, returns no enclosure at all.
        if (!track.Walls || track.Waypoints.Count < 2 || track.Width <= 0f) return (float.MaxValue, 0f);
        float distToLine = MathF.Sqrt(NearestRacingLineDistSq(pos, track.Waypoints, track.Loop));
        // Example: Width 10 and distance 4 give gap 6 and lateral01 0.4.
        float gap = MathF.Max(0f, track.Width - distToLine);
        float lateral01 = Math.Clamp(distToLine / track.Width, 0f, 1f);
        return (gap, lateral01);
    }

    public static AudioEnvironment Resolve(Vector3 pos, TrackData track, float tunnelEnclosure01, float canyonEnclosure01)
    {
        float tunnel = Math.Clamp(tunnelEnclosure01, 0f, 1f);
        float canyon = Math.Clamp(canyonEnclosure01, 0f, 1f);
        var (wallDist, lateral01) = WallProximity(pos, track);
        // Side walls are capped at 0.55, so lateral01 1.0 with no tunnel gives 0.55. A stronger
        // canyon can then win.
        float enclosed01 = MathF.Max(tunnel, 0.55f * lateral01);
        AcousticKind kind; float strength;
        if (enclosed01 <= 0.01f && canyon <= 0.01f) { kind = AcousticKind.Open; strength = 0f; }
        else if (enclosed01 >= canyon) { kind = AcousticKind.Cave; strength = enclosed01; }
        else { kind = AcousticKind.Canyon; strength = canyon; }
        float wallFeed01 = Math.Clamp(MathF.Max(lateral01, 0.5f * tunnel), 0f, 1f);
        return new AudioEnvironment(kind, strength, wallFeed01, wallDist);
    }

    public static float CanyonEnclosure01(Vector3 pos, Vector3 forwardXZ, Func<float, float, float> heightAt, float probeDist, float fullRise)
    {
        if (heightAt is null || probeDist <= 0f || fullRise <= 0f) return 0f;
        Vector3 f = forwardXZ; f.Y = 0f;
        f = f.LengthSquared() > 1e-6f ? Vector3.Normalize(f) : Vector3.UnitZ;
        var lat = new Vector3(f.Z, 0f, -f.X);
        float yL = heightAt(pos.X + lat.X * probeDist, pos.Z + lat.Z * probeDist) - pos.Y;
        float yR = heightAt(pos.X - lat.X * probeDist, pos.Z - lat.Z * probeDist) - pos.Y;
        // The lower side decides, so both sides must rise. Left 8, right 2 and fullRise 4 give
        // 0.5.
        float walled = MathF.Min(yL, yR);
        return Math.Clamp(walled / fullRise, 0f, 1f);
    }

    static float NearestRacingLineDistSq(Vector3 p, System.Collections.Generic.IReadOnlyList<Vector3> line, bool loop)
    {
        float best = float.MaxValue;
        // Looped tracks add a closing segment back to the first waypoint through the modulo.
        int segs = loop ? line.Count : line.Count - 1;
        for (int i = 0; i < segs; i++) best = MathF.Min(best, PointSegDistSq(p, line[i], line[(i + 1) % line.Count]));
        return best;
    }
    static float PointSegDistSq(Vector3 p, Vector3 a, Vector3 b)
    {
        // Zeroing Y makes the distance horizontal. These are by-value struct copies, so callers'
        // vectors stay unchanged.
        a.Y = b.Y = p.Y = 0f;
        var d = b - a; float len2 = d.LengthSquared();
        float u = len2 > 1e-6f ? Math.Clamp(Vector3.Dot(p - a, d) / len2, 0f, 1f) : 0f;
        var q = a + d * u;
        return (p - q).LengthSquared();
    }
}
