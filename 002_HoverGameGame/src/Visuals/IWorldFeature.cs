using HoverGame.Core.Content;
namespace HoverGame.Game.Visuals;

/// <summary>
/// Builds optional visuals from an authored track. AppliesTo lets a feature
/// opt out of tracks that don't need it.
/// </summary>
public interface IWorldFeature
{
    /// <summary>
    /// Whether this feature should build for the given track.
    /// </summary>
    bool AppliesTo(TrackData track);

    /// <summary>
    /// Build into the world using the construction context.
    /// </summary>
    void Build(in WorldBuildContext ctx);
}
