using HoverGame.Core.AI;
using HoverGame.Core.Content;
using HoverGame.Core.Simulation;

namespace HoverGame.Core.Racing;

/// <summary>
/// One craft in a race: its physics state, its driver, and its checkpoint progress.
/// For a human entrant the <see cref="Driver"/> is updated externally by the game
/// with this frame's intent before each fixed step.
/// </summary>
public sealed class RaceEntrant
{
    public RaceEntrant(int id, string name, IDriver driver, CraftTuning tuning,
                       CraftState start, RaceState progress, bool isPlayer,
                       CraftLoadout? loadout = null, bool isWard = false)
    {
        Id = id; Name = name; Driver = driver; Tuning = tuning;
        State = start; Progress = progress; IsPlayer = isPlayer;
        Loadout = loadout ?? CraftLoadout.None;
        IsWard = isWard;
    }

    public int Id { get; }
    public string Name { get; }
    public IDriver Driver { get; }
    public CraftTuning Tuning { get; }
    public CraftLoadout Loadout { get; internal set; }
    public bool IsPlayer { get; }
    /// <summary>A protection-assignment VIP: fixed loadout, staging respawn point.</summary>
    public bool IsWard { get; }
    public RaceState Progress { get; }
    public int Respawns { get; internal set; }

    /// <summary>
    /// The craft's intent this tick — for ghost playback. Set by
    /// RaceRunner.Step; reset to neutral on respawn.
    /// </summary>
    public InputIntent LastIntent { get; internal set; } = InputIntent.Neutral;

    /// <summary>This frame's physics state.</summary>
    public CraftState State;
    /// <summary>Survival rules resolved against this craft's tuning — null in a freeplay race.</summary>
    public SurvivalData? EffectiveSurvival { get; private set; }
    /// <summary>Consecutive time at your-fault standstill (resets on motion and on respawn).</summary>
    internal float StuckSeconds;

    /// <summary>This craft's damage multiplier (tuning scale × loadout scale × shield scale). 1 until resolved.</summary>
    public float DamageScale { get; private set; } = 1f;
    /// <summary>Shield capacity — the shield module's pool, 0 without one.</summary>
    public float ShieldCapacity { get; private set; }
    public float ShieldRecharge { get; private set; }

    internal void ResolveSurvival(SurvivalData? trackSurvival)
    {
        EffectiveSurvival = trackSurvival?.WithCraft(Tuning.Survival, Loadout.Survival);
        DamageScale = (Tuning.Survival?.DamageScale ?? 1f) * Loadout.Survival.DamageScaleMul
                      * (Loadout.Shield?.DamageScale ?? 1f);
        ShieldCapacity = Loadout.Shield?.Capacity ?? 0f;
        ShieldRecharge = Loadout.Shield?.Recharge ?? 0f;
    }
}
