using System.Numerics;

namespace HoverGame.Core.Content;

/// <summary>
/// The Teratorn: a personal weather system destined to hate one particular
/// runner. It rides the global wind, bullies other aircraft within reach, and —
/// at its hardest tier — orbits the race, picks the rider it is after, and runs
/// it down. See <c>scripts/teratorn.md</c>.
///
/// Every knob lives here so a future scenario JSON at
/// <c>data/races/teratorn.json</c> can retarget the whole system without code
/// changes — the same pattern as <c>BattleChariotConfig</c>. Distances are
/// metres, angles degrees, times seconds.
/// </summary>
public sealed record TeratornConfig
{
    /// <summary>Difficulty tier. -1 right now; 0…5 later.
    /// Tier ≥ 0 attaches the clinger instead of the orbiter.</summary>
    public int Tier { get; init; } = -1;

    /// <summary>How many Teratorns to spawn. Default 1.</summary>
    public int MaxCount { get; init; } = 1;

    /// <summary>Seconds for the Sweep blast to cycle O → Ring → O.</summary>
    public float SweepPeriod { get; init; } = 2f;

    /// <summary>Seconds between Screech bursts.</summary>
    public float ScreechPeriod { get; init; } = 3f;

    /// <summary>Seconds between Swoop dives.</summary>
    public float SwoopPeriod { get; init; } = 6f;

    /// <summary>Whether the Talon Grab (the set-back) is active.</summary>
    public bool TalonGrab { get; init; }

    // ---- orbiter tuning (Tier ≥ 0) ----

    /// <summary>How the orbiter aims its Swoop — pinned for now, fully honoured at Tier 3.</summary>
    public TeratornTargetMode TargetMode { get; init; } = TeratornTargetMode.Waypoints;

    /// <summary>How far ahead (seconds) the Strike mode aims — `lead = 0.6 + 0.2·tier`.</summary>
    public float TargetLeadSeconds { get; init; } = 0.6f;

    /// <summary>Horizontal distance from the course centre to the loiter ring (m).</summary>
    public float OrbitRadius { get; init; } = 240f;

    /// <summary>Loiter altitude above the terrain (m).</summary>
    public float Altitude { get; init; } = 130f;

    /// <summary>Seconds for one loiter lap around the ring.</summary>
    public float OrbitPeriod { get; init; } = 70f;

    /// <summary>Sweep ring radius (m) at full charge.</summary>
    public float SweepRadius { get; init; } = 70f;

    /// <summary>Extra sideways buffet (m/s of lateral wind, scaled by proximity).</summary>
    public float SweepBuffet { get; init; } = 11f;

    /// <summary>Screech radius (m).</summary>
    public float ScreechRadius { get; init; } = 80f;

    /// <summary>Screech stun length at the centre, seconds (falls off with distance).</summary>
    public float ScreechStun { get; init; } = 1f;

    /// <summary>Swoop impact radius (m).</summary>
    public float SwoopRadius { get; init; } = 24f;

    /// <summary>Swoop damage — a wipe on impact (m/s of lethal impact speed).</summary>
    public float SwoopDamage { get; init; } = 60f;

    /// <summary>Swoop knock-sideways impulse (m/s, straight out from the Teratorn).</summary>
    public float SwoopImpulse { get; init; } = 16f;

    // ---- Talon Grab ----

    /// <summary>How long the Claw holds the rider before it lets go (s).</summary>
    public float GrabHoldSeconds { get; init; } = 4f;

    /// <summary>How far up the racing line the grab sets the rider back (m).</summary>
    public float GrabSetbackMeters { get; init; } = 70f;

    // ---- misc ----

    /// <summary>How gently the Teratorn steers as it nears the pick, 0 = none, 1 = full.</summary>
    public float SwoopApproachTaper { get; init; } = 1f;
}
