/*
 * Two wildlife kinds; an unset value defaults to Flock, numbered zero.
 */
namespace HoverGame.Core.Simulation;

public enum WildlifeKind { Flock, Herd }
