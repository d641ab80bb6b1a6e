/*
 * Defines a leaderboard row and converts lists of rows to and from JSON through one shared options
 * instance. ToJson writes the lowercase names set by the attributes, and FromJson reads them back
 * in any letter case, giving an empty list for blank text, a JSON null, or malformed JSON.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HoverGame.Core.Discovery;

/// <summary>A single row of a per-identity high score table.</summary>
/// <param name="Rank">1-based position (1 = top).</param>
/// <param name="Id">Identity id of the player.</param>
/// <param name="Name">Display name.</param>
/// <param name="Value">The metric (e.g. best score / survival seconds).</param>
public sealed record LeaderboardEntry(
    [property: JsonPropertyName("rank")] int Rank,
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("value")] double Value)
{
    /// <summary>
    /// The case-insensitive flag only affects reading, so "Rank" or "RANK" still binds to Rank.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Serialises a page of entries to JSON.</summary>
    /// <remarks>
    /// Wire shape uses the names <c>rank</c>/<c>id</c>/<c>name</c>/<c>value</c> via
    /// <see cref="JsonPropertyNameAttribute"/>. Reads are forgiving: parsing is case-insensitive
    /// and invalid/empty input yields an empty page.
    /// </remarks>
    public static string ToJson(IReadOnlyList<LeaderboardEntry> entries) => JsonSerializer.Serialize(entries, Json);

    /// <summary>Parses leaderboard JSON. Returns an empty list for null, empty, or malformed input.</summary>
    public static IReadOnlyList<LeaderboardEntry> FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            // The literal JSON text null deserializes to null, which the ?? turns into an empty
            // list.
            return JsonSerializer.Deserialize<List<LeaderboardEntry>>(json, Json) ?? [];
        }
        catch (JsonException)
        {
            // Only JsonException is caught, for example for "[{" or a root that is an object
            // rather than an array.
            return [];
        }
    }
}
