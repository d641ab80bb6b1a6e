/*
 * Badge kinds and tiers; tiers run from Bronze at 0 to Platinum at 3.
 */
namespace HoverGame.Core.Progression;

public enum BadgeKind { Achievement, Milestone }

public enum BadgeTier
{
    Bronze,
    Silver,
    Gold,
    Platinum,
}
