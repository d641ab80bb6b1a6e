/*
 * Holds fuel, integrity, collision and optional blast tuning as an immutable record, and derives
 * per-craft copies through WithCraft. Tank capacity and integrity take the craft's value when a
 * craft is given, or else the profile's, and then multiply by the mission mods. For example, a
 * craft capacity of 80 with a FuelCapacityMul of 1.5 gives 120. The three burn rates scale only by
 * the craft's BurnScale, which counts as 1 when there is no craft, and they ignore the mods.
 */
namespace HoverGame.Core.Content;

using System.Numerics;

// Survival data types.
public sealed record SurvivalData
{
    /// <summary>Starting and maximum tank charge.</summary>
    public float FuelCapacity { get; init; } = 100;
    /// <summary>Per-second fuel burn: idle component.</summary>
    public float IdleBurn { get; init; } = 0.5f;
    /// <summary>Per-second fuel burn: throttle-thruster component.</summary>
    public float ThrottleBurn { get; init; } = 4;
    /// <summary>Per-second fuel burn: boost-thruster component.</summary>
    public float BoostBurn { get; init; } = 6;

    /// <summary>Starting and maximum integrity.</summary>
    public float MaxIntegrity { get; init; } = 100;
    /// <summary>Integrity lost per unit of impact speed.</summary>
    public float CollisionDamage { get; init; } = 6;
    /// <summary>Wreck (out-of-game) presentation duration in seconds.</summary>
    public float WreckDuration { get; init; }

    // Opt-in explosion. Defaults are all inert: no blast
    // radius means no pulse.
    public float BlastRadius { get; init; }
    /// <summary>
    /// Defaults to 0 like BlastRadius, and WithCraft copies it, along with BlastDamage,
    /// CollisionDamage and WreckDuration, unchanged.
    /// </summary>
    public float BlastImpulse { get; init; }
    public float BlastDamage { get; init; }

    /// <summary>
    /// A copy with a craft's tank/integrity definition applied,
    /// scaled by the active mission mods around the craft's
    /// own authored base. Identity and a null craft reproduce the
    /// profile values exactly.
    /// </summary>
    public SurvivalData WithCraft(CraftSurvivalTuning? craft, SurvivalMods mods) => this with
    {
        FuelCapacity = (craft?.FuelCapacity ?? FuelCapacity) * mods.FuelCapacityMul,
        MaxIntegrity = (craft?.MaxIntegrity ?? MaxIntegrity) * mods.MaxIntegrityMul,
        IdleBurn = IdleBurn * (craft?.BurnScale ?? 1f),
        ThrottleBurn = ThrottleBurn * (craft?.BurnScale ?? 1f),
        BoostBurn = BoostBurn * (craft?.BurnScale ?? 1f),
    };
}
