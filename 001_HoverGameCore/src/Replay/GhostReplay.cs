/*
 * Records a race's inputs and saves them to storage per track as compact JSON. GhostRecorder
 * sanitizes each intent as it arrives, and Build copies the frames into a GhostRecording.
 * GhostStore.Save flattens each frame into three floats (throttle, steer, flag word) under a
 * per-track key. Load reverses this and returns null for missing, blank, corrupt or misaligned
 * data.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using HoverGame.Core.AI;
using HoverGame.Core.Content;
using HoverGame.Core.Ports;
using HoverGame.Core.Racing;
using HoverGame.Core.Simulation;

namespace HoverGame.Core.Replay;

/// <summary>Captures the sanitized input intent stream of one race.</summary>
public sealed class GhostRecorder
{
    private readonly List<InputIntent> _frames = new();

    public int Count => _frames.Count;

    /// <summary>
    /// Frames are sanitized on the way in, so stored ghosts hold only cleaned values.
    /// </summary>
    public void Record(InputIntent rawIntent) => _frames.Add(rawIntent.Sanitized());

    public GhostRecording Build(string trackId, string craftId, double time) =>
        new(trackId, craftId, time, _frames.ToArray());
}

/// <summary>
/// Persists one ghost recording per track as compact JSON: throttle, steer and a boost/brake flag word per frame.
/// Missing, empty or corrupt data loads as null.
/// </summary>
public static class GhostStore
{
    private const int BoostFlag = 1;
    private const int BrakeFlag = 2;

    /// <summary>
    /// Example: track "canyon" maps to "ghost-canyon.v1"; a later save for the same track uses the
    /// same key.
    /// </summary>
    public static string KeyFor(string trackId) => $"ghost-{trackId}.v1";

    public static void Save(IStorage storage, GhostRecording recording)
    {
        var f = new List<float>(recording.Frames.Count * 3);
        foreach (var frame in recording.Frames)
        {
            f.Add(frame.Throttle);
            f.Add(frame.Steer);
            // The flag word packs both buttons: boost only is 1, brake only is 2, both are 3, held
            // as a float.
            f.Add((frame.Boost ? BoostFlag : 0) | (frame.Brake ? BrakeFlag : 0));
        }
        var dto = new Dto
        {
            T = recording.TrackId,
            C = recording.CraftId,
            S = recording.Time,
            N = recording.Frames.Count,
            F = f,
        };
        storage.Save(KeyFor(recording.TrackId), JsonSerializer.Serialize(dto));
    }

    /// <summary>Corrupt JSON or a malformed frame buffer loads as null.</summary>
    public static GhostRecording? Load(IStorage storage, string trackId)
    {
        if (!storage.TryLoad(KeyFor(trackId), out var json) || string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var dto = JsonSerializer.Deserialize<Dto>(json);
            // Frames are three floats each, so a buffer of 7 floats is rejected as misaligned.
            if (dto?.F == null || dto.F.Count % 3 != 0) return null;
            int count = dto.F.Count / 3;
            var frames = new InputIntent[count];
            for (int i = 0; i < count; i++)
            {
                // The float flag word is cast back to int before masking out boost and brake.
                int flags = (int)dto.F[i * 3 + 2];
                // Only throttle, steer, boost and brake come back from storage; the three trailing
                // fields are always false.
                frames[i] = new InputIntent(dto.F[i * 3], dto.F[i * 3 + 1],
                    Boost: (flags & BoostFlag) != 0, Brake: (flags & BrakeFlag) != 0, false, false, false);
            }
            // If the id fields are absent, the requested track id and "default" are used instead.
            return new GhostRecording(dto.T ?? trackId, dto.C ?? "default", dto.S, frames);
        }
        catch (JsonException) { return null; }
    }

    public static void Delete(IStorage storage, string trackId) => storage.Delete(KeyFor(trackId));

    private sealed class Dto
    {
        [JsonPropertyName("t")] public string? T { get; set; }
        [JsonPropertyName("c")] public string? C { get; set; }
        [JsonPropertyName("s")] public double S { get; set; }
        [JsonPropertyName("n")] public int N { get; set; }
        [JsonPropertyName("f")] public List<float>? F { get; set; }
    }
}
