namespace HoverGame.Core.Net;

/// Shared knobs for the online session.
public static class NetTuning
{
    /// Ticks a peer's craft is rendered in the past.
    public const int InterpolationDelayTicks = 4;

    /// Locally simulated ticks kept for rewinding.
    public const int HistoryDepth = 32;

    /// Ticks between deployment resyncs.
    public const int DeploymentSnapshotInterval = 2;
}
