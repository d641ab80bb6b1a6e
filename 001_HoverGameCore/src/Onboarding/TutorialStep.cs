namespace HoverGame.Core.Onboarding;

/// <summary>
/// One coaching beat: <see cref="Goal"/> names the very next thing the pilot should
/// do, <see cref="Prompt"/> says it plainly, <see cref="Cleared"/> is the
/// short celebration shown once that beat is met.
/// </summary>
public sealed record TutorialStep(TutorialGoal Goal, string Prompt, string Cleared);
