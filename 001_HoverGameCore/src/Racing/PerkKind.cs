namespace HoverGame.Core.Racing;

/// The five perks a craft can deploy.
public enum PerkKind : byte { Repair, Overdrive, Cleanse, Surge, Phantom }
