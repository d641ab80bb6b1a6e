/*
 * Turns a recorded lap into a compact JSON file and back. ToJson flattens the record into Dto, and
 * FromJson parses into Dto and rebuilds the record through FromDto, returning null rather than
 * throwing on bad input. GhostMeta carries the same identity fields without frames, for cheap
 * listing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using HoverGame.Core.Simulation;

namespace HoverGame.Core.Discovery;

/// <summary>
/// Someone else's great lap, shared: who drove it, on what, and the pilot's <c>InputIntent</c>
/// stream. The engine is deterministic, so feeding that stream back through the simulation
/// reproduces the lap exactly — which is what lets a ghost file be a few kilobytes of timing
/// rather than of positions. The JSON form is the file format.
/// </summary>
public sealed record SharedGhost(
    string PlayerId,
    string Name,
    string TrackId,
    string CraftId,
    double Time,
    IReadOnlyList<InputIntent> Frames)
{
    /// <summary>Frames are stored three floats each, not as objects — the file stays small,
    /// and a lap is a few thousand frames. Boost/Brake travel as flags in the third float.</summary>
    internal sealed class Dto
    {
        /// <summary>
        /// These short keys are what is written and read, so the record's own property names never
        /// appear in the file.
        /// </summary>
        [JsonPropertyName("p")]
        public string? P { get; set; }

        [JsonPropertyName("nm")]
        public string? Nm { get; set; }

        [JsonPropertyName("t")]
        public string? T { get; set; }

        [JsonPropertyName("c")]
        public string? C { get; set; }

        [JsonPropertyName("s")]
        public double S { get; set; }

        /// <summary>
        /// Flat throttle, steer and flags per frame, so a valid list's length is a multiple of
        /// three.
        /// </summary>
        [JsonPropertyName("f")]
        public List<float>? F { get; set; }
    }

    /// <summary>
    /// Bits of the third float: boost alone stores 1, brake alone 2, both 3.
    /// </summary>
    private const int BoostFlag = 1, BrakeFlag = 2;

    /// <summary>
    /// Case-insensitive matching affects only reading, so "P" and "p" fill the same field.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public int FrameCount => Frames.Count;

    public string ToJson() => JsonSerializer.Serialize(ToDto(), Json);

    /// <returns>The shared lap, or <c>null</c> if the file isn't one (shape is not trusted).</returns>
    public static SharedGhost? FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // A bare JSON null gives a null Dto, which FromDto also turns into null.
            return FromDto(JsonSerializer.Deserialize<Dto>(json, Json));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal Dto ToDto()
    {
        var f = new List<float>(Frames.Count * 3);
        foreach (var frame in Frames)
        {
            f.Add(frame.Throttle);
            f.Add(frame.Steer);
            f.Add((frame.Boost ? BoostFlag : 0) | (frame.Brake ? BrakeFlag : 0));
        }
        return new Dto { P = PlayerId, Nm = Name, T = TrackId, C = CraftId, S = Time, F = f };
    }

    internal static SharedGhost? FromDto(Dto? dto)
    {
        // Rejects a missing or ragged frame list and a blank player or track id, while an empty
        // frame list passes and yields a zero-frame lap.
        if (dto?.F is null || dto.F.Count % 3 != 0 || string.IsNullOrWhiteSpace(dto.P)) return null;
        if (string.IsNullOrWhiteSpace(dto.T)) return null;
        int n = dto.F.Count / 3;
        var frames = new InputIntent[n];
        for (int i = 0; i < n; i++)
        {
            // The cast truncates toward zero, so 2.9 reads as brake only. The last three
            // InputIntent arguments are always false because the file never stores them.
            int m = (int)dto.F[i * 3 + 2];
            frames[i] = new InputIntent(dto.F[i * 3], dto.F[i * 3 + 1], (m & BoostFlag) != 0, (m & BrakeFlag) != 0, false, false, false);
        }
        // A missing name becomes empty and a missing craft id becomes "default".
        return new SharedGhost(dto.P, dto.Nm ?? "", dto.T, dto.C ?? "default", dto.S, frames);
    }

    public GhostMeta Meta => new(PlayerId, Name, TrackId, CraftId, Time);
}

/// <summary>
/// Just the lap's identity, so listing laps isn't a parse of a few thousand frames of float
/// triples; only the chosen lap pays for <see cref="SharedGhost.FromJson" />.
/// </summary>
public readonly record struct GhostMeta(string PlayerId, string Name, string TrackId, string CraftId, double Time)
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public static IReadOnlyList<GhostMeta> ListFromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<GhostMeta>();
        try
        {
            // Keys must match GhostMeta's property names case-insensitively, not the short
            // ghost-file keys, and a bare null yields an empty list.
            return JsonSerializer.Deserialize<List<GhostMeta>>(json, Json) ?? new List<GhostMeta>();
        }
        catch (JsonException)
        {
            return Array.Empty<GhostMeta>();
        }
    }
}
