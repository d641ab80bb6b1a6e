/*
 * Stand-in for the game's discovery service: its in-memory state. Servers stay listed while their
 * heartbeats keep coming; a profile id belongs to the device holding the claim token minted at its
 * first publish; ghosts are kept by the core's GhostRepository.
 */
using System.Security.Cryptography;
using HoverGame.Core.Discovery;
using HoverGame.Core.Progression;

namespace HoverGame.Stubs.Discovery;

public sealed class DiscoveryState
{
    /// <summary>A dedicated server heartbeats every 10 s; three missed beats drop it from the list.</summary>
    private static readonly TimeSpan ServerLifetime = TimeSpan.FromSeconds(30);

    private readonly object _lock = new();
    private readonly Dictionary<string, (ServerInfo Info, DateTime Seen)> _servers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (PublicProfile Profile, string Token)> _profiles = new(StringComparer.Ordinal);

    /// <summary>Per-track cap: the fastest hundred players' ghosts are kept.</summary>
    public GhostRepository Ghosts { get; } = new() { PerTrackCap = 100 };

    /// <summary>Lists or refreshes a server, keyed by its address.</summary>
    public void Register(ServerInfo info)
    {
        lock (_lock) _servers[info.Host + ":" + info.Port] = (info, DateTime.UtcNow);
    }

    /// <summary>The servers heard from within <see cref="ServerLifetime"/>; the rest are dropped.</summary>
    public List<ServerInfo> Servers()
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            foreach (var (key, entry) in _servers)
                if (now - entry.Seen > ServerLifetime) _servers.Remove(key);
            return _servers.Values.Select(e => e.Info).ToList();
        }
    }

    /// <summary>The first publish of an id mints its claim token; later ones must present it.</summary>
    public PublishOutcome Publish(string id, PublicProfile? profile, string token)
    {
        if (profile is null || profile.Id != id) return PublishOutcome.Bad;
        lock (_lock)
        {
            if (!_profiles.TryGetValue(id, out var owned))
            {
                string minted = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                _profiles[id] = (profile, minted);
                return PublishOutcome.Created(minted);
            }
            if (owned.Token != token) return PublishOutcome.Forbidden;
            _profiles[id] = (profile, owned.Token);
            return PublishOutcome.Updated();
        }
    }

    public PublicProfile? Profile(string id)
    {
        lock (_lock) return _profiles.TryGetValue(id, out var owned) ? owned.Profile : null;
    }

    public List<PublicProfile> Profiles()
    {
        lock (_lock) return _profiles.Values.Select(e => e.Profile).ToList();
    }

    /// <summary>True when <paramref name="token"/> is the claim token of a published profile <paramref name="playerId"/>.</summary>
    public bool Owns(string playerId, string token)
    {
        lock (_lock) return _profiles.TryGetValue(playerId, out var owned) && owned.Token == token;
    }
}
