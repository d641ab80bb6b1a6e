/*
 * Holds one immutable weather setting whose init properties default to calm, clear weather, so a
 * keyframe need set only what changes. The timeline evaluator interpolates wind, gust strength,
 * overcast, rain, superstorm, lightning pulse, damage and radius, and fog. Every other field
 * switches at once when a blend completes.
 */
using System.Numerics;

namespace HoverGame.Core.Content;

public sealed record WeatherData
{
    public string Preset { get; init; } = "clear";

    // wind
    public Vector3 Wind { get; init; } = Vector3.Zero;
    public float GustStrength { get; init; } = 0f;
    public float GustPeriod { get; init; } = 0f;
    public float GustSpatialScale { get; init; } = 0f;

    // lightning
    public float LightningPeriod { get; init; } = 0f;
    public float LightningJitter { get; init; } = 0f;
    public float LightningWindPulse { get; init; } = 0f;
    public float LightningDamage { get; init; } = 0f;
    public float LightningRadius { get; init; } = 0f;

    // fog/rain
    public float FogDensity { get; init; } = -1f;
    public float RainIntensity { get; init; } = 0f;

    // clear spell + superstorm
    public float Overcast { get; init; } = 0f;
    public float ClearSpellStart { get; init; } = 0f;
    public float ClearSpellDuration { get; init; } = 0f;
    public float Superstorm { get; init; } = 0f;

    // waterspouts
    public int WaterspoutCount { get; init; } = 0;
    public Vector3 WaterspoutCenter { get; init; } = Vector3.Zero;
    public float WaterspoutRoam { get; init; } = 60f;
    public float WaterspoutRoamPeriod { get; init; } = 16f;
    public float WaterspoutRadius { get; init; } = 18f;
    public float WaterspoutPull { get; init; } = 14f;
    public float WaterspoutSwirl { get; init; } = 12f;
    public float WaterspoutLift { get; init; } = 5f;
    public float WaterspoutDamage { get; init; } = 7f;
}
