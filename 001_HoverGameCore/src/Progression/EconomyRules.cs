using HoverGame.Core.AI;
using HoverGame.Core.Content;

namespace HoverGame.Core.Progression
{
    /// <summary>PURE payout math — no FNA, no IO.</summary>
    public static class EconomyRules
    {
        private const int FinishBase = 20, WinBonus = 60, PerLap = 5, RecordBonus = 30,
                          RepairCostMax = 40, BaseEntryFee = 25;

        // Entry fees scale with the number of tracks the player has unlocked.
        private const float EntryPaceGain = 0.3f;

        // Credit floor for FREE-TIER ("Moderate") races, so a small early grind still
        // rewards each win. Each unlocked track tapers the payout by EasyTaperRate, down to
        // EasyTaperMin (60%) of the full purse.
        private const int FreeTierFloor = 20;
        private const float EasyTaperRate = 0.05f, EasyTaperMin = 0.6f;

        public static int CoinsFor(RaceOutcome o)
        {
            var placementBonus = PlacementBonus(o.FinishPlace, o.FieldSize);
            var lapBonus = PerLap * System.Math.Max(0, o.Laps - 1);
            int raw = FinishBase + placementBonus + lapBonus + (o.NewRecord ? RecordBonus : 0);
            // Harder fields pay more (2/3/4 halves per tier) — applied before complexity.
            raw = raw * DifficultyNumerator(o.Difficulty) / 2;
            // Track complexity scales the reward; an unset (non-positive) complexity counts as 1.
            // Round (not truncate) before flooring at 0.
            float complexity = o.Complexity > 0f ? o.Complexity : 1f;
            return System.Math.Max(0, (int)System.Math.Round(raw * complexity, System.MidpointRounding.AwayFromZero));
        }

        /// <summary>A small per-race stake from the player, scaled with the number of
        /// tracks they have unlocked. Tracks without unlock gating are free.</summary>
        public static int EntryFee(TrackData track, PlayerProfile profile)
        {
            if (track.Unlock == null) return 0;
            float paceFactor = 1f + EntryPaceGain * System.Math.Max(0, profile.UnlockedTrackCount);
            return (int)System.Math.Round(BaseEntryFee * paceFactor, System.MidpointRounding.AwayFromZero);
        }

        /// <summary>The take-home multiplier for a free-tier race.</summary>
        public static float FreeTierTaper(int unlockedTracks)
            => System.Math.Max(EasyTaperMin, 1f - EasyTaperRate * System.Math.Max(0, unlockedTracks));

        public static int RepairCost(RaceOutcome o)
        {
            float d = System.Math.Clamp(o.DamageFraction, 0f, 1f);
            return (int)System.Math.Round(RepairCostMax * d, System.MidpointRounding.AwayFromZero);
        }

        /// <summary>PURE: how demanding a track is, as the multiplier on its race reward.
        /// The one-lap dash is the 1.0 baseline; each extra discipline adds to it —
        /// obstacles, survival, water, weather, terrain, a layout of more than 12 waypoints,
        /// and each lap beyond the first. The field's difficulty tier is paid separately
        /// (CoinsFor), not through complexity.</summary>
        public static float ComplexityOf(TrackData t)
        {
            float c = 1f;
            if (t.Obstacles.Count > 0) c += 0.15f;
            if (t.Survival != null)   c += 0.2f;
            if (t.Water != null)     c += 0.1f;
            if (t.Weather != null)   c += 0.05f;
            if (t.Terrain != null)   c += 0.05f;
            if (t.Waypoints.Count > 12) c += 0.1f;              // richer layouts pay a bit more
            if (t.Laps > 1)         c += 0.05f * (t.Laps - 1); // extra laps = lead changes
            return c;
        }

        /// <summary>Apply a finished outcome: mark the track completed, record the race, pay the
        /// purse, achievement bounties and challenge rewards.
        /// Credits:
        /// <list type="bullet">
        ///   <item>Earn: FinishBase + placement + lap + record bonuses, scaled by the field's
        ///         difficulty (2/3/4 halves per tier) and the track's complexity.</item>
        ///   <item>Free-tier (Moderate) races taper down to 60% of the purse as more tracks
        ///         are unlocked.</item>
        ///   <item>Free-tier floor: Moderate races keep a FreeTierFloor minimum so a small
        ///         early grind still feels rewarding.</item>
        /// </list>
        /// The repair bill is capped at the purse (never a net loss).</summary>
        public static RewardSummary ApplyResult(PlayerProfile profile, RaceOutcome o)
        {
            profile.MarkCompleted(o.TrackId);
            profile.RecordTrackRace(o.TrackId);
            int gross = CoinsFor(o);
            // Free-tier payout tapers with each unlocked track.
            if (o.IsFreeTier) gross = (int)System.Math.Round(gross * FreeTierTaper(profile.UnlockedTrackCount), System.MidpointRounding.AwayFromZero);

            int repairs = System.Math.Min(RepairCost(o), gross);
            int raceCoins = gross - repairs;       // the purse left after repairs
            // Free-tier races always pay at least a FreeTierFloor so a modest grind
            // still feels rewarding early on; harder tracks are where real earnings live.
            if (o.IsFreeTier) raceCoins = System.Math.Max(raceCoins, FreeTierFloor);

            var earned = new System.Collections.Generic.List<Achievement>();
            int bounties = 0;
            foreach (var a in Achievements.All)
            {
                if (profile.HasAchievement(a.Id) || !a.Earns(o, profile)) continue;
                if (profile.GrantAchievement(a.Id)) { earned.Add(a); bounties += a.Bounty; }
            }

            // Weekly and daily challenges share one settling pass; only the key and the
            // reward differ per cadence.
            var weeklyEarned = new System.Collections.Generic.List<Challenge>();
            int weeklyCoins = PayPeriodChallenges(Challenges.ActiveFor(o.WeekId, Challenges.ActiveCount),
                o.WeekId, Challenges.KeyFor, c => c.Reward, o, profile, weeklyEarned);

            var dailyEarned = new System.Collections.Generic.List<Challenge>();
            int dailyCoins = 0;
            var today = Challenges.ActiveForDay(o.DayId);
            if (today != null)
                dailyCoins = PayPeriodChallenges(new[] { today }, o.DayId, Challenges.DailyKeyFor,
                    _ => Challenges.DailyReward, o, profile, dailyEarned);

            int purse = raceCoins + bounties + weeklyCoins + dailyCoins;
            profile.AddCoins(purse);
            return new RewardSummary(raceCoins, bounties, earned, weeklyCoins, weeklyEarned,
                dailyCoins, dailyEarned, repairs);

        }

        /// <summary>Settles a set of period challenges for one outcome: the flat ones on
        /// their finish, the cumulative ones by folding in an increment, then pays each
        /// reward once per key. Both cadences share this so a new one can never drift
        /// out of step with the other.</summary>
        private static int PayPeriodChallenges(System.Collections.Generic.IReadOnlyList<Challenge> active,
            int periodId, System.Func<string, int, string> keyFor, System.Func<Challenge, int> rewardOf,
            RaceOutcome o, PlayerProfile profile, System.Collections.Generic.List<Challenge> earned)
        {
            int coins = 0;
            foreach (var c in active)
            {
                string key = keyFor(c.Id, periodId);
                if (profile.HasChallenge(key)) continue;
                bool qualifies;
                if (c.IsCumulative)
                {
                    profile.AddChallengeProgress(key, c.Progress(o, profile));
                    qualifies = profile.ChallengeProgress(key) >= c.Target;
                }
                else qualifies = c.Earns(o, profile);
                if (!qualifies) continue;
                if (profile.GrantChallenge(key)) { earned.Add(c); coins += rewardOf(c); }
            }
            return coins;
        }

        /// <summary>Placement bonus: a win pays the full WinBonus, last place pays 0, scaled
        /// by how many racers were beaten. With a field of one or fewer, only a win pays,
        /// and it keeps the flat win bonus.</summary>
        private static int PlacementBonus(int place, int fieldSize)
        {
            if (place < 1) return 0;
            if (fieldSize <= 1) return place == 1 ? WinBonus : 0;
            int beaten = fieldSize - place;
            return WinBonus * beaten / (fieldSize - 1);
        }

        /// <summary>Payout numerator per field tier, divided by 2 in CoinsFor:
        /// Easy ×1, Medium ×1.5, Hard ×2.</summary>
        private static int DifficultyNumerator(FieldDifficulty d) => d switch
        {
            FieldDifficulty.Easy => 2,
            FieldDifficulty.Medium => 3,
            FieldDifficulty.Hard => 4,
            _ => 2,
        };
    }
}
