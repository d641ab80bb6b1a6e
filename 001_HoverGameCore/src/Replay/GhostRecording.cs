using System.Collections.Generic;
using HoverGame.Core.Simulation;

namespace HoverGame.Core.Replay;

/// <summary>
/// Represents recording.
/// </summary>
public sealed record GhostRecording(
    string TrackId,
    string CraftId,
    double Time,
    IReadOnlyList<InputIntent> Frames)
{
    /// <summary>
    /// Represents frame count.
    /// </summary>
    public int FrameCount => Frames.Count;
}
