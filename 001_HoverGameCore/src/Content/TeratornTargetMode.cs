/*
 * Four targeting modes; an unset value defaults to Waypoints, the first member.
 */
namespace HoverGame.Core.Content;

public enum TeratornTargetMode { Waypoints, Craft, Player, Ward }
