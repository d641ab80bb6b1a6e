/*
 * Defines immutable research-tree entries and an ordered catalog whose lookup walks the entries in
 * order to find one by identifier.
 */
using System;
using System.Collections.Generic;

namespace HoverGame.Core.Content;

// One node of the research tree. Definitions carry no mutable state, so they are plain
// immutable records. Completion is an open string kind (for example "instant") plus an Amount.
public sealed record ResearchNode
{
    /// <summary>
    /// Entries built without an Id all share this default, so ById("research") would return only
    /// the first of them.
    /// </summary>
    public string Id { get; init; } = "research";
    public string DisplayName { get; init; } = "Research";
    public string Description { get; init; } = "";
    public int Cost { get; init; }
    public UnlockData Requirements { get; init; }
    public string CompletionKind { get; init; } = "instant";
    public double Amount { get; init; }
    public int TrailPower { get; init; }
    public string Icon { get; init; } = "";
}

// Immutable ordered catalog of research nodes.
public sealed record ResearchCatalog
{
    /// <summary>
    /// Shared instance with no nodes, so every lookup on it returns null.
    /// </summary>
    public static readonly ResearchCatalog Empty = new();
    public IReadOnlyList<ResearchNode> Nodes { get; init; } = Array.Empty<ResearchNode>();

    public ResearchNode ById(string id)
    {
        // Case-sensitive ordinal comparison; with duplicate Ids the earliest entry wins, and no
        // match yields null.
        foreach (var n in Nodes) if (n.Id == id) return n;
        return null;
    }
}
