/*
 * Builds the game's sound effects, ambient loops and music in code, as mono 16-bit PCM at 22050
 * Hz. For maps a string id to a generator. Most generators hand Render, Sweep or Arp a sample
 * function and a frequency curve; Render accumulates phase per sample and fills a float buffer.
 * Engine, Music and the seeded creature and thunder voices fill their arrays directly and call
 * Normalize. Wav clamps the floats, packs them into little-endian bytes and sets the loop. No
 * state is shared between calls: each call allocates fresh buffers, and each seeded voice runs its
 * own local generator, so the same seed always gives the same samples.
 */
using System;
using Godot;

namespace HoverGame.Game.Audio;

/// <summary>
/// Procedural sound synthesis for Godot's AudioStreamWav
/// (16-bit PCM built in code; looping via LoopMode).
/// </summary>
public static class SynthSounds
{
    /// <summary>
    /// Sample rate for every buffer and for the MixRate Wav sets, so durations convert by seconds ×
    /// 22050 (0.2 s is 4410 samples).
    /// </summary>
    private const int Rate = 22050;

    /// <summary>
    /// Returns null for an unknown id. Nothing is cached, so each lookup re-synthesises the whole
    /// sound. Thunder and CreatureCry are reached here only with their default seed of 0.
    /// </summary>
    public static AudioStreamWav? For(string id) => id switch
    {
        "engine" => Engine(),
        "boost" => Boost(),
        "checkpoint" => Checkpoint(),
        "finish" => Finish(),
        "respawn" => Respawn(),
        "hazard" => Hazard(),
        "ui" => Ui(),
        "weapon" => Weapon(),
        "bolt" => Bolt(),
        "seeker" => Seeker(),
        "blast" => Blast(),
        "perk" => Perk(),
        "smash" => Smash(),
        "smash-tree" => SmashTree(),
        "impact" => Impact(),
        "impact-heavy" => ImpactHeavy(),
        "scrape" => Scrape(),
        "eruption" => Eruption(),
        "rock-impact" => RockImpact(),
        "rock-impact-heavy" => RockImpactHeavy(),
        "lava" => Lava(),
        "waterfall" => Waterfall(),
        "waves" => Waves(),
        "splash" => Splash(),
        "storm-wind" => StormWind(),
        "canyon-wind" => CanyonWind(),
        "herd" => Herd(),
        "quake" => Quake(),
        "wormhole-hum" => WormholeHum(),
        "wormhole-warp" => WormholeWarp(),
        "geyser" => Geyser(),
        "cross-jet" => CrossJet(),
        "magnet" => Magnet(),
        "crash" => Crash(),
        "idle" => Idle(),
        "thunder" => Thunder(),
        "creature-cry" => CreatureCry(),
        "music-menu" => Music(0.26f, MenuRoots, MenuMinor, 0.16f, 0.22f, 0f),
        "music-race" => Music(0.17f, RaceRoots, RaceMinor, 0.18f, 0.26f, 0.35f),
        _ => null,
    };

    static AudioStreamWav Engine()
    {
        // A 0.2 s looping buffer holds exactly 18 cycles (18 / 0.2 s = 90 Hz), so the sine, its
        // 180 Hz second harmonic and the saw LFO all end where they began and the loop point does
        // not click.
        var samples = new float[4410];
        for (var i = 0; i < samples.Length; i++)
        {
            var ph = Mathf.Tau * 18 * i / 4410f;
            // Saw wave at the same 18 cycles per buffer, mapped from Frac's [0, 1) to [-1, 1).
            var lfo = Frac(18f * i / 4410f) * 2f - 1f;
            samples[i] = 0.45f * Mathf.Sin(ph) + 0.25f * Mathf.Sin(2f * ph) + 0.3f * lfo;
        }
        // The summed partials can reach about 1.0, so the buffer is rescaled to a 0.6 peak before
        // packing.
        Normalize(samples, 0.6f);
        return Wav(samples, loop: true);
    }

    /// <summary>
    /// Linear glide from 200 to 900 Hz over 0.45 s, with a 4% ramp-in and then an exponential fall
    /// to e^-2.2 ≈ 0.11 by the end.
    /// </summary>
    static AudioStreamWav Boost() => Wav(Sweep(0.45f, 200, 900, Saw,
        u => Attack(u, 0.04f) * Decay(u, 2.2f) * 0.7f));

    /// <summary>
    /// Two plucked notes. StepU restarts the pluck envelope at the halfway point, at the same
    /// moment the frequency steps from 880 to 1320 Hz (a 3:2 ratio).
    /// </summary>
    static AudioStreamWav Checkpoint() => Wav(Render(0.14f,
        (u, ph) => Mathf.Sin(ph) * Pluck(StepU(u, 0.5f), 9) * 0.6f,
        u => u < 0.5f ? 880f : 1320f));

    /// <summary>
    /// A 0.5 s buffer is 11025 samples; Arp gives each of the 4 notes 2756 samples, so the final
    /// sample stays zero.
    /// </summary>
    static AudioStreamWav Finish() => Wav(Arp(0.50f,
        [523.25f, 659.25f, 783.99f, 1046.50f], Sine, 0.6f));

    static AudioStreamWav Respawn() => Wav(Sweep(0.32f, 760, 240, Triangle,
        u => Attack(u, 0.05f) * Decay(u, 1.6f) * 0.55f));

    /// <summary>
    /// Square and phase-hashed noise at 116 Hz share one decay, giving a buzzy warning tone.
    /// </summary>
    static AudioStreamWav Hazard() => Wav(Render(0.28f,
        (u, ph) => (Square(ph) * 0.6f + Noise(ph) * 0.4f) * Decay(u, 2.6f) * 0.55f,
        _ => 116f));

    static AudioStreamWav Ui() => Wav(Render(0.035f,
        (u, ph) => Mathf.Sin(ph) * Decay(u, 6f) * 0.5f,
        _ => 1500f));

    static AudioStreamWav Weapon() => Wav(Sweep(0.12f, 1500, 480, Square,
        u => Attack(u, 0.01f) * Decay(u, 4.5f) * 0.45f));

    static AudioStreamWav Bolt() => Wav(Sweep(0.14f, 360, 150, Saw,
        u => Attack(u, 0.004f) * Decay(u, 5.5f) * 0.6f));

    static AudioStreamWav Seeker() => Wav(Sweep(0.26f, 520, 1500, Triangle,
        u => Attack(u, 0.02f) * Decay(u, 1.4f) * 0.5f));

    /// <summary>
    /// The pitch falls along sqrt(u), so most of the drop happens early: at u = 0.25, sqrt is 0.5
    /// and the frequency is 125 Hz. The noise layer decays far faster (k = 14) than the body (k =
    /// 4).
    /// </summary>
    static AudioStreamWav Blast() => Wav(Render(0.34f,
        (u, ph) => (Mathf.Sin(ph) * 0.85f + Noise(ph) * 0.4f * Decay(u, 14f))
            * Attack(u, 0.005f) * Decay(u, 4f) * 0.7f,
        u => Mathf.Lerp(190f, 60f, Mathf.Sqrt(u))));

    static AudioStreamWav Perk() => Wav(Render(0.30f,
        (u, ph) => (Mathf.Sin(ph) + Triangle(ph) * 0.4f) * Attack(u, 0.02f) * Decay(u, 2.2f) * 0.5f,
        u => u < 0.45f ? 620f : 940f));

    static AudioStreamWav Smash() => Wav(Render(0.26f,
        (u, ph) => (Noise(ph) * 0.7f * Decay(u, 9f) + Mathf.Sin(ph) * 0.6f)
            * Attack(u, 0.003f) * Decay(u, 5.5f) * 0.65f,
        u => Mathf.Lerp(150f, 70f, u)));

    static AudioStreamWav Impact() => Wav(Render(0.22f,
        (u, ph) => (Mathf.Sin(ph) * 0.5f + Noise(ph) * 0.5f * Decay(u, 12f))
            * Attack(u, 0.003f) * Decay(u, 6f) * 0.6f,
        u => Mathf.Lerp(420f, 180f, u)));

    static AudioStreamWav Scrape() => Wav(Render(0.30f,
        (u, ph) => (Noise(ph) * 0.6f + Mathf.Sin(ph) * 0.4f * Decay(u, 7f))
            * Attack(u, 0.006f) * Decay(u, 4f) * 0.55f,
        u => Mathf.Lerp(240f, 120f, u)));

    /// <summary>
    /// The longest one-shot (1.5 s). Its slow 10% attack makes it swell in rather than crack.
    /// </summary>
    static AudioStreamWav Eruption() => Wav(Render(1.5f,
        (u, ph) => (Mathf.Sin(ph) * 0.7f + Noise(ph) * 0.5f * Decay(u, 1.8f))
            * Attack(u, 0.1f) * Decay(u, 1.6f) * 0.7f,
        u => Mathf.Lerp(75f, 38f, u)));

    static AudioStreamWav RockImpact() => Wav(Render(0.34f,
        (u, ph) => (Mathf.Sin(ph) * 0.75f + Noise(ph) * 0.55f * Decay(u, 11f))
            * Attack(u, 0.004f) * Decay(u, 5f) * 0.7f,
        u => Mathf.Lerp(110f, 48f, u)));

    /// <summary>
    /// There is no overall decay factor here; each layer carries its own, so the sine body (k =
    /// 2.2) outlasts the noise (k = 6).
    /// </summary>
    static AudioStreamWav RockImpactHeavy() => Wav(Render(1.0f,
        (u, ph) => (Mathf.Sin(ph) * 0.85f * Decay(u, 2.2f) + Noise(ph) * 0.35f * Decay(u, 6f))
            * Attack(u, 0.004f) * 0.8f,
        u => Mathf.Lerp(70f, 30f, u)));

    static AudioStreamWav SmashTree() => Wav(Render(0.40f,
        (u, ph) => (Noise(ph) * 0.75f * Decay(u, 6f)
                    + Square(ph) * 0.25f * Decay(u, 14f)) * Attack(u, 0.002f) * 0.6f,
        u => Mathf.Lerp(900f, 300f, u)));

    static AudioStreamWav ImpactHeavy() => Wav(Render(0.50f,
        (u, ph) => (Mathf.Sin(ph) * 0.7f * Decay(u, 3f) + Noise(ph) * 0.5f * Decay(u, 9f))
            * Attack(u, 0.002f) * 0.75f,
        u => Mathf.Lerp(300f, 90f, u)));

    /// <summary>
    /// Looping bed. 50 Hz over 2.5 s is 125 whole cycles, and the 3-cycle amplitude wobble also
    /// completes, so both line up at the loop point.
    /// </summary>
    static AudioStreamWav Lava() => Wav(Render(2.5f,
        (u, ph) => (Mathf.Sin(ph) * 0.35f + Noise(ph) * 0.3f) * (0.7f + 0.3f * Mathf.Sin(u * Mathf.Tau * 3f)),
        _ => 50f), loop: true);

    static AudioStreamWav Waterfall() => Wav(Render(2.5f,
        (u, ph) => (Noise(ph) * 0.5f + Mathf.Sin(ph) * 0.15f) * (0.8f + 0.2f * Mathf.Sin(u * Mathf.Tau * 2f)),
        _ => 70f), loop: true);

    static AudioStreamWav Waves() => Wav(Render(3.0f,
        (u, ph) =>
        {
            // A swell in [0, 1], squared below so the peaks are sharper and the troughs quieter.
            // The -1.2 offset shifts where in the loop the swells fall.
            var swell = 0.5f + 0.5f * Mathf.Sin(u * Mathf.Tau * 2f - 1.2f);
            return (Noise(ph) * 0.5f + Mathf.Sin(ph) * 0.10f) * (swell * swell);
        }, _ => 60f), loop: true);

    static AudioStreamWav Splash() => Wav(Render(0.6f,
        (u, ph) => (Noise(ph) * 0.7f * Decay(u, 4f) + Mathf.Sin(ph) * 0.3f * Decay(u, 6f))
            * Attack(u, 0.01f) * 0.7f,
        u => Mathf.Lerp(600f, 200f, u)));

    static AudioStreamWav StormWind() => Wav(Render(4.0f,
        (u, ph) =>
        {
            // Two gust sines at 2 and 3 cycles per buffer both complete, so the gain (0.55 ± 0.45)
            // matches at the loop seam.
            var gust = 0.55f + 0.3f * Mathf.Sin(u * Mathf.Tau * 2f) + 0.15f * Mathf.Sin(u * Mathf.Tau * 3f);
            return (Noise(ph) * 0.5f + Mathf.Sin(ph) * 0.12f) * gust;
        }, _ => 90f), loop: true);

    // Canyon wind: a wavering whistle over gusting noise.
    static AudioStreamWav CanyonWind() => Wav(Render(4.0f,
        (u, ph) =>
        {
            // The whistle's pitch moves by ±60 Hz around 420 Hz once per buffer. The sine term
            // averages to zero over that cycle, so the tone still totals 1680 whole cycles in 4 s.
            var gust = 0.5f + 0.3f * Mathf.Sin(u * Mathf.Tau * 2f) + 0.2f * Mathf.Sin(u * Mathf.Tau * 5f);
            return (Noise(ph) * 0.35f + Mathf.Sin(ph) * 0.18f * (0.5f + 0.5f * Mathf.Sin(u * Mathf.Tau * 3f))) * gust;
        }, u => 420f + 60f * Mathf.Sin(u * Mathf.Tau)), loop: true);

    // Herd: a low, slightly warbly moo that swells and trails off.
    static AudioStreamWav Herd() => Wav(Render(0.9f,
        (u, ph) => (Mathf.Sin(ph) * 0.6f + Mathf.Sin(ph * 2f) * 0.2f + Noise(ph) * 0.08f)
            * Attack(u, 0.08f) * Decay(u, 1.6f) * 0.6f,
        u => Mathf.Lerp(130f, 95f, u) * (1f + 0.04f * Mathf.Sin(u * Mathf.Tau * 5f))), loop: false);

    static AudioStreamWav Quake() => Wav(Render(3.0f,
        (u, ph) => (Mathf.Sin(ph) * 0.6f + Noise(ph) * 0.25f) * (0.6f + 0.4f * Mathf.Sin(u * Mathf.Tau * 2f)),
        _ => 35f), loop: true);

    /// <summary>
    /// The 160 Hz and 161.6 Hz sines beat about 1.6 times per second. Only the 2.5× partial is
    /// gated by the 4-cycle swell.
    /// </summary>
    static AudioStreamWav WormholeHum() => Wav(Render(3.0f,
        (u, ph) => (Mathf.Sin(ph) * 0.4f + Mathf.Sin(ph * 1.01f) * 0.3f + Mathf.Sin(ph * 2.5f) * 0.15f
                    * (0.5f + 0.5f * Mathf.Sin(u * Mathf.Tau * 4f)))
                   * 0.7f,
        _ => 160f), loop: true);

    static AudioStreamWav WormholeWarp() => Wav(Sweep(1.0f, 120, 1800, Saw,
        u => Attack(u, 0.02f) * Decay(u, 2.2f) * 0.7f));

    static AudioStreamWav Geyser() => Wav(Render(0.9f,
        (u, ph) => Noise(ph) * Attack(u, 0.05f) * Decay(u, 2.2f)
                   * (0.55f + 0.25f * Mathf.Sin(u * Mathf.Tau * 2f)) * 0.7f,
        _ => 2000f));

    static AudioStreamWav CrossJet() => Wav(Render(0.8f,
        (u, ph) => Noise(ph) * Attack(u, 0.12f) * Decay(u, 1.8f) * 0.6f
                   + Mathf.Sin(ph) * 0.08f * Decay(u, 2f),
        u => Mathf.Lerp(300f, 700f, u)));

    /// <summary>
    /// Two square waves detuned by 2% (220 and 224.4 Hz) beat at about 4.4 Hz. The 18 cycles of
    /// tremolo over 0.6 s make a 30 Hz flutter.
    /// </summary>
    static AudioStreamWav Magnet() => Wav(Render(0.6f,
        (u, ph) => (Square(ph) * 0.4f + Square(ph * 1.02f) * 0.3f)
                   * Attack(u, 0.01f) * Decay(u, 3f)
                   * (0.6f + 0.4f * Mathf.Sin(u * Mathf.Tau * 18f)) * 0.5f,
        _ => 220f));

    /// <summary>
    /// Pitch falls from 520 to 150 Hz while a ±18% wobble runs 7 cycles, giving a wavering descent.
    /// </summary>
    static AudioStreamWav Crash() => Wav(Render(0.5f,
        (u, ph) => Mathf.Sin(ph) * Attack(u, 0.02f) * Decay(u, 2.2f) * 0.6f,
        u => Mathf.Lerp(520f, 150f, u) * (1f + 0.18f * Mathf.Sin(u * Mathf.Tau * 7f))));

    /// <summary>
    /// Same two-step shape as Checkpoint (700 then 1050 Hz, also 3:2), but its slower pluck decay
    /// (k = 2.2) lets each note ring.
    /// </summary>
    static AudioStreamWav Idle() => Wav(Render(0.42f,
        (u, ph) => Mathf.Sin(ph) * Pluck(StepU(u, 0.5f), 2.2f) * 0.45f,
        u => u < 0.5f ? 700f : 1050f));

    // ---- Area atmosphere ----

    /// Thunder clap: a filtered-noise crack, a few randomly delayed rumble layers and a low
    /// sine body. The seed varies the clap; seed 0 gives the default one.
    public static AudioStreamWav Thunder(int seed = 0)
    {
        var n = (int)(1.7f * Rate); // 37485 samples
        var s = new float[n];
        // Seed mixing: seed 0 gives a state equal to the xor constant, and other seeds spread
        // across the 32-bit range through the multiply.
        var rng = (uint)seed * 0x9E3779B1u ^ 0x9E3779B9u;
        // A 32-bit linear congruential step that wraps on uint overflow. The top 24 bits divided
        // by 2^24 give a value in [0, 1). Every call advances the shared state, so reordering or
        // adding Rand calls changes every seeded sound.
        float Rand() => ((rng = rng * 1664525u + 1013904223u) >> 8) * (1f / 16777216f);
        float White() => Rand() * 2f - 1f;
        // Runs before the first Rand call, so the first draw already uses the adjusted state.
        if (rng == 0u) rng = 1u;

        // The draw order of these parameters fixes which seed gives which thunder.
        var baseF = 40f + 24f * Rand();           // body sine 40–64Hz
        var highF = baseF * (1.4f + 0.3f * Rand()); // second body sine
        var gustHz = 1.4f + 1.8f * Rand();        // gust rate 1.4–3.2Hz
        // Rand is below 1, so (int)(Rand() × 4) is 0 to 3, giving 3 to 6 layers.
        var layers = 3 + (int)(Rand() * 4);       // 3–6 decaying reflections
        var layerAt = new float[layers];
        var layerGain = new float[layers];
        for (var l = 0; l < layers; l++)
        {
            layerAt[l] = 0.015f + Rand() * 0.5f;  // 15–515ms late
            layerGain[l] = 0.45f + 0.55f * Rand();
        }

        float prevC = 0f, prevN = 0f, rumble = 0f;
        double ph1 = 0, ph2 = 0;
        for (var i = 0; i < n; i++)
        {
            var t = i / (float)Rate;
            // The crack: lightly lowpassed white noise with a fast decay.
            var w = White();
            // One-pole lowpass: each step moves the state a fraction of the way toward the new
            // noise sample. At 0.9 it barely filters; the rumble (0.55) and body (0.06) versions
            // below are progressively darker.
            prevC += 0.9f * (w - prevC);
            // A decay of 55 per second leaves e^-2.75 ≈ 0.064 after 50 ms, so the crack is
            // essentially over within a tenth of a second.
            var crackEnv = prevC * Decay01(t, 55f) * 0.9f;
            // Rumble layers: lowpassed noise, each layer starting at its random delay
            // and decaying from there.
            prevN += 0.55f * (w - prevN);
            var thunder = 0f;
            for (var l = 0; l < layers; l++)
            {
                var dt = t - layerAt[l];
                // A layer is silent until its own delay has passed, then decays from there at rate
                // 42.
                if (dt < 0f) continue;
                thunder += layerGain[l] * prevN * Decay01(dt, 42f);
            }
            thunder *= 0.5f;
            // Body: two low sines plus heavily lowpassed noise, swelling with a slow gust.
            rumble += 0.06f * (w - rumble);
            var body =
                (float)(Math.Sin(ph1) + 0.5 * Math.Sin(ph2)) + rumble * 0.8f;
            var gust = 0.7f + 0.3f * Mathf.Sin(t * Mathf.Tau * gustHz);
            var bodyEnv = body * Decay01(t, 1.9f) * gust * 0.5f;
            // The phases advance after use, so sample 0 has a zero sine body. They are kept in
            // double so the long run keeps its precision.
            ph1 += Mathf.Tau * baseF / Rate;
            ph2 += Mathf.Tau * highF / Rate;

            s[i] = crackEnv + thunder + bodyEnv;
        }
        Normalize(s, 0.85f);
        return Wav(s);
    }

    private static float Decay01(float seconds, float k) => Mathf.Exp(-k * seconds);

    /// Creature cry: a falling keen that hands over to a lower second note, over a
    /// lowpassed-noise body.
    public static AudioStreamWav CreatureCry(int seed = 0)
    {
        var n = (int)(3.2f * Rate); // 70560 samples
        var s = new float[n];
        var rng = (uint)seed * 0x9E3779B1u ^ 0x6E624EB7u;
        float Rand() => ((rng = rng * 1664525u + 1013904223u) >> 8) * (1f / 16777216f);
        if (rng == 0u) rng = 1u;

        // Pitches: the cry starts around 1–1.3kHz and falls toward 420–540Hz.
        var rootF = 980f + 360f * Rand();
        var cryF = 420f + 120f * Rand();
        var wobble = 22f + 14f * Rand();
        var gap = 1.9f + 0.4f * Rand();           // second note's onset
        var bodyDrop = 0.62f + 0.12f * Rand();    // second note sits at this fraction of the cry's pitch
        var ph0 = 0d; var ph1 = 0d; var ph2 = 0d;
        float n1 = 0f;
        float lp = 0f;
        for (var i = 0; i < n; i++)
        {
            var t = i / (float)Rate;
            var w = Rand() * 2f - 1f;
            // Cry envelope: quick attack, decaying after 0.9s; the second note follows later.
            var cryOn = Mathf.Min(t / 0.08f, 1f) * Decay01(Mathf.Max(0f, t - 0.90f), 4.5f);
            // tc is negative until the second note's onset (1.9 to 2.3 s), which keeps bodyOn at
            // zero before it.
            var tc = t - gap;
            var bodyOn = tc < 0f ? 0f : Mathf.Min(tc / 0.06f, 1f) * Decay01(Mathf.Max(0f, tc - 0.45f), 6.0f);
            // Pitch: the cry glides down over 1.3s; the louder of the two notes sets the pitch.
            var glide = Mathf.Clamp(t / 1.3f, 0f, 1f);
            // Raising the glide to 0.6 front-loads the fall: at t = 0.65 s the glide is 0.5 and
            // 0.5^0.6 ≈ 0.66, so two thirds of the drop is already done.
            var solo = Mathf.Lerp(rootF, cryF, Mathf.Pow(glide, 0.6f));
            var bodyPitch = Mathf.Lerp(rootF * bodyDrop, cryF * bodyDrop, Mathf.Clamp(tc / 0.7f, 0f, 1f));
            // Pitch follows whichever envelope is louder. At t = 0 both are zero and the cry pitch
            // wins. Because phase accumulates, the hand-over does not jump.
            var pitch = bodyOn > cryOn ? bodyPitch : solo;
            ph0 += Mathf.Tau * pitch / Rate;
            ph1 += Mathf.Tau * pitch * 1.98f / Rate;  // near-octave partial
            ph2 += Mathf.Tau * pitch * 2.87f / Rate;  // upper harmonic — the nose of the cry
            // The second note enters at 0.55 of the cry's weight; both notes then drive one
            // oscillator bank.
            var mixOn = cryOn + bodyOn * 0.55f;
            var vib = 0.65f + 0.35f * Mathf.Sin(t * Mathf.Tau * wobble);
            var cryS = ((float)Math.Sin(ph0) + 0.45f * (float)Math.Sin(ph1) + 0.22f * (float)Math.Sin(ph2)) * mixOn * vib;
            // Noise body: lowpassed white noise.
            n1 += 0.18f * (w - n1);
            var bodyS = n1 * mixOn * 0.5f;
            // Lowpass over the mix.
            lp += 0.22f * (cryS + bodyS - lp);
            s[i] = lp;
        }
        Normalize(s, 0.8f);
        return Wav(s);
    }

    /// Teratorn screech: a short, piercing yelp that falls in pitch.
    public static AudioStreamWav TeratornScreech(int seed = 0)
    {
        var n = (int)(1.5f * Rate); // 33075 samples
        var s = new float[n];
        var rng = (uint)seed * 0x9E3779B1u ^ 0x51A3C9F1u;
        float Rand() => ((rng = rng * 1664525u + 1013904223u) >> 8) * (1f / 16777216f);
        if (rng == 0u) rng = 1u;

        var startF = 1320f + 380f * Rand();
        var endF = 560f + 140f * Rand();
        var wobble = 30f + 18f * Rand();
        var ph0 = 0d; var ph1 = 0d; var ph2 = 0d;
        float n1 = 0f;
        float lp = 0f;
        for (var i = 0; i < n; i++)
        {
            var t = i / (float)Rate;
            var w = Rand() * 2f - 1f;
            // The pitch glide runs over the first 0.8 s and then holds at endF. The 0.55 power
            // makes the fall steep at first.
            var k = Mathf.Clamp(t / 0.8f, 0f, 1f);
            var pitch = Mathf.Lerp(startF, endF, Mathf.Pow(k, 0.55f));
            // 30 ms linear attack, full level until 0.35 s, then a decay of 5.5 per second.
            var on = Mathf.Min(t / 0.03f, 1f) * Decay01(Mathf.Max(0f, t - 0.35f), 5.5f);
            ph0 += Mathf.Tau * pitch / Rate;
            ph1 += Mathf.Tau * pitch * 1.98f / Rate; // near-octave partial
            ph2 += Mathf.Tau * pitch * 2.87f / Rate; // high harmonic — the scream's nose
            var vib = 0.5f + 0.5f * Mathf.Sin(t * Mathf.Tau * wobble);
            var s0 = ((float)Math.Sin(ph0) + 0.5f * (float)Math.Sin(ph1) + 0.3f * (float)Math.Sin(ph2)) * on * vib;
            n1 += 0.35f * (w - n1);
            var noise = n1 * on * 0.4f;
            lp += 0.55f * (s0 + noise - lp);
            s[i] = lp;
        }
        Normalize(s, 0.92f);
        return Wav(s);
    }

    /// Heavy Teratorn wing beat: a low gust whoosh plus a soft sub thud, one wing-stroke.
    /// Quieter and lower than the screech.
    public static AudioStreamWav TeratornSwoop(int seed = 0)
    {
        var n = (int)(1.7f * Rate); // 37485 samples
        var s = new float[n];
        var rng = (uint)seed * 0x9E3779B1u ^ 0x2D9C7B11u;
        float Rand() => ((rng = rng * 1664525u + 1013904223u) >> 8) * (1f / 16777216f);
        if (rng == 0u) rng = 1u;

        var thudF = 52f + 18f * Rand();

        var swell = 0f; var hp = 0f;
        var lp = 0f;
        double ph = 0;
        for (var i = 0; i < n; i++)
        {
            var t = i / (float)Rate;
            var w = Rand() * 2f - 1f;
            // Gust: noise through a lowpass whose cutoff opens over the stroke.
            var u = Mathf.Clamp(t / 1.1f, 0f, 1f);
            var cutoff = Mathf.Lerp(0.06f, 0.5f, u);
            // The lowpass coefficient opens from 0.06 to 0.5 over 1.1 s, so the gust brightens
            // through the stroke.
            var prev = swell; swell += cutoff * (w - swell);
            // Difference of the lowpass state: highpasses it into the whoosh.
            var gustN = swell - hp; hp = prev;
            var windowG = Mathf.Min(t / 0.1f, 1f) * Decay01(Mathf.Max(0f, t - 1.0f), 3.2f);
            // Normalize rescales the final mix anyway, so the 3 here and the 0.9 on the thud only
            // set the balance between the whoosh and the thud.
            var whoosh = gustN * windowG * 3f;
            // Distant sub thud: one low sine on a tight envelope right after the stroke.
            var te = t - 1.05f;
            // The thud starts at 1.05 s, rises over 20 ms and decays at 7 per second.
            var thudEnv = te < 0f ? 0f : Mathf.Min(te / 0.02f, 1f) * Decay01(te, 7f);
            ph += Mathf.Tau * thudF / Rate;
            var thud = (float)Math.Sin(ph) * thudEnv * 0.9f;
            lp += 0.7f * (whoosh + thud - lp);
            s[i] = lp;
        }
        Normalize(s, 0.9f);
        return Wav(s);
    }

    // ---- Music ----

    private static readonly float[] MenuRoots = [220f, 174.61f, 261.63f, 196f];
    /// <summary>
    /// Indexed in step with the roots array, so each minor array must be at least as long as its
    /// roots array.
    /// </summary>
    private static readonly bool[] MenuMinor = [true, false, false, false];
    private static readonly float[] RaceRoots = [329.63f, 261.63f, 392f, 293.66f];
    private static readonly bool[] RaceMinor = [true, false, false, false];

    /// Looping chord arpeggios over a held bass note; bright blends the lead from
    /// triangle toward saw.
    static AudioStreamWav Music(float noteSeconds, float[] roots, bool[] minor,
        float lead, float bass, float bright)
    {
        // Each chord lasts 4 note lengths. For the menu, 0.26 s is 5733 samples, a chord is 22932
        // samples and the loop is 91728 samples (about 4.16 s).
        var noteN = (int)(noteSeconds * Rate);
        var samples = new float[roots.Length * 4 * noteN];
        for (var c = 0; c < roots.Length; c++)
        {
            var root = roots[c];
            // Minor and major thirds as ratios 1.2 and 1.25 above the root; the chord adds the
            // fifth (1.5) and the octave (2).
            var third = root * (minor[c] ? 1.2f : 1.25f);
            float[] chord = [root, third, root * 1.5f, root * 2.0f];
            var bassF = root * 0.5f;
            var at = c * 4 * noteN;
            for (var j = 0; j < 4 * noteN; j++)
            {
                var u = j / (float)(4 * noteN);
                var ph = Mathf.Tau * bassF * j / Rate;
                // The bass sits an octave below the root for the whole chord, decaying from full
                // level toward a 0.4 floor. It uses += because the lead is added over the same
                // span.
                samples[at + j] += Mathf.Sin(ph) * (0.4f + 0.6f * Decay(u, 1.2f)) * bass;
            }
            for (var s = 0; s < 4; s++)
            {
                var f = chord[s];
                // Each of the 4 chord tones gets one note slot. Its phase restarts from zero at
                // the slot start, and Pluck shapes it at k = 4.5.
                var offset = at + s * noteN;
                for (var j = 0; j < noteN; j++)
                {
                    var u = j / (float)noteN;
                    var ph = Mathf.Tau * f * j / Rate;
                    // bright = 0 gives a pure triangle (menu); 0.35 moves the race lead about a
                    // third of the way toward a saw.
                    var wave = Mathf.Lerp(Triangle(ph), Saw(ph), bright);
                    samples[offset + j] += wave * Pluck(u, 4.5f) * lead;
                }
            }
        }
        Normalize(samples, 0.7f);
        return Wav(samples, loop: true);
    }

    // ---- Primitives ----

    private static float[] Render(float seconds, Func<float, float, float> sample,
        Func<float, float> freq)
    {
        // u runs over [0, 1) and reaches (n-1)/n on the last sample, never 1, so envelopes and
        // curves are evaluated on that range.
        var n = (int)(seconds * Rate);
        var samples = new float[n];
        double ph = 0;
        for (var i = 0; i < n; i++)
        {
            var u = i / (float)n;
            // Phase is accumulated in double rather than computed as f × t, so a changing
            // frequency glides without jumps.
            ph += Mathf.Tau * freq(u) / Rate;
            samples[i] = sample(u, (float)ph);
        }
        return samples;
    }

    /// <summary>
    /// Sweep is Render with a linear glide from f0 to f1 and a waveform shaped by the amplitude
    /// curve.
    /// </summary>
    private static float[] Sweep(float seconds, float f0, float f1,
        Func<float, float> wave, Func<float, float> amp) =>
        Render(seconds, (u, ph) => wave(ph) * amp(u), u => Mathf.Lerp(f0, f1, u));

    private static float[] Arp(float seconds, float[] freqs, Func<float, float> wave, float amp)
    {
        var n = (int)(seconds * Rate);
        // Integer division: any leftover samples after the last note stay zero. Each note's phase
        // restarts at its own start.
        var noteN = n / freqs.Length;
        var samples = new float[n];
        for (var note = 0; note < freqs.Length; note++)
        {
            var offset = note * noteN;
            for (var j = 0; j < noteN && offset + j < n; j++)
            {
                var u = j / (float)noteN;
                var ph = Mathf.Tau * freqs[note] * j / Rate;
                samples[offset + j] = wave(ph) * Pluck(u, 5f) * amp;
            }
        }
        return samples;
    }

    private static float Sine(float ph) => Mathf.Sin(ph);
    /// <summary>
    /// Square is +1 wherever the sine is zero or positive, so a phase of 0 gives +1.
    /// </summary>
    private static float Square(float ph) => Mathf.Sin(ph) >= 0f ? 1f : -1f;
    /// <summary>
    /// Saw rises from -1 and wraps once per 2π of phase.
    /// </summary>
    private static float Saw(float ph) => Frac(ph / Mathf.Tau) * 2f - 1f;
    /// <summary>
    /// asin(sin) folds the phase into a linear zigzag between -π/2 and π/2, and the 2/π factor
    /// scales it to [-1, 1].
    /// </summary>
    private static float Triangle(float ph) => 2f / Mathf.Pi * Mathf.Asin(Mathf.Sin(ph));

    private static float Noise(float ph)
    {
        // A sine-based hash of the phase returns its fractional part mapped to [-1, 1). The same
        // phase always gives the same value, so noise is repeatable, and the oscillator frequency
        // only sets how fast the hash input moves.
        var r = Mathf.Sin(ph * 12.9898f) * 43758.5453f;
        return (r - Mathf.Floor(r)) * 2f - 1f;
    }

    /// <summary>
    /// A linear ramp reaching 1 at u = a. A zero or negative a skips the ramp.
    /// </summary>
    private static float Attack(float u, float a) => a <= 0 ? 1f : Mathf.Min(1f, u / a);
    private static float Decay(float u, float k) => Mathf.Exp(-k * u);
    private static float Pluck(float u, float k) => Attack(u, 0.02f) * Decay(u, k);
    /// <summary>
    /// Restarts the position at the split point: with at = 0.5, u = 0.75 maps to 0.5, so each half
    /// gets its own 0-to-1 range.
    /// </summary>
    private static float StepU(float u, float at) => u < at ? u / at : (u - at) / (1f - at);
    private static float Frac(float x) => x - Mathf.Floor(x);

    private static void Normalize(float[] s, float peak)
    {
        var hi = 0f;
        foreach (var v in s) hi = Mathf.Max(hi, Mathf.Abs(v));
        // A silent buffer is left as is, which avoids a division by zero.
        if (hi <= 0) return;
        var scale = peak / hi;
        for (var i = 0; i < s.Length; i++) s[i] *= scale;
    }

    private static AudioStreamWav Wav(float[] mono, bool loop = false)
    {
        var data = new byte[mono.Length * 2];
        for (var i = 0; i < mono.Length; i++)
        {
            // Clamped first so values above 1 saturate instead of wrapping. The scale of 32760
            // stays inside the short range, and the cast truncates toward zero.
            var v = (short)(Mathf.Clamp(mono[i], -1f, 1f) * 32760f);
            // Stored low byte first (little-endian). For negative samples the two's-complement
            // bytes come through the mask, so -1 becomes 0xFF 0xFF.
            data[2 * i] = (byte)(v & 0xFF);
            data[2 * i + 1] = (byte)((v >> 8) & 0xFF);
        }
        // Looping streams loop forward over the whole buffer, from 0 to the sample count;
        // one-shots have looping disabled.
        return new AudioStreamWav
        {
            Format = AudioStreamWav.FormatEnum.Format16Bits,
            MixRate = Rate,
            Stereo = false,
            Data = data,
            LoopMode = loop ? AudioStreamWav.LoopModeEnum.Forward : AudioStreamWav.LoopModeEnum.Disabled,
            LoopBegin = 0,
            LoopEnd = loop ? mono.Length : 0,
        };
    }
}
