/*
 * Turns the game's audio requests into Godot playback. `_Ready` sets up the shared resources:
 * delay and reverb effects on the Sfx bus, one streamed engine generator, three positional
 * rival-engine generators, a music player, a pool of six one-shot players and single positional
 * players for creatures, teratorns and wildlife. Each sound is loaded from `content/audio` when a
 * file exists and otherwise comes from `SynthSounds`. Once `SetEngineState` or
 * `SetEngineIntensity` has been called, `_Process` refills every generator each frame from its
 * `EngineSynth`. Before that, it only eases back the ambience dip that loud one-shots start.
 * `SetEnvironment` moves a fraction of the way toward its target on each call, so it is meant to
 * be called repeatedly, and `_ExitTree` undoes its effect on the shared bus.
 */
using System.Collections.Generic;
using HoverGame.Core.Audio;
using HoverGame.Core.Ports;
using HoverGame.Game.Audio;
using Godot;

namespace HoverGame.Game.Adapters;

/// <summary>Godot implementation of <see cref="IAudio"/>.</summary>
public sealed partial class GodotAudio : Node, IAudio
{
    /// <summary>
    /// Size of the round-robin pool. When a seventh sound overlaps, the player started longest ago
    /// is restarted with the new stream and its old sound is cut off.
    /// </summary>
    const int OneShotVoices = 6;

    /// <summary>
    /// Frames rendered per synth call. The generator buffer is 0.12 s at 32 kHz, which is 3840
    /// frames, so at most seven whole chunks fit into an empty buffer.
    /// </summary>
    const int EngineChunk = 512;
    const float EngineMixRate = 32000f;

    AudioStreamPlayer? _engine;
    AudioStreamGeneratorPlayback? _enginePlayback;
    EngineSynth? _synth;
    /// <summary>
    /// Stays false until the first SetEngineState call. Until then _Process pushes nothing to the
    /// engine or rival generators.
    /// </summary>
    bool _engineActive;

    /// <summary>
    /// Scratch buffers reused by Pump for every generator: each mono chunk is copied into both
    /// stereo channels before it is pushed.
    /// </summary>
    readonly float[] _engineMono = new float[EngineChunk];
    readonly Vector2[] _engineStereo = new Vector2[EngineChunk];

    const int RivalVoiceCount = 3;
    /// <summary>
    /// Holds exactly RivalVoiceCount slots after _Ready. TakeSlot falls back to index 0.
    /// </summary>
    readonly List<RivalSlot> _rivals = new();

    AudioEffectDelay? _delay;
    AudioEffectReverb? _reverb;

    readonly List<AudioStreamPlayer> _voices = new();
    /// <summary>
    /// Holds only ids from the list in _Ready that resolved to a file or a synth fallback.
    /// PlayOneShot ignores any other id.
    /// </summary>
    readonly Dictionary<string, AudioStream> _cues = new();

    AudioStreamPlayer? _music;
    readonly List<AudioStream> _thunderBank = new();
    readonly List<AudioStream> _cryBank = new();
    readonly List<AudioStream> _screechBank = new();
    readonly List<AudioStream> _swoopBank = new();
    AudioStreamPlayer3D? _creature;
    AudioStreamPlayer3D? _teratorn;
    AudioStreamPlayer3D? _wildlifeVoice;
    /// <summary>
    /// Next pool index. PlayOneShot and PlayThunder share it.
    /// </summary>
    int _nextVoice;

    readonly List<AudioStreamPlayer3D> _ambient = new();
    /// <summary>
    /// Beds are created lazily by SetBed and never removed. ResetEnvironment only mutes them.
    /// </summary>
    readonly Dictionary<string, AudioStreamPlayer> _beds = new();

    // Small dB dip on one-shot impacts so the ambience breathes under a blast/strike.
    float _ambientDuck, _ambientBaseDb = AudioBuses.AmbientTrimDb;
    // Cues that trigger a dip, and ones with a little pitch/level jitter for repeat play.
    static readonly HashSet<string> LoudCues = new()
    {
        "blast", "smash", "impact", "eruption", "rock-impact", "wormhole-warp", "crash",
        "impact-heavy", "rock-impact-heavy",
    };
    static readonly HashSet<string> VariedCues = new()
    {
        "smash", "impact", "scrape", "bolt", "blast", "weapon", "hazard", "crash",
        "eruption", "rock-impact", "smash-tree", "impact-heavy", "rock-impact-heavy",
    };
    const float DuckDepthDb = 5f;       // ~56% of the pre-duck amplitude
    /// <summary>
    /// _ambientDuck falls linearly from 1 to 0 at 1/DuckRecoverSec per second. Halfway through, the
    /// Ambient bus sits 2.5 dB below _ambientBaseDb.
    /// </summary>
    const float DuckRecoverSec = 0.5f;  // full recovery in ~0.5s

    /// <summary>
    /// Unseeded, so the jitter differs from run to run.
    /// </summary>
    readonly System.Random _vary = new();

    AudioStream? _engineStream, _musicStream;

    public override void _Ready()
    {
        // Called before any bus is looked up by name below.
        AudioBuses.Ensure();

        // Sfx bus gets a delay + reverb pair (dry by default), driven later by SetEnvironment.
        int sfx = AudioServer.GetBusIndex("Sfx");
        // Effects are added only when the Sfx bus has none, so entering the tree again doesn't
        // stack duplicates. The casts below assume that slot 0 holds the delay and slot 1 the
        // reverb.
        if (AudioServer.GetBusEffectCount(sfx) == 0)
        {
            // Starts inaudible: full dry signal, with tap and feedback at -60 dB. Only
            // SetEnvironment raises them.
            AudioServer.AddBusEffect(sfx, new AudioEffectDelay
            {
                Dry = 1f, Tap1Active = true, Tap1DelayMs = 8, Tap1LevelDb = -60,
                Tap2Active = false, FeedbackActive = true, FeedbackDelayMs = 8, FeedbackLevelDb = -60,
            });
            AudioServer.AddBusEffect(sfx, new AudioEffectReverb { Dry = 1f, Wet = 0f, RoomSize = 0.7f, Damping = 0.4f, Spread = 1f });
        }
        _delay = (AudioEffectDelay)AudioServer.GetBusEffect(sfx, 0);
        _reverb = (AudioEffectReverb)AudioServer.GetBusEffect(sfx, 1);

        var genStream = new AudioStreamGenerator { MixRate = EngineMixRate, BufferLength = 0.12f };
        _engineStream = genStream;
        _engine = new AudioStreamPlayer { Bus = "Sfx", Stream = genStream };
        AddChild(_engine);
        // The player must be playing before GetStreamPlayback returns a generator playback to push
        // frames into.
        _engine.Play();
        _enginePlayback = _engine.GetStreamPlayback() as AudioStreamGeneratorPlayback;
        // Created at the generator's mix rate so that rendered samples play back at the intended
        // pitch.
        _synth = new EngineSynth(EngineVoice.Standard, (int)EngineMixRate);

        for (int i = 0; i < RivalVoiceCount; i++)
        {
            var voiceStream = new AudioStreamGenerator { MixRate = EngineMixRate, BufferLength = 0.12f };
            // Starts at -80 dB. SetRivalEngines lifts an assigned slot to 0 dB, and distance
            // attenuation and the 3.5 kHz filter then do the rest.
            var voicePlayer = new AudioStreamPlayer3D
            {
                Bus = "Sfx", Stream = voiceStream, UnitSize = 10f, MaxDistance = 110f, VolumeDb = -80f,
                AttenuationFilterCutoffHz = 3500f, AttenuationFilterDb = -24f,
            };
            AddChild(voicePlayer);
            voicePlayer.Play();
            _rivals.Add(new RivalSlot
            {
                Player = voicePlayer,
                Stream = voiceStream,
                Playback = voicePlayer.GetStreamPlayback() as AudioStreamGeneratorPlayback,
                Synth = new EngineSynth(EngineVoice.Standard, (int)EngineMixRate),
            });
        }

        _music = new AudioStreamPlayer { Bus = "Music" };
        AddChild(_music);
        // The Finished handler restarts the track while a Stream is set. This is how music
        // repeats, since PlayMusic disables looping.
        _music.Finished += OnMusicFinished;

        for (int i = 0; i < OneShotVoices; i++)
        {
            var p = new AudioStreamPlayer { Bus = "Sfx" };
            AddChild(p);
            _voices.Add(p);
        }

        // Each cue is resolved once here, a file first and then SynthSounds.For. Ids with neither
        // are simply left out of _cues.
        foreach (var id in new[] { "boost", "checkpoint", "finish", "respawn", "hazard", "ui", "weapon", "crash", "idle",
                  "thunder", "bolt", "seeker", "blast", "perk", "smash", "impact", "scrape", "eruption", "rock-impact", "splash", "herd",
                  "wormhole-warp", "geyser", "cross-jet", "magnet", "smash-tree", "impact-heavy", "rock-impact-heavy", "quake" })
        {
            var s = TryGet(id);
            if (s != null) { _cues[id] = s; }
        }

        // If a file exists, all six entries are that same stream. Only the synthesized fallback
        // gives six distinct variants for the seed to pick from.
        var thunder = TryLoad("thunder");
        for (int i = 0; i < 6; i++)
        {
            _thunderBank.Add(thunder ?? SynthSounds.Thunder(i));
        }

        // Same rule as thunder, with four variants.
        var cry = TryLoad("creature-cry");
        for (int i = 0; i < 4; i++)
        {
            _cryBank.Add(cry ?? SynthSounds.CreatureCry(i));
        }

        // A large UnitSize and MaxDistance keep cries audible from far away, with a heavy low-pass
        // as distance grows.
        _creature = new AudioStreamPlayer3D { Bus = "Sfx", UnitSize = 160f, MaxDistance = 2500f, AttenuationFilterCutoffHz = 1400f, AttenuationFilterDb = -24f };
        AddChild(_creature);

        // Screech and swoop banks get four entries each, following the same file-or-synth rule.
        var screech = TryLoad("teratorn-screech");
        var swoop = TryLoad("teratorn-swoop");
        for (int i = 0; i < 4; i++)
        {
            _screechBank.Add(screech ?? SynthSounds.TeratornScreech(i));
            _swoopBank.Add(swoop ?? SynthSounds.TeratornSwoop(i));
        }

        _teratorn = new AudioStreamPlayer3D
        {
            Bus = "Sfx", UnitSize = 60f, MaxDistance = 1200f,
            AttenuationFilterCutoffHz = 6000f, AttenuationFilterDb = -12f,
        };
        AddChild(_teratorn);

        // Routed through Ambient, so wildlife follows the ambience volume and the duck.
        _wildlifeVoice = new AudioStreamPlayer3D
        {
            Bus = "Ambient", UnitSize = 90f, MaxDistance = 700f,
            AttenuationFilterCutoffHz = 4000f, AttenuationFilterDb = -18f,
        };
        AddChild(_wildlifeVoice);
    }

    public override void _Process(double delta)
    {
        // Ease the ambience back up after a duck (also overrides the Ambient bus base volume).
        if (_ambientDuck > 0f)
        {
            // Example: with delta 0.1 s the duck drops by 0.2 per frame, reaching 0 after five
            // such frames.
            _ambientDuck = Mathf.Max(0f, _ambientDuck - (float)delta / DuckRecoverSec);
            int bus = AudioServer.GetBusIndex("Ambient");
            // Writes the bus volume directly, relative to the same _ambientBaseDb that SetVolumes
            // uses, so once the duck reaches 0 the bus is back at its base.
            if (bus >= 0) { AudioServer.SetBusVolumeDb(bus, _ambientBaseDb - DuckDepthDb * _ambientDuck); }
        }

        if (!_engineActive) { return; }
        Pump(_enginePlayback, _synth);
        // Muted rival slots are still pumped, rendering their synth at zero throttle.
        foreach (RivalSlot r in _rivals) { Pump(r.Playback, r.Synth); }
    }

    /// <summary>
    /// Pushes as many whole chunks as fit into the free space. A null playback, after _ExitTree or
    /// a failed cast, is skipped. The synth is assumed set whenever the playback is, since _Ready
    /// creates both together.
    /// </summary>
    void Pump(AudioStreamGeneratorPlayback? playback, EngineSynth? synth)
    {
        if (playback is null) { return; }
        while (playback.GetFramesAvailable() >= EngineChunk)
        {
            synth!.Render(_engineMono, EngineChunk);
            for (int i = 0; i < EngineChunk; i++)
            {
                float v = _engineMono[i];
                _engineStereo[i] = new Vector2(v, v);
            }
            playback.PushBuffer(_engineStereo);
        }
    }

    public override void _ExitTree()
    {
        // With the playback references nulled, Pump returns early for every generator from here
        // on.
        _enginePlayback = null;
        _engine?.Stop();
        foreach (RivalSlot r in _rivals)
        {
            r.Playback = null;
            r.Player?.Stop();
        }
        // Restore the shared Sfx bus so routing/reverb don't bleed past the run.
        ResetEnvironment();
    }

    /// <summary>
    /// Reconfigures only the player's engine. Rival synths are configured per rival in
    /// SetRivalEngines.
    /// </summary>
    public void ConfigureEngine(EngineVoice voice) => _synth?.Configure(voice);

    public void SetEngineState(float throttle01, float speed01, float boost01, float steer01, float lateral01)
    {
        _engineActive = true;
        // Uses the larger of throttle and speed, mapped into 0.15..1 so the engine never drops
        // below idle. Example: throttle 0 and speed 0.4 give 0.15 + 0.34 = 0.49.
        float thr = Mathf.Max(Mathf.Clamp(throttle01, 0f, 1f), Mathf.Clamp(speed01, 0f, 1f));
        _synth?.SetThrottle(0.15f + 0.85f * thr);
        _synth?.SetOverdrive(Mathf.Clamp(boost01, 0f, 1f));
        _synth?.SetSteering(Mathf.Clamp(steer01, 0f, 1f), Mathf.Clamp(lateral01, 0f, 1f));
    }

    /// <summary>
    /// Feeds one value as both throttle and speed, with no boost or steering.
    /// </summary>
    public void SetEngineIntensity(float intensity01) => SetEngineState(intensity01, intensity01, 0f, 0f, 0f);

    /// <summary>
    /// Each call marks every slot free, voices the first entries of the list up to the slot count
    /// and mutes whichever slots stay unclaimed. Extra entries are ignored.
    /// </summary>
    public void SetRivalEngines(IReadOnlyList<RivalEngineState> nearest)
    {
        foreach (RivalSlot slot in _rivals) { slot.Active = false; }

        int count = Mathf.Min(nearest.Count, _rivals.Count);
        for (int i = 0; i < count; i++)
        {
            RivalEngineState state = nearest[i];
            // TakeSlot prefers the free slot that last played this rival, so its synth keeps its
            // configuration. Because count never exceeds the slot count, a free slot remains on
            // every pass.
            RivalSlot slot = TakeSlot(state.Id);
            // Reconfigures the synth only when the slot changes owner.
            if (slot.RivalId != state.Id)
            {
                slot.Synth.Configure(state.Voice);
                slot.RivalId = state.Id;
            }

            slot.Player.GlobalPosition = new Vector3(state.Position.X, state.Position.Y, state.Position.Z);
            float thr = Mathf.Max(Mathf.Clamp(state.Throttle01, 0f, 1f), Mathf.Clamp(state.Speed01, 0f, 1f));
            slot.Synth.SetThrottle(0.15f + 0.85f * thr);
            slot.Synth.SetOverdrive(Mathf.Clamp(state.Boost01, 0f, 1f));
            // Doppler is passed straight through as the synth's pitch scale. It is reset to 1 once
            // the slot is muted.
            slot.Synth.SetPitchScale(state.Doppler);
            slot.Player.VolumeDb = 0f;
            slot.Active = true;
        }

        foreach (RivalSlot slot in _rivals)
        {
            if (slot.Active) { continue; }
            slot.Synth.SetThrottle(0f);
            slot.Synth.SetOverdrive(0f);
            slot.Synth.SetPitchScale(1f);
            slot.Player.VolumeDb = -80f;
            // Forgetting the owner means a rival that comes back later is configured afresh.
            slot.RivalId = -1;
        }
    }

    /// <summary>
    /// The first call for a cue creates a looping Ambient player. If the cue can't be resolved,
    /// nothing is cached, so every later call tries loading it again.
    /// </summary>
    public void SetBed(string cueId, float gain01)
    {
        if (!_beds.TryGetValue(cueId, out AudioStreamPlayer? p))
        {
            AudioStream? s = TryGet(cueId);
            if (s is null) { return; }
            SetLoop(s);
            p = new AudioStreamPlayer { Stream = s, Bus = "Ambient", VolumeDb = -80f };
            AddChild(p);
            p.Play();
            _beds[cueId] = p;
        }
        float g = Mathf.Clamp(gain01, 0f, 1f);
        // Example: gain 0.5 gives about -6 dB. Anything at or below 0.005 is muted at -80 dB.
        p.VolumeDb = g <= 0.005f ? -80f : Mathf.LinearToDb(g);
    }

    /// <summary>
    /// Replaces the whole set on each call: the old players are stopped and freed, and cues that
    /// fail to resolve are skipped.
    /// </summary>
    public void SetAmbientLoops(IReadOnlyList<AmbientLoop> loops)
    {
        foreach (AudioStreamPlayer3D p in _ambient) { p.Stop(); p.QueueFree(); }
        _ambient.Clear();

        foreach (AmbientLoop loop in loops)
        {
            AudioStream? s = TryGet(loop.CueId);
            if (s is null) { continue; }
            SetLoop(s);
            // The radius sets the falloff. A radius of 40 gives UnitSize 40 and MaxDistance 200,
            // and radii below 1 are treated as 1.
            var p = new AudioStreamPlayer3D
            {
                Stream = s, Bus = "Ambient",
                UnitSize = Mathf.Max(loop.Radius, 1f), MaxDistance = Mathf.Max(loop.Radius, 1f) * 5f,
                VolumeDb = 0f, AttenuationFilterCutoffHz = 5000f,
            };
            AddChild(p);
            // The global position is set after AddChild because a node's global transform needs it
            // to be in the tree.
            p.GlobalPosition = new Vector3(loop.Position.X, loop.Position.Y, loop.Position.Z);
            p.Play();
            _ambient.Add(p);
        }
    }

    /// <summary>
    /// Each call moves the reverb 10% and the delay 20% of the way toward the target. Example: Cave
    /// at amount 1 has a wet target of 0.58, so from dry the first call gives 0.058.
    /// </summary>
    public void SetEnvironment(AcousticKind kind, float amount01, float flange01, float wallDistance)
    {
        if (_reverb is null || _delay is null) { return; }
        float a = Mathf.Clamp(amount01, 0f, 1f);
        (float rm, float dmp, float sp, float pre, float wet) = kind switch
        {
            AcousticKind.Cave => (0.9f, 0.2f, 1f, 300f, 0.58f * a),
            AcousticKind.Canyon => (0.42f, 0.8f, 0.3f, 55f, 0.52f * a),
            _ => (0.5f, 0.5f, 0.6f, 150f, 0f),
        };
        _reverb.Wet = Mathf.Lerp(_reverb.Wet, wet, 0.1f);
        _reverb.RoomSize = Mathf.Lerp(_reverb.RoomSize, rm, 0.1f);
        _reverb.Damping = Mathf.Lerp(_reverb.Damping, dmp, 0.1f);
        _reverb.Spread = Mathf.Lerp(_reverb.Spread, sp, 0.1f);
        _reverb.PredelayMsec = Mathf.Lerp(_reverb.PredelayMsec, pre, 0.1f);
        // Round-trip echo time to the wall at 343 m/s. Example: a 1.715 m wall gives 10 ms. The
        // clamp to 3-25 ms covers walls of about 0.5-4.3 m.
        float wallMs = Mathf.Clamp(wallDistance / 343f * 2000f, 3f, 25f);
        _delay.Tap1DelayMs = Mathf.Lerp(_delay.Tap1DelayMs, wallMs, 0.2f);
        // Feedback repeats at the same interval as the tap.
        _delay.FeedbackDelayMs = _delay.Tap1DelayMs;
        bool hasFlange = flange01 > 0.02f;
        // Below 0.02 the echo is off at -60 dB. Example: flange 0.5 gives a tap of 0.45 (about
        // -6.9 dB) and feedback of 0.225 (about -13 dB), with feedback capped at 0.6 linear.
        _delay.Tap1LevelDb = hasFlange ? Mathf.LinearToDb(Mathf.Clamp(0.9f * flange01, 0.05f, 1f)) : -60f;
        _delay.FeedbackLevelDb = hasFlange ? Mathf.LinearToDb(Mathf.Clamp(0.45f * flange01, 0.05f, 0.6f)) : -60f;
    }

    /// <summary>
    /// Only the reverb wet level and the delay levels are reset; room size, damping and delay times
    /// are left as they were. Beds are muted but keep playing.
    /// </summary>
    void ResetEnvironment()
    {
        if (_reverb is not null) { _reverb.Wet = 0f; }
        if (_delay is not null) { _delay.Tap1LevelDb = -60f; _delay.FeedbackLevelDb = -60f; }
        foreach (AudioStreamPlayer b in _beds.Values) { b.VolumeDb = -80f; }
    }

    /// <summary>
    /// The first pass looks for the free slot last owned by this rival, the second for any free
    /// slot, and slot 0 is the last resort.
    /// </summary>
    RivalSlot TakeSlot(int rivalId)
    {
        foreach (RivalSlot slot in _rivals)
        {
            if (!slot.Active && slot.RivalId == rivalId) { return slot; }
        }
        foreach (RivalSlot slot in _rivals)
        {
            if (!slot.Active) { return slot; }
        }
        return _rivals[0];
    }

    /// <summary>Uniform float in [lo, hi] from the shared (non-deterministic) RNG.</summary>
    float RandRange(float lo, float hi) => lo + (float)_vary.NextDouble() * (hi - lo);

    /// <summary>
    /// Unknown ids return before the pool index advances, so they use up no player.
    /// </summary>
    public void PlayOneShot(string cueId)
    {
        if (!_cues.TryGetValue(cueId, out AudioStream? s))
        {
            return;
        }

        AudioStreamPlayer p = _voices[_nextVoice];
        _nextVoice = (_nextVoice + 1) % _voices.Count;

        // ±8 % pitch / ±2 dB jitter on repeat-play cues so rapid blasts/impacts don't machine-gun.
        bool vary = VariedCues.Contains(cueId);
        p.PitchScale = vary ? RandRange(0.92f, 1.08f) : 1f;
        p.VolumeDb = vary ? RandRange(-2f, 2f) : 0f;
        p.Stream = s;
        p.Play();

        // Big hits dip the ambience a touch so the big sounds read.
        if (LoudCues.Contains(cueId)) { _ambientDuck = 1f; }
    }

    /// <summary>
    /// Uses the shared one-shot pool but does not duck the ambience.
    /// </summary>
    public void PlayThunder(int seed)
    {
        if (_thunderBank.Count == 0)
        {
            return;
        }

        // Wraps negative seeds: a seed of -1 with six entries gives ((-1 % 6) + 6) % 6 = 5.
        int v = ((seed % _thunderBank.Count) + _thunderBank.Count) % _thunderBank.Count;
        AudioStreamPlayer p = _voices[_nextVoice];
        _nextVoice = (_nextVoice + 1) % _voices.Count;
        p.PitchScale = RandRange(0.94f, 1.06f);
        p.VolumeDb = 0f;
        p.Stream = _thunderBank[v];
        p.Play();
    }

    /// <summary>
    /// There is one creature player, so a new cry cuts off the one before it.
    /// </summary>
    public void PlayCreatureCry(int seed, System.Numerics.Vector3 position)
    {
        if (_cryBank.Count == 0) { return; }
        int v = ((seed % _cryBank.Count) + _cryBank.Count) % _cryBank.Count;
        _creature!.GlobalPosition = new Vector3(position.X, position.Y, position.Z);
        _creature.PitchScale = RandRange(0.9f, 1.1f);
        _creature.Stream = _cryBank[v];
        _creature.Play();
    }

    /// <summary>
    /// Resolves the cue on every call rather than caching it. There is a single voice, so a new
    /// call restarts it.
    /// </summary>
    public void PlayWildlife(string cueId, System.Numerics.Vector3 position)
    {
        AudioStream? s = TryGet(cueId);
        if (s is null) { return; }
        _wildlifeVoice!.GlobalPosition = new Vector3(position.X, position.Y, position.Z);
        _wildlifeVoice.PitchScale = RandRange(0.9f, 1.12f);
        _wildlifeVoice.Stream = s;
        _wildlifeVoice.Play();
    }

    public void PlayTeratornScreech(int seed, System.Numerics.Vector3 position)
        => PlayTeratornVoice(_screechBank, seed, position);

    public void PlayTeratornSwoop(int seed, System.Numerics.Vector3 position)
        => PlayTeratornVoice(_swoopBank, seed, position);

    /// <summary>
    /// Screech and swoop share one player, so either one cuts off the other.
    /// </summary>
    void PlayTeratornVoice(List<AudioStream> bank, int seed, System.Numerics.Vector3 position)
    {
        if (bank.Count == 0) { return; }
        int v = ((seed % bank.Count) + bank.Count) % bank.Count;
        _teratorn!.GlobalPosition = new Vector3(position.X, position.Y, position.Z);
        _teratorn.PitchScale = RandRange(0.9f, 1.1f);
        _teratorn.Stream = bank[v];
        _teratorn.Play();
    }

    public void PlayMusic(string trackId)
    {
        AudioStream? s = TryGet(trackId);
        if (s is null)
        {
            return;
        }

        // Looping is disabled so that Finished fires. OnMusicFinished then restarts the track.
        NoLoop(s);
        _musicStream = s;
        _music!.Stream = s;
        _music.Play();
    }

    void OnMusicFinished()
    {
        if (_music!.Stream != null)
        {
            _music.Play();
        }
    }

    public void StopMusic()
    {
        if (_music == null)
        {
            return;
        }
        // Clearing the Stream first means OnMusicFinished has nothing to restart.
        _music.Stream = null;
        _music.Stop();
    }

    public void SetVolumes(float master, float music, float sfx, float ambience = 0.9f)
    {
        AudioBuses.Apply(master, music, sfx);
        // Example: ambience 0.5 gives AmbientTrimDb minus about 6 dB, while 0.005 or less mutes at
        // -80 dB. An active duck keeps overriding the bus, relative to this new base, until it
        // recovers.
        _ambientBaseDb = ambience <= 0.005f ? -80f : AudioBuses.AmbientTrimDb + Mathf.LinearToDb(Mathf.Clamp(ambience, 0.005f, 1f));
        int bus = AudioServer.GetBusIndex("Ambient");
        if (bus >= 0) { AudioServer.SetBusVolumeDb(bus, _ambientBaseDb); }
    }

    static AudioStream? TryGet(string id)
    {
        // A content file takes precedence over the synthesized sound.
        return TryLoad(id) ?? HoverGame.Game.Audio.SynthSounds.For(id);
    }

    static AudioStream? TryLoad(string id)
    {
        // Extensions are tried in order and the first existing file wins.
        foreach (string ext in new[] { "ogg", "wav", "mp3" })
        {
            string path = "res://content/audio/" + id + "." + ext;
            if (ResourceLoader.Exists(path))
            {
                return ResourceLoader.Load<AudioStream>(path);
            }
        }
        return null;
    }

    /// <summary>
    /// Stream types other than these three are left untouched.
    /// </summary>
    static void NoLoop(AudioStream stream)
    {
        switch (stream)
        {
            case AudioStreamWav wav:
                wav.LoopMode = AudioStreamWav.LoopModeEnum.Disabled;
                break;
            case AudioStreamOggVorbis ogg:
                ogg.Loop = false;
                break;
            case AudioStreamMP3 mp3:
                mp3.Loop = false;
                break;
        }
    }

    /// <summary>
    /// Stream types other than these three are left untouched, so they loop only if they already
    /// did.
    /// </summary>
    static void SetLoop(AudioStream stream)
    {
        switch (stream)
        {
            case AudioStreamWav wav:
                wav.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
                break;
            case AudioStreamOggVorbis ogg:
                ogg.Loop = true;
                break;
            case AudioStreamMP3 mp3:
                mp3.Loop = true;
                break;
        }
    }

    /// <summary>
    /// Per-voice state for rival engines. RivalId -1 means unowned. Active is cleared at the start
    /// of each SetRivalEngines call and set for the slots that call claims.
    /// </summary>
    sealed class RivalSlot
    {
        public AudioStreamPlayer3D Player = null!;
        public AudioStreamGeneratorPlayback? Playback;
        public EngineSynth Synth = null!;
        public AudioStream Stream = null!;
        public bool Active;
        public int RivalId = -1;
    }
}
