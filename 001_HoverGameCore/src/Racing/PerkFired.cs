namespace HoverGame.Core.Racing;

/// <summary>Raised when a craft fires a perk.</summary>
public readonly record struct PerkFired(int CraftId, PerkKind Kind);
