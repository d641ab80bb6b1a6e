using System;
using HoverGame.Core.Content;

namespace HoverGame.Core.Audio;

/// <summary>
/// Pure weather-audio maths — the ambient wind bed's gain curve, for hosts
/// that mix it as their own continuous voice.
/// </summary>
public static class WeatherAudio
{
    /// <summary>
    /// Wind plus gust magnitude at which the wind bed reads as "full" on its
    /// own. A <see cref="WeatherData.Superstorm"/> value sets a floor on the
    /// gain of 0.7 times its value.
    /// </summary>
    public const float WindRefAccel = 14f;

    public static float WindBedGain(WeatherData weather, float timeSeconds)
    {
        if (weather is null) return 0f;
        float mag = weather.Wind.Length();
        float gust = 0f;
        if (weather.GustPeriod > 0.01f && weather.GustStrength > 0f)
        {
            // Raised sine over the authored gust period, scaled to the gust
            // strength — stateless.
            gust = weather.GustStrength * 0.5f * (1f + MathF.Sin(timeSeconds * MathF.PI * 2f / weather.GustPeriod));
        }
        float gain = (mag + gust) / WindRefAccel;
        gain = MathF.Max(gain, weather.Superstorm * 0.7f);
        return Math.Clamp(gain, 0f, 1f);
    }
}
