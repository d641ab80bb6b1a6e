namespace HoverGame.Core.Progression;

/// <summary>One uncommitted-practice tick's contribution to the pick's research track:
/// the elapsed time,
/// the distance travelled and the number of races.</summary>
public readonly record struct ResearchTick(double Seconds, double Metres, int Races);
