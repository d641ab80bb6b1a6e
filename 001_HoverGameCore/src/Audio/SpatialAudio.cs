using System.Numerics;

namespace HoverGame.Core.Audio;

/// <summary>
/// Pure spatial-audio maths — mixer-side velocity DSP. Keeps the effect
/// rule-based and asset-free; the sim only knows positions and velocities.
/// </summary>
public static class SpatialAudio
{
    /// <summary>
    /// Speed of sound in game units per second, used by <see cref="DopplerFactor"/>.
    /// </summary>
    public const float SpeedOfSound = 300f;

    /// <summary>
    /// Pitch multiplier for a moving source heard by a (possibly moving) listener,
    /// from the Doppler relation <c>SpeedOfSound / (SpeedOfSound + vApproach)</c>,
    /// where <c>vApproach</c> is the relative velocity projected onto the
    /// listener→source direction. The result is clamped to
    /// <paramref name="min"/>..<paramref name="max"/> so extreme speeds don't
    /// produce glitchy or nonsensical pitch shifts. Returns 1 when source and
    /// listener coincide.
    /// </summary>
    public static float DopplerFactor(
        Vector3 listenerPos, Vector3 listenerVel,
        Vector3 sourcePos, Vector3 sourceVel,
        float min = 0.7f, float max = 1.4f)
    {
        var toSource = sourcePos - listenerPos;
        float dist = toSource.Length();
        if (dist < 0.001f) return 1f;

        Vector3 dir = toSource / dist;
        // Relative velocity projected onto the listener→source line.
        float vApproach = Vector3.Dot(sourceVel - listenerVel, dir);
        if (SpeedOfSound + vApproach <= 0f) return max;
        float raw = SpeedOfSound / (SpeedOfSound + vApproach);
        return System.Math.Clamp(raw, min, max);
    }
}
