/*
 * An immutable post-race reward record whose coin sum and null-safe challenge lists are computed
 * from its stored fields.
 */
using System;
using System.Collections.Generic;

namespace HoverGame.Core.Progression
{
    public readonly record struct RewardSummary(
        int RaceCoins,
        int AchievementCoins,
        IReadOnlyList<Achievement> NewAchievements,
        int ChallengeCoins = 0,
        IReadOnlyList<Challenge>? NewChallenges = null,
        int DailyChallengeCoins = 0,
        IReadOnlyList<Challenge>? NewDailyChallenges = null,
        int RepairCost = 0)
    {
        /// <summary>
        /// Adds the four coin sources only; RepairCost is held separately and not subtracted here.
        /// </summary>
        public int TotalCoins => RaceCoins + AchievementCoins + ChallengeCoins + DailyChallengeCoins;
        /// <summary>
        /// Callers get an empty list instead of null when no challenges were supplied.
        /// </summary>
        public IReadOnlyList<Challenge> Challenges => NewChallenges ?? Array.Empty<Challenge>();
        public IReadOnlyList<Challenge> DailyChallenges => NewDailyChallenges ?? Array.Empty<Challenge>();

        /// <summary>
        /// Zero coins and empty achievements; challenge lists stay null but read as empty.
        /// </summary>
        public static readonly RewardSummary None = new(0, 0, Array.Empty<Achievement>());
    }
}
