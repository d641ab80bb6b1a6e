using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Numerics;
using System.Runtime.CompilerServices;
using HoverGame.Core.Content;
using HoverGame.Core.Ports;
using HoverGame.Core.Racing;
using HoverGame.Core.Simulation;

namespace HoverGame.Core.Racing;

/// <summary>Stateless ability, hazard-zone and status rules.</summary>
public static class CraftAbilities
{
    /// <summary>EMP effect: steer and thrust dampen plus a speed bleed per second.</summary>
    public const float EmpSteerDampen = 0.45f;
    public const float EmpThrustDampen = 0.6f;
    public const float EmpSpeedBleed = 0.5f;
    public const float SlickSteerDampen = 0.4f;
    /// <summary>Grab-craft effect: hard steer floor + CUT thrust while clamped, plus an upward lift.</summary>
    public const float GrabSteerDampen = 0.1f;
    public const float GrabThrustDampen = 0f;
    public const float GrabLiftAccel = 35f;
    private const float VortexOutwardFactor = 0.35f;   // Outward push (the Strength x 0.35 corner).
    public const float VortexLiftFactor = 0.5f;

    /// Per-step cooldown decay.
    public static void TickCooldowns(ref CraftState s, float dt)
    {
        s.WeaponCooldown = MathF.Max(0, s.WeaponCooldown - dt);
        s.WeaponCooldown2 = MathF.Max(0, s.WeaponCooldown2 - dt);
        s.DistractionCooldown = MathF.Max(0, s.DistractionCooldown - dt);
        s.PerkCooldown = MathF.Max(0, s.PerkCooldown - dt);
    }

    public static bool TryBeginWeapon(CraftLoadout loadout, ref CraftState s, in InputIntent intent) =>
        TryFireHitscan(loadout.Weapon, s.Disabled, ref s.WeaponCooldown, ref s.WeaponAmmo, in intent);

    /// <summary>The second hitscan weapon slot: its own cooldown and ammo, the same fire gate.</summary>
    public static bool TryBeginWeapon2(CraftLoadout loadout, ref CraftState s, in InputIntent intent) =>
        TryFireHitscan(loadout.Weapon2, s.Disabled, ref s.WeaponCooldown2, ref s.WeaponAmmo2, in intent);

    /// <summary>Shared hitscan per-slot gate (fire pressed / weapon present / cooldown ready / powered / ammo).
    /// Cooldown re-arms; positive ammo is spent, negative ammo never runs out.</summary>
    private static bool TryFireHitscan(WeaponEffect? weapon, bool disabled, ref float cooldown, ref int ammo,
        in InputIntent intent)
    {
        if (intent.FireWeapon == false || weapon == null || cooldown > 0f || disabled || ammo == 0) return false;
        cooldown = weapon.Cooldown;
        if (ammo > 0) ammo -= 1;
        return true;
    }

    /// <summary>LEAVES a hazard zone behind the craft; null when no distraction/cooldown/power/ammo.</summary>
    public static HazardSpawn? TryDropHazard(CraftLoadout loadout, ref CraftState s, in InputIntent intent)
    {
        if (intent.DropDistraction == false || loadout.Distraction == null || s.DistractionCooldown > 0f || s.Disabled || s.DistractionAmmo == 0) return null;
        var d = loadout.Distraction;
        s.DistractionCooldown = d.Cooldown;
        if (s.DistractionAmmo > 0) s.DistractionAmmo -= 1;

        var forward = Forward(s.Orientation);
        var behind = s.Position - forward * d.SpawnOffset;            // Left in the wake, not in our face.
        return new HazardSpawn(d.Kind, behind, d.Radius, d.SlowFactor, d.Lifetime);
    }

    /// <summary>Uses the perk slot (same cooldown/powered/ammo gating as the weapons) and applies its effect:
    /// Repair, Overdrive, Cleanse, Surge or Phantom.</summary>
    public static bool TryUsePerk(CraftLoadout loadout, ref CraftState s, in InputIntent intent, SurvivalData? survival)
    {
        if (intent.UsePerk == false || loadout.Perk == null || s.PerkCooldown > 0f || s.Disabled || s.PerkAmmo == 0)
            return false;
        var p = loadout.Perk;
        s.PerkCooldown = p.Cooldown;
        if (s.PerkAmmo > 0) s.PerkAmmo -= 1;
        switch (p.Kind)
        {
            case PerkKind.Repair:
                if (survival is { } sv)
                    s.Integrity = MathF.Min(sv.MaxIntegrity, s.Integrity + p.Magnitude);
                break;
            case PerkKind.Overdrive:
                s.BoostRemaining = MathF.Max(s.BoostRemaining, p.Magnitude);
                break;
            case PerkKind.Cleanse:
                s.EmpTimer = 0f; s.BlindTimer = 0f; s.SlickTimer = 0f;
                break;
            case PerkKind.Surge:
                s.InvulnTimer = MathF.Max(s.InvulnTimer, p.Magnitude);       // Hazard immunity (EMP/blind).
                break;
            case PerkKind.Phantom:
                s.PhantomTimer = MathF.Max(s.PhantomTimer, p.Magnitude);
                break;
        }
        return true;
    }

    /// <summary>Fires the projectile slot: same gate as the hitscan weapons, then spawns a bolt.</summary>
    public static ProjectileSpawn? TryBeginProjectile(
        CraftLoadout loadout, ref CraftState s, in InputIntent intent) =>
        TryFireBolt(loadout.Projectile, s.Disabled, s.Position, s.Orientation,
                    ref s.WeaponCooldown, ref s.WeaponAmmo, in intent);

    /// <summary>The second projectile slot via its own cooldown and ammo.</summary>
    public static ProjectileSpawn? TryBeginProjectile2(
        CraftLoadout loadout, ref CraftState s, in InputIntent intent) =>
        TryFireBolt(loadout.Projectile2, s.Disabled, s.Position, s.Orientation,
                    ref s.WeaponCooldown2, ref s.WeaponAmmo2, in intent);

    /// <summary>The shared bolt gate: ONE home for presence/cooldown/powered/ammo/spawn math.</summary>
    private static ProjectileSpawn? TryFireBolt(
        ProjectileEffect? proj, bool disabled, Vector3 position, Quaternion orientation,
        ref float cooldown, ref int ammo, in InputIntent intent)
    {
        if (intent.FireWeapon == false || proj == null || cooldown > 0f || disabled || ammo == 0) return null;
        cooldown = proj.Cooldown;
        if (ammo > 0) ammo -= 1;
        var dir = Forward(orientation);
        dir.Y = 0f;                                                   // Level flight only.
        dir = dir.LengthSquared() > 1e-6f ? Vector3.Normalize(dir) : Vector3.UnitZ;
        return new ProjectileSpawn(position, dir * proj.Speed, proj.Radius, proj.Impulse,
                                   proj.Damage, proj.Lifetime, proj.TurnRate, proj.BlastRadius);
    }

    /// <summary>Standing in a zone, once per craft per step. Mines spare their own owner.</summary>
    public static void ApplyHazardZones(IReadOnlyList<HazardZone> zones, ref CraftState s, float dt, int selfId)
    {
        for (int i = 0; i < zones.Count; i++)
        {
            var z = zones[i];
            if (z.Alive == false || CraftFeatures.WithinHorizontal(s.Position, z.Position, z.Radius) == false) continue; // Disc footprint.
            switch (z.Kind)
            {
                case HazardKind.Smoke: s.Velocity *= MathF.Max(0f, 1f - z.Strength * dt); break;   // Drag.
                case HazardKind.Mine:
                    if (z.OwnerId == selfId) break;                   // Spared by your own mine.
                    if (s.InvulnTimer <= 0f) s.BlindTimer = MathF.Max(s.BlindTimer, z.Strength);
                    break;
                case HazardKind.Emp:
                    if (s.InvulnTimer <= 0f)
                        s.EmpTimer = MathF.Max(s.EmpTimer, z.Strength);
                    break;
                case HazardKind.Vortex:
                    var rim = s.Position - z.Position; rim.Y = 0f;
                    if (rim.LengthSquared() < 1e-4f) rim = Vector3.UnitX;
                    rim = Vector3.Normalize(rim);
                    var swirl = new Vector3(rim.Z, 0f, -rim.X);       // Counter-clockwise; ride the ring to fight the pull.
                    s.Velocity += (swirl + rim * VortexOutwardFactor) * z.Strength * dt;
                    s.Velocity.Y += z.Strength * VortexLiftFactor * dt; // The uplift.
                    break;
            }
        }
    }

    /// <summary>
    /// Ticks the status timers, recharges the shield toward its capacity and returns the intent dampened by the
    /// active EMP, slick and grab effects (EMP and grab also cut boost; grab lifts the craft).
    /// </summary>
    public static InputIntent ApplyStatus(ref CraftState s, in InputIntent intent, float dt,
        float shieldCapacity = 0f, float shieldRecharge = 0f)
    {
        if (s.BlindTimer > 0f) s.BlindTimer = MathF.Max(0f, s.BlindTimer - dt);
        if (s.InvulnTimer > 0f) s.InvulnTimer = MathF.Max(0f, s.InvulnTimer - dt);
        if (s.PhantomTimer > 0f) s.PhantomTimer = MathF.Max(0f, s.PhantomTimer - dt);
        if (shieldCapacity > 0f && s.ShieldCharge < shieldCapacity)
            s.ShieldCharge = MathF.Min(shieldCapacity, s.ShieldCharge + shieldRecharge * dt);

        bool slick = s.SlickTimer > 0f;
        if (slick) s.SlickTimer = MathF.Max(0f, s.SlickTimer - dt);
        bool grabbed = s.GrabTimer > 0f;
        if (grabbed)
        {
            s.GrabTimer = MathF.Max(0f, s.GrabTimer - dt);
            s.Velocity.Y += GrabLiftAccel * dt;
        }
        if (s.EmpTimer <= 0f && !slick && !grabbed) return intent;

        float steer = 1f;
        float thrust = 1f;
        bool boostCut = false;
        if (s.EmpTimer > 0f)
        {
            s.EmpTimer = MathF.Max(0f, s.EmpTimer - dt);
            s.Velocity *= MathF.Max(0f, 1f - EmpSpeedBleed * dt); // Power bleeds, hold slips away.
            steer = EmpSteerDampen;
            thrust = EmpThrustDampen;
            boostCut = true;
        }
        if (slick) steer = MathF.Min(steer, SlickSteerDampen);
        if (grabbed)
        {
            steer = MathF.Min(steer, GrabSteerDampen);
            thrust = MathF.Min(thrust, GrabThrustDampen);
            boostCut = true;
        }
        return intent with
        {
            Steer = intent.Steer * steer,
            Throttle = intent.Throttle * thrust,
            Boost = intent.Boost && !boostCut,
        };
    }

    /// <summary>Tests every rival pose against the weapon's cone and range in the driving plane and adds a hit
    /// (impulse along the firer-to-rival direction, plus damage) for each rival inside.</summary>
    public static void ResolveWeaponHits(
        Vector3 firerPos, Quaternion firerOrientation,
        WeaponEffect weapon, 
        IReadOnlyList<(int rivalId, Vector3 pos)> rivalPoses,
        List<WeaponHit> hits)
    {
        var forward = Forward(firerOrientation);
        forward.Y = 0f;
        if (forward.LengthSquared() < 1e-6f) return;
        forward = Vector3.Normalize(forward);

        var cosCone = MathF.Cos(weapon.ConeDegrees * (MathF.PI / 180f));
        var rangeSqr = weapon.Range * weapon.Range;
        for (int i = 0; i < rivalPoses.Count; i++)
        {
            var (rivalId, pos) = rivalPoses[i];
            // Horizontal delta — the same level-flight plane the forward cone uses.
            var delta = pos - firerPos;
            delta.Y = 0f;
            var distSqr = delta.LengthSquared();
            if (distSqr < 1e-4f || distSqr > rangeSqr) continue; // Not the firer itself.
            var dir = delta / MathF.Sqrt(distSqr);
            if (Vector3.Dot(dir, forward) < cosCone) continue; // Outside the cone.
            hits.Add(new WeaponHit(rivalId, dir * weapon.Impulse, weapon.Damage));
        }
    }

    public static Vector3 Forward(Quaternion orientation) =>
        Vector3.Transform(Vector3.UnitZ, orientation);
}
