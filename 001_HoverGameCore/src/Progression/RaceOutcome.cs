/*
 * Carries a finished race's result as one immutable value that the progression code reads. The six
 * positional fields come through the constructor, and every later property is init-only and
 * optional. A caller who skips those properties gets complexity 1, week, day and damage of zero,
 * and every flag false. As a readonly record struct it compares by value across all members and is
 * copied on assignment. A changed result is a new value made with a `with` expression, and
 * FieldDifficulty is imported from the AI namespace.
 */
using HoverGame.Core.AI;

namespace HoverGame.Core.Progression;

/// <summary>Immutable outcome snapshot from a completed GP run — what the progression layer
/// (standings, unlocks, rewards) acts on.</summary>
public readonly record struct RaceOutcome(
    string TrackId,
    int FinishPlace,
    int FieldSize,
    bool NewRecord,
    FieldDifficulty Difficulty,
    int Laps)
{
    /// <summary>Track + sim conditions complexity that rewards scale from.
    /// Defaults to 1.</summary>
    public float Complexity { get; init; } = 1f;

    // ---- Spec 2026-crew-death-tiers: end-of-race context the progression layer reads. All
    // additive with GP-safe defaults so every prior constructor call stays valid.

    /// <summary>The pilot's escort held through the whole run (a GP rule — from 2026-crew-race-
    /// calls).</summary>
    public bool Escorted { get; init; }

    /// <summary>Pilot-side heard-call summary: the race heard a nest call and left it alone.</summary>
    public bool HeardCreature { get; init; } = false;

    /// <summary>Pilot-side witnessed-encounter summary: the creature was seen during the
    /// run.</summary>
    public bool SawCreature { get; init; } = false;

    /// <summary>Spec 2026-crew-death-tiers: SurvivedRoost — a clean finish that heard a call,
    /// saw the creature and walked away. Distinct from <see cref="SawCreature"/> and
    /// <see cref="HeardCreature"/>.</summary>
    public bool SurvivedRoost { get; init; } = false;

    // ---- Spec 2026-bank-ritual (Invest): the week that owns this reward. Defaults to week 0.
    public int WeekId { get; init; } = 0;

    // ---- Spec 2026-fleet-claims-and-keeps: the day that owns this reward and the race's damage
    // fraction. Defaults of 0 keep every existing construction on its current grant.
    public int DayId   { get; init; } = 0;
    /// <summary>
    /// The value is stored exactly as given, since nothing here clamps or checks it. Readers must
    /// therefore handle negative values or values above one themselves.
    /// </summary>
    public float DamageFraction { get; init; } = 0f;

    /// <summary>Always-available free lap tier.</summary>
    public bool IsFreeTier { get; init; } = false;
}
