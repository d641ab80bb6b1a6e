/*
 * Tracks the rider's progress through an ordered script of tutorial steps. Begin records a
 * baseline gate count and clears the latched inputs. Tick runs every frame: it latches boost, fire
 * and perk presses, builds an observation and asks TutorialRules whether the current step's goal
 * is met. When a step clears, Tick advances to the next one and re-baselines, and after the last
 * step it sets Done.
 */
using HoverGame.Core.Onboarding;
using HoverGame.Core.Simulation;
namespace HoverGame.Game;

/// <summary>
/// Authored tutorial: walks the rider through the
/// fundamentals in order on the first Novice track — steer → boost → brake → gate →
/// weapon → perk → survive. The track IS the level (no chamber, no tutor NPCs). Each step
/// waits for its ONE goal (<see cref="TutorialRules"/>), highlights its UI element
/// (<see cref="TutorialStep.Highlight"/>), and the last one completes the tutorial
/// (<see cref="Done"/>) so the ProfileState "difficulty-0 A-track" unlock rule
/// fires.
/// </summary>
public sealed class TutorialDirector
{
    private readonly System.Collections.Generic.IReadOnlyList<TutorialStep> _script;
    /// <summary>
    /// Index of the current step in _script; only Tick advances it.
    /// </summary>
    private int _stepIndex;
    private int _gatesAtStart;
    /// <summary>
    /// Sticky flags: a press in any frame since the last Begin counts, even if the button is no
    /// longer held.
    /// </summary>
    private bool _boosted, _fired, _usedPerk;

    public TutorialDirector(System.Collections.Generic.IReadOnlyList<TutorialStep> script) => _script = script;

    /// <summary>The step currently highlighted, or null once every step is done.</summary>
    public TutorialStep Current => Done ? null : _script[_stepIndex];
    public bool Done { get; private set; }

    /// <summary>Snapshot the baseline (gate count, fresh sticky flags) when a run starts —
    /// every goal is judged from THIS session's play.</summary>
    public void Begin(int gatesCleared)
    {
        _gatesAtStart = gatesCleared; _boosted = _fired = _usedPerk = false;
    }

    /// <summary>Call every frame. Returns a step the moment it clears (so the rider gets a
    /// brief "✓" moment), otherwise null.</summary>
    public TutorialStep Tick(int gatesCleared, float speed, in InputIntent intent, bool finished)
    {
        if (Done) return null;
        if (intent.Boost) _boosted = true;            // BOOST/FIRE/TRIGGER share LB on the pad
        if (intent.FireWeapon) _fired = true;
        if (intent.UsePerk) _usedPerk = true;
        var obs = new TutorialObservation(speed, gatesCleared, _boosted, _fired, _usedPerk, finished);
        // Gate goals are judged against _gatesAtStart, so only gates cleared since the last
        // baseline count.
        if (!TutorialRules.IsCleared(_script[_stepIndex].Goal, obs, _gatesAtStart)) return null;

        var cleared = _script[_stepIndex];
        _stepIndex++;
        // The last step sets Done without re-baselining and is returned once; every later Tick
        // returns null early.
        if (_stepIndex >= _script.Count) { Done = true; return cleared; }
        // For example, a step that clears at 3 gates moves the baseline to 3 and resets the flags,
        // so an earlier boost cannot also clear the next step.
        Begin(gatesCleared);                          // next step judges fresh progress
        return cleared;
    }
}
