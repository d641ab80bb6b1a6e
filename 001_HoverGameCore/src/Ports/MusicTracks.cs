namespace HoverGame.Core.Ports;

/// Music track ids the core asks for.
public static class MusicTracks
{
    public const string Menu = "music-menu";
    public const string Race = "music-race";
}
