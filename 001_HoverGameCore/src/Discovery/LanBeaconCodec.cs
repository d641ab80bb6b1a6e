using System;
using System.IO;

namespace HoverGame.Core.Discovery;

/// <summary>
/// LAN auto-discovery beacon wire (UDP broadcast). A dedicated server
/// broadcasts this on <see cref="LanPort"/>; a client listens and collects
/// distinct servers into a browser entry.
///
/// Versioned deliberately: a stray datagram on a shared LAN must not
/// masquerade as a server, so the payload opens with a magic + version and
/// decodes to <c>null</c> on anything that doesn't match.
///
/// BinaryWriter/BinaryReader little-endian.
/// </summary>
public static class LanBeaconCodec
{
    /// <summary>UDP port both ends listen/broadcast on.</summary>
    public const int LanPort = 47800;

    private static readonly byte[] Magic = { (byte)'T', (byte)'L', (byte)'A', (byte)'N' };
    private const byte Version = 1;

    public static byte[] Encode(ServerInfo info)
    {
        using var ms = new MemoryStream(64);
        using (var bw = new BinaryWriter(ms))
        {
            bw.Write(Magic);
            bw.Write(Version);
            bw.Write(info.Name ?? "");
            bw.Write(info.Port);
            bw.Write(info.Track ?? "");
            bw.Write(info.Players);
            bw.Write(info.MaxPlayers);
            bw.Write(info.Bots);
            bw.Write((byte)info.Mode);
        }
        return ms.ToArray();
    }

    /// <returns>the decoded server, or null for anything that isn't a valid
    /// v1 beacon (wrong magic/version, truncated).</returns>
    public static ServerInfo? TryDecode(byte[] payload)
    {
        if (payload is null) return null;
        try
        {
            using var ms = new MemoryStream(payload);
            using var br = new BinaryReader(ms);

            for (int i = 0; i < Magic.Length; i++)
                if (br.ReadByte() != Magic[i]) return null;
            if (br.ReadByte() != Version) return null;

            string name = br.ReadString();
            int port = br.ReadInt32();
            string track = br.ReadString();
            int players = br.ReadInt32();
            int maxPlayers = br.ReadInt32();
            int bots = br.ReadInt32();
            var mode = (Settings.RaceMode)br.ReadByte();

            return new ServerInfo
            {
                Name = name, Port = port, Track = track,
                Players = players, MaxPlayers = maxPlayers, Bots = bots, Mode = mode,
            };
        }
        catch (EndOfStreamException)
        {
            return null;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
