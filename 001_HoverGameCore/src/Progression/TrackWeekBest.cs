using System.Text.Json.Serialization;

namespace HoverGame.Core.Progression;

/// <summary>A circuit's personal best for one banked week — the unit of lifetime progress.
/// Seconds are the race's sim time at finish.</summary>
public sealed record TrackWeekBest(
    [property: JsonPropertyName("trackId")] string TrackId,
    [property: JsonPropertyName("week")] int Week,
    [property: JsonPropertyName("seconds")] double Seconds);
