/*
 * Four craft styles, numbered 0 to 3, so an unset value is PodBehind.
 */
namespace HoverGame.Core.Content;

public enum CraftStyle { PodBehind, PodBetween, LiftFan, Unibody }
