/*
 * One timed weather change: Weather starts at AtSeconds and blends in over BlendSeconds, which
 * defaults to 15.
 */
namespace HoverGame.Core.Content;

public sealed record WeatherKeyframe
{
    public float AtSeconds { get; init; }
    public float BlendSeconds { get; init; } = 15f;

    public WeatherData Weather { get; init; } = new();
}
