using System.Text.Json;
using System.Text.Json.Serialization;
using HoverGame.Core.Audio;
using HoverGame.Core.Simulation;

namespace HoverGame.Core.Content;

public static class ContentLoader
{
    private static readonly JsonSerializerOptions Options = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };
        options.Converters.Add(new Vector3JsonConverter());
        // Accepts both "Wall" (PascalCase enum member) and "wall" (camelCase JSON id) without needing
        // a naming policy that would also mangle the explicit PascalCase "id" strings in tuning files.
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }

    public static CraftTuning LoadCraft(string json) => Deserialize<CraftTuning>(json, "craft tuning");

    public static TrackData LoadTrack(string json) => ExpandCentreline(Deserialize<TrackData>(json, "track"));

    // A track with a centreline authors its spline and derives the racing line + checkpoints (Spline.cs). The expanded
    // result is an ordinary TrackData, so RaceSession / the HUD / audio never know where it came from.
    private static TrackData ExpandCentreline(TrackData track)
    {
        CentrelineData? cl = track.Centreline;
        if (cl == null || track.Waypoints.Count > 0 || cl.Control.Count < 3) return track;

        List<System.Numerics.Vector3> waypoints = track.Loop
            ? Spline.SampleClosed(cl.Control, cl.SamplesPerSegment)
            : Spline.SampleOpen(cl.Control, cl.SamplesPerSegment);
        int stride = Math.Max(1, cl.CheckpointStride);
        var checkpoints = new List<System.Numerics.Vector3>();
        for (int i = 0; i < waypoints.Count; i += stride) checkpoints.Add(waypoints[i]);
        if (!track.Loop && waypoints.Count > 0 && checkpoints[^1] != waypoints[^1]) checkpoints.Add(waypoints[^1]); // open tracks must end on the finish
        return track with { Waypoints = waypoints, Checkpoints = checkpoints };
    }

    public static UpgradeCatalog LoadUpgrades(string json) => Deserialize<UpgradeCatalog>(json, "upgrade catalog");

    public static ResearchCatalog LoadResearch(string json) => Deserialize<ResearchCatalog>(json, "research catalog");

    public static MaterialCatalog LoadMaterials(string json) => Deserialize<MaterialCatalog>(json, "material catalog");

    public static IReadOnlyList<EngineVoice> LoadEngineVoices(string json) =>
        Deserialize<List<EngineVoice>>(json, "engine voices");

    public static AssistTuning LoadAssistTuning(string json) => Deserialize<AssistTuning>(json, "assist tuning");

    private static T Deserialize<T>(string json, string what)
    {
        if (string.IsNullOrWhiteSpace(json))
            throw new ContentLoadException($"Empty {what} content.");

        try
        {
            return JsonSerializer.Deserialize<T>(json, Options)
                   ?? throw new ContentLoadException($"{what} content deserialized to null.");
        }
        catch (JsonException ex)
        {
            throw new ContentLoadException($"Invalid {what} JSON: {ex.Message}", ex);
        }
    }
}
