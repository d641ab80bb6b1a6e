/*
 * Immutable records holding tuning numbers for shields, hazards, projectiles and perks; they
 * compute nothing, and callers set only the values that differ from the defaults.
 */
using HoverGame.Core.Racing;

namespace HoverGame.Core.Content;

/// <summary>
/// As records, two effects with the same values compare equal.
/// </summary>
public sealed record ShieldEffect(float DamageScale, float Capacity = 0f, float Recharge = 0f);
public sealed record DistractionEffect(float Radius, float Lifetime, float SlowFactor, float Cooldown, float SpawnOffset, int Ammo = -1, HazardKind Kind = HazardKind.Smoke);
public sealed record ProjectileEffect(float Speed, float Radius, float Lifetime, float Impulse, float Cooldown, float Damage, float TurnRate = 0f, float BlastRadius = 0f, int Ammo = -1);
public sealed record PerkEffect(float Magnitude, float Cooldown, int Ammo = -1, PerkKind Kind = PerkKind.Repair);
