namespace HoverGame.Core.Content;

/// <summary>
/// An authored artifact definition: its id, display name and blurb.
/// </summary>
public readonly record struct Artifact(string Id, string Name, string Blurb);
