using System;

namespace HoverGame.Core.Audio;

/// <summary>
/// Procedural single voice for the player's engine, rendered sample by sample into a float buffer.
/// The signal is built entirely off double-precision phase accumulators (never wall-clock time),
/// noise comes from a fixed-seed LCG, and Render touches only this instance's state, so two runs
/// with the same inputs produce bit-identical samples. Detunes a pair of harmonic-bank voices into
/// the body, layers a gated noise breath, a mechanical pulse and a whirr, then runs the mix through
/// a tanh soft clip.
/// </summary>
public sealed class EngineSynth
{
    private const int Harmonics = 8;            // harmonic count per voice
    private readonly int _sampleRate;

    private EngineVoice _voice;

    // Phase state (cycles), carried across ticks so consecutive Render calls stitch continuously.
    private double _phase1;
    private double _phase2;
    private double _phasePulse;
    private double _phaseWhirr;

    // Smoothed control state — only the synth's own Render reads or writes these. _target is the
    // throttle the gameplay layer commits to via SetThrottle; we slew the audible rev and the
    // overdrive toward their targets every sample, so the pitch and the distortion grind up and
    // down rather than snapping.
    private float _rev;
    private float _target;
    private float _boost;
    private float _boostTarget;

    // Steering brace and the cross-body lateral load that feed the noise breath, both slewed
    // with a one-pole so the directional grind feels continuous.
    private float _steer;
    private float _steerTarget;
    private float _lateral;
    private float _lateralTarget;

    // Pitch sensitivity scale, 1 by default; set via SetPitchScale.
    private float _pitch = 1f;

    // LCG state, fixed seed so noise is reproducible across runs.
    private uint _rng;

    // Noise band state: low-passed white noise, then a moving difference high-passes it.
    private float _noiseLow;
    private float _noiseBand;

    // Control slews, expressed as time constants in seconds rather than per-sample coefficients so
    // they stay sample-rate independent: faster spool on throttle-up than off.
    private const float AttackTau = 0.30f;      // seconds to slew rev up to a new target
    private const float DecayTau = 0.55f;       // seconds to slew rev down when the throttle drops
    private const float OverdriveRev = 0.18f;   // extra rev contributed by a full boost
    private const float BoostReleaseTau = 0.35f;
    private const float LoadTau = 0.18f;
    private const float NoiseBandCoef = 0.34f;  // moving-average pole for the gritty noise breath

    public EngineSynth(EngineVoice voice, int sampleRate, uint seed = 0x9E3779B9u)
    {
        _voice = voice;
        _sampleRate = sampleRate <= 0 ? 44100 : sampleRate;
        _rng = seed == 0 ? 1u : seed;
    }

    public void Configure(EngineVoice voice) => _voice = voice;

    public float Rev => _rev;
    public float Overdrive => _boost;

    // The smoothed steering brace and cross-body lateral load, both in [0,1].
    public float Steer => _steer;
    public float Lateral => _lateral;

    /// <summary>True throttle target in [0,1]; the synth slews the audible rev toward it.</summary>
    public void SetThrottle(float target01) => _target = Clamp01(target01);

    /// <summary>Overdrive / boost load in [0,1]; saturates the drive into the tanh stage.</summary>
    public void SetOverdrive(float boost01) => _boostTarget = Clamp01(boost01);

    public void SetSteering(float steer01, float lateral01)
    {
        _steerTarget = Clamp01(steer01);
        _lateralTarget = Clamp01(lateral01);
    }

    /// <summary>Pitch sensitivity scalar applied to the voice fundamental. Values at or below 0.05 are clamped to 0.05.</summary>
    public void SetPitchScale(float scale) => _pitch = scale > 0.05f ? scale : 0.05f;

    public void Render(float[] buffer, int count)
    {
        int n = count < buffer.Length ? count : buffer.Length;
        float dt = 1f / _sampleRate; // seconds per sample

        EngineVoice v = _voice;
        for (int i = 0; i < n; i++)
        {
            // One-pole smooth toward the target. coef = dt / tau; the attack uses the short tau,
            // the release the long one.
            float tau = _target > _rev ? AttackTau : DecayTau;
            float coef = dt / tau;
            if (coef > 1f) coef = 1f;
            float transient = _rev - _target; // positive on release: rev has wound past the new target
            _rev += (_target - _rev) * coef;
            float rev = _rev;

            // Overdrive jumps straight up to a higher target and releases with a one-pole on the
            // boost's own time constant.
            if (_boostTarget >= _boost) _boost = _boostTarget;
            else
            {
                float coefB = dt / BoostReleaseTau;
                _boost += (_boostTarget - _boost) * (coefB > 1f ? 1f : coefB);
            }

            // Steering brace and lateral load slew on a short tau so a hard bank feels
            // responsive but never clicks.
            float coefS = dt / LoadTau;
            if (coefS > 1f) coefS = 1f;
            _steer += (_steerTarget - _steer) * coefS;
            _lateral += (_lateralTarget - _lateral) * coefS;

            // Frequency mapping: idle .. redline with the overdrive adding an extra slice of the
            // engine rev so the pitch rises into the clip rather than capping at peak rev.
            float boostRev = rev + _boost * OverdriveRev;
            float freq1 = (v.IdleHz + (v.RevHz - v.IdleHz) * boostRev) * _pitch;
            double inc1 = freq1 / _sampleRate;
            double inc2 = freq1 * CentsRatio(v.DetuneCents) / _sampleRate;

            // Harmonic rolloff slides a little brighter as the engine spins up, so higher revs cut
            // through more while the low end keeps its weight. The brace nudges it up further so a
            // hard steer reads as a brighter, more strained note.
            float brightKnob = 0.45f + 0.45f * boostRev * v.Brightness;
            if (_steer > 0f) brightKnob += 0.12f * _steer;
            if (brightKnob > 0.97f) brightKnob = 0.97f;

            float body = (HarmonicBank(_phase1, brightKnob) + HarmonicBank(_phase2, brightKnob)) * 0.5f;

            // Noise breath: low-pass white noise, then high-pass it for the band of grit, gated by
            // revs.
            float white = NextWhite();
            float lpCoef = 0.04f + 0.15f * rev;
            _noiseLow += lpCoef * (white - _noiseLow);
            float noiseBand = white - _noiseLow;
            _noiseBand += NoiseBandCoef * (noiseBand - _noiseBand);
            float grit = _noiseBand * v.NoiseMix * (0.30f + 0.70f * rev);

            // Drivetrain wearing against its limits: once the rev outruns the throttle the torque
            // chain begins to grind, the noise breath cracking through as a sudden transient. The
            // steering brace and lateral load add a further noise-side grind, so the engine audibly
            // strains when bracing across the spread.
            float grind = 0f;
            if (transient > 0.12f)
            {
                float whiteCubed = white * white * white;
                grind = whiteCubed * (transient - 0.12f) * 1.6f;
            }
            float contactGrind = noiseBand * (_lateral * 0.9f + _steer * 0.45f);
            float noiseSum = grit + grind + contactGrind;

            // Mechanical pulse and revving whirr, both small at low revs so the idle reads calm.
            float pulse = 1f;
            if (v.PulseHz > 0f && v.PulseDepth > 0f)
            {
                double mod = Math.Sin(_phasePulse * (2 * Math.PI));
                pulse = 1f - v.PulseDepth * 0.5f * (1f - (float)mod);
                _phasePulse += v.PulseHz * (0.4f + 0.6f * rev) / _sampleRate;
            }

            float whirr = 0f;
            if (v.Whirr > 0f)
            {
                whirr = (float)Math.Sin(_phaseWhirr * (2 * Math.PI)) * v.Whirr * rev;
                _phaseWhirr += freq1 * 5f / _sampleRate;
            }

            // Output level: quiet at idle, climbing with the audible rev and further with boost.
            // The signal sits a bit hot so tanh does real grinding.
            float level = 0.16f + 0.84f * boostRev;
            float sigraw = (body * 0.55f + noiseSum * 0.5f + whirr * 0.25f) * pulse * level;
            buffer[i] = Tanh(sigraw);

            // Phase advance and wrap.
            _phase1 += inc1;
            if (_phase1 >= 1d) _phase1 -= 1d;
            _phase2 += inc2;
            if (_phase2 >= 1d) _phase2 -= 1d;
            if (_phasePulse >= 1d) _phasePulse -= 1d;
            if (_phaseWhirr >= 1d) _phaseWhirr -= 1d;
        }
    }

    // A fixed loop of Harmonics sine partials with geometric rolloff, normalized by total amplitude.
    private static float HarmonicBank(double phase, float rolloff)
    {
        float sum = 0f;
        float amp = 1f;
        float total = 0f;
        for (int h = 1; h <= Harmonics; h++)
        {
            sum += amp * (float)Math.Sin(phase * h * (2 * Math.PI));
            total += amp;
            amp *= rolloff;
        }
        return total > 1e-6f ? sum / total : 0f;
    }

    // 32-bit LCG -> [-1, 1). Integer state update, then a single float conversion at the end.
    // No System.Random, no Environment.
    private float NextWhite()
    {
        _rng = unchecked(_rng * 1664525u + 1013904223u);
        return (float)(_rng >> 8) * (1f / 8388608f) - 1f;
    }

    // Frequency ratio for a detune in cents: 2^(cents/1200).
    private static float CentsRatio(float cents)
    {
        double t = cents / 1200.0;
        return (float)Math.Pow(2.0, t);
    }

    private static float Clamp01(float x) => x < 0f ? 0f : x > 1f ? 1f : x;

    // Soft clip: tanh squashes the hot mix back into [-1,1] without a hard limit.
    private static float Tanh(float x) => (float)Math.Tanh(x);
}
