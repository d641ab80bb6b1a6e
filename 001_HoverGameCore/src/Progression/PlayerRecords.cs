using System.Collections.Generic;
using System.Text.Json;
using HoverGame.Core.Ports;

namespace HoverGame.Core.Progression
{
    /// <summary>
    /// Persisted, cross-session personal bests: the absolute best race time per track and the
    /// best time for each track within the current week. The weekly best is stored as <c>{weekId, time}</c>,
    /// so it resets every new week.
    ///
    /// Deliberately tolerant: stored as raw <see cref="IStorage"/> key-values (<see cref="StorageKey"/> /
    /// <see cref="WeekStorageKey"/>). A missing or corrupt blob just starts a fresh local board.
    /// </summary>
    public sealed class PlayerRecords
    {
        /// <summary>Key under which the absolute best-time map is persisted — raw <see cref="IStorage"/> JSON.</summary>
        public const string StorageKey = "records.v1";

        /// <summary>Key under which the per-week best-time map is persisted — raw <see cref="IStorage"/> JSON.</summary>
        public const string WeekStorageKey = "weekrecords.v1";

        private readonly Dictionary<string, double> _bestRace; // record key → best seconds (lower better)
        private readonly Dictionary<string, WeeklyBest> _weekBest; // record key → best for its week

        // ─────────────────────────── construction / loading ───────────────────────────

        public PlayerRecords() : this(new Dictionary<string, double>(), new Dictionary<string, WeeklyBest>()) { }

        private PlayerRecords(Dictionary<string, double> bestRace, Dictionary<string, WeeklyBest> weekBest)
        {
            _bestRace = bestRace;
            _weekBest = weekBest;
        }

        /// <summary>The best finish time for <paramref name="trackId"/>, or false if never set.</summary>
        public bool TryGetBestRace(string trackId, out double seconds) => _bestRace.TryGetValue(trackId, out seconds);

        /// <summary>Read-only view of the absolute best-time map (trackId → seconds).</summary>
        public IReadOnlyDictionary<string, double> BestRaceTimes => _bestRace;

        /// <summary>Read-only view of the per-week best-time map (trackId → its <see cref="WeeklyBest"/>).</summary>
        public IReadOnlyDictionary<string, WeeklyBest> WeekBests => _weekBest;

        /// <summary>
        /// Submit a finish time for <paramref name="trackId"/> during week <paramref name="weekId"/>
        /// (<c>0</c> = no weekly board). Records it if faster than the track's absolute best, and if
        /// <paramref name="weekId"/> is positive, faster than that track's best *this* week — a new
        /// week (a different id) simply supersedes the old one, so boards reset each week. Returns
        /// true if the absolute best was beaten.
        /// A non-positive <paramref name="seconds"/> is rejected (no record).
        /// </summary>
        public bool SubmitRace(string trackId, double seconds, int weekId = 0)
        {
            if (seconds <= 0.0) return false;
            bool newAllTime = !_bestRace.TryGetValue(trackId, out var best) || best > seconds;
            if (newAllTime) _bestRace[trackId] = seconds;

            if (weekId > 0)
            {
                bool newWeek = !(_weekBest.TryGetValue(trackId, out var w) && w.Week == weekId) || w.Seconds > seconds;
                if (newWeek) _weekBest[trackId] = new WeeklyBest(weekId, seconds);
            }
            return newAllTime;
        }

        // ─────────────────────────── persistence ───────────────────────────

        /// <summary>
        /// Load from <paramref name="storage"/> (key-values under <see cref="StorageKey"/> /
        /// <see cref="WeekStorageKey"/>, raw JSON). Any missing or corrupt entry yields an empty board
        /// for that map.
        /// </summary>
        public static PlayerRecords Load(IStorage storage)
        {
            var best = new Dictionary<string, double>();
            var week = new Dictionary<string, WeeklyBest>();

            if (storage.TryLoad(StorageKey, out var bestJson) && !string.IsNullOrWhiteSpace(bestJson))
            {
                try { best = JsonSerializer.Deserialize<Dictionary<string, double>>(bestJson) ?? best; }
                catch (JsonException) { best = new Dictionary<string, double>(); }
            }
            if (storage.TryLoad(WeekStorageKey, out var weekJson) && !string.IsNullOrWhiteSpace(weekJson))
            {
                try { week = JsonSerializer.Deserialize<Dictionary<string, WeeklyBest>>(weekJson) ?? week; }
                catch (JsonException) { week = new Dictionary<string, WeeklyBest>(); }
            }

            return new PlayerRecords(best, week);
        }

        /// <summary>
        /// Persist to <paramref name="storage"/> as two raw JSON blobs (under <see cref="StorageKey"/>
        /// and <see cref="WeekStorageKey"/>).
        /// </summary>
        public void Save(IStorage storage)
        {
            storage.Save(StorageKey, JsonSerializer.Serialize(_bestRace));
            storage.Save(WeekStorageKey, JsonSerializer.Serialize(_weekBest));
        }
    }
}
