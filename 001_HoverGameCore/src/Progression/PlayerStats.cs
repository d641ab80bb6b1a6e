using System.Text.Json;
using System.Text.Json.Serialization;
using HoverGame.Core.AI;
using HoverGame.Core.Ports;

namespace HoverGame.Core.Progression
{
    /// <summary>
    /// The minimal persisted *play history*: lifetime race tallies plus the consecutive *easy-win*
    /// streak (<see cref="EasyWinStreak"/>, fed by <see cref="RecordAdaptiveResult"/>) that the
    /// AI adaptation reads.
    ///
    /// Deliberately tolerant: stored as one raw <see cref="IStorage"/> JSON blob
    /// (<see cref="StorageKey"/>); a missing or corrupt blob starts a fresh zeroed history and is
    /// rewritten on the next <see cref="Save"/>. Distance/time are monotonic lifetime sums.
    /// </summary>
    public sealed class PlayerStats
    {
        /// <summary>Key under which the whole history is persisted — one raw JSON object via <see cref="IStorage"/>.</summary>
        public const string StorageKey = "stats.v1";

        /// <summary>Races the player has started.</summary>
        public int RacesStarted { get; private set; }

        /// <summary>Races the player has finished.</summary>
        public int RacesFinished { get; private set; }

        /// <summary>Races won (finished in 1st place).</summary>
        public int Wins { get; private set; }

        /// <summary>Podium finishes (1st/2nd/3rd in a field of at least 3).</summary>
        public int Podiums { get; private set; }

        /// <summary>Total metres travelled across every counted finish (monotonic).</summary>
        public double DistanceMetres { get; private set; }

        /// <summary>Total race seconds across every counted finish (monotonic).</summary>
        public double PlaySeconds { get; private set; }

        /// <summary>
        /// The consecutive-easy-win streak (0 when the last result wasn't an easy win).
        /// Fed exclusively by <see cref="RecordAdaptiveResult"/>; it is not derived from any finish/win tally.
        /// </summary>
        public int EasyWinStreak { get; private set; }

        /// <summary>Week id this player's weekly-wins tally belongs to (0 = never).</summary>
        public int WeeklyWinsWeek { get; private set; }

        /// <summary>Wins in the current <see cref="WeeklyWinsWeek"/>; resets to 0 when a new week is recorded.</summary>
        public int WeeklyWins { get; private set; }

        /// <summary>A brand-new, zeroed history (the cold-start path <see cref="Load"/> falls back to).</summary>
        public PlayerStats()
        {
        }

        // Private: rebuild a history from a persisted transfer object, forcing every tallied value
        // back into its valid range (no negatives) so a hand-edited/corrupt blob can never
        // push a count or distance below zero.
        private PlayerStats(Dto d)
        {
            RacesStarted     = Max0(d.RacesStarted);
            RacesFinished    = Max0(d.RacesFinished);
            Wins              = Max0(d.Wins);
            Podiums          = Max0(d.Podiums);
            DistanceMetres   = Max0(d.DistanceMetres);
            PlaySeconds      = Max0(d.PlaySeconds);
            EasyWinStreak    = Max0(d.EasyWinStreak);
            WeeklyWinsWeek   = Max0(d.WeekWinsWeek);
            WeeklyWins       = Max0(d.WeekWins);
        }

        // ─────────────────────────── recording ───────────────────────────

        /// <summary>
        /// Record that a race just started. Only bumps <see cref="RacesStarted"/> — it does
        /// not touch <see cref="EasyWinStreak"/>.
        /// </summary>
        public void RecordStart() => RacesStarted++;

        /// <summary>
        /// Record that a race just finished. Adds <paramref name="distanceMetres"/> and
        /// <paramref name="seconds"/> to the running totals, tallies the result (win on
        /// <see cref="RaceOutcome.FinishPlace"/> 1; podium on FinishPlace 1–3 in a
        /// <see cref="RaceOutcome.FieldSize"/> of at least 3), and rolls the per-week wins tally,
        /// which resets to 0 when <paramref name="weekId"/> differs from the stored week
        /// (0 = no week, the weekly tally is left untouched).
        ///
        /// Non-positive distance or seconds are not added, so the totals stay monotonic.
        /// </summary>
        public void RecordFinish(RaceOutcome outcome, double distanceMetres, double seconds, int weekId = 0)
        {
            RacesFinished++;

            bool isWin = outcome.FinishPlace == 1;
            if (isWin) Wins++;
            if (outcome.FinishPlace >= 1 && outcome.FinishPlace <= 3 && outcome.FieldSize >= 3) Podiums++;

            if (distanceMetres > 0.0)  DistanceMetres  += distanceMetres;
            if (seconds > 0.0)         PlaySeconds     += seconds;

            if (weekId > 0)
            {
                if (WeeklyWinsWeek != weekId)
                {
                    WeeklyWinsWeek = weekId;
                    WeeklyWins = 0;
                }
                if (isWin) WeeklyWins++;
            }
        }

        /// <summary>
        /// Record the finished race's easy-win result, the only write to <see cref="EasyWinStreak"/>;
        /// the next streak value comes from <see cref="AdaptiveDifficulty.NextStreak"/>.
        /// </summary>
        public void RecordAdaptiveResult(bool easyWin)
            => EasyWinStreak = AI.AdaptiveDifficulty.NextStreak(EasyWinStreak, easyWin);

        // ─────────────────────────── persistence ───────────────────────────

        /// <summary>
        /// Load from <paramref name="storage"/> (a single raw JSON object under
        /// <see cref="StorageKey"/>). Any missing or corrupt blob yields a fresh, zeroed history.
        /// All tallied values are re-clamped on the way in (see the private constructor).
        /// </summary>
        public static PlayerStats Load(IStorage storage)
        {
            if (!storage.TryLoad(StorageKey, out var json) || string.IsNullOrWhiteSpace(json)) return new PlayerStats();
            try
            {
                var d = JsonSerializer.Deserialize<Dto>(json);
                return d is null ? new PlayerStats() : new PlayerStats(d);
            }
            catch (JsonException) { return new PlayerStats(); }
        }

        /// <summary>Persist to <paramref name="storage"/> as a single raw JSON object (under <see cref="StorageKey"/>).</summary>
        public void Save(IStorage storage) => storage.Save(StorageKey, JsonSerializer.Serialize(ToDto()));

        // ─────────────────────────── helpers ───────────────────────────

        private static int Max0(int v) => v < 0 ? 0 : v;

        private static double Max0(double v) => v < 0.0 ? 0.0 : v;

        private Dto ToDto() => new Dto
        {
            RacesStarted = RacesStarted,
            RacesFinished = RacesFinished,
            Wins = Wins,
            Podiums = Podiums,
            DistanceMetres = DistanceMetres,
            PlaySeconds = PlaySeconds,
            EasyWinStreak = EasyWinStreak,
            WeekWinsWeek = WeeklyWinsWeek,
            WeekWins = WeeklyWins,
        };

        // The persisted transfer shape (one raw JSON object under StorageKey). Separate from the
        // live PlayerStats so the blob's property names stay stable and short; a missing JSON
        // property deserializes to the C# default of 0.
        private sealed class Dto
        {
            [JsonPropertyName("started")]     public int RacesStarted { get; set; }
            [JsonPropertyName("finished")]    public int RacesFinished { get; set; }
            [JsonPropertyName("wins")]         public int Wins { get; set; }
            [JsonPropertyName("podiums")]      public int Podiums { get; set; }
            [JsonPropertyName("distance")]     public double DistanceMetres { get; set; }
            [JsonPropertyName("playSeconds")]  public double PlaySeconds { get; set; }
            [JsonPropertyName("easyWinStreak")] public int EasyWinStreak { get; set; }
            [JsonPropertyName("weekWinsWeek")] public int WeekWinsWeek { get; set; }
            [JsonPropertyName("weekWins")]     public int WeekWins { get; set; }
        }
    }
}
