using System;
using HoverGame.Core.Content;

namespace HoverGame.Core.Progression;

/// <summary>
/// The manufacturer incompatibility penalty. A node stamped for a different
/// manufacturer than the pilot's craft still fits and still works, but runs at
/// reduced effect until it is tuned. An empty manufacturer on the node means
/// the node applies to anything at full effect.
/// </summary>
public static class CompatibilityRules
{
    /// <summary>Half the node.</summary>
    public const float CrossBrandFactor = 0.5f;

    /// <summary>
    /// The factor for `node` on the pilot's craft `craft`. Unstamped nodes,
    /// tuned nodes and nodes matching the craft's manufacturer run at full
    /// effect; anything else is damped by CrossBrandFactor.
    /// </summary>
    public static float Factor(UpgradeNode node, CraftTuning craft, bool tuned)
    {
        if (string.IsNullOrEmpty(node.Manufacturer)) return 1f;
        if (tuned) return 1f;
        return string.Equals(node.Manufacturer, craft.Manufacturer, StringComparison.Ordinal)
            ? 1f : CrossBrandFactor;
    }

    /// <summary>
    /// Scales every multiplier that has a natural identity (1.0 = none) in
    /// `effect[f] = 1 + (effect[f]-1) x factor`, and every additive term toward
    /// zero. Additive terms have no identity, so scaling them is not symmetric
    /// with the multipliers'; it's conservative (a damped effect is less
    /// effect), but a future additive field whose *negative* is meaningful
    /// would read the wrong sign and warrant its own handling.
    /// </summary>
    public static AbilityEffect Scale(AbilityEffect e, float c)
    {
        if (c >= 1f) return e;
        c = Math.Clamp(c, 0f, 1f);
        float Mul(float v) => 1f + (v - 1f) * c;
        float Add(float v) => v * c;
        return e with
        {
            ThrustMul = Mul(e.ThrustMul),
            MaxSpeedMul = Mul(e.MaxSpeedMul),
            SteerMul = Mul(e.SteerMul),
            BoostMul = Mul(e.BoostMul),
            Range = Add(e.Range),
            ConeDegrees = Add(e.ConeDegrees),
            Impulse = Add(e.Impulse),
            Damage = Add(e.Damage),
            Radius = Add(e.Radius),
            Lifetime = Add(e.Lifetime),
            SlowFactor = Add(e.SlowFactor),
            ProjTurnRate = Add(e.ProjTurnRate),
            ProjBlastRadius = Add(e.ProjBlastRadius),
            DamageScale = Mul(e.DamageScale),
            FuelCapacityMul = Mul(e.FuelCapacityMul),
            MaxIntegrityMul = Mul(e.MaxIntegrityMul),
        };
    }
}
