/*
 * Holds one game server's public listing details as an immutable record whose init-only properties
 * start with defaults, so an object initializer or with-expression need set only the fields that
 * differ.
 */
using HoverGame.Core.AI;
using HoverGame.Core.Settings;

namespace HoverGame.Core.Discovery
{
    public sealed record ServerInfo
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "Teratorn Server";
        public string Host { get; init; } = "";
        public int Port { get; init; } = 7777;
        public string Track { get; init; } = "track-01";
        public int Players { get; init; } = 0;
        public int MaxPlayers { get; init; } = 8;
        public int Bots { get; init; } = 0;
        public RaceMode Mode { get; init; } = RaceMode.Standard;
        public FieldDifficulty Difficulty { get; init; } = FieldDifficulty.Medium;
    }
}
