namespace HoverGame.Core.Ports;

public interface IClock
{
    /// Seconds since the loop started.
    double ElapsedSeconds { get; }

    /// Fixed simulation step, seconds.
    float FixedDeltaSeconds { get; }
}
