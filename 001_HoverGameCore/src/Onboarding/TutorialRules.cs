using System.Collections.Generic;

namespace HoverGame.Core.Onboarding;

/// <summary>Pure rules for the first-run tutorial: the ordered
/// scripted steps and the per-goal clear predicate.</summary>
public static class TutorialRules
{
    /// <summary>"Drive for a few seconds" threshold (m/s).</summary>
    public const float DriveSpeed = 6f;

    public static bool IsCleared(TutorialGoal goal, in TutorialObservation obs, int gatesAtStart)
        => goal switch
        {
            TutorialGoal.Drive => obs.Speed >= DriveSpeed,
            TutorialGoal.ReachGate => obs.GatesCleared > gatesAtStart,
            TutorialGoal.Boost => obs.Boosted,
            TutorialGoal.Fire => obs.Fired,
            TutorialGoal.UsePerk => obs.UsedPerk,
            TutorialGoal.Finish => obs.Finished,
            _ => false,
        };

    /// <summary>The scripted sequence: drive → gate → boost → (cannon) → (perk) →
    /// finish. Weapon/perk checkpoints appear only with the kit.</summary>
    public static IReadOnlyList<TutorialStep> Script(bool hasWeapon, bool hasPerk)
    {
        var steps = new List<TutorialStep>
        {
            new(TutorialGoal.Drive, "Hold the throttle to get moving.", "Nice — you're driving."),
            new(TutorialGoal.ReachGate, "Steer through the glowing gate ahead.", "Gate cleared!"),
            new(TutorialGoal.Boost, "Tap BOOST on a straight for a burst of speed.", "Feel that kick!"),
        };
        if (hasWeapon) steps.Add(new(TutorialGoal.Fire, "FIRE at a rival ahead to shove it off line.", "Direct hit!"));
        if (hasPerk) steps.Add(new(TutorialGoal.UsePerk, "Trigger your PERK when you need an edge.", "Perk away!"));
        steps.Add(new(TutorialGoal.Finish, "Now race it home — cross the finish line.", "Tutorial complete — you've got this!"));
        return steps;
    }
}
