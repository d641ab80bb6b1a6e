/*
 * An immutable record of race phase durations, apparently in seconds given the three-second
 * countdown, where each parameter is optional so a caller can override only the phases it needs.
 */
namespace HoverGame.Core.Net;

/// <summary>Timing knobs for the auto-start race lifecycle. Defaulted for dev; tunable.</summary>
public sealed record RacePhaseTimings(
    float Lobby = 8f,              // first joiner -> countdown (configurable "wait time")
    float Countdown = 3f,          // "3 2 1 GO" before RacePhase.Go
    float Results = 8f,            // results window before resetting to the lobby
    float PostFinishGrace = 15f,   // natural end: linger so stragglers/reconnects finish within PB rules
    float AbandonGrace = 60f)      // nobody-wins-by-forfeit end: longer reconnect window
{
    /// <summary>
    /// Built from the parameterless constructor, so it holds every default above; a tuned copy such
    /// as Default with { Lobby = 2f } leaves this shared instance unchanged.
    /// </summary>
    public static readonly RacePhaseTimings Default = new();
}
