using System;
using System.Collections.Generic;

namespace HoverGame.Core.Progression;

/// <summary>
/// The badge collection every player sees: the authored achievements (<see cref="Achievements"/>) carried alongside a
/// tower of <i>milestone</i> badges counted off accumulated statistics—races run, wins, podiums, distance travelled,
/// play time, tracks completed. Every badge, one-time or statistical, has the same shape (<see cref="Badge"/>): a
/// name, one of four tiers, and a coin bounty paid once when earned, so the client renders the whole collection with
/// the same widget. Building the list reflects the achievements into it, so adding one there adds a tile here too.
/// </summary>
public static class Badges
{
    /// <summary>
    /// Maps an achievement's bounty to its display tier: a bigger prize reads as a rarer honour.
    /// </summary>
    public static BadgeTier TierForBounty(int bounty) => bounty switch
    {
        >= 150 => BadgeTier.Platinum,
        >= 100 => BadgeTier.Gold,
        >= 50 => BadgeTier.Silver,
        _ => BadgeTier.Bronze,
    };

    /// <summary>
    /// The bounty paid when a milestone badge of <paramref name="tier"/> is first earned; each higher tier is worth more.
    /// </summary>
    public static int MilestoneBounty(BadgeTier tier) => tier switch
    {
        BadgeTier.Bronze => 50,
        BadgeTier.Silver => 120,
        BadgeTier.Gold => 250,
        BadgeTier.Platinum => 500,
        _ => 50,
    };

    /// <summary>Builds the collection: the achievements as badges, then a hand-picked ladder of accumulated-statistic goals, each worth more as it's larger.</summary>
    static IReadOnlyList<Badge> Build()
    {
        var list = new List<Badge>();
        foreach (var a in Achievements.All)
        {
            list.Add(new Badge(a.Id, a.Name, a.Description, TierForBounty(a.Bounty), BadgeKind.Achievement,
                a.Count, a.CountTarget, a.Bounty));
        }

        Milestone("races-10", "Getting Started", "Finish 10 races.", BadgeTier.Bronze, p => p.RacesFinished, 10);
        Milestone("races-100", "Seasoned Racer", "Finish 100 races.", BadgeTier.Gold, p => p.RacesFinished, 100);
        Milestone("wins-25", "Contender", "Win 25 races.", BadgeTier.Silver, p => p.Wins, 25);
        Milestone("wins-100", "Champion", "Win 100 races.", BadgeTier.Platinum, p => p.Wins, 100);
        Milestone("podiums-50", "Regular on the Box", "Reach the podium 50 times.", BadgeTier.Silver, p => p.Podiums, 50);
        Milestone("distance-100k", "Long Hauler", "Travel 100 km in total.", BadgeTier.Silver, p => (long)p.DistanceMetres, 100_000L);
        Milestone("distance-1m", "Globetrotter", "Travel 1000 km in total.", BadgeTier.Platinum, p => (long)p.DistanceMetres, 1_000_000L);
        Milestone("hours-10", "Devoted", "Play for 10 hours.", BadgeTier.Gold, p => (long)p.PlaySeconds, 10 * 3600L);
        Milestone("tracks-5", "Explorer", "Complete 5 different tracks.", BadgeTier.Silver, p => p.TracksCompleted, 5);

        return list;

        void Milestone(string id, string name, string desc, BadgeTier tier, Func<PublicProfile, long> prog, long target)
            => list.Add(new Badge(id, name, desc, tier, BadgeKind.Milestone, prog, target, MilestoneBounty(tier)));
    }

    /// <summary>The whole collection, achievements first (in catalogue order) then the milestone tower. Built once; never changes at runtime.</summary>
    public static readonly IReadOnlyList<Badge> All = Build();

    /// <summary>Looks a badge up by id, or null for an unknown one.</summary>
    public static Badge? ById(string id)
    {
        foreach (var badge in All)
        {
            if (badge.Id == id)
            {
                return badge;
            }
        }

        return null;
    }

    /// <summary>How many badges in the collection <paramref name="p"/> has earned—the headline a player collects at a glance.</summary>
    public static int EarnedCount(PublicProfile p)
    {
        int n = 0;
        foreach (var badge in All)
        {
            if (badge.IsEarned(p))
            {
                n++;
            }
        }

        return n;
    }

    /// <summary>
    /// The milestone badges <paramref name="after"/> has earned that <paramref name="before"/> hadn't—what the
    /// client should announce after a race and what <see cref="MilestoneCoins"/> should pay. Only milestones ever
    /// appear here.
    /// </summary>
    public static IReadOnlyList<Badge> NewlyEarned(PublicProfile before, PublicProfile after)
    {
        List<Badge>? gained = null;
        foreach (var badge in All)
        {
            if (badge.Kind != BadgeKind.Milestone)
            {
                continue;
            }

            if (badge.IsEarned(after) && !badge.IsEarned(before))
            {
                (gained ??= new List<Badge>()).Add(badge);
            }
        }

        return gained ?? (IReadOnlyList<Badge>)System.Array.Empty<Badge>();
    }

    /// <summary>The coins a set of newly-earned milestones pays—the one place that bounty math is written.</summary>
    public static int MilestoneCoins(IReadOnlyList<Badge> newlyEarned)
    {
        int coins = 0;
        for (int i = 0; i < newlyEarned.Count; i++)
        {
            if (newlyEarned[i].Kind == BadgeKind.Milestone)
            {
                coins += newlyEarned[i].Bounty;
            }
        }

        return coins;
    }
}
