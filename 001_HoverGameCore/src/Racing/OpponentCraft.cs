namespace HoverGame.Core.Racing;

/// Which craft the AI opponents are built from: the default, the same craft
/// as the player, or a random one.
public enum OpponentCraft { Default, SameAsPlayer, Random }
