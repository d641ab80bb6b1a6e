using System;
using HoverGame.Core.Content;
using HoverGame.Core.Racing;

namespace HoverGame.Core.Progression;

/// <summary>Equip validation and the purchased+equipped loadout the sim applies.</summary>
public static class LoadoutRules
{
    /// <summary>Matt is a reserved engine-hide colour, not a catalog upgrade: engines only, never stored in EnginePaintFinish/VisualId.</summary>
    public const string EngineMatt = "matt";

    /// <summary>Owned and the catalog node's category matches the slot.</summary>
    public static bool CanEquip(UpgradeCatalog catalog, string id, string category, PlayerProfile profile)
    {
        if (string.IsNullOrEmpty(id)) return false;
        var node = catalog.ById(id);
        return node != null && node.Category == category && profile.HasUpgrade(id);
    }

    /// <summary>What this craft actually races with: purchased performance/survival bonuses (compatibly
    /// scaled — C2) plus the equipped weapon/projectile/shield/distraction. Non-equippable / unknown ids
    /// are skipped, so a corrupt profile degrades to stock. Paint/underglow are presentation-only and carried
    /// UNSCALED; compatibility never weakens what the player sees.</summary>
    public static CraftLoadout Resolve(PlayerProfile profile, UpgradeCatalog catalog, string craftId, CraftTuning craft,
        ResearchCatalog research = null)
    {
        var perf = PerfMods.Identity;
        var surv = SurvivalMods.Identity;
        foreach (var node in catalog.Nodes)
        {
            var e = node.Effect;
            if (e == null || !profile.HasUpgrade(node.Id)) continue;
            if (node.Category is not ("performance" or "survival")) continue;
            float factor = CompatibilityRules.Factor(node, craft, profile.IsTuned(craftId, node.Id));
            var s = CompatibilityRules.Scale(e, factor);
            if (node.Category == "performance")
                perf = perf.Combine(new PerfMods(s.ThrustMul, s.MaxSpeedMul, s.SteerMul, s.BoostMul));
            else
                surv = surv.Combine(new SurvivalMods(s.FuelCapacityMul, s.MaxIntegrityMul, s.DamageScale));
        }
        var w1 = EquippedScaled(catalog, profile, craftId, craft, "weapon", "weapon");
        bool w1Proj = w1 != null && w1.ProjSpeed > 0f;                            // D-A: one node, one kind
        int w1Ammo = WeaponAmmo(catalog, profile, craftId, "weapon");

        bool w2Open = (craft.Mounts?.Cap("weapon") ?? 1) >= 2;                    // D-F: 2nd mount open
        var w2 = w2Open ? EquippedScaled(catalog, profile, craftId, craft, "weapon2", "weapon") : null;
        bool w2Proj = w2 != null && w2.ProjSpeed > 0f;
        int w2Ammo = w2Open ? WeaponAmmo(catalog, profile, craftId, "weapon2") : -1;

        return new CraftLoadout
        {
            Perf = perf,
            Survival = surv,
            Weapon = w1Proj ? null : ToWeapon(w1, w1Ammo),
            Projectile = w1Proj ? ToProjectile(w1, w1Ammo) : null,
            Weapon2 = w2Proj ? null : ToWeapon(w2, w2Ammo),
            Projectile2 = w2Proj ? ToProjectile(w2, w2Ammo) : null,
            Shield = ToShield(EquippedScaled(catalog, profile, craftId, craft, "shield", "shield")),
            Distraction = ToDistraction(EquippedScaled(catalog, profile, craftId, craft, "distraction", "distraction"),
                DistractionAmmo(catalog, profile, craftId)),
            Perk = ToPerk(EquippedScaled(catalog, profile, craftId, craft, "perk", "perk"), PerkAmmo(catalog, profile, craftId)),
            DecorationId = DecorationVisual(profile, catalog, craftId),
            PaintId = CosmeticVisual(profile, catalog, craftId, "paint"),
            UnderglowId = CosmeticVisual(profile, catalog, craftId, "underglow"),
            DecalId = CosmeticVisual(profile, catalog, craftId, "decal"),
            PaintColor = profile.GetPaintColor(craftId),
            PaintFinish = ResolveFinish(profile, catalog, craftId),
            SpeckleColor = profile.GetSpeckleColor(craftId),
            ChameleonColor2 = profile.GetChameleonColor2(craftId),
            EnginePaintColor = profile.GetEnginePaintColor(craftId),
            EnginePaintFinish = ResolveEngineFinish(profile, catalog, craftId),
            Research = ResolveTrailResearch(profile, research),
        };
    }

    /// <summary>Research is global (not per-craft); SUMS every owned trail node's <see cref="ResearchNode.TrailPower"/>.</summary>
    public static VisualResearch ResolveTrailResearch(PlayerProfile profile, ResearchCatalog research)
    {
        if (research == null) return VisualResearch.None;
        int sum = 0;
        foreach (var n in research.Nodes) if (n.TrailPower > 0 && profile.HasResearched(n.Id)) sum += n.TrailPower;
        return new VisualResearch(Math.Min(sum, VisualResearch.MaxTier));
    }

    /// <summary>Dropped (→ "") unless the requested finish is owned on a card's finish node still in the catalog.</summary>
    public static string ResolveFinish(PlayerProfile profile, UpgradeCatalog catalog, string craftId)
    {
        string want = profile.GetPaintFinish(craftId);
        if (string.IsNullOrEmpty(want)) return "";
        foreach (var n in catalog.Nodes)
            if (n.Category == "finish" && n.Effect?.VisualId == want && profile.HasUpgrade(n.Id)) return want;
        return "";
    }

    /// <summary>Like <see cref="ResolveFinish"/> but also accepts the reserved <see cref="EngineMatt"/> (not a catalog node).
    /// Any other stored value not owned on a card's finish node still in the catalog is dropped (→ "").</summary>
    public static string ResolveEngineFinish(PlayerProfile profile, UpgradeCatalog catalog, string craftId)
    {
        string want = profile.GetEnginePaintFinish(craftId);
        if (string.IsNullOrEmpty(want)) return "";
        if (want == EngineMatt) return EngineMatt;
        foreach (var n in catalog.Nodes)
            if (n.Category == "finish" && n.Effect?.VisualId == want && profile.HasUpgrade(n.Id)) return want;
        return "";
    }
    /// <summary>-1 unlimited for affordance; else clamped stock.</summary>
    static int DistractionAmmo(UpgradeCatalog catalog, PlayerProfile profile, string craftId)
    {
        string id = profile.GetEquipped(craftId, "distraction");
        var node = catalog.ById(id);
        if (node is not { Consumable: true }) return -1;
        return Math.Clamp(profile.GetStock(id), 0, UpgradeRules.MaxStock);
    }

    static int WeaponAmmo(UpgradeCatalog catalog, PlayerProfile profile, string craftId, string slotKey)
    {
        string id = profile.GetEquipped(craftId, slotKey);
        var node = catalog.ById(id);
        if (node is not { Consumable: true }) return -1;
        return Math.Clamp(profile.GetStock(id), 0, UpgradeRules.MaxStock);
    }

    /// <summary>-1 unlimited for affordance; else clamped stock.</summary>
    static int PerkAmmo(UpgradeCatalog catalog, PlayerProfile profile, string craftId)
    {
        string id = profile.GetEquipped(craftId, "perk");
        var node = catalog.ById(id);
        if (node is not { Consumable: true }) return -1;
        return Math.Clamp(profile.GetStock(id), 0, UpgradeRules.MaxStock);
    }

    /// <summary>Legacy alias: the equipped decoration's render-key id, or "" if unusable.</summary>
    public static string DecorationVisual(PlayerProfile profile, UpgradeCatalog catalog, string craftId)
        => CosmeticVisual(profile, catalog, craftId, "decoration");

    /// <summary>The render-key id of the item equipped to a cosmetic slot (&quot;decoration&quot;, &quot;paint&quot;,
    /// &quot;underglow&quot;, &quot;decal&quot;), or "" if that slot's equipped id is unusable (re-validated like
    /// <see cref="EquippedScaled"/>: owned, category matches the slot).</summary>
    public static string CosmeticVisual(PlayerProfile profile, UpgradeCatalog catalog, string craftId, string slotCategory)
    {
        string id = profile.GetEquipped(craftId, slotCategory);
        if (!CanEquip(catalog, id, slotCategory, profile)) return "";
        return catalog.ById(id).Effect?.VisualId ?? "";
    }

    static AbilityEffect EquippedScaled(UpgradeCatalog catalog, PlayerProfile profile, string craftId,
        CraftTuning craft, string slotKey, string category)
    {
        string id = profile.GetEquipped(craftId, slotKey);
        if (!CanEquip(catalog, id, category, profile)) return null;
        var node = catalog.ById(id);
        if (node.Effect == null) return null;
        if (!AmmoGateOk(node, profile, craftId)) return null;
        float factor = CompatibilityRules.Factor(node, craft, profile.IsTuned(craftId, id));
        return CompatibilityRules.Scale(node.Effect, factor);
    }

    /// <summary>Missile/hazard nodes need their launcher installed when they declare one; consumables need stock ≥ 1.</summary>
    static bool AmmoGateOk(UpgradeNode node, PlayerProfile profile, string craftId)
    {
        var e = node.Effect;
        if (e is not { ReloadClass: "ammo" }) return true;
        string launcher = node.Effect.RequiresLauncher;
        if (!string.IsNullOrEmpty(launcher) && (profile.GetEquipped(craftId, "launcher") != launcher || !profile.HasUpgrade(launcher)))
            return false;
        return !node.Consumable || profile.GetStock(node.Id) > 0;
    }

    /// <summary>The max values the UI can offer (W4: presentation bounds only — never applied).</summary>
    public static CraftLoadout Bounds(UpgradeCatalog catalog)
    {
        var perf = PerfMods.Identity;
        var surv = SurvivalMods.Identity;
        WeaponEffect w = null; ProjectileEffect p = null; ShieldEffect sh = null; DistractionEffect d = null;
        PerkEffect perk = null;
        foreach (var node in catalog.Nodes)
        {
            var e = node.Effect;
            if (e == null) continue;
            switch (node.Category)
            {
                case "performance": perf = perf.Combine(new PerfMods(e.ThrustMul, e.MaxSpeedMul, e.SteerMul, e.BoostMul)); break;
                case "survival": surv = surv.Combine(new SurvivalMods(e.FuelCapacityMul, e.MaxIntegrityMul, e.DamageScale)); break;
                case "weapon":
                    if (e.ProjSpeed > 0f)
                    {
                        int ammoCap = node.Consumable ? UpgradeRules.MaxStock : -1;                // the slot's ammo cap
                        p = p == null ? new ProjectileEffect(e.ProjSpeed, e.ProjRadius, e.ProjLifetime, e.Impulse, e.Cooldown, e.Damage, e.ProjTurnRate, e.ProjBlastRadius, ammoCap)
                            : new ProjectileEffect(Max(p.Speed, e.ProjSpeed), Max(p.Radius, e.ProjRadius),
                                Max(p.Lifetime, e.ProjLifetime), Max(p.Impulse, e.Impulse), Min(p.Cooldown, e.Cooldown), Max(p.Damage, e.Damage), Max(p.TurnRate, e.ProjTurnRate), Max(p.BlastRadius, e.ProjBlastRadius),
                                p.Ammo >= 0 && ammoCap >= 0 ? Math.Max(p.Ammo, ammoCap) : -1);
                    }
                    else
                    {
                        int ammoCap = node.Consumable ? UpgradeRules.MaxStock : -1;
                        w = w == null ? new WeaponEffect(e.Range, e.ConeDegrees, e.Impulse, e.Cooldown, e.Damage, ammoCap)
                            : new WeaponEffect(Max(w.Range, e.Range), Max(w.ConeDegrees, e.ConeDegrees), Max(w.Impulse, e.Impulse), Min(w.Cooldown, e.Cooldown), Max(w.Damage, e.Damage),
                                w.Ammo >= 0 && ammoCap >= 0 ? Math.Max(w.Ammo, ammoCap) : -1);
                    }
                    break;
                case "shield":
                    sh = sh == null ? new ShieldEffect(e.DamageScale, e.ShieldCapacity, e.ShieldRecharge)
                        : new ShieldEffect(Min(sh.DamageScale, e.DamageScale), Max(sh.Capacity, e.ShieldCapacity), Max(sh.Recharge, e.ShieldRecharge));
                    break;
                case "distraction":
                    {
                        int ammoCap = node.Consumable ? UpgradeRules.MaxStock : -1;
                        d = d == null ? new DistractionEffect(e.Radius, e.Lifetime, e.SlowFactor, e.Cooldown, e.SpawnOffset, ammoCap, HazardKind.Smoke)
                            : new DistractionEffect(Max(d.Radius, e.Radius), Max(d.Lifetime, e.Lifetime),
                                Max(d.SlowFactor, e.SlowFactor), Min(d.Cooldown, e.Cooldown), Max(d.SpawnOffset, e.SpawnOffset),
                                d.Ammo >= 0 && ammoCap >= 0 ? Math.Max(d.Ammo, ammoCap) : -1, HazardKind.Smoke);
                        break;
                    }
                case "perk":
                    {
                        int ammoCap = node.Consumable ? UpgradeRules.MaxStock : -1;
                        perk = perk == null ? new PerkEffect(e.PerkMagnitude, e.Cooldown, ammoCap, PerkKind.Repair)
                            : new PerkEffect(Max(perk.Magnitude, e.PerkMagnitude), Min(perk.Cooldown, e.Cooldown),
                                perk.Ammo >= 0 && ammoCap >= 0 ? Math.Max(perk.Ammo, ammoCap) : -1, PerkKind.Repair);
                        break;
                    }
            }
        }
        return new CraftLoadout { Perf = perf, Survival = surv, Weapon = w, Projectile = p, Shield = sh, Distraction = d, Perk = perk };
    }

    /// <summary>Per-<see cref="HazardKind"/> max SlowFactor among distraction nodes; [Smoke 0, Mine 1, Emp 2, Vortex 3].</summary>
    public static float[] KindStrengthBounds(UpgradeCatalog catalog)
    {
        var arr = new float[4];
        foreach (var node in catalog.Nodes)
        {
            if (node.Category != "distraction" || node.Effect is not { } e) continue;
            int k = (byte)ParseHazardKind(e.HazardKind);
            arr[k] = Max(arr[k], e.SlowFactor);
        }
        return arr;
    }

    /// <summary>Per-<see cref="PerkKind"/> max Magnitude among perk nodes; [Repair 0, Overdrive 1, Cleanse 2, Surge 3, Phantom 4].</summary>
    public static float[] PerkMagnitudeBounds(UpgradeCatalog catalog)
    {
        var arr = new float[5];
        foreach (var node in catalog.Nodes)
        {
            if (node.Category != "perk" || node.Effect is not { } e) continue;
            int k = (byte)ParsePerkKind(e.PerkKind);
            arr[k] = Max(arr[k], e.PerkMagnitude);
        }
        return arr;
    }

    /// <summary>Profile/wire safety (M-1): every number is an attacker-controlled double — clamp AFTER
    /// decode (ints rejected non-int by the strict parser): NaN/Inf → neutral, then cap at bounds. Upper
    /// caps only, deliberately: (de)purchase races between clients could otherwise produce a legitimate
    /// sub-unity bound and mass-void a room. W4: bounds is the catalog max — can never strengthen.</summary>
    public static CraftLoadout Clamp(CraftLoadout loadout, CraftLoadout bounds,
        float[] kindStrengths = null, float[] perkMagnitudes = null)
    {
        var perf = loadout.Perf;
        var bperf = bounds.Perf;
        var surv = loadout.Survival;
        var bsurv = bounds.Survival;
        var sb = bounds.Shield;
        var db = bounds.Distraction;
        var pb = bounds.Perk;
        return new CraftLoadout
        {
            Perf = new PerfMods(Cap(perf.ThrustMul, bperf.ThrustMul), Cap(perf.MaxSpeedMul, bperf.MaxSpeedMul),
                Cap(perf.SteerMul, bperf.SteerMul), Cap(perf.BoostMul, bperf.BoostMul)),
            Survival = new SurvivalMods(Cap(surv.FuelCapacityMul, bsurv.FuelCapacityMul),
                Cap(surv.MaxIntegrityMul, bsurv.MaxIntegrityMul),
                Math.Max(Finite(surv.DamageScaleMul, 1f), bsurv.DamageScaleMul)), // lower damage scale = stronger
            Weapon = ClampWeapon(loadout.Weapon, bounds.Weapon),
            Weapon2 = ClampWeapon(loadout.Weapon2, bounds.Weapon),
            Shield = sb == null || loadout.Shield == null ? null : new ShieldEffect(
                Math.Clamp(Finite(loadout.Shield.DamageScale, 1f), sb.DamageScale, 1f), // milder only, never harsher than stock
                Math.Clamp(Finite(loadout.Shield.Capacity, 0f), 0f, sb.Capacity),
                Math.Clamp(Finite(loadout.Shield.Recharge, 0f), 0f, sb.Recharge)),
            Distraction = db == null || loadout.Distraction == null ? null : new DistractionEffect(
                Cap(loadout.Distraction.Radius, db.Radius), Cap(loadout.Distraction.Lifetime, db.Lifetime),
                Cap(loadout.Distraction.SlowFactor,
                    kindStrengths != null && kindStrengths.Length == 4
                        ? kindStrengths[(byte)CapKind(loadout.Distraction.Kind)]
                        : db.SlowFactor),
                Floor(loadout.Distraction.Cooldown, db.Cooldown), // lower cooldown = stronger
                Cap(loadout.Distraction.SpawnOffset, db.SpawnOffset),
                CapAmmo(loadout.Distraction.Ammo, db.Ammo), CapKind(loadout.Distraction.Kind)),
            Projectile = ClampProjectile(loadout.Projectile, bounds.Projectile),
            Projectile2 = ClampProjectile(loadout.Projectile2, bounds.Projectile),
            Perk = pb == null || loadout.Perk == null ? null : new PerkEffect(
                Cap(loadout.Perk.Magnitude, perkMagnitudes != null && perkMagnitudes.Length == 5
                    ? perkMagnitudes[(byte)CapPerkKind(loadout.Perk.Kind)]
                    : pb.Magnitude),
                Floor(loadout.Perk.Cooldown, pb.Cooldown),
                CapAmmo(loadout.Perk.Ammo, pb.Ammo), CapPerkKind(loadout.Perk.Kind)),
            DecorationId = CapDecoration(loadout.DecorationId),
            PaintId = CapDecoration(loadout.PaintId),
            UnderglowId = CapDecoration(loadout.UnderglowId),
            DecalId = CapDecoration(loadout.DecalId),
            PaintColor = loadout.PaintColor, // opaque ARGB, clamped at wire/profile read time; no-op colouring
            PaintFinish = CapDecoration(loadout.PaintFinish), // a finish rides VisualId like any other cosmetic part
            SpeckleColor = loadout.SpeckleColor,
            ChameleonColor2 = loadout.ChameleonColor2,
            EnginePaintFinish = CapDecoration(loadout.EnginePaintFinish),
            EnginePaintColor = loadout.EnginePaintColor,
            Research = new VisualResearch(loadout.Research.Tier),
        };
    }

    static WeaponEffect ClampWeapon(WeaponEffect w, WeaponEffect bound)
        => bound == null || w == null ? null : new WeaponEffect(Cap(w.Range, bound.Range), Cap(w.ConeDegrees, bound.ConeDegrees),
            Cap(w.Impulse, bound.Impulse), Floor(w.Cooldown, bound.Cooldown),
            Cap(w.Damage, bound.Damage), CapAmmo(w.Ammo, bound.Ammo));

    static ProjectileEffect ClampProjectile(ProjectileEffect p, ProjectileEffect bound)
        => bound == null || p == null ? null : new ProjectileEffect(Cap(p.Speed, bound.Speed), Cap(p.Radius, bound.Radius), Cap(p.Lifetime, bound.Lifetime),
            Cap(p.Impulse, bound.Impulse), Floor(p.Cooldown, bound.Cooldown), Cap(p.Damage, bound.Damage), Cap(p.TurnRate, bound.TurnRate), Cap(p.BlastRadius, bound.BlastRadius),
            CapAmmo(p.Ammo, bound.Ammo));

    static string CapDecoration(string id)
    {
        if (string.IsNullOrEmpty(id)) return "";
        return id.Length <= 32 ? id : id.Substring(0, 32);
    }

    static float Max(float a, float b) => a > b ? a : b;
    static float Min(float a, float b) => a < b ? a : b;

    static float Finite(float v, float fallback) => float.IsFinite(v) ? v : fallback;
    static float Cap(float v, float max) => float.IsFinite(v) ? Math.Clamp(v, 0f, max) : 0f;
    static float Floor(float v, float min) => float.IsFinite(v) && v > min ? v : min;

    /// <summary>-1 = unlimited vs mount-scoped cap; finite vs finite = min.</summary>
    static int CapAmmo(int v, int bound)
    {
        if (bound < 0) return v < 0 ? -1 : v;  // affordance cap unlimited → client's declaration stands
        if (v < 0) return bound;         // unlimited vs finite → strongest is finite
        return Math.Clamp(v, 0, bound);  // finite vs finite → min
    }

    static HazardKind CapKind(HazardKind k) => (byte)k <= (byte)HazardKind.Vortex ? k : HazardKind.Smoke;

    static PerkKind CapPerkKind(PerkKind k) => (byte)k <= (byte)PerkKind.Phantom ? k : PerkKind.Repair;

    /// <summary>Preview-only: one part as a standalone loadout for the profile-screen ghost (never raced, never validated).
    /// Picks the effect's own kind (node.Category):
    /// weapon (projectile only when <c>ProjSpeed &gt; 0</c>), shield, distraction, performance, paint/underglow/decal/finish
    /// (cosmetic visual id). Unknown category → <see cref="CraftLoadout.None"/> — never throws.</summary>
    public static CraftLoadout SinglePartLoadout(UpgradeNode node)
    {
        var e = node.Effect;
        return node.Category switch
        {
            "weapon" => e is { ProjSpeed: > 0f }
                ? new CraftLoadout { Projectile = ToProjectile(e, -1) }
                : new CraftLoadout { Weapon = ToWeapon(e, -1) },
            "shield" => new CraftLoadout { Shield = ToShield(e) },
            "distraction" => new CraftLoadout { Distraction = ToDistraction(e, -1) },
            "performance" => e == null ? CraftLoadout.None : new CraftLoadout
            {
                Perf = new PerfMods(e.ThrustMul, e.MaxSpeedMul, e.SteerMul, e.BoostMul),
            },
            // Cosmetic: the effect's own visualId if present, else the node's id — the same id the real equip path
            // (CosmeticVisual) uses, so paint2's distinct visual ids preview as themselves, not collapsed.
            "decoration" or "paint" or "underglow" or "decal" or "finish" or "mount"
                            or "engine" or "trail" or "enginefinish" or "pattern"
                => new CraftLoadout { DecorationId = !string.IsNullOrEmpty(e?.VisualId) ? e.VisualId : node.Id },
            _ => CraftLoadout.None,
        };
    }

    /// <summary>True iff <see cref="SinglePartLoadout"/> yields something different from stock — i.e. worth ghosting.
    /// A performance node with only thrust could equip but trade speed for a blank ghost, so this verifies each
    /// constructed part is non-null, not just the effect's kind tags.</summary>
    public static bool HasPreviewablePart(UpgradeNode node)
    {
        var loadout = SinglePartLoadout(node);
        return loadout.Weapon != null || loadout.Projectile != null || loadout.Shield != null
               || loadout.Distraction != null || !string.IsNullOrEmpty(loadout.DecorationId)
               || loadout.Perf.ThrustMul > StockPerfThreshold || loadout.Perf.MaxSpeedMul > StockPerfThreshold
               || loadout.Perf.SteerMul > StockPerfThreshold || loadout.Perf.BoostMul > StockPerfThreshold;
    }

    /// <summary>Multiplier above which a performance part counts as different from stock.</summary>
    const float StockPerfThreshold = 1.01f;

    static WeaponEffect ToWeapon(AbilityEffect e, int ammo = -1) => e == null ? null
        : new WeaponEffect(e.Range, e.ConeDegrees, e.Impulse, e.Cooldown, e.Damage, ammo);
    static ProjectileEffect ToProjectile(AbilityEffect e, int ammo = -1) => e is not { ProjSpeed: > 0 } ? null
        : new ProjectileEffect(e.ProjSpeed, e.ProjRadius, e.ProjLifetime, e.Impulse, e.Cooldown, e.Damage, e.ProjTurnRate, e.ProjBlastRadius, ammo);
    static ShieldEffect ToShield(AbilityEffect e) => e == null ? null : new ShieldEffect(e.DamageScale, e.ShieldCapacity, e.ShieldRecharge);
    static DistractionEffect ToDistraction(AbilityEffect e, int ammo = -1) => e == null ? null
        : new DistractionEffect(e.Radius, e.Lifetime, e.SlowFactor, e.Cooldown, e.SpawnOffset, ammo, ParseHazardKind(e.HazardKind));
    static PerkEffect ToPerk(AbilityEffect e, int ammo = -1) => e == null ? null
        : new PerkEffect(e.PerkMagnitude, e.Cooldown, ammo, ParsePerkKind(e.PerkKind));

    /// <summary>Catalog token → <see cref="PerkKind"/>; unknown/null → <see cref="PerkKind.Repair"/>.</summary>
    public static PerkKind ParsePerkKind(string s) => s switch
    {
        "overdrive" => PerkKind.Overdrive,
        "cleanse" => PerkKind.Cleanse,
        "surge" => PerkKind.Surge,
        "phantom" => PerkKind.Phantom,
        _ => PerkKind.Repair,
    };

    /// <summary>Catalog token → <see cref="HazardKind"/>; unknown/null → <see cref="HazardKind.Smoke"/>.</summary>
    public static HazardKind ParseHazardKind(string s) => s switch
    {
        "mine" => HazardKind.Mine,
        "emp" => HazardKind.Emp,
        "vortex" => HazardKind.Vortex,
        _ => HazardKind.Smoke,
    };
}
