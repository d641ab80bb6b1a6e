/*
 * Holds every player setting as one immutable record and moves it to and from device storage as
 * JSON under a single key. Load reads the stored text, falls back to defaults when nothing is
 * stored or the text is not valid JSON, and passes every successfully read value through Clamped.
 * Save also writes the clamped copy, so stored values always sit within the ranges Clamped
 * enforces. Clamped is also where an old save's time-trial flag is turned into the newer race-mode
 * value.
 */
namespace HoverGame.Core.Settings;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using HoverGame.Core.AI;
using HoverGame.Core.Content;
using HoverGame.Core.Ports;
using HoverGame.Core.Racing;

/// <summary>Thumb handedness — anchors touch controls to the left or right edge.</summary>
public enum Handedness
{
    RightHanded,
    LeftHanded,
}

/// <summary>VFX level of detail.</summary>
public enum VfxQuality
{
    Low,
    High,
}

/// <summary>Touch control layout: a drag stick, or tank-style twin sliders.</summary>
public enum TouchScheme
{
    Stick,
    Tank,
}

/// <summary>Colour-vision support palette. None keeps the original palette.</summary>
public enum ColorblindMode
{
    None,
    Deuteranopia,
    Protanopia,
    Tritanopia,
}

/// <summary>
/// Persisted game settings: audio buses, AI Field difficulty/bot count, track, craft, handedness,
/// touch layout, haptics, race options and accessibility. Json-serialized through <see cref="IStorage"/>.
/// </summary>
public sealed record GameSettings
{
    /// <summary>
    /// Shared by Load and Save. Keys match in any letter case, and enums are written and read as
    /// their names rather than numbers, so reordering an enum's members does not change what an
    /// existing save means.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// The only key Load and Save use; changing it leaves any existing save unread, so players
    /// would start from defaults.
    /// </summary>
    public const string StorageKey = "settings.v1";

    /// <summary>Volume buses 0..1 — master, music, sfx and ambience.</summary>
    public float MasterVolume { get; init; } = 0.8f;

    /// <summary>
    /// Like the other buses, Clamped keeps this within 0..1, so a stored 1.3 loads as 1.
    /// </summary>
    public float MusicVolume { get; init; } = 0.6f;

    public float SfxVolume { get; init; } = 0.9f;

    public float AmbienceVolume { get; init; } = 0.9f;

    /// <summary>AI Field difficulty.</summary>
    public FieldDifficulty Difficulty { get; init; } = FieldDifficulty.Medium;

    /// <summary>AI Field size — how many rival craft race (1..7).</summary>
    public int BotCount { get; init; } = 4;

    /// <summary>Rival personality.</summary>
    public string BotCharacter { get; init; } = "Mixed";

    /// <summary>The track being played.</summary>
    public string TrackId { get; init; } = "track-01";

    /// <summary>The craft the player flies.</summary>
    public string CraftId { get; init; } = "default";

    /// <summary>Rival rubber banding — rivals ahead ease off and rivals behind push harder.
    /// Off by default.</summary>
    public bool RubberBanding { get; init; }

    public Handedness TouchHandedness { get; init; } = Handedness.RightHanded;

    /// <summary>Steering sensitivity multiplier (0.5..2) applied to the touch/keyboard steer.</summary>
    public float SteerSensitivity { get; init; } = 1f;

    /// <summary>Throttle deadzone (0..0.4) — touch throttle reads as zero below this.</summary>
    public float ThrottleDeadzone { get; init; } = 0.12f;

    public bool HapticsEnabled { get; init; } = true;

    /// <summary>Visual effects quality.</summary>
    public VfxQuality VfxQuality { get; init; } = VfxQuality.High;

    /// <summary>True once a graphics quality has been picked, so a later launch doesn't keep
    /// re-deriving it.</summary>
    public bool QualityAutoSet { get; init; }

    public TouchScheme TouchScheme { get; init; } = TouchScheme.Stick;

    /// <summary>
    /// Clamped trims surrounding spaces and replaces a blank or whitespace-only host with this same
    /// default.
    /// </summary>
    public string ServerHost { get; init; } = "127.0.0.1";

    /// <summary>
    /// Clamped limits this to 1..65535, so a stored 0 becomes 1 and 70000 becomes 65535.
    /// </summary>
    public int ServerPort { get; init; } = 7777;

    /// <summary>The discovery service the pilot's craft is published to.</summary>
    public string DiscoveryUrl { get; init; } = "https://discovery.hoverrace.example";

    /// <summary>The craft's claim token; empty when none has been issued.</summary>
    public string ClaimToken { get; init; } = "";

    /// <summary>Debug mode. Off by default.</summary>
    public bool DebugMode { get; init; }

    /// <summary>The legacy Time Trial toggle, kept deserializable so an existing save still loads.
    /// <see cref="Clamped"/> maps <c>TimeTrial: true</c> onto <see cref="RaceMode.TimeTrial"/>; new
    /// code should read <see cref="Mode"/> instead, which is the one source of truth.</summary>
    public bool TimeTrial { get; init; }

    /// <summary>The race mode. This field replaced the separate <see cref="TimeTrial"/> boolean.</summary>
    public RaceMode Mode { get; init; } = RaceMode.Standard;

    /// <summary>Laps per race, 0..20; 0 uses the track's own default.</summary>
    public int RaceLaps { get; init; }

    public TrackDirection Direction { get; init; } = TrackDirection.Forward;

    public TimeOfDay TimeOfDay { get; init; } = TimeOfDay.Default;

    public WeatherChoice Weather { get; init; } = WeatherChoice.Default;

    /// <summary>Which other craft share the track.</summary>
    public OpponentCraft Opponents { get; init; } = OpponentCraft.Default;

    public RaceToggle FuelMode { get; init; } = RaceToggle.Default;

    public RaceToggle DamageMode { get; init; } = RaceToggle.Default;

    /// <summary>Which past lap shows as a ghost car.</summary>
    public RaceGhostRival GhostRival { get; init; } = RaceGhostRival.WorldRecord;

    /// <summary>Extends the ghost to a plain Standard race. Off by default.</summary>
    public bool GhostInStandard { get; init; }

    /// <summary>Whether craft collide with one another.</summary>
    public bool OpponentCollisions { get; init; }

    /// <summary>Gentle assist knobs — off keeps the raw feel.</summary>
    public bool SteeringAssist { get; init; }

    public bool AutoAccelerate { get; init; }

    public bool BrakingAssist { get; init; }

    /// <summary>The speed class being raced.</summary>
    public SpeedClass SpeedClass { get; init; } = SpeedClass.Standard;

    /// <summary>True once the player has sat through or skipped the first-launch onboarding,
    /// beside <see cref="QualityAutoSet"/>, its existing run-once flag.</summary>
    public bool TutorialSeen { get; init; }

    public ColorblindMode Colorblind { get; init; } = ColorblindMode.None;

    /// <summary>UI/HUD font scale (0.8..1.6).</summary>
    public float TextScale { get; init; } = 1f;

    /// <summary>Reduce-motion mode.</summary>
    public bool ReduceMotion { get; init; }

    /// <summary>Global scale (0.7..1.5) on the touch controls.</summary>
    public float TouchScale { get; init; } = 1f;

    /// <summary>
    /// Never returns null. Properties missing from the stored JSON keep their initializer defaults,
    /// because deserialization starts from a new record and sets only the keys it finds.
    /// </summary>
    public static GameSettings Load(IStorage storage)
    {
        // No stored entry, or stored text that is empty or only whitespace, gives a fresh default
        // record without attempting to parse.
        if (!storage.TryLoad(StorageKey, out var raw) || string.IsNullOrWhiteSpace(raw))
        {
            return new GameSettings();
        }

        try
        {
            // Text that is the JSON literal null deserializes to null, so defaults are used
            // instead; any other result is clamped before it is returned.
            return (JsonSerializer.Deserialize<GameSettings>(raw, Json) ?? new GameSettings()).Clamped();
        }
        catch (JsonException)
        {
            // Malformed JSON, or a value of the wrong type such as an unknown enum name, discards
            // the whole save and returns defaults. Exceptions other than JsonException are not
            // caught here.
            return new GameSettings();
        }
    }

    /// <summary>
    /// Serializes a clamped copy rather than this instance, which stays unchanged. An out-of-range
    /// value held in memory, such as BotCount 12, is stored as 7.
    /// </summary>
    public void Save(IStorage storage) => storage.Save(StorageKey, JsonSerializer.Serialize(Clamped(), Json));

    /// <summary>
    /// Returns a copy made with a with-expression and leaves this record untouched. TimeTrial true
    /// with Mode Standard becomes Mode TimeTrial; if Mode already holds any other value, the old
    /// flag is ignored. The flag itself is not cleared, but clamping again gives the same result,
    /// because Mode is no longer Standard. Numbers are pinned to their bounds: BotCount 0 becomes
    /// 1, RaceLaps 25 becomes 20, TextScale 2 becomes 1.6, and SteerSensitivity 0.2 becomes 0.5.
    /// </summary>
    public GameSettings Clamped() => this with
    {
        Mode = this.Mode == RaceMode.Standard && this.TimeTrial ? RaceMode.TimeTrial : this.Mode,
        MasterVolume = Math.Clamp(this.MasterVolume, 0, 1),
        MusicVolume = Math.Clamp(this.MusicVolume, 0, 1),
        SfxVolume = Math.Clamp(this.SfxVolume, 0, 1),
        AmbienceVolume = Math.Clamp(this.AmbienceVolume, 0, 1),
        BotCount = Math.Clamp(this.BotCount, 1, 7),
        RaceLaps = Math.Clamp(this.RaceLaps, 0, 20),
        SteerSensitivity = Math.Clamp(this.SteerSensitivity, 0.5f, 2f),
        ThrottleDeadzone = Math.Clamp(this.ThrottleDeadzone, 0f, 0.4f),
        ServerPort = Math.Clamp(this.ServerPort, 1, 65535),
        ServerHost = string.IsNullOrWhiteSpace(this.ServerHost) ? "127.0.0.1" : this.ServerHost.Trim(),
        TextScale = Math.Clamp(this.TextScale, 0.8f, 1.6f),
        TouchScale = Math.Clamp(this.TouchScale, 0.7f, 1.5f),
    };
}
