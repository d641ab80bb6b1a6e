using System;
using System.Collections.Generic;
using System.Numerics;
using HoverGame.Core.Content;

namespace HoverGame.Core.Racing;

/// <summary>A per-race off / default / on choice.</summary>
public enum RaceToggle { Default, Off, On }

/// <summary>
/// Pure race-configuration overrides — split out of <c>RaceData</c> so the
/// numeric record stays a constructor. Derived presets (night / dusk, storm, the
/// drive-dry fuel burns) live here once rather than being restated per track file.
/// </summary>
public static class RaceConfig
{
    /// <summary>
    /// Rebuild <paramref name="track"/> with the overrides folded in.
    /// </summary>
    public static TrackData ApplyTo(TrackData track, int laps, WeatherChoice weather,
        RaceToggle fuel, RaceToggle damage)
    {
        var t = track;
        if (!track.Loop)
        { if (t.Laps != 1) t = t with { Laps = 1 }; }
        else if (laps > 0 && laps != track.Laps) t = t with { Laps = laps };
        if (weather != WeatherChoice.Default) t = t with { Weather = WeatherFor(weather) };

        var surv = EffectiveSurvival(track.Survival, fuel, damage);
        if (!ReferenceEquals(surv, track.Survival)) t = t with { Survival = surv };
        // Runner-forced burn-dry fuel with no authored fuel zones: synthesise
        // an evenly spaced pad row along the shared racing line.
        if (fuel == RaceToggle.On && surv is { ThrottleBurn: > 0f }
            && t.FuelZones.Count == 0 && t.Waypoints.Count > 0)
            t = t with { FuelZones = SynthesiseFuelZones(t.Waypoints, SynthFuelSpacing, t.Loop) };
        return t;
    }

    /// <summary>
    /// Fold the per-race fuel / damage toggles into the track's survival rules.
    /// Both toggles at default keep the track's rules; both resolving off gives null.
    /// </summary>
    public static SurvivalData? EffectiveSurvival(SurvivalData? track, RaceToggle fuel, RaceToggle damage)
    {
        if (fuel == RaceToggle.Default && damage == RaceToggle.Default) return track;

        var defaults = new SurvivalData();
        bool trackFuel = track is not null && track.ThrottleBurn > 0f;
        bool trackDamage = track is not null && track.CollisionDamage > 0f;
        bool fuelOn = fuel switch
        {
            RaceToggle.On => true,
            RaceToggle.Off => false,
            _ => trackFuel,
        };
        bool damageOn = damage switch
        {
            RaceToggle.On => true,
            RaceToggle.Off => false,
            _ => trackDamage,
        };
        if (!fuelOn && !damageOn) return null;

        var s = track ?? defaults;
        return s with
        {
            IdleBurn = fuelOn ? (s.IdleBurn > 0f ? s.IdleBurn : defaults.IdleBurn) : 0f,
            ThrottleBurn = fuelOn ? (s.ThrottleBurn > 0f ? s.ThrottleBurn : defaults.ThrottleBurn) : 0f,
            BoostBurn = fuelOn ? (s.BoostBurn > 0f ? s.BoostBurn : defaults.BoostBurn) : 0f,
            CollisionDamage = damageOn ? (s.CollisionDamage > 0f ? s.CollisionDamage : defaults.CollisionDamage) : 0f,
        };
    }

    // Synthetic fuel pads (drive-dry). Placement is deterministic from the
    // shared racing line at a fixed arc-length spacing — geometry only, no
    // enumeration order or gameplay RNG, so two peers building the same race from
    // the same line produce bit-identical zones.
    public const float SynthFuelSpacing = 120f;
    const float SynthFuelRadius = 12f;
    const float SynthFuelStrength = 40f;

    internal static TrackFeature FuelPad(Vector3 p)
        => new() { Position = new Vector3(p.X, 0f, p.Z), Radius = SynthFuelRadius, Strength = SynthFuelStrength };

    public static IReadOnlyList<TrackFeature> SynthesiseFuelZones(
        IReadOnlyList<Vector3> waypoints, float spacing = SynthFuelSpacing, bool loop = true)
    {
        var pads = new List<TrackFeature>();
        int n = waypoints.Count;
        if (n == 0) return pads;

        pads.Add(FuelPad(waypoints[0]));                      // pad at the start
        float walked = 0f;                                    // arc since the last pad
        int segments = loop ? n : n - 1;
        for (int i = 0; i < segments; i++)
        {
            Vector3 a = waypoints[i], b = waypoints[(i + 1) % n];
            Vector3 d = b - a; d.Y = 0f;                      // plan-view arc only
            float len = d.Length();
            float placed = 0f;                                // distance into this segment
            while (walked + (len - placed) >= spacing)        // pad lands within it
            {
                placed += spacing - walked;
                walked = 0f;
                pads.Add(FuelPad(Vector3.Lerp(a, b, len > 1e-3f ? placed / len : 0f)));
            }
            walked += len - placed;                           // carry the remainder
        }
        return pads;
    }

    public static WeatherData WeatherFor(WeatherChoice c) => c switch
    {
        WeatherChoice.Clear      => new WeatherData { Preset = "clear", Overcast = 0f, FogDensity = 0.004f },
        WeatherChoice.Overcast   => new WeatherData { Preset = "overcast", Overcast = 0.7f, FogDensity = 0.012f, RainIntensity = 0.25f },
        WeatherChoice.Fog        => new WeatherData { Preset = "fog", Overcast = 0.45f, FogDensity = 0.045f },
        WeatherChoice.Storm      => new WeatherData { Preset = "storm", Overcast = 0.9f, FogDensity = 0.02f,
                                                      RainIntensity = 0.8f,
                                                      GustStrength = 6f, GustPeriod = 5f, GustSpatialScale = 0.4f,
                                                      LightningPeriod = 7f, LightningWindPulse = 4f },
        WeatherChoice.Superstorm => new WeatherData { Preset = "storm", Superstorm = 1f,
                                                      Overcast = 1f, FogDensity = 0.016f, RainIntensity = 1f,
                                                      GustStrength = 10f, GustPeriod = 4f, GustSpatialScale = 0.5f,
                                                      LightningPeriod = 4f, LightningWindPulse = 6f,
                                                      WaterspoutCount = 2, WaterspoutRoam = 90f, WaterspoutRadius = 20f,
                                                      WaterspoutPull = 15f, WaterspoutSwirl = 13f, WaterspoutLift = 6f,
                                                      WaterspoutDamage = 8f },
        _ => null,
    };

    static readonly WeatherChoice[] RandomWeatherPresets =
    {
        WeatherChoice.Clear, WeatherChoice.Overcast, WeatherChoice.Storm, WeatherChoice.Fog,
    };

    static readonly TimeOfDay[] RandomTimePresets =
    {
        TimeOfDay.Dawn, TimeOfDay.Noon, TimeOfDay.Dusk, TimeOfDay.Night,
    };

    /// <summary>A default time-of-day choice falls back to the track's own.</summary>
    public static TimeOfDay ResolveTimeOfDay(TimeOfDay chosen, TimeOfDay trackDefault)
        => chosen != TimeOfDay.Default ? chosen : trackDefault;

    /// <summary>
    /// Deterministically resolve the base-holo Random weather/ToD choices into
    /// concrete per-race presets from a race seed. Explicit choices pass through.
    /// </summary>
    public static WeatherChoice ResolveWeatherChoice(WeatherChoice chosen, uint seed)
    {
        if (chosen != WeatherChoice.Random) return chosen;
        var picked = RandomWeatherPresets[(int)(seed % (uint)RandomWeatherPresets.Length)];
        // Rare Superstorm: a storm roll flips a seeded 1-in-6 draw.
        if (picked == WeatherChoice.Storm && (seed / 7u) % 6u == 0u) return WeatherChoice.Superstorm;
        return picked;
    }

    public static TimeOfDay ResolveRandomTimeOfDay(TimeOfDay chosen, uint seed)
    {
        if (chosen != TimeOfDay.Random) return chosen;
        return RandomTimePresets[(int)(seed % (uint)RandomTimePresets.Length)];
    }

    /// <summary>
    /// Random weather can arrange its own weather change. When the original
    /// holo choice was Random and the seeded roll lands (~1 in 3), a Clear race
    /// opens overcast and clears at T+25–45s; a Storm or Superstorm race opens one
    /// notch calmer and builds to its resolved weather. This is authored as an
    /// optional per-race arrival (the same schema tracks use), so non-Random
    /// choices keep fully authored weather behavior.
    /// </summary>
    public static TrackData MaybeDramaticArrival(TrackData track, WeatherChoice originalChoice,
        WeatherChoice resolved, uint seed)
    {
        if (originalChoice != WeatherChoice.Random) return track;
        if ((seed / 13u) % 3u != 0u) return track; // no arrival this race

        float at = 25f + (float)(seed / 39u % 21u);
        var (start, next) = resolved switch
        {
            WeatherChoice.Storm      => (WeatherFor(WeatherChoice.Overcast), WeatherFor(WeatherChoice.Storm)),
            WeatherChoice.Superstorm => (WeatherFor(WeatherChoice.Storm), WeatherFor(WeatherChoice.Superstorm)),
            WeatherChoice.Clear      => (WeatherFor(WeatherChoice.Overcast), WeatherFor(WeatherChoice.Clear)),
            _ => ((WeatherData?)null, (WeatherData?)null),
        };
        if (start is null || next is null) return track;

        return track with
        {
            Weather = start,
            WeatherTimeline = new[]
            {
                new WeatherKeyframe { AtSeconds = at, BlendSeconds = 18f, Weather = next },
            },
        };
    }
}
