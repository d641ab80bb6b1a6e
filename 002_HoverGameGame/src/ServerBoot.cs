using System;
using HoverGame.Core.AI;
using HoverGame.Core.Settings;
using Godot;

namespace HoverGame.Game;

/// <summary>
/// Server-mode detection (read once at startup — common case pays nothing further) and argument parsing.
/// The pure arg parser is separated from OS access so it is unit-testable.
/// </summary>
public static class ServerBoot
{
    public static bool IsServerMode() => Array.IndexOf(OS.GetCmdlineUserArgs(), "--server") >= 0;

    /// <summary>Parse --server args (after the user-args marker). Unknown args are ignored.</summary>
    public static ServerArgs ParseArgs(string[] args)
    {
        int port = 7777;
        string track = "track-01";
        int players = 8;
        int bots = 0;
        string discovery = "", name = "";
        var mode = RaceMode.Standard;
        var difficulty = FieldDifficulty.Medium;

        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port" when i + 1 < args.Length: if (int.TryParse(args[++i], out var parsedPort)) port = parsedPort; break;
                case "--track" when i + 1 < args.Length: track = args[++i]; break;
                case "--players" when i + 1 < args.Length: if (int.TryParse(args[++i], out var parsedPlayers)) players = parsedPlayers; break;
                case "--bots" when i + 1 < args.Length: int.TryParse(args[++i], out bots); break;
                case "--discovery" when i + 1 < args.Length: discovery = args[++i]; break;
                case "--name" when i + 1 < args.Length: name = args[++i]; break;
                case "--mode" when i + 1 < args.Length: Enum.TryParse(args[++i], true, out mode); break;
                case "--difficulty" when i + 1 < args.Length: if (Enum.TryParse(args[++i], true, out FieldDifficulty parsedDifficulty)) difficulty = parsedDifficulty; break;
            }
        }

        if (mode == RaceMode.PurePvP)
            bots = 0; // no bot crew in Pure PvP.

        return new ServerArgs(Math.Clamp(port, 1, 65535),
            track, Math.Clamp(players, 1, 32), Math.Max(0, bots), discovery, name, mode, difficulty);
    }

    public readonly record struct ServerArgs(int Port, string Track, int Players, int Bots, string Discovery, string Name,
        RaceMode Mode = RaceMode.Standard, FieldDifficulty Difficulty = FieldDifficulty.Medium);
}
