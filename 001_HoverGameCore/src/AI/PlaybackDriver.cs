using HoverGame.Core.Simulation;

namespace HoverGame.Core.AI;

/// <summary>
///   Replays a recorded list of <see cref="InputIntent"/> frames. When the frames run out it
///   neutrals the sticks.
/// </summary>
public sealed class PlaybackDriver : IDriver
{
    private readonly IReadOnlyList<InputIntent> _frames;
    private int _index;

    public PlaybackDriver(IReadOnlyList<InputIntent> frames) => _frames = frames;

    /// <summary>Whether every recorded frame has been handed out.</summary>
    public bool Exhausted => _index >= _frames.Count;

    public InputIntent Drive(in CraftState self, in DriverContext ctx, float dt)
        => _index < _frames.Count ? _frames[_index++] : InputIntent.Neutral;

    InputIntent IDriver.Drive(in CraftState self, in DriverContext ctx, float dt) => Drive(in self, in ctx, dt);
}
