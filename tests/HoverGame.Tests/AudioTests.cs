/*
 * Checks the engine synthesiser's output, how a craft's engine voice is picked, and how the audio
 * probe classifies the space around a point on a track. Render and Rms turn one throttle setting
 * into half a second of samples and a loudness figure, so the first test can compare idle with
 * full throttle.
 */
using System.Numerics;
using HoverGame.Core.AI;
using HoverGame.Core.Audio;
using HoverGame.Core.Content;

namespace HoverGame.Tests;

public class AudioTests
{
    /// <summary>
    /// Renders 22050 samples at 44100 Hz, which is half a second, with the Heavy voice. Each call
    /// builds a fresh synth, so two calls with the same throttle must match sample for sample.
    /// </summary>
    static float[] Render(float throttle)
    {
        var synth = new EngineSynth(EngineVoice.Heavy, 44100);
        synth.SetThrottle(throttle);
        var buffer = new float[22050];
        synth.Render(buffer, buffer.Length);
        return buffer;
    }

    static double Rms(float[] b) => Math.Sqrt(b.Average(x => (double)x * x));

    [Fact]
    public void EngineSynthRendersABoundedRepeatableVoiceThatSwellsWithThrottle()
    {
        var idle = Render(0f);
        var full = Render(1f);
        Assert.All(full, s => Assert.InRange(s, -1f, 1f));
        Assert.Equal(full, Render(1f));
        // Idle must still be audible, and full throttle must be more than half again as loud by
        // root-mean-square.
        Assert.True(Rms(idle) > 0.01);
        Assert.True(Rms(full) > 1.5 * Rms(idle));
    }

    [Fact]
    public void CraftVoiceComesFromItsNameOrTopSpeedThenThePersona()
    {
        // With no voice name set, top speed 50 picks Bright and 38 picks Heavy. A name found in
        // the custom table wins even at speed 60, and the dictionary's OrdinalIgnoreCase comparer
        // matches "Growl" to the key "growl".
        Assert.Same(EngineVoice.Bright, EngineVoice.For(new CraftTuning { MaxSpeed = 50 }, null));
        Assert.Same(EngineVoice.Heavy, EngineVoice.For(new CraftTuning { MaxSpeed = 38 }, null));
        var growl = EngineVoice.Standard with { Name = "Growl" };
        var custom = new Dictionary<string, EngineVoice>(StringComparer.OrdinalIgnoreCase) { ["growl"] = growl };
        Assert.Same(growl, EngineVoice.For(new CraftTuning { EngineVoice = "Growl", MaxSpeed = 60 }, null, custom));
        // The default tuning with the Diesel persona must give a rev pitch of 216, compared to
        // three decimal places.
        Assert.Equal(216f, EngineVoice.For(new CraftTuning(), BotCharacter.Diesel).RevHz, 3);
    }

    [Fact]
    public void AcousticSpaceIsOpenMidTrackAndEnclosedInTunnelsOrCanyons()
    {
        var track = new TrackData { Walls = true, Width = 10, Loop = false, Waypoints = [new(0, 0, 0), new(100, 0, 0)] };
        var mid = new Vector3(50, 0, 0);
        Assert.Equal(AcousticKind.Open, AudioEnvironmentProbe.Resolve(mid, track, 0f, 0f).Kind);
        // The same midpoint becomes Cave when the third argument is 0.9, and Canyon when given the
        // canyon figure worked out below.
        Assert.Equal(AcousticKind.Cave, AudioEnvironmentProbe.Resolve(mid, track, 0.9f, 0f).Kind);
        // A height sampler that returns 8 everywhere, with 5 and 10 as the last arguments, must
        // give an enclosure of 0.8.
        float canyon = AudioEnvironmentProbe.CanyonEnclosure01(mid, Vector3.UnitX, (_, _) => 8f, 5f, 10f);
        Assert.Equal(0.8f, canyon, 4);
        Assert.Equal(AcousticKind.Canyon, AudioEnvironmentProbe.Resolve(mid, track, 0f, canyon).Kind);
        // With Width 10 and the point 9 off the centreline, the expected wall distance is 10 − 9 =
        // 1.
        Assert.Equal(1f, AudioEnvironmentProbe.Resolve(new Vector3(50, 0, 9), track, 0f, 0f).WallDistance, 4);
    }
}
