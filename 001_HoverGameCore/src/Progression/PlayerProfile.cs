/*
 * Holds one player's saved progress and writes it to an IStorage as a single JSON document. That
 * progress covers coins, tracks, mastery, achievements, challenges, upgrades with copies and an
 * engineering queue, per-craft loadouts and paint, tuning, craft, consumables, research and
 * artifacts. Load reads the key, deserializes into the private Dto and hands it to the private
 * constructor, which copies each field and drops empty keys and out-of-range values, so a partial
 * save still yields a usable profile. Methods that remove upgrade copies or discard an upgrade
 * also strip it from craft loadouts. Save goes back through ToDto, which writes ordinal-sorted
 * lists and turns several empty collections into null.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using HoverGame.Core.Ports;

namespace HoverGame.Core.Progression
{
    public sealed class PlayerProfile
    {
        /// <summary>
        /// Load reads and Save writes the whole profile under this one key. A different key would
        /// make Load find nothing, and it would return a fresh profile.
        /// </summary>
        public const string StorageKey = "profile.v1";

        /// <summary>
        /// Loading clamps this to at least zero, AddCoins ignores non-positive amounts, and
        /// TrySpend refuses to go below zero; these are its only writers.
        /// </summary>
        public int Coins { get; private set; }
        /// <summary>
        /// The parameterless constructor fills this with a random NewId value. Loading replaces it
        /// only when the save carries a non-empty id, so one id is kept across sessions once it has
        /// been saved.
        /// </summary>
        public string PlayerId { get; private set; } // v10: random per-profile ID
        /// <summary>
        /// The setter accepts any text. Loading replaces the default only with text that is not
        /// blank or whitespace.
        /// </summary>
        public string DisplayName { get; set; } = "Player"; // v10

        private readonly HashSet<string> _completedTracks;
        private readonly HashSet<string> _unlockedTracks;
        private readonly HashSet<string> _achievements;
        private readonly HashSet<string> _completedChallenges;       // v14: permanent once earned
        private readonly Dictionary<string, double> _challengeProgress; // v14: progress towards challenges, per instance key
        private readonly HashSet<string> _purchasedUpgrades;          // owned upgrades
        /// <summary>
        /// OwnedCopies reads a missing entry for an owned upgrade as one copy, and
        /// RemoveUpgradeCopy deletes the entry once the count falls to one.
        /// </summary>
        private readonly Dictionary<string, int> _upgradeCopies;          // v21.3: owned copies per upgrade id, stored only when more than one
        /// <summary>
        /// TickEngineering lowers each value by one per call and moves the id into
        /// _purchasedUpgrades when it reaches zero.
        /// </summary>
        private readonly Dictionary<string, int> _engineering;          // v21: upgrades in engineering queue → remaining races to fit
        private readonly Dictionary<string, int> _trackRaces;          // v21.4/v21.8: completed-race counts per track id
        private readonly Dictionary<string, int> _trackMastery;          // v21.4: highest mastery tier earned per track id
        /// <summary>
        /// Besides equipment slots, each inner map also holds paint colour and finish values under
        /// the private paint keys, so colour shares storage and serialization with equipment.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _loadouts; // v21: per-craft loadout — craftId → slot → equipped upgrade id
        /// <summary>
        /// Entries are built by TuneKey as craft id, a bar, then upgrade id. DiscardUpgrade relies
        /// on that layout to drop every pair for an upgrade.
        /// </summary>
        private readonly HashSet<string> _tunedPairs;          // v21.3: "craftId|upgradeId" pairs already tuned
        private readonly HashSet<string> _ownedCraft;         // v21.6: owned craft ids (always includes the stock craft)
        private readonly Dictionary<string, int> _consumables;          // v21.7: consumable stock — id → stock count
        private readonly HashSet<string> _research;            // v21.9: permanent researched ids
        private readonly HashSet<string> _discoveredArtifacts; // v28: permanent discovered artifact ids
        /// <summary>
        /// An entry with value zero means research has started. Research removes the entry when the
        /// id moves into _research.
        /// </summary>
        private readonly Dictionary<string, double> _researchProgress;  // v21.9: in-progress research id -> units
        /// <summary>
        /// Starts at 1, only grows through RaiseResearchCapacity, and is written to the save only
        /// when above 1.
        /// </summary>
        private int _researchCapacity = 1;

        /// <summary>
        /// Folds the second weapon slot into the weapon category and returns any other key
        /// unchanged: "weapon2" gives "weapon", "shield" gives "shield".
        /// </summary>
        public static string CategoryForSlot(string slotKey) => slotKey == SlotWeapon2 ? SlotWeapon : slotKey;

        /// <summary>
        /// Produces an empty profile whose collections all compare ordinally, with the stock craft
        /// already owned and a fresh random PlayerId. The Dto constructor chains here first, so
        /// loaded profiles start from the same state.
        /// </summary>
        public PlayerProfile()
        {
            _completedTracks = new HashSet<string>(System.StringComparer.Ordinal);
            _unlockedTracks = new HashSet<string>(System.StringComparer.Ordinal);
            _achievements = new HashSet<string>(System.StringComparer.Ordinal);
            _completedChallenges = new HashSet<string>(System.StringComparer.Ordinal);
            _challengeProgress = new Dictionary<string, double>(System.StringComparer.Ordinal);
            _purchasedUpgrades = new HashSet<string>(System.StringComparer.Ordinal);
            _loadouts = new Dictionary<string, Dictionary<string, string>>(System.StringComparer.Ordinal);
            _tunedPairs = new HashSet<string>(System.StringComparer.Ordinal);
            _ownedCraft = new HashSet<string>(System.StringComparer.Ordinal) { DefaultCraftId };
            _consumables = new Dictionary<string, int>(System.StringComparer.Ordinal);
            _upgradeCopies = new Dictionary<string, int>(System.StringComparer.Ordinal);
            _engineering = new Dictionary<string, int>(System.StringComparer.Ordinal);
            _trackRaces = new Dictionary<string, int>(System.StringComparer.Ordinal);
            _trackMastery = new Dictionary<string, int>(System.StringComparer.Ordinal);
            _research = new HashSet<string>(System.StringComparer.Ordinal);
            _discoveredArtifacts = new HashSet<string>(System.StringComparer.Ordinal);
            _researchProgress = new Dictionary<string, double>(System.StringComparer.Ordinal);
            PlayerId = NewId();
        }

        /// <summary>
        /// Order matters here. Completed challenges, purchased upgrades and research are copied
        /// before the progress, copy and engineering maps that are filtered against them. Loadouts
        /// are copied before MigrateLegacyLoadout, which only acts when none were loaded.
        /// </summary>
        private PlayerProfile(Dto dto) : this()
        {
            // A negative coin count in the save becomes zero.
            Coins = System.Math.Max(0, dto.Coins);
            AddAll(_completedTracks, dto.CompletedTracks);
            AddAll(_unlockedTracks, dto.UnlockedTracks);
            AddAll(_achievements, dto.Achievements);                        // v10
            AddAll(_completedChallenges, dto.Challenges);                  // v14 challenges
            // Progress for a challenge already completed is dropped, as are zero or negative
            // values, so it never sits beside a completed entry after loading.
            if (dto.ChallengeProgress != null) // v14 progress entries
                foreach (var kv in dto.ChallengeProgress)
                    if (!string.IsNullOrEmpty(kv.Key) && kv.Value > 0 && !_completedChallenges.Contains(kv.Key)) _challengeProgress[kv.Key] = kv.Value;
            AddAll(_purchasedUpgrades, dto.PurchasedUpgrades);            // v14 purchased upgrades
            // Keeps only counts above one for owned upgrades; for example, copies {a:3, b:1, c:2}
            // with purchased [a, b] keep only a→3.
            if (dto.UpgradeCopies != null) foreach (var kv in dto.UpgradeCopies)
                    if (!string.IsNullOrEmpty(kv.Key) && kv.Value > 1 && _purchasedUpgrades.Contains(kv.Key)) _upgradeCopies[kv.Key] = kv.Value;
            // An id that is already purchased is left out of the queue, so an upgrade cannot be
            // owned and still counting down after a load.
            if (dto.Engineering != null) foreach (var kv in dto.Engineering) if (!string.IsNullOrEmpty(kv.Key) && kv.Value > 0 && !_purchasedUpgrades.Contains(kv.Key)) _engineering[kv.Key] = kv.Value;
            // Zero or negative race counts are dropped, which TrackRaces reads back as 0 anyway.
            if (dto.TrackRaces != null) foreach (var kv in dto.TrackRaces) if (!string.IsNullOrEmpty(kv.Key) && kv.Value > 0) _trackRaces[kv.Key] = kv.Value;
            if (dto.TrackMastery != null) foreach (var kv in dto.TrackMastery) if (!string.IsNullOrEmpty(kv.Key) && kv.Value > 0) _trackMastery[kv.Key] = kv.Value; // v21.4
            AddAll(_tunedPairs, dto.TunedPairs);
            AddAll(_ownedCraft, dto.OwnedCraft);
            // Negative stock becomes zero, but the record is still kept, so HasStockRecord stays
            // true for it.
            if (dto.Consumables != null)                                       // v21.7 consumable stock
                foreach (var kv in dto.Consumables)
                    if (!string.IsNullOrEmpty(kv.Key)) _consumables[kv.Key] = System.Math.Max(0, kv.Value);
            AddAll(_research, dto.Research);
            AddAll(_discoveredArtifacts, dto.DiscoveredArtifacts);
            // Zero is accepted here because BeginResearch stores 0 to mark started research.
            // Entries for ids already researched are skipped.
            if (dto.ResearchProgress != null) foreach (var kv in dto.ResearchProgress) if (!string.IsNullOrEmpty(kv.Key) && kv.Value >= 0 && !_research.Contains(kv.Key)) _researchProgress[kv.Key] = kv.Value;
            // A missing or null capacity, or one of 1 or less, leaves the default of 1.
            if (dto.ResearchCapacity is int researchCapacity && researchCapacity > 1) _researchCapacity = researchCapacity;
            _ownedCraft.Add(DefaultCraftId);                                     // the stock craft is always owned
            // Craft entries with an empty id or a null slot map are skipped. Each kept map is
            // copied with an ordinal comparer so slot lookups match the rest of the class.
            if (dto.Loadouts != null)                                          // v21.8: per-craft loadouts — equipment lives on the craft
                foreach (var kv in dto.Loadouts)
                    if (kv.Value != null && !string.IsNullOrEmpty(kv.Key))
                        _loadouts[kv.Key] = new Dictionary<string, string>(kv.Value, System.StringComparer.Ordinal);
            MigrateLegacyLoadout(dto);                                          // v21: pre-v21 saves carried a single flat loadout
            if (!string.IsNullOrEmpty(dto.PlayerId)) PlayerId = dto.PlayerId;  // v10
            if (!string.IsNullOrWhiteSpace(dto.DisplayName)) DisplayName = dto.DisplayName; // v10
        }

        // v21: pre-v21 saves stored one flat loadout — it becomes the stock craft's loadout
        private void MigrateLegacyLoadout(Dto dto)
        {
            // Any loaded per-craft loadout, for any craft, means the flat equipped fields are
            // ignored entirely.
            if (_loadouts.Count > 0) return; // already per-craft
            var loadout = new Dictionary<string, string>(System.StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(dto.EquippedWeapon)) loadout[SlotWeapon] = dto.EquippedWeapon;
            if (!string.IsNullOrEmpty(dto.EquippedShield)) loadout[SlotShield] = dto.EquippedShield;
            if (!string.IsNullOrEmpty(dto.EquippedDistraction)) loadout[SlotDistraction] = dto.EquippedDistraction;
            if (!string.IsNullOrEmpty(dto.EquippedDecoration)) loadout[SlotDecoration] = dto.EquippedDecoration;
            // When every flat field is empty, no default-craft entry is created rather than an
            // empty one.
            if (loadout.Count > 0) _loadouts[DefaultCraftId] = loadout;
        }

        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, and the range keeps the first 12
        /// characters.
        /// </summary>
        private static string NewId() => System.Guid.NewGuid().ToString("N")[..12];
        /// <summary>
        /// Zero and negative amounts are ignored rather than subtracted, so spending must go
        /// through TrySpend.
        /// </summary>
        public void AddCoins(int amount) { if (amount > 0) Coins += amount; }

        /// <summary>
        /// A null or empty id returns false without touching the set.
        /// </summary>
        public bool DiscoverArtifact(string id) => !string.IsNullOrEmpty(id) && _discoveredArtifacts.Add(id); // v28: true only first time per artifact id
        public bool HasArtifact(string id) => _discoveredArtifacts.Contains(id);
        public IReadOnlyCollection<string> DiscoveredArtifacts => _discoveredArtifacts;

        /// <summary>
        /// Non-positive amounts report success without changing Coins. With 50 coins, TrySpend(80)
        /// returns false and leaves 50, while TrySpend(30) returns true and leaves 20.
        /// </summary>
        public bool TrySpend(int amount)
        {
            if (amount <= 0) return true;
            if (Coins < amount) return false;
            Coins -= amount; return true;
        }

        /// <summary>
        /// Returns true only the first time a track is completed, so callers can tell a first clear
        /// from a repeat.
        /// </summary>
        public bool MarkCompleted(string trackId) => _completedTracks.Add(trackId);
        public bool HasCompleted(string trackId) => _completedTracks.Contains(trackId);
        public int CompletedCount => _completedTracks.Count;
        /// <summary>
        /// Tracks never raced return 0.
        /// </summary>
        public int TrackRaces(string trackId) => _trackRaces.TryGetValue(trackId, out int t) ? t : 0;
        /// <summary>
        /// A null or empty id is ignored; otherwise the count goes up by one, starting from 0 for a
        /// new track.
        /// </summary>
        public void RecordTrackRace(string trackId)
        {
            if (string.IsNullOrEmpty(trackId)) return;
            _trackRaces[trackId] = TrackRaces(trackId) + 1;
        }
        public int MasteryTier(string trackId) => _trackMastery.TryGetValue(trackId, out int t) ? t : 0;
        /// <summary>
        /// Only raises the stored tier: with tier 2 stored, SetMasteryTier(id, 1) is ignored and
        /// SetMasteryTier(id, 3) stores 3.
        /// </summary>
        public void SetMasteryTier(string trackId, int tier) { if (!string.IsNullOrEmpty(trackId) && tier > MasteryTier(trackId)) _trackMastery[trackId] = tier; } // v21.4
        /// <summary>
        /// With tiers {a:2, b:3} this returns 5; tracks without a tier add nothing.
        /// </summary>
        public int TotalMastery { get { int n = 0; foreach (int t in _trackMastery.Values) n += t; return n; } } // v21.4 sum of mastery tiers over all tracks

        /// <summary>
        /// Returns true only when the track was not yet unlocked.
        /// </summary>
        public bool Unlock(string trackId) => _unlockedTracks.Add(trackId);
        public bool IsUnlocked(string trackId) => _unlockedTracks.Contains(trackId);
        public int UnlockedTrackCount => _unlockedTracks.Count;

        // v10: achievements
        public bool GrantAchievement(string id) => _achievements.Add(id);
        public bool HasAchievement(string id) => _achievements.Contains(id);
        public IReadOnlyCollection<string> EarnedAchievements => _achievements;

        // v14: challenge-mode progress
        public bool GrantChallenge(string instanceKey) => _completedChallenges.Add(instanceKey);
        public bool HasChallenge(string instanceKey) => _completedChallenges.Contains(instanceKey);
        /// <summary>
        /// Adds to the running total without checking completion, for example 2.5 plus 1 gives 3.5.
        /// Loading is what drops progress for challenges already granted.
        /// </summary>
        public void AddChallengeProgress(string instanceKey, double units)
        {
            if (units <= 0 || string.IsNullOrEmpty(instanceKey)) return;
            _challengeProgress[instanceKey] = ChallengeProgress(instanceKey) + units; // v14: progress counters
        }
        /// <summary>
        /// Keys with no progress return 0.
        /// </summary>
        public double ChallengeProgress(string instanceKey) => _challengeProgress.TryGetValue(instanceKey, out double p) ? p : 0;

        // v14: upgrades & car inventory
        public bool PurchaseUpgrade(string id) => _purchasedUpgrades.Add(id); // owned immediately, ready to fit
        /// <summary>
        /// Stays false for an upgrade still in the engineering queue until TickEngineering finishes
        /// it.
        /// </summary>
        public bool HasUpgrade(string id) => _purchasedUpgrades.Contains(id);

        // v21: Engineering queue — an upgrade enters the queue with a number of races to go and becomes owned when that reaches zero.
        public void BeginEngineering(string id, int races) { if (races <= 0 || string.IsNullOrEmpty(id) || _purchasedUpgrades.Contains(id) || _engineering.ContainsKey(id)) return; _engineering[id] = races; }
        /// <summary>
        /// Stays true until TickEngineering counts the entry down and moves it to purchased
        /// upgrades.
        /// </summary>
        public bool IsEngineering(string id) => _engineering.ContainsKey(id);
        public int EngineeringRemaining(string id) => _engineering.TryGetValue(id, out int n) ? n : 0;
        public IReadOnlyDictionary<string, int> EngineeringInProgress => _engineering;
        /// <summary>
        /// Queue {a:1, b:3} returns [a], makes a owned and leaves b at 2. When nothing finishes it
        /// returns a shared empty array, and the result list is only allocated once an entry
        /// finishes.
        /// </summary>
        public IReadOnlyList<string> TickEngineering() // v21: one race passes; returns the ids that finished
        {
            if (_engineering.Count == 0) return System.Array.Empty<string>();
            List<string> done = null;
            // The keys are copied first so the loop can remove and rewrite dictionary entries
            // while iterating a separate list.
            foreach (string id in new List<string>(_engineering.Keys))
            {
                int remaining = _engineering[id] - 1;
                if (remaining <= 0) { _engineering.Remove(id); _purchasedUpgrades.Add(id); (done ?? (done = new List<string>())).Add(id); }
                else _engineering[id] = remaining;
            }
            return done ?? (IReadOnlyList<string>)System.Array.Empty<string>();
        }

        // v21.3: per-copy inventory — an owned upgrade counts at least one copy.
        public int OwnedCopies(string id) => _purchasedUpgrades.Contains(id) ? System.Math.Max(1, _upgradeCopies.TryGetValue(id, out int c) ? c : 1) : 0;
        /// <summary>
        /// For an owned upgrade with no copy entry, OwnedCopies gives 1, so this stores 2; unowned
        /// ids change nothing.
        /// </summary>
        public bool AddUpgradeCopy(string id) // v21.3: +1. False if not owned.
        {
            if (string.IsNullOrEmpty(id) || !_purchasedUpgrades.Contains(id)) return false;
            _upgradeCopies[id] = OwnedCopies(id) + 1;
            return true;
        }
        /// <summary>
        /// Returns false when at most one copy is held, which also covers unowned ids. With 3
        /// copies held by 3 crafts, the count drops to 2 and one craft loses the upgrade.
        /// </summary>
        public bool RemoveUpgradeCopy(string id) // v21.3: -1; never below 1 (the last copy goes via DiscardUpgrade). Unequips crafts while more hold it than copies are owned.
        {
            if (OwnedCopies(id) <= 1) return false;
            int c = OwnedCopies(id) - 1;
            if (c <= 1) _upgradeCopies.Remove(id); else _upgradeCopies[id] = c;
            // UnequipUpgrade clears every slot of one craft that holds the id, so each pass lowers
            // EquippedCount by one. The null check stops the loop if no holder is found.
            while (EquippedCount(id) > c)
            {
                string craft = CraftHolding(id);
                if (craft == null) break;
                UnequipUpgrade(craft, id);
            }
            return true;
        }
        /// <summary>
        /// Counts crafts, not slots: the inner break means a craft holding the id in both weapon
        /// slots counts once.
        /// </summary>
        public int EquippedCount(string id) { int n = 0; foreach (var kv in _loadouts) foreach (string v in kv.Value.Values) if (v == id) { n++; break; } return n; } // v21.3: how many crafts currently hold this upgrade type
        /// <summary>
        /// An unknown craft id returns false.
        /// </summary>
        public bool CraftHoldsUpgrade(string craftId, string id) { if (!_loadouts.TryGetValue(craftId, out var loadout)) return false; foreach (string v in loadout.Values) if (v == id) return true; return false; }
        /// <summary>
        /// Matching slots are gathered first and removed afterwards, because removing keys while
        /// enumerating the same dictionary is not allowed.
        /// </summary>
        private void UnequipUpgrade(string craftId, string id) { if (!_loadouts.TryGetValue(craftId, out var loadout)) return; List<string> slots = null; foreach (var kv in loadout) if (kv.Value == id) (slots ?? (slots = new List<string>())).Add(kv.Key); if (slots != null) foreach (string slot in slots) loadout.Remove(slot); }

        /// <summary>
        /// Removing from _purchasedUpgrades doubles as the ownership check. Only on success are the
        /// copy count, every craft slot holding the id, and its tuned pairs cleared.
        /// </summary>
        public bool DiscardUpgrade(string id) // v21.5 Dock sell: owned upgrade is removed and unequipped from every craft loadout; false if unknown/unowned
        {
            if (string.IsNullOrEmpty(id) || !_purchasedUpgrades.Remove(id)) return false;
            _upgradeCopies.Remove(id);
            foreach (var loadout in _loadouts.Values) // v21.3: drop from every craft
            {
                List<string> removed = null;
                foreach (var kv in loadout) if (kv.Value == id) (removed ?? (removed = new List<string>())).Add(kv.Key);
                if (removed != null) foreach (string slot in removed) loadout.Remove(slot);
            }
            // Matches TuneKey's layout of craft id, bar, upgrade id, so every craft's tuning of
            // this upgrade is removed.
            _tunedPairs.RemoveWhere(k => k.EndsWith("|" + id, System.StringComparison.Ordinal));
            return true;
        }

        // v21.7: consumable stock
        public int GetStock(string id) => _consumables.TryGetValue(id, out int s) ? s : 0;
        /// <summary>
        /// A record can exist with zero stock after ConsumeStock, which lets callers tell an
        /// exhausted item from one never stocked.
        /// </summary>
        public bool HasStockRecord(string id) => _consumables.ContainsKey(id);
        /// <summary>
        /// Counts accumulate, starting from 0 when there is no record, and zero or negative counts
        /// are ignored.
        /// </summary>
        public void AddStock(string id, int count) { if (count <= 0 || string.IsNullOrEmpty(id)) return; _consumables[id] = GetStock(id) + count; }
        /// <summary>
        /// Clamps at zero and keeps the record: stock 3 minus 5 leaves 0. An id with no record is
        /// left without one.
        /// </summary>
        public void ConsumeStock(string id, int count) { if (count <= 0 || !_consumables.TryGetValue(id, out int s)) return; _consumables[id] = System.Math.Max(0, s - count); }

        public bool HasResearched(string id) => _research.Contains(id);
        /// <summary>
        /// Marks research done whether or not it was begun, and clears any progress for it. Returns
        /// false if the id was already researched.
        /// </summary>
        public bool Research(string id) { _researchProgress.Remove(id); return _research.Add(id); }
        public IReadOnlyCollection<string> CompletedResearch => _research; // v21.9: permanent research is orthogonal to consumable stock.

        // v21.9: research planner — progress units and capacity.
        public double ResearchProgress(string id) => _researchProgress.TryGetValue(id, out double p) ? p : 0;
        /// <summary>
        /// Checks _research as well, although Research already removes the progress entry.
        /// </summary>
        public bool IsResearching(string id) => _researchProgress.ContainsKey(id) && !_research.Contains(id);
        public int ResearchCapacity => _researchCapacity;
        /// <summary>
        /// Counts progress entries not yet researched, started ones at zero included.
        /// </summary>
        public int ActiveResearchCount { get { int n = 0; foreach (string id in _researchProgress.Keys) if (!_research.Contains(id)) n++; return n; } }
        public void RaiseResearchCapacity() => _researchCapacity++;
        /// <summary>
        /// Creates a zero-progress entry. Returns false for an empty id, an id already researched
        /// or an id already started, so an existing total is never reset.
        /// </summary>
        public bool BeginResearch(string id) { if (string.IsNullOrEmpty(id) || _research.Contains(id) || _researchProgress.ContainsKey(id)) return false; _researchProgress[id] = 0; return true; }
        /// <summary>
        /// Writes an entry even if BeginResearch was never called, starting from 0 and adding
        /// units. Ids already researched are ignored.
        /// </summary>
        public void AddResearchProgress(string id, double units) { if (units <= 0 || string.IsNullOrEmpty(id) || _research.Contains(id)) return; _researchProgress[id] = ResearchProgress(id) + units; }

        // v21: per-craft loadouts — each craft equips its own upgrades; colour is craft-level.
        public string GetEquipped(string craftId, string slot) => _loadouts.TryGetValue(craftId, out var loadout) && loadout.TryGetValue(slot, out string id) ? id : "";
        /// <summary>
        /// Creates the craft's loadout on first use. A null or empty upgrade id clears the slot
        /// rather than storing an empty value.
        /// </summary>
        public void SetEquipped(string craftId, string slot, string upgradeId)
        {
            if (!_loadouts.TryGetValue(craftId, out var loadout)) _loadouts[craftId] = loadout = new Dictionary<string, string>(System.StringComparer.Ordinal);
            if (string.IsNullOrEmpty(upgradeId)) loadout.Remove(slot); else loadout[slot] = upgradeId;
        }
        // Reserved slot keys
        public const string SlotWeapon = "weapon";
        /// <summary>
        /// CategoryForSlot maps this key to SlotWeapon.
        /// </summary>
        public const string SlotWeapon2 = "weapon2";  // shares the weapon category
        public const string SlotShield = "shield";
        public const string SlotDistraction = "distraction";
        public const string SlotDecoration = "decoration";
        public const string SlotPerk = "perk";
        public const string SlotLauncher = "launcher";
        public const string SlotPaint = "paint";
        public const string SlotUnderglow = "underglow";
        public const string SlotDecal = "decal";
        /// <summary>
        /// OwnsCraft treats this id as owned regardless of the set, and MigrateLegacyLoadout puts
        /// the flat loadout under it.
        /// </summary>
        public const string DefaultCraftId = "default";
        /// <summary>
        /// These private keys sit in the same per-craft maps as equipment slots, so they never
        /// collide with the public slot names above.
        /// </summary>
        private const string SlotPaintColor = "paint.color", SlotPaintFinish = "paint.finish";
        private const string SlotEnginePaintColor = "engine.paint.color", SlotEnginePaintFinish = "engine.paint.finish"; // v21.4: engine pod paint
        private const string SlotSpeckleColor = "paint.speckle";     // v21.10: secondary speck tint
        private const string SlotChameleonColor2 = "paint.chroma2";  // v21.10: chameleon second colour
        /// <summary>
        /// Reads the stored decimal text; a missing or unparsable value gives 0, the unset value.
        /// </summary>
        public uint GetPaintColor(string craftId) => uint.TryParse(GetEquipped(craftId, SlotPaintColor), out uint c) ? c : 0;
        /// <summary>
        /// Passing 0 clears the key; other values are stored as invariant decimal text, so
        /// 0xFF112233 is stored as "4279312947".
        /// </summary>
        public void SetPaintColor(string craftId, uint argb) => SetEquipped(craftId, SlotPaintColor, argb == 0 ? "" : argb.ToString(System.Globalization.CultureInfo.InvariantCulture));
        public uint GetSpeckleColor(string craftId) => uint.TryParse(GetEquipped(craftId, SlotSpeckleColor), out uint c) ? c : 0; // 0 = unset
        public void SetSpeckleColor(string craftId, uint argb) => SetEquipped(craftId, SlotSpeckleColor, argb == 0 ? "" : argb.ToString(System.Globalization.CultureInfo.InvariantCulture));
        public uint GetChameleonColor2(string craftId) => uint.TryParse(GetEquipped(craftId, SlotChameleonColor2), out uint c) ? c : 0; // 0 = unset
        public void SetChameleonColor2(string craftId, uint argb) => SetEquipped(craftId, SlotChameleonColor2, argb == 0 ? "" : argb.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // v21.4: engine pod paint — 0 = unset.
        public uint GetEnginePaintColor(string craftId) => uint.TryParse(GetEquipped(craftId, SlotEnginePaintColor), out uint c) ? c : 0;
        public void SetEnginePaintColor(string craftId, uint argb) => SetEquipped(craftId, SlotEnginePaintColor, argb == 0 ? "" : argb.ToString(System.Globalization.CultureInfo.InvariantCulture));
        public string GetPaintFinish(string craftId) => GetEquipped(craftId, SlotPaintFinish); // "" = unset
        /// <summary>
        /// A null or empty finish id removes the entry, which GetPaintFinish then reads back as "".
        /// </summary>
        public void SetPaintFinish(string craftId, string finishId) => SetEquipped(craftId, SlotPaintFinish, finishId);
        public string GetEnginePaintFinish(string craftId) => GetEquipped(craftId, SlotEnginePaintFinish); // "" = unset
        public void SetEnginePaintFinish(string craftId, string finishId) => SetEquipped(craftId, SlotEnginePaintFinish, finishId);
        /// <summary>
        /// Returns the first match in the dictionary's own enumeration order, checking every slot
        /// of every craft.
        /// </summary>
        public string CraftHolding(string upgradeId) // any craft currently equipping the upgrade, or null
        {
            foreach (var kv in _loadouts)
                foreach (string slotValue in kv.Value.Values)
                    if (slotValue == upgradeId) return kv.Key;
            return null;
        }

        // v21: tuning per upgrade per craft
        public bool IsTuned(string craftId, string upgradeId) => _tunedPairs.Contains(TuneKey(craftId, upgradeId));
        /// <summary>
        /// Returns true only the first time this craft and upgrade pair is tuned.
        /// </summary>
        public bool Tune(string craftId, string upgradeId) => _tunedPairs.Add(TuneKey(craftId, upgradeId));
        /// <summary>
        /// For craft "default" and upgrade "boost" this gives "default|boost".
        /// </summary>
        private static string TuneKey(string craftId, string upgradeId) => craftId + "|" + upgradeId;

        // v21.6: owned craft — the stock craft is always owned
        public bool OwnsCraft(string craftId) => craftId == DefaultCraftId || _ownedCraft.Contains(craftId);
        /// <summary>
        /// Returns false for a craft already owned, including the stock craft, which the
        /// constructor always adds.
        /// </summary>
        public bool OwnCraft(string craftId) => _ownedCraft.Add(craftId);
        /// <summary>
        /// Includes the stock craft, so it is at least 1.
        /// </summary>
        public int OwnedCraftCount => _ownedCraft.Count;

        // --- persistence ---
        public static PlayerProfile Load(IStorage storage)
        {
            // A missing key or blank text gives a fresh profile with a new random PlayerId.
            if (!storage.TryLoad(StorageKey, out string json) || string.IsNullOrWhiteSpace(json))
                return new PlayerProfile();
            // Only JsonException is caught, so bad JSON falls back to a fresh profile while
            // storage or other errors still propagate. A JSON literal null deserializes to a null
            // Dto and is treated the same way.
            try
            {
                var dto = System.Text.Json.JsonSerializer.Deserialize<Dto>(json);
                return dto == null ? new PlayerProfile() : new PlayerProfile(dto);
            }
            catch (System.Text.Json.JsonException) { return new PlayerProfile(); }
        }

        /// <summary>
        /// Overwrites the whole document under StorageKey each time, so every field must pass
        /// through ToDto to survive.
        /// </summary>
        public void Save(IStorage storage)
        {
            storage.Save(StorageKey, System.Text.Json.JsonSerializer.Serialize(ToDto()));
        }

        /// <summary>
        /// Sets are written as ordinal-sorted lists and maps as SortedDictionary. Several empty
        /// collections become null, which the loader treats as absent. Consumables are always
        /// written, and ResearchCapacity is null when it is 1. Loadouts are copied per craft but
        /// not sorted, and the flat equipped fields stay null.
        /// </summary>
        private Dto ToDto() => new Dto
        {
            Coins = Coins,
            PlayerId = PlayerId,                                   // v10
            DisplayName = DisplayName,                             // v10
            CompletedTracks = Sorted(_completedTracks),
            UnlockedTracks = Sorted(_unlockedTracks),
            Achievements = Sorted(_achievements),
            Challenges = _completedChallenges.Count == 0 ? null : Sorted(_completedChallenges),   // v14
            ChallengeProgress = _challengeProgress.Count == 0 ? null : new SortedDictionary<string, double>(_challengeProgress, System.StringComparer.Ordinal), // v14
            PurchasedUpgrades = Sorted(_purchasedUpgrades),               // v14
            UpgradeCopies = _upgradeCopies.Count == 0 ? null : new SortedDictionary<string, int>(_upgradeCopies, System.StringComparer.Ordinal), // v21.3
            Engineering = _engineering.Count == 0 ? null : new SortedDictionary<string, int>(_engineering, System.StringComparer.Ordinal),       // v21.0 — remaining races
            TrackRaces = _trackRaces.Count == 0 ? null : new SortedDictionary<string, int>(_trackRaces, System.StringComparer.Ordinal),          // v21.8
            TrackMastery = _trackMastery.Count == 0 ? null : new SortedDictionary<string, int>(_trackMastery, System.StringComparer.Ordinal),     // v21.4
            Loadouts = _loadouts.ToDictionary(kv => kv.Key, kv => new Dictionary<string, string>(kv.Value), System.StringComparer.Ordinal), // v21.8
            TunedPairs = Sorted(_tunedPairs),                             // v21
            OwnedCraft = Sorted(_ownedCraft),                             // v21.6
            Consumables = new SortedDictionary<string, int>(_consumables, System.StringComparer.Ordinal), // v21.7
            Research = Sorted(_research),                                 // v21.9
            DiscoveredArtifacts = _discoveredArtifacts.Count == 0 ? null : Sorted(_discoveredArtifacts),  // v28
            ResearchProgress = _researchProgress.Count == 0 ? null : new SortedDictionary<string, double>(_researchProgress, System.StringComparer.Ordinal), // v21.9
            ResearchCapacity = _researchCapacity > 1 ? _researchCapacity : null, // v21.9
        };

        /// <summary>
        /// Copies the set before sorting, so the profile's own collection is left untouched.
        /// </summary>
        private static List<string> Sorted(HashSet<string> set)
        {
            var list = new List<string>(set);
            list.Sort(System.StringComparer.Ordinal); // stable output → deterministic save bytes
            return list;
        }

        /// <summary>
        /// A null list adds nothing, null or empty entries are skipped, and duplicates collapse in
        /// the set.
        /// </summary>
        private static void AddAll(HashSet<string> target, List<string> source)
        {
            if (source == null) return;
            foreach (string s in source) if (!string.IsNullOrEmpty(s)) target.Add(s);
        }

        /// <summary>
        /// JsonPropertyName fixes each key in the JSON, so the C# properties can be renamed but
        /// changing an attribute name stops old saves from filling that field. Properties absent
        /// from the JSON keep their defaults, null or 0.
        /// </summary>
        private sealed class Dto
        {
            [JsonPropertyName("coins")] public int Coins { get; set; }
            [JsonPropertyName("discoveredArtifacts")] public List<string> DiscoveredArtifacts { get; set; }
            [JsonPropertyName("researchCapacity")] public int? ResearchCapacity { get; set; }
            [JsonPropertyName("playerId")] public string PlayerId { get; set; }               // v10
            [JsonPropertyName("displayName")] public string DisplayName { get; set; }          // v10
            [JsonPropertyName("completedTracks")] public List<string> CompletedTracks { get; set; }
            [JsonPropertyName("unlockedTracks")] public List<string> UnlockedTracks { get; set; }
            [JsonPropertyName("achievements")] public List<string> Achievements { get; set; }  // v10
            [JsonPropertyName("challenges")] public List<string> Challenges { get; set; }       // v14 challenge mode
            [JsonPropertyName("challengeProgress")] public SortedDictionary<string, double> ChallengeProgress { get; set; }  // v14 challenge progress
            [JsonPropertyName("purchasedUpgrades")] public List<string> PurchasedUpgrades { get; set; }   // v14
            [JsonPropertyName("upgradeCopies")] public SortedDictionary<string, int> UpgradeCopies { get; set; } // v21.3 per-copy inventory
            [JsonPropertyName("engineering")] public SortedDictionary<string, int> Engineering { get; set; } // v21.0 purchase-to-fit queue, remaining races
            [JsonPropertyName("trackRaces")] public SortedDictionary<string, int> TrackRaces { get; set; }    // v21.8 per-track race counts
            [JsonPropertyName("trackMastery")] public SortedDictionary<string, int> TrackMastery { get; set; } // v21.4
            /// <summary>
            /// These four fields are only read, by MigrateLegacyLoadout; ToDto never sets them.
            /// </summary>
            [JsonPropertyName("equippedWeapon")] public string EquippedWeapon { get; set; }     // pre-v21 flat layout — read once, migrated to the default craft's loadout
            [JsonPropertyName("equippedShield")] public string EquippedShield { get; set; }
            [JsonPropertyName("equippedDistraction")] public string EquippedDistraction { get; set; }
            [JsonPropertyName("equippedDecoration")] public string EquippedDecoration { get; set; }
            [JsonPropertyName("loadouts")] public Dictionary<string, Dictionary<string, string>> Loadouts { get; set; } // v21: craftId → slot → upgrade id
            [JsonPropertyName("tunedPairs")] public List<string> TunedPairs { get; set; }        // v21
            [JsonPropertyName("ownedCraft")] public List<string> OwnedCraft { get; set; }        // v21.6
            [JsonPropertyName("consumables")] public SortedDictionary<string, int> Consumables { get; set; } // v21.7
            [JsonPropertyName("research")] public List<string> Research { get; set; }            // v21.9 permanent research
            [JsonPropertyName("researchProgress")] public SortedDictionary<string, double> ResearchProgress { get; set; } // v21.9 in-progress research points
        }
    }
}
