namespace HoverGame.Core.Onboarding;

/// <summary>
/// The read-only snapshot a tutorial step is graded against: the ship's speed, the
/// cumulative gate count, and the tutorial flags set while stepping. Plain data with
/// no engine types.
/// </summary>
public readonly record struct TutorialObservation(float Speed, int GatesCleared, bool Boosted, bool Fired, bool UsedPerk, bool Finished);
