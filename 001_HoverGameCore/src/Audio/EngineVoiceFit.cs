using System;
using System.Numerics;
using HoverGame.Core.Content;

namespace HoverGame.Core.Audio;

/// <summary>Fits an <see cref="EngineVoice"/> to a reference clip. It renders the
/// current voice steadily and compares its spectrogram to the reference's
/// (multi-scale, log-magnitude, frame-by-frame). It then coordinate-descends a
/// handful of timbre axes to minimise the spectral difference. Pure analysis,
/// no I/O: the caller supplies the PCM buffer.</summary>
public static class EngineVoiceFit
{
    /// <summary>Cheap characterisation of a clip: pitch via normalised
    /// autocorrelation, spectral brightness via the centroid of an FFT
    /// frame, a tonal-vs-noise split based on how much energy lives at
    /// non-harmonic frequencies, and the RPM-pulse rate and depth from the
    /// envelope.</summary>
    public static AudioFeatures Analyze(float[] reference, int sampleRate)
    {
        var x = LoudestWindow(reference, sampleRate, 0.5f); // analyse the loudest peak, not average
        float f0 = EstimateF0(x, sampleRate, 40f, 600f);
        int n = NextPow2(x.Length);
        var mag = MagnitudeSpectrum(x, n);
        float centroid = SpectralCentroid(mag, sampleRate);
        float noise = NoiseRatio(mag, sampleRate, f0);
        var (pulse, depth) = EstimateAm(reference, sampleRate);
        return new AudioFeatures(f0, centroid, noise, pulse, depth);
    }

    /// <summary>Fit an <see cref="EngineVoice"/> to <paramref name="reference"/>.
    /// The clip's own pitch, RPM-pulse rate and depth are measured up front
    /// and applied to <see cref="EngineVoice.Standard"/>. The search below then
    /// matches only the timbre (brightness, noise mix, whirr, detune, pulse
    /// depth). Each candidate is rendered steadily, and its log-magnitude
    /// spectrogram is compared to the reference's (see
    /// <see cref="MultiScaleSpectralLoss"/>). Returns the best voice it found.
    /// Nothing is persisted; the caller decides whether to keep it.</summary>
    public static EngineVoice FitCharacter(float[] reference, int sampleRate, string name = "Fitted")
    {
        var target = LoudestWindow(reference, sampleRate, 0.5f);
        NormalizeRms(target);
        var features = Analyze(reference, sampleRate);
        float pitch = Clamp(features.FundamentalHz, 50f, 600f);

        var start = EngineVoice.Standard with
        {
            Name = name,
            RevHz = pitch,
            IdleHz = pitch * 0.3f,
            PulseHz = features.PulseHz,
            PulseDepth = features.PulseDepth
        };

        var best = start;
        float bestLoss = Loss(best, sampleRate, target);
        int compareLen = target.Length;

        // A few passes of a small coordinate-descent over the timbre axes.
        // Each axis is tried at 8 evenly-spaced values across its useful
        // range, keeping whatever scores better against the spectral-distance
        // loss. Both sides are loudness-normalised so "which candidate is
        // louder" never leaks into the score (the fit is for timbre, not volume).
        var axes = new (string name, float lo, float hi)[]
        {
            ("Brightness", 0.10f, 0.95f),
            ("NoiseMix", 0.10f, 0.9f),
            ("Whirr", 0.0f, 0.35f),
            ("DetuneCents", 4f, 16f),
            ("PulseDepth", 0.0f, 0.8f),
        };

        for (int pass = 0; pass < 3; pass++)
        {
            foreach (var (axis, lo, hi) in axes)
            {
                for (int step = 0; step <= 7; step++)
                {
                    float val = lo + (hi - lo) * (step / 7f);
                    var candidate = WithAxis(best, axis, val);
                    float loss = Loss(candidate, sampleRate, target, compareLen);
                    if (loss < bestLoss) { bestLoss = loss; best = candidate; }
                }
            }
        }

        return best;
    }

    /// <summary>Render <paramref name="voice"/> steadily at the given throttle:
    /// a two-second settling ramp is discarded, then <paramref name="samples"/>
    /// samples are rendered and returned.</summary>
    public static float[] RenderSteady(EngineVoice voice, int sampleRate, float rev, int samples)
    {
        var synth = new EngineSynth(voice, sampleRate, seed: 0x9E3779B9U);
        synth.SetThrottle(rev);
        int ramp = (int)(sampleRate * 2.0f);
        synth.Render(new float[ramp], ramp); // settle the engine
        var buf = new float[samples];
        synth.Render(buf, samples);
        return buf;
    }

    private static float Loss(EngineVoice voice, int sampleRate, float[] target) => Loss(voice, sampleRate, target, target.Length);
    private static float Loss(EngineVoice voice, int sampleRate, float[] target, int renderLen)
    {
        var a = RenderSteady(voice, sampleRate, 1f, renderLen);
        NormalizeRms(a);
        return MultiScaleSpectralLoss(a, target, sampleRate);
    }

    private static EngineVoice WithAxis(EngineVoice v, string axis, float val) => axis switch
    {
        "Brightness" => v with { Brightness = val },
        "NoiseMix" => v with { NoiseMix = val },
        "Whirr" => v with { Whirr = val },
        "DetuneCents" => v with { DetuneCents = val },
        "PulseDepth" => v with { PulseDepth = val },
        _ => v
    };

    /// <summary>Score a candidate render against the reference: mean
    /// log-magnitude L1 distance between FFT frames, averaged across several
    /// window lengths (multi-scale) so both short-term detail and
    /// longer-window spectral character count. Comparing log magnitudes makes
    /// relative differences count rather than raw amplitude differences.</summary>
    public static float MultiScaleSpectralLoss(float[] a, float[] b, int sampleRate)
    {
        int[] scales = { 512, 1024, 2048 };
        float total = 0f;
        foreach (int n in scales)
            total += FrameLogMagL1(a, b, n);
        return total / scales.Length;
    }

    private static float FrameLogMagL1(float[] a, float[] b, int n)
    {
        int hop = n / 2;
        int frames = 0;
        float acc = 0f;
        for (int offset = 0; offset + n <= Math.Min(a.Length, b.Length); offset += hop)
        {
            var ma = MagnitudeSpectrum(a, n, offset);
            var mb = MagnitudeSpectrum(b, n, offset);
            float frameDist = 0f;
            for (int i = 0; i < ma.Length; i++)
                frameDist += MathF.Abs(MathF.Log(ma[i] + 1e-6f) - MathF.Log(mb[i] + 1e-6f));
            acc += frameDist / ma.Length;
            frames++;
        }
        return frames > 0 ? acc / frames : 0f;
    }

    /// <summary>
    /// Magnitude spectrum (length n/2) of a mono buffer, Hann-windowed, via
    /// radix-2 FFT. <paramref name="offset"/> starts the n-sample frame.
    /// </summary>
    public static float[] MagnitudeSpectrum(float[] buf, int n, int offset = 0)
    {
        var re = new float[n];
        var im = new float[n];
        for (int i = 0; i < n; i++)
        {
            int idx = offset + i;
            float w = 0.5f - 0.5f * MathF.Cos(2f * MathF.PI * i / (n - 1));
            re[i] = (idx < buf.Length ? buf[idx] : 0f) * w;
        }
        Fft(re, im);
        var mag = new float[n / 2];
        for (int k = 0; k < n / 2; k++)
            mag[k] = MathF.Sqrt(re[k] * re[k] + im[k] * im[k]);
        return mag;
    }

    private static float SpectralCentroid(float[] mag, int sampleRate)
    {
        float weighted = 0f, total = 0f;
        float binHz = sampleRate / (2f * mag.Length);
        for (int k = 0; k < mag.Length; k++)
        {
            weighted += k * binHz * mag[k];
            total += mag[k];
        }
        return total > 1e-9f ? weighted / total : 0f;
    }

    /// <summary>Fraction of total spectral energy that does not sit on a
    /// harmonic of <paramref name="f0"/>: high for rushing air/turbulence,
    /// low for a clean pulsed engine note.</summary>
    private static float NoiseRatio(float[] mag, int sampleRate, float f0)
    {
        if (f0 <= 0f) return 0.5f;
        float binHz = sampleRate / (2f * mag.Length);
        float tonal = 0f, total = 0f;
        for (int k = 1; k < mag.Length; k++)
        {
            float freq = k * binHz;
            float power = mag[k] * mag[k];
            total += power;
            // is this bin within ±12% of f0 of a harmonic? Close enough to
            // count as part of a harmonic series rather than noise
            float nearestHarmonic = MathF.Round(freq / f0) * f0;
            if (MathF.Abs(freq - nearestHarmonic) <= f0 * 0.12f) tonal += power;
        }
        return total > 1e-9f ? Clamp(1f - tonal / total, 0f, 1f) : 0.5f;
    }

    /// <summary>Normalised autocorrelation peak search in <paramref name="minHz"/>..
    /// <paramref name="maxHz"/>: a simple, robust fundamental estimate for
    /// a clean pulsed tone (the engine case). Not a pitch tracker
    /// for vibrato or multiple simultaneous pitches.</summary>
    public static float EstimateF0(float[] buf, int sampleRate, float minHz, float maxHz)
    {
        int minLag = Math.Max(1, (int)(sampleRate / maxHz));
        int maxLag = Math.Min(buf.Length - 1, (int)(sampleRate / minHz));
        if (maxLag <= minLag + 1) return 0f;

        float energy = 0f;
        for (int i = 0; i < buf.Length; i++) energy += buf[i] * buf[i];
        if (energy < 1e-9f) return 0f;

        var corr = new float[maxLag + 1];
        float corrMax = 0f;
        for (int lag = minLag; lag <= maxLag; lag++)
        {
            float sum = 0f;
            for (int i = 0; i + lag < buf.Length; i++) sum += buf[i] * buf[i + lag];
            corr[lag] = sum / energy;
            if (corr[lag] > corrMax) corrMax = corr[lag];
        }
        if (corrMax < 0.2f) return 0f;

        // Favour the first local peak within 90% of the global max, which
        // avoids locking onto sub-harmonic octave errors when a longer-lag
        // peak happens to be slightly taller.
        float target = 0.9f * corrMax;
        int bestLag = -1;
        for (int lag = minLag + 1; lag < maxLag; lag++)
            if (corr[lag] >= target && corr[lag] >= corr[lag - 1] && corr[lag] >= corr[lag + 1]) { bestLag = lag; break; }
        if (bestLag < 0)
            for (int lag = minLag; lag <= maxLag; lag++) // fall back to global max
                if (corr[lag] >= corrMax) { bestLag = lag; break; }

        float refined = bestLag;
        if (bestLag > minLag && bestLag < maxLag)
        {
            float a = corr[bestLag - 1], b = corr[bestLag], c = corr[bestLag + 1];
            float denom = a - 2f * b + c;
            if (MathF.Abs(denom) > 1e-9f) refined = bestLag + 0.5f * (a - c) / denom;
        }
        return refined > 0f ? sampleRate / refined : 0f;
    }

    /// <summary>
    /// Estimates AM (pulse) rate by enveloping the buffer and autocorrelating
    /// the envelope. It picks the strongest periodicity in the envelope over
    /// the 1–12 Hz range. Returns (pulse Hz, depth 0..1 from the envelope's
    /// own peak-to-trough ratio).
    /// </summary>
    public static (float pulseHz, float depth) EstimateAm(float[] buf, int sampleRate)
    {
        // envelope follower — cheap one-pole on the rectified buffer
        var env = new float[buf.Length];
        float attack = 1f - MathF.Exp(-1f / (0.005f * sampleRate)); // 5 ms follower
        float e = 0f;
        for (int i = 0; i < buf.Length; i++) e += MathF.Abs(buf[i]);
        e /= Math.Max(1, buf.Length); // start at the average rectified level
        for (int i = 0; i < buf.Length; i++)
        {
            float x = MathF.Abs(buf[i]);
            e += attack * (x - e);
            env[i] = e;
        }
        // DC-remove before autocorrelating so the mean doesn't dominate
        float mean = 0f;
        for (int i = 0; i < env.Length; i++) mean += env[i];
        mean /= env.Length;
        if (mean < 1e-6f) return (0f, 0f);

        float minV = float.MaxValue, maxV = 0f;
        for (int i = 0; i < env.Length; i++) { if (env[i] < minV) minV = env[i]; if (env[i] > maxV) maxV = env[i]; }
        float depth = Clamp((maxV - minV) / (maxV + minV + 1e-6f), 0f, 1f);

        int minLag = (int)(sampleRate / 12f);  // 12 Hz
        int maxLag = (int)(sampleRate / 1f);   // 1 Hz
        float energy = 0f;
        for (int i = 0; i < env.Length; i++) { float d = env[i] - mean; energy += d * d; }
        if (energy < 1e-9f) return (0f, depth);

        float corrMax = 0f;
        int bestLag = 0;
        for (int lag = minLag; lag <= maxLag && lag < env.Length; lag++)
        {
            float sum = 0f;
            for (int i = 0; i + lag < env.Length; i++) sum += (env[i] - mean) * (env[i + lag] - mean);
            float c = sum / energy;
            if (c > corrMax) { corrMax = c; bestLag = lag; }
        }
        float pulseHz = bestLag > 0 && corrMax > 0.25f ? (float)sampleRate / bestLag : 0f;
        return (pulseHz, pulseHz > 0 ? depth : 0f);
    }

    private static float[] LoudestWindow(float[] buf, int sampleRate, float seconds)
    {
        int windowLen = Math.Min(buf.Length, Math.Max(1, (int)(sampleRate * seconds)));
        if (windowLen >= buf.Length) return (float[])buf.Clone();
        int hop = Math.Max(1, windowLen / 4);
        float best = -1f;
        int bestStart = 0;
        for (int start = 0; start + windowLen <= buf.Length; start += hop)
        {
            float energy = 0f;
            for (int i = 0; i < windowLen; i++) energy += buf[start + i] * buf[start + i];
            float mean = energy / windowLen;
            if (mean > best) { best = mean; bestStart = start; }
        }
        var window = new float[windowLen];
        Array.Copy(buf, bestStart, window, 0, windowLen);
        return window;
    }

    /// <summary>Scales the buffer in place to a target RMS of 0.2, so both
    /// sides of a spectral comparison sit at the same loudness. Silent
    /// buffers are left untouched.</summary>
    private static void NormalizeRms(float[] buf)
    {
        float sum = 0f;
        for (int i = 0; i < buf.Length; i++) sum += buf[i] * buf[i];
        float rms = MathF.Sqrt(sum / Math.Max(1, buf.Length));
        if (rms < 1e-6f) return;
        float gain = 0.2f / rms;
        for (int i = 0; i < buf.Length; i++) buf[i] *= gain;
    }

    private static int NextPow2(int x)
    {
        int p = 1;
        while (p < x) p <<= 1;
        return p;
    }

    private static float Clamp(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);

    /// <summary>In-place iterative radix-2 Cooley-Tukey FFT (re/im, length
    /// must be a power of two).</summary>
    public static void Fft(float[] re, float[] im)
    {
        int n = re.Length;
        // bit-reversal permutation
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            float ang = -2f * MathF.PI / len;
            float wlenRe = MathF.Cos(ang), wlenIm = MathF.Sin(ang);
            for (int i = 0; i < n; i += len)
            {
                float wRe = 1f, wIm = 0f;
                for (int k = 0; k < len / 2; k++)
                {
                    int u = i + k, v = i + k + len / 2;
                    float tRe = wRe * re[v] - wIm * im[v];
                    float tIm = wRe * im[v] + wIm * re[v];
                    re[v] = re[u] - tRe; im[v] = im[u] - tIm;
                    re[u] += tRe; im[u] += tIm;
                    float nwRe = wRe * wlenRe - wIm * wlenIm;
                    wIm = wRe * wlenIm + wIm * wlenRe;
                    wRe = nwRe;
                }
            }
        }
    }
}
