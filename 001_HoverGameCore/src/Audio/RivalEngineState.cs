using System.Numerics;

namespace HoverGame.Core.Audio;

/// <summary>
/// Lightweight snapshot data of a rival's engine state.
/// </summary>
public readonly record struct RivalEngineState(
    int Id,
    Vector3 Position,
    float Throttle01,
    float Speed01,
    float Boost01,
    EngineVoice Voice,
    float Doppler = 1f)
{
    /// <summary>
    /// Unique ID of the mixer bus/voice used for this rival.
    /// </summary>
    public int Id { get; init; } = Id;

    /// <summary>
    /// Position of the rival (meters).
    /// </summary>
    public Vector3 Position { get; init; } = Position;

    /// <summary>
    /// Throttle input (0..1).
    /// </summary>
    public float Throttle01 { get; init; } = Throttle01;

    /// <summary>
    /// Current speed (0..1).
    /// </summary>
    public float Speed01 { get; init; } = Speed01;

    /// <summary>
    /// Boost duty or boost indicator (0..1).
    /// </summary>
    public float Boost01 { get; init; } = Boost01;

    /// <summary>
    /// The resolved engine voice profile.
    /// </summary>
    public EngineVoice Voice { get; init; } = Voice;

    /// <summary>
    /// Computed Doppler factor at the time of the snapshot.
    /// </summary>
    public float Doppler { get; init; } = Doppler;
}
