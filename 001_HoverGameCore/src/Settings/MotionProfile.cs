/*
 * Maps a manufacturer name to a fixed motion profile, with a default for unmatched names.
 */
namespace HoverGame.Core.Settings;

public readonly record struct MotionProfile(float MassAmp, float SmoothTime, float FinAmp)
{
    /// <summary>
    /// Matching is exact and case-sensitive; null also takes the default.
    /// </summary>
    public static MotionProfile For(string manufacturer) => manufacturer switch
    {
        "Aerodyne" => new MotionProfile(1.00f, 0.16f, 1.00f),
        "Ironworks" => new MotionProfile(0.45f, 0.10f, 0.85f),
        "Civic" => new MotionProfile(0.0f, 0.10f, 1.0f),
        _ => new MotionProfile(0.7f, 0.13f, 0.9f),
    };
}
