/*
 * Computes the weather at time t by walking keyframes in list order, which is assumed sorted by
 * AtSeconds, starting from the base weather. Each keyframe whose blend has finished replaces the
 * running weather. The first keyframe still blending is interpolated against it and returned. The
 * first keyframe not yet started stops the walk.
 */
using System;
using System.Collections.Generic;

namespace HoverGame.Core.Content;

public static class WeatherTimelineEval
{
    public static WeatherData At(WeatherData baseWeather, IReadOnlyList<WeatherKeyframe> timeline, float t)
    {
        if (timeline == null || timeline.Count == 0) return baseWeather;

        var current = baseWeather ?? new WeatherData();

        foreach (var kf in timeline)
        {
            float blend = MathF.Max(0f, kf.BlendSeconds);

            // Past the end of the blend the keyframe fully applies; for example, with AtSeconds
            // 10, BlendSeconds 5 and t 16.
            if (t >= kf.AtSeconds + blend)
            {
                current = kf.Weather;
                continue;
            }

            if (t >= kf.AtSeconds && blend > 0f)
            {
                // With t 12 in that example, u is (12 - 10) / 5 = 0.4.
                float u = (t - kf.AtSeconds) / blend;
                return Blend(current, kf.Weather, u);
            }

            break;
        }

        return current;
    }

    private static WeatherData Blend(WeatherData a, WeatherData b, float u)
    {
        u = Math.Clamp(u, 0f, 1f);

        // Fields not listed, such as Preset, GustPeriod and the waterspout settings, keep a's
        // values until the blend ends.
        return a with
        {
            Wind = a.Wind + (b.Wind - a.Wind) * u,
            GustStrength = Lerp(a.GustStrength, b.GustStrength, u),

            Overcast = Lerp(a.Overcast, b.Overcast, u),
            RainIntensity = Lerp(a.RainIntensity, b.RainIntensity, u),

            Superstorm = Lerp(a.Superstorm, b.Superstorm, u),

            LightningWindPulse = Lerp(a.LightningWindPulse, b.LightningWindPulse, u),
            LightningDamage    = Lerp(a.LightningDamage, b.LightningDamage, u),
            LightningRadius    = Lerp(a.LightningRadius, b.LightningRadius, u),

            FogDensity = (a.FogDensity < 0f || b.FogDensity < 0f)
                ? a.FogDensity // keep “unset” semantics sane
                : Lerp(a.FogDensity, b.FogDensity, u),
        };
    }

    private static float Lerp(float a, float b, float u) => a + (b - a) * u;
}
