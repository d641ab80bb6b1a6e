using System;
using System.Numerics;
using HoverGame.Core.Content;

namespace HoverGame.Core.Simulation
{
    /// <summary>
    /// Queries against the track's weather and water. Every field value is a closed-form
    /// function of its arguments — callers sample, they never accumulate.
    /// </summary>
    public static class WorldFields
    {
        private const float TwoPi = MathF.PI * 2f;
        private const float FlashDecaySeconds = 0.5f;
        private const float PulseDecaySeconds = 0.35f;

        /// <summary>Effective wind: steady base <see cref="WeatherData.Wind"/> plus the gust term.</summary>
        public static Vector3 Wind(WeatherData weather, Vector3 position, long tick, float dt)
        {
            Vector3 baseWind = weather.Wind;

            float t = tick * dt;
            Vector3 forward = weather.Wind.LengthSquared() > 1e-6f ? Vector3.Normalize(weather.Wind) : Vector3.UnitX;
            Vector3 lateral = new Vector3(forward.Z, 0f, -forward.X);

            Vector3 gust = Vector3.Zero;
            if (weather.GustStrength > 0f && weather.GustPeriod > 0f)
            {
                float angle = TwoPi * t / weather.GustPeriod;
                float longitudinal = MathF.Sin(angle);
                float latitudinal = 0.4f * MathF.Abs(longitudinal) * MathF.Sin(angle * 0.7f + 1.3f);
                float spatial = 1f + weather.GustSpatialScale * MathF.Sin(position.X * 0.05f + position.Z * 0.03f);
                gust = (forward * longitudinal + lateral * latitudinal) * (weather.GustStrength * spatial);
            }

            Vector3 impulse = Vector3.Zero;
            if (weather.LightningPeriod > 0f && weather.LightningWindPulse > 0f)
            {
                var (_, _, strikeAge) = StrikeTiming(weather, tick, dt);
                float decay = MathF.Exp(-strikeAge / PulseDecaySeconds);
                // The strike's pulse pushes along the forward axis, not along the gust.
                impulse = forward * (weather.LightningWindPulse * decay);
            }

            return baseWind + gust + impulse;
        }

        public static Vector3 Current(WaterData water, Vector3 position, long tick, float dt)
        {
            if (water.Current.LengthSquared() <= 1e-12f) return Vector3.Zero;
            if (water.CurrentPeriod <= 0f) return water.Current;

            float t = tick * dt;
            float scale = 0.75f + 0.25f * MathF.Sin(TwoPi * t / water.CurrentPeriod);
            return water.Current * scale;
        }

        public static float Choppiness(WaterData water, Vector3 position, long tick, float dt) => MathF.Abs(SeaSurface(water, position, tick, dt));

        /// <summary>
        /// The visual wave surface: three crossed sine trains aligned with the current,
        /// normalized so its peak swing is about ±<see cref="WaterData.WaveAmplitude"/>.
        /// </summary>
        public static float SeaSurface(WaterData water, Vector3 position, long tick, float dt)
        {
            if (water.WaveAmplitude <= 0f || water.WaveSpeed <= 0f) return 0f;
            float t = tick * dt * water.WaveSpeed;
            float s = water.WaveScale;
            var drift = new Vector2(water.Current.X, water.Current.Z);
            Vector2 dir = drift.LengthSquared() > 1e-8f ? Vector2.Normalize(drift) : new Vector2(0.70710677f, 0.70710677f);
            Vector2 left = new(-dir.Y, dir.X);
            Vector2 w1 = dir;
            Vector2 w2 = Vector2.Normalize(dir + left * 0.45f);
            Vector2 w3 = Vector2.Normalize(dir - left * 0.75f);
            Vector2 p = new(position.X, position.Z);
            float pattern = 1.00f * MathF.Sin(Vector2.Dot(p, w1) * s * 0.65f + t * 1.25f)
                          + 0.55f * MathF.Sin(Vector2.Dot(p, w2) * s * 1.60f + t * 1.00f)
                          + 0.32f * MathF.Sin(Vector2.Dot(p, w3) * s * 2.50f + t * 0.80f);
            return pattern * (water.WaveAmplitude / 1.87f);
        }

        /// <summary>Water level at <paramref name="tick"/>: the still <see cref="WaterData.Level"/>
        /// plus a sinusoidal tide swing of <see cref="WaterData.TideAmplitude"/>.</summary>
        public static float Tide(WaterData water, long tick, float dt)
        {
            if (water.TideAmplitude <= 0f || water.TidePeriod <= 0f) return water.Level;
            float t = tick * dt;
            return water.Level + water.TideAmplitude * MathF.Sin(TwoPi * t / water.TidePeriod);
        }
        /// <summary>Horizontal wind direction, the effective wind's share of its maximum extent,
        /// and the share of the gust-plus-pulse headroom above the base wind.</summary>
        public static (Vector2 Direction, float Gust, float Flash) WindIndicator(
            WeatherData weather,
            Vector3 position,
            long tick,
            float dt)
        {
            Vector3 effective = Wind(weather, position, tick, dt);
            var horizontal = new Vector2(effective.X, effective.Z);

            float effMag = horizontal.Length();
            Vector2 direction = effMag > 1e-4f ? horizontal / effMag : Vector2.Zero;

            var baseH = new Vector2(weather.Wind.X, weather.Wind.Z);
            var baseMag = baseH.Length();
            float maxExtent = baseMag + weather.GustStrength + weather.LightningWindPulse;

            float gust = maxExtent > 1e-4f ? Math.Clamp(effMag / maxExtent, 0f, 1f) : 0f;

            // How much of the headroom above the base wind is in use (peaks at 1)
            float gustAboveBase = maxExtent - baseMag;
            float flash = gustAboveBase > 1e-4f ? Math.Clamp((effMag - baseMag) / gustAboveBase, 0f, 1f) : 0f;

            return (direction, gust, flash);
        }

        /// <summary>
        /// Is the storm's strike window live at <paramref name="tick"/>? The crossing test
        /// also accepts a strike boundary crossed between frames, not just one landing on.
        /// </summary>
        /// <returns>
        /// <c>Strike</c> is true while a strike window contains this tick; <c>Flash</c> is 1
        /// on the strike, falling linearly to 0 within <see cref="FlashDecaySeconds"/>.
        /// </returns>
        public static (bool Strike, float Flash) Lightning(WeatherData weather, long tick, float dt)
        {
            if (weather.LightningPeriod <= 0f) return (false, 0f);

            var (strike, _, strikeAge) = StrikeTiming(weather, tick, dt);
            float flash = MathF.Max(0f, 1f - strikeAge / FlashDecaySeconds);
            return (strike, flash);
        }

        /// <summary>
        /// Normalized cloud-deck coordinates for the most recent strike at <paramref name="tick"/>.
        /// Independent of the time-decay <c>flash</c>.
        /// </summary>
        /// <remarks>
        /// Invariant: within a single strike the components are stable and land in [0,1);
        /// they come from two distinct hash channels.
        /// </remarks>
        public static (bool Strike, Vector2 Point01) StrikePoint01(WeatherData weather, long tick, float dt)
        {
            if (weather.LightningPeriod <= 0f) return (false, new Vector2(0.5f, 0.5f));

            var (strike, ordinal, _) = StrikeTiming(weather, tick, dt);

            return (strike, Hash01(ordinal));
        }

        /// <summary>
        /// The storm envelope at <paramref name="tick"/>. Outside the storm window
        /// (<see cref="WeatherData.ClearSpellStart"/> for <see cref="WeatherData.ClearSpellDuration"/>)
        /// the result is the neutral plateau (1, 0). Inside it the demand dips along a cosine bell
        /// and, past 40% of the window, a thinning pulse rises and falls.
        /// </summary>
        /// <returns>
        /// <c>DemandScale</c> in [0.12, 1]; <c>Thin</c> in [0, 1].
        /// </returns>
        public static (float DemandScale, float Thin) StormPhase(WeatherData weather, long tick, float dt)
        {
            float stormDuration = weather.ClearSpellDuration;
            if (stormDuration <= 0f)
            {
                return (1f, 0f);                                // no storm cycle: neutral plateau
            }

            float t = tick * dt;
            float stormStart = weather.ClearSpellStart;
            if (t <= stormStart || t >= stormStart + stormDuration)
            {
                return (1f, 0f);                                // clear spell: neutral plateau
            }

            float phase = (t - stormStart) / stormDuration;
            float storm = 0.5f - 0.5f * MathF.Cos(TwoPi * phase);
            float demandScale = 1f - 0.88f * storm;
            float thin = 0f;
            if (phase > 0.4f)
            {
                float gust = (phase - 0.4f) / 0.6f;
                thin = MathF.Sin(gust * MathF.PI);
            }
            return (demandScale, MathF.Max(0f, thin));
        }

        /// <summary>
        /// Strike timing at <paramref name="tick"/> over the strike schedule
        /// (k·period + jitter(k)·period): active when the latest strike time lands in
        /// (<c>prevTime</c>, <c>time</c>] — the inclusive upper edge is what makes a strike
        /// landing exactly on a frame still register.
        /// </summary>
        private static (bool Strike, long Ordinal, float StrikeAgeSeconds) StrikeTiming(
            WeatherData weather, long tick, float dt)
        {
            float period = weather.LightningPeriod;
            // This frame spans (prevTime, time], keeping the upper edge so a
            // strike landing exactly on a frame still fires on that frame.
            float time = tick * dt;
            float prevTime = (tick - 1L) * dt;
            long floor = (long)MathF.Floor(time / period);
            float strikeSeconds = StrikeSeconds(floor, weather, period);
            long ordinal = strikeSeconds <= time ? floor : floor - 1L;
            float ordinalSeconds = ordinal == floor ? strikeSeconds : StrikeSeconds(ordinal, weather, period);
            bool strike = ordinalSeconds > prevTime && ordinalSeconds <= time;
            return (strike, ordinal, time - ordinalSeconds);
        }

        /// <summary>Per-ordinal strike jitter in [0,1).</summary>
        private static float StrikeOffset01(long ordinal) => Hash01(ordinal * 2654435761L + 40503L).Y;

        /// <summary>
        /// Two [0,1) channels after a 64-bit avalanche finalizer, the second remixed with
        /// an extra odd multiplier. High 24 bits per channel.
        /// </summary>
        private static Vector2 Hash01(long n)
        {
            ulong x = unchecked((ulong)n * 0x9E3779B97F4A7C15UL + 0x9E3779B97F4A7C15UL);
            x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
            x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
            x ^= x >> 31;
            ulong y = x * 0xD6E8FEB86659FD93UL;
            y ^= y >> 32;
            return new Vector2((float)(x >> 40) * (1f / 16777216f), (float)(y >> 40) * (1f / 16777216f));
        }

        private static float StrikeSeconds(long k, WeatherData weather, float period) =>
            (k + weather.LightningJitter * StrikeOffset01(k)) * period;
    }
}
