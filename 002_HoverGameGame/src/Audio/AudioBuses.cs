/*
 * Creates the Music and Sfx buses if they are missing, routed into Master, then an Ambient bus
 * that sends into Sfx with a fixed trim. Apply turns linear 0..1 sliders into bus mute and dB
 * settings. Ensure must run first, because volume setting quietly skips any bus it cannot find.
 */
using Godot;

namespace HoverGame.Game.Audio;

/// <summary>Builds the Music/Sfx/Ambient bus layout at runtime.</summary>
public static class AudioBuses
{
    public const string Music = "Music", Sfx = "Sfx", Ambient = "Ambient";

    /// <summary>Ambient sends into Sfx, trimmed by this many dB.</summary>
    public const float AmbientTrimDb = -2.5f;

    public static void Ensure()
    {
        EnsureBus(Music);
        EnsureBus(Sfx);
        // Ambient is created after Sfx because Sfx is its send target. The trim is applied only
        // when the bus is first created.
        if (AudioServer.GetBusIndex(Ambient) == -1)
        {
            int i = AudioServer.BusCount;
            AudioServer.AddBus(i);
            AudioServer.SetBusName(i, Ambient);
            AudioServer.SetBusSend(i, Sfx);
            AudioServer.SetBusVolumeDb(i, AmbientTrimDb);
        }
    }

    private static void EnsureBus(string name)
    {
        if (AudioServer.GetBusIndex(name) != -1) return;
        int i = AudioServer.BusCount;
        AudioServer.AddBus(i);
        AudioServer.SetBusName(i, name);
        AudioServer.SetBusSend(i, "Master");
    }

    /// <summary>Applies linear 0..1 volumes; 0 mutes the bus.</summary>
    public static void Apply(float master, float music, float sfx)
    {
        SetBusVolume("Master", master);
        SetBusVolume(Music, music);
        SetBusVolume(Sfx, sfx);
    }

    private static void SetBusVolume(string name, float linear01)
    {
        int i = AudioServer.GetBusIndex(name);
        if (i < 0) return;
        // Values at or below 0.001 mute the bus instead of setting a level. Otherwise, for
        // example, 0.5 becomes about -6 dB, and anything above 1 is clamped to 0 dB.
        bool mute = linear01 <= 0.001f;
        AudioServer.SetBusMute(i, mute);
        if (!mute) AudioServer.SetBusVolumeDb(i, Mathf.LinearToDb(Mathf.Clamp(linear01, 0.001f, 1f)));
    }
}
