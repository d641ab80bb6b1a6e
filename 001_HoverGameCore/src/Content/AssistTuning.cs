/*
 * Holds the driving-assist tuning as one immutable record whose parameter defaults are the shipped
 * values. A variant comes from a with-expression or from passing only the values to change.
 */
using HoverGame.Core.Simulation;

// The player-assist constants — the lookahead distance, the steer correction strength and gain,
// and the auto-brake thresholds.
namespace HoverGame.Core.Content;

/// <summary>
/// The assist's tuning values — immutable, so a new instance replaces the old one rather than
/// being changed in place. <see cref="Default"/> is what ships.
/// </summary>
public sealed record AssistTuning(
    float LineLookAhead = 14f,
    float SteerStrength = 0.6f,
    float SteerGain = 1.4f,
    float BrakeAlignThreshold = 0.55f,
    float BrakeSpeedThreshold = 16f,
    float BrakeThrottle = 0.2f)
{
    public static readonly AssistTuning Default = new();
}
