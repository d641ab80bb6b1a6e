using System;
using System.Collections.Generic;
using System.Text.Json;

namespace HoverGame.Core.Discovery;

/// <summary>
/// A leaderboard's ghost cache — the SERVER's bounded record of player
/// ghosts, keyed (trackId, playerId) with at most ONE entry per player per
/// track (their best lap).
///
/// Why bounded, and why dedupe by player: the server distributes the top-N
/// ghosts per track by time. Without dedupe a slow grinder republishing
/// their own best would fill the worthy list with themselves; with it, the
/// list is the N fastest players. The cap + lowest-time cull keeps memory
/// bounded.
///
/// Ranking is by submitted time, ties broken by player id (ordinal).
///
/// Persistable: the map round-trips JSON so a restarted server still owns its
/// ghosts.
/// </summary>
public sealed class GhostRepository
{
    private readonly object _lock = new();
    private readonly Dictionary<string, Dictionary<string, SharedGhost>> _byTrack = new(StringComparer.Ordinal);
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Per-track cap. Cull keeps the FASTEST (lowest time), not the most
    /// recent — a hall of slow latecomers must not crowd out champions.
    /// A cap of zero or less disables culling.
    /// </summary>
    public int PerTrackCap { get; set; }

    /// <summary>
    /// Record a player's ghost. Returns true when it was added/replaced;
    /// false when malformed or not faster than their existing ghost on the
    /// track. Equal time counts as NOT faster — first in ingest won.
    /// </summary>
    public bool Put(SharedGhost ghost)
    {
        if (ghost is null || string.IsNullOrWhiteSpace(ghost.PlayerId)
            || string.IsNullOrWhiteSpace(ghost.TrackId) || ghost.FrameCount == 0 || !(ghost.Time > 0))
        {
            return false;
        }
        lock (_lock)
        {
            if (!_byTrack.TryGetValue(ghost.TrackId, out var players))
            {
                _byTrack[ghost.TrackId] = players = new Dictionary<string, SharedGhost>(StringComparer.Ordinal);
            }
            if (players.TryGetValue(ghost.PlayerId, out var existing) && existing.Time <= ghost.Time)
                return false;
            players[ghost.PlayerId] = ghost;
            CullToCap(players);
            return players.ContainsKey(ghost.PlayerId);
        }
    }

    private void CullToCap(Dictionary<string, SharedGhost> players)
    {
        if (PerTrackCap <= 0 || players.Count <= PerTrackCap) return;
        // Keep fastest PerTrackCap; equal times are ordered by player id.
        var keep = new List<SharedGhost>(players.Values);
        keep.Sort((a, b) => a.Time != b.Time ? a.Time.CompareTo(b.Time) : string.CompareOrdinal(a.PlayerId, b.PlayerId));
        for (int i = PerTrackCap; i < keep.Count; i++) players.Remove(keep[i].PlayerId);
    }

    /// <summary>
    /// Top <paramref name="n"/> ghosts for a track, fastest first. This is
    /// the set the server advertises.
    /// </summary>
    public IReadOnlyList<SharedGhost> Top(string trackId, int n)
    {
        lock (_lock)
        {
            if (n <= 0 || !_byTrack.TryGetValue(trackId, out var players))
                return Array.Empty<SharedGhost>();
            var list = new List<SharedGhost>(players.Values);
            list.Sort((a, b) => a.Time != b.Time ? a.Time.CompareTo(b.Time) : string.CompareOrdinal(a.PlayerId, b.PlayerId));
            if (list.Count > n) list.RemoveRange(n, list.Count - n);
            return list;
        }
    }

    public SharedGhost? Best(string trackId)
    {
        var top = Top(trackId, 1);
        return top.Count > 0 ? top[0] : null;
    }

    public SharedGhost? Get(string trackId, string playerId)
    {
        lock (_lock)
        {
            return _byTrack.TryGetValue(trackId, out var p) && p.TryGetValue(playerId, out var g) ? g : null;
        }
    }

    public int Count { get { lock (_lock) { int n = 0; foreach (var p in _byTrack.Values) n += p.Count; return n; } } }

    // --- persistence ---------------------------------------------------

    public string ToJson()
    {
        lock (_lock)
        {
            var dtos = new List<SharedGhost.Dto>();
            foreach (var players in _byTrack.Values)
                foreach (var g in players.Values) dtos.Add(g.ToDto());
            dtos.Sort((a, b) => { int k = string.CompareOrdinal(a.T, b.T); return k != 0 ? k : a.S.CompareTo(b.S); });
            return JsonSerializer.Serialize(dtos, Json);
        }
    }

    public static GhostRepository FromJson(string json)
    {
        var repo = new GhostRepository();
        if (string.IsNullOrWhiteSpace(json)) return repo;
        List<SharedGhost.Dto>? dtos;
        try { dtos = JsonSerializer.Deserialize<List<SharedGhost.Dto>>(json, Json); }
        catch (JsonException) { return repo; }
        if (dtos is null) return repo;
        foreach (var dto in dtos) repo.Put(SharedGhost.FromDto(dto));
        return repo;
    }
}
