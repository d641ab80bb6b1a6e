using System.Numerics;
using HoverGame.Core.Audio;

namespace HoverGame.Core.Ports;

/// Cue ids the core asks for. A host maps each to whatever assets it has.
public static class AudioCues
{
    public const string Boost = "boost";
    public const string Checkpoint = "checkpoint";
    public const string Finish = "finish";
    public const string Respawn = "respawn";
    public const string Hazard = "hazard";
    public const string Ui = "ui";
    public const string Weapon = "weapon";
    public const string Bolt = "bolt";
    public const string Seeker = "seeker";
    public const string Blast = "blast";
    public const string Perk = "perk";
    public const string Smash = "smash";
    public const string SmashTree = "smash-tree";
    public const string Impact = "impact";
    public const string ImpactHeavy = "impact-heavy";
    public const string Scrape = "scrape";
    public const string Eruption = "eruption";
    public const string RockImpact = "rock-impact";
    public const string RockImpactHeavy = "rock-impact-heavy";
    public const string Lava = "lava";
    public const string Waterfall = "waterfall";
    public const string Waves = "waves";
    public const string Splash = "splash";
    public const string StormWind = "storm-wind";
    public const string CanyonWind = "canyon-wind";
    public const string Herd = "herd";
    public const string Geyser = "geyser";
    public const string CrossJet = "cross-jet";
    public const string Magnet = "magnet";
    public const string Quake = "quake";
    public const string WormholeHum = "wormhole-hum";
    public const string WormholeWarp = "wormhole-warp";
    public const string Thunder = "thunder";
    public const string CreatureCry = "creature-cry";
    public const string TeratornScreech = "teratorn-screech";
    public const string TeratornSwoop = "teratorn-swoop";
    public const string Crash = "crash";
    public const string Idle = "idle";
}

public interface IAudio
{
    void SetEngineIntensity(float intensity01);
    /// The engine's own character; a host colours its engine loop to match.
    void ConfigureEngine(EngineVoice voice);
    void SetEngineState(float throttle01, float speed01, float boost01, float steer01, float lateral01);
    /// Other racers' engines, positional; empty to silence.
    void SetRivalEngines(IReadOnlyList<RivalEngineState> nearest);
    /// Looping ambience cues at these gains.
    void SetAmbientLoops(IReadOnlyList<AmbientLoop> loops);
    /// A looping track-environment bed at this gain.
    void SetBed(string cueId, float gain01);
    /// A positional wildlife call. `position` is world space for panning.
    void PlayWildlife(string cueId, Vector3 position);
    /// The camera's acoustic environment.
    void SetEnvironment(AcousticKind kind, float amount01, float flange01, float wallDistance);
    void PlayOneShot(string cueId);
    void PlayThunder(int seed);
    void PlayCreatureCry(int seed, Vector3 position);
    void PlayTeratornScreech(int seed, Vector3 position);
    void PlayTeratornSwoop(int seed, Vector3 position);
    void PlayMusic(string trackId);
    void StopMusic();
    void SetVolumes(float master, float music, float sfx, float ambience = 0.9f);
}
