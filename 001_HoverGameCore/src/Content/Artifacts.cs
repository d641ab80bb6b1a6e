using System;
using System.Collections.Generic;

namespace HoverGame.Core.Content;

// Unique story artifacts. One per definition.
//
// The catalog seeds one artifact: the Bonefield Resonator.
//
// The catalog is read-only and static; other code refers to artifacts
// by their id strings.
public static class Artifacts
{
    public static readonly IReadOnlyList<Artifact> All = new[]
    {
        new Artifact(
            Id:          "bonefield-resonator",
            Name:        "Bonefield Resonator",
            Blurb:       "A fossil-bound resonance core from the drowned bone-cutting — " +
                         "the first hint that the ancients flew.")
    };

    private static readonly Dictionary<string, Artifact> IndexById = BuildIndex();
    private static Dictionary<string, Artifact> BuildIndex()
    {
        var d = new Dictionary<string, Artifact>(StringComparer.Ordinal);
        foreach (var a in All) d[a.Id] = a;
        return d;
    }

    public static Artifact? ById(string id)
        => IndexById.TryGetValue(id, out var a) ? a : null;

    public static string NameOf(string id)
        => ById(id)?.Name ?? id;
}
