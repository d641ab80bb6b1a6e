using Godot;
using FileAccess = Godot.FileAccess;
using HoverGame.Core.Audio;
using HoverGame.Core.Content;

namespace HoverGame.Game;

/// <summary>
/// Loads canonical game content (JSON) by logical id — craft, tracks,
/// upgrades, research, materials — from the Godot project filesystem, falling
/// back to the repo tree (where the .NET tests run from) via
/// <see cref="SiblingPath"/>. 
/// </summary>
public static class GameContent
{
    private static IReadOnlyDictionary<string, EngineVoice>? _engineVoices;

    public static CraftTuning LoadCraft(string id) =>
        ContentLoader.LoadCraft(ReadText("content/craft/" + id + ".json"));

    public static TrackData LoadTrack(string id) =>
        ContentLoader.LoadTrack(ReadText("content/tracks/" + id + ".json"));

    public static UpgradeCatalog LoadUpgrades() =>
        ContentLoader.LoadUpgrades(ReadText("content/upgrades.json"));

    public static ResearchCatalog LoadResearch()
    {
        try { return ContentLoader.LoadResearch(ReadText("content/research.json")); }
        catch (ContentLoadException) { return ResearchCatalog.Empty; }   // absent/corrupt -> no tree
    }

    public static MaterialCatalog LoadMaterials()
    {
        try { return ContentLoader.LoadMaterials(ReadText("content/materials.json")); }
        catch (ContentLoadException) { return MaterialCatalog.Default; }  // absent/corrupt -> defaults (ADR 0125)
    }

    public static AssistTuning LoadAssistTuning()
    {
        try { return ContentLoader.LoadAssistTuning(ReadText("content/assists.json")); }
        catch (ContentLoadException) { return AssistTuning.Default; }     // absent/corrupt -> vanilla feel (ADR 0129)
    }

    /// <summary>The engine-voice catalog keyed by (case-insensitive) name — drives the in-flight sound (ADR 0120/0124).
    /// Absent/corrupt/empty → empty map → the sim keeps its built-in voice.</summary>
    public static IReadOnlyDictionary<string, EngineVoice> EngineVoices =>
        _engineVoices ??= LoadEngineVoices();

    private static IReadOnlyDictionary<string, EngineVoice> LoadEngineVoices()
    {
        var map = new Dictionary<string, EngineVoice>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (EngineVoice v in ContentLoader.LoadEngineVoices(ReadText("content/engine-voices.json")))
            {
                if (!string.IsNullOrWhiteSpace(v.Name))
                {
                    map[v.Name] = v;
                }
            }
        }
        catch (Exception)
        {
            // Absent or corrupt → the engine voice just stays built-in.
        }

        return map;
    }

    /// <summary>Ids under <c>content/tracks</c> — filesystem first, then repo sibling (ADR 0110).</summary>
    public static IReadOnlyList<string> ListTracks()
    {
        var ids = new SortedSet<string>(StringComparer.Ordinal);
        using (DirAccess? dir = DirAccess.Open("res://content/tracks"))
        {
            if (dir is not null)
            {
                foreach (string file in dir.GetFiles())
                {
                    if (file.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    {
                        ids.Add(file[..^".json".Length]);
                    }
                }
            }
        }

        AddSiblingJsonIds(ids, "content/tracks");
        return ids.Count > 0 ? ids.ToList() : ["track-01"];
    }

    /// <summary>Craft ids under <c>content/craft</c> — filesystem first, then repo sibling.</summary>
    public static IReadOnlyList<string> ListCraft()
    {
        var ids = new SortedSet<string>(StringComparer.Ordinal);
        using (DirAccess? dir = DirAccess.Open("res://content/craft"))
        {
            if (dir is not null)
            {
                foreach (string file in dir.GetFiles())
                {
                    if (file.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    {
                        ids.Add(file[..^".json".Length]);
                    }
                }
            }
        }

        AddSiblingJsonIds(ids, "content/craft");
        return ids.Count > 0 ? ids.ToList() : ["default"];
    }

    private static void AddSiblingJsonIds(SortedSet<string> ids, string relativeDir)
    {
        string? dir = SiblingPath(relativeDir);
        if (dir is null || !Directory.Exists(dir))
        {
            return;
        }

        foreach (string file in Directory.GetFiles(dir, "*.json"))
        {
            ids.Add(Path.GetFileNameWithoutExtension(file));
        }
    }

    private static string? SiblingPath(string relative)
    {
        string projectDir = Path.GetDirectoryName(ProjectSettings.GlobalizePath("res://").TrimEnd('/')) ?? string.Empty;
        return projectDir.Length > 0 ? Path.Combine(projectDir, relative) : null;
    }

    /// <summary>Read a repo-root-relative content file: the exported/filesystem <c>res://</c> copy, else the repo
    /// tree next to the project (where dev + the .NET tests run from).</summary>
    private static string ReadText(string relative)
    {
        string res = "res://" + relative;
        if (FileAccess.FileExists(res))
        {
            return FileAccess.GetFileAsString(res);
        }

        string? sibling = SiblingPath(relative);
        if (sibling is not null && File.Exists(sibling))
        {
            return File.ReadAllText(sibling);
        }

        throw new ContentLoadException($"Content not found: {relative} (looked in {res} and {sibling ?? "<no sibling path>"}).");
    }
}
