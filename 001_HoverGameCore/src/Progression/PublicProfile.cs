/*
 * Flattens a player's profile, stats and records into one immutable snapshot and converts it to
 * and from JSON. From copies achievements, best race times and weekly bests into new lists, each
 * sorted ordinally, so the same data always serializes identically whatever order the sources
 * enumerate in. ToJson and FromJson share one options instance.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HoverGame.Core.Progression;

/// <summary>One track time in a <see cref="PublicProfile"/>.</summary>
public sealed record TrackBest(
    [property: JsonPropertyName("trackId")] string TrackId,
    [property: JsonPropertyName("seconds")] double Seconds);

/// <summary>One weekly-track best time.</summary>
public readonly record struct WeeklyBest(
    [property: JsonPropertyName("w")] int Week,
    [property: JsonPropertyName("s")] double Seconds);

/// <summary>Public profile.</summary>
public sealed record PublicProfile
{
    /// <summary>
    /// Case-insensitive matching affects reading only, so "WINS" in input still fills Wins, while
    /// output always uses the attribute names.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public static PublicProfile From(PlayerProfile profile, PlayerStats stats, PlayerRecords records)
    {
        // Copied before sorting so the profile's own collection is not reordered; ordinal order
        // puts "Zip" before "apex" because uppercase code points sort first.
        List<string> achievements = new(profile.EarnedAchievements);
        achievements.Sort(StringComparer.Ordinal);
        // Each record pair becomes a TrackBest, then the list is ordered by track id alone.
        List<TrackBest> bests = new();
        foreach (KeyValuePair<string, double> pair in records.BestRaceTimes)
            bests.Add(new TrackBest(pair.Key, pair.Value));
        bests.Sort((a, b) => string.Compare(a.TrackId, b.TrackId, StringComparison.Ordinal));
        // Weekly bests are flattened from key plus WeeklyBest into TrackWeekBest entries and
        // sorted the same way as best times.
        List<TrackWeekBest> weekBests = new();
        foreach (KeyValuePair<string, WeeklyBest> pair in records.WeekBests)
            weekBests.Add(new TrackWeekBest(pair.Key, pair.Value.Week, pair.Value.Seconds));
        weekBests.Sort((a, b) => string.Compare(a.TrackId, b.TrackId, StringComparison.Ordinal));
        return new PublicProfile
        {
            Id = profile.PlayerId,
            Name = profile.DisplayName,
            RacesFinished = stats.RacesFinished,
            Wins = stats.Wins,
            Podiums = stats.Podiums,
            DistanceMetres = stats.DistanceMetres,
            PlaySeconds = stats.PlaySeconds,
            TracksCompleted = profile.CompletedCount,
            Achievements = achievements,
            BestTimes = bests,
            WeekBests = weekBests,
            WeekWins = stats.WeeklyWins,
            WeekWinsWeek = stats.WeeklyWinsWeek,
        };
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>Null when the text is blank or does not parse.</summary>
    public static PublicProfile? FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            // The JSON literal null also yields null, and properties absent from the text keep
            // their initializers, so a bare {} gives Name "Player" and empty lists.
            return JsonSerializer.Deserialize<PublicProfile>(json, Json);
        }
        catch (JsonException)
        {
            // Only JsonException is caught; other exceptions reach the caller.
            return null;
        }
    }

    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("name")]
    public string Name { get; init; } = "Player";

    [JsonPropertyName("racesFinished")]
    public int RacesFinished { get; init; }

    [JsonPropertyName("wins")]
    public int Wins { get; init; }

    [JsonPropertyName("podiums")]
    public int Podiums { get; init; }

    [JsonPropertyName("distanceMetres")]
    public double DistanceMetres { get; init; }

    [JsonPropertyName("playSeconds")]
    public double PlaySeconds { get; init; }

    [JsonPropertyName("tracksCompleted")]
    public int TracksCompleted { get; init; }

    [JsonPropertyName("achievements")]
    public IReadOnlyList<string> Achievements { get; init; } = Array.Empty<string>();

    [JsonPropertyName("bestTimes")]
    public IReadOnlyList<TrackBest> BestTimes { get; init; } = Array.Empty<TrackBest>();

    [JsonPropertyName("weekBests")]
    public IReadOnlyList<TrackWeekBest> WeekBests { get; init; } = Array.Empty<TrackWeekBest>();

    [JsonPropertyName("weekWins")]
    public int WeekWins { get; init; }

    [JsonPropertyName("weekWinsWeek")]
    public int WeekWinsWeek { get; init; }
}
