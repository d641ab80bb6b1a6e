/*
 * Holds the player's assembled craft as one immutable value: weapon, ammunition, shield,
 * distraction and perk slots, performance and survival multipliers, and cosmetic ids, finishes and
 * 0xRRGGBB colours. Every property is init-only and has a default that means "nothing fitted" or
 * "default look": null for effect slots, Identity for tuning, an empty string for ids and
 * finishes, and 0 for colours. Because it is a record, equality compares every property by value,
 * so two loadouts with the same choices compare equal. Variants are built with object initializers
 * or `with` expressions rather than by mutation.
 */
namespace HoverGame.Core.Content;

/// <summary>
/// Everything the player just assembled in the Craft Modeller — handed to the simulation at the
/// hangar launch gate (<see cref="HoverGame.Core.Simulation.WorldState.StartHangar"/>) and opened
/// by <see cref="HoverGame.Core.Simulation.WorldState.BeginPlaytest"/>, just like the hangar panel
/// loadout and its tune.
///
/// <para>
/// A record, so two runs with the same loadout compare equal — and (for the same seed, assembly,
/// and tick stream) produce the same world. Surface tuning that won't both (PerfMods,
/// <see cref="SurvivalMods"/>) rides in here; the sim reads a quick copy on handoff and never
/// holds the immutable record. Held effects and perks live in
/// <see cref="HoverGame.Core.Content.PartDefinitions"/>.
/// </para>
/// </summary>
public sealed record CraftLoadout
{
    /// <summary>Heavy cap gun slot; null = none fitted.</summary>
    public WeaponEffect? Weapon { get; init; }

    /// <summary>Shield slot; null = none fitted.</summary>
    public ShieldEffect? Shield { get; init; }

    /// <summary>Distraction slot (field-loadout style gadget); null = none fitted.</summary>
    public DistractionEffect? Distraction { get; init; }

    /// <summary>Heavy gun ammo projectile; null = default (fresh gun stock); else kind/count.</summary>
    public ProjectileEffect? Projectile { get; init; }

    /// <summary>Light gun slot; null = none fitted.</summary>
    public WeaponEffect? Weapon2 { get; init; }

    /// <summary>Light gun ammo projectile; null = default.</summary>
    public ProjectileEffect? Projectile2 { get; init; }

    /// <summary>Passive perk slot; null = none fitted.</summary>
    public PerkEffect? Perk { get; init; }

    /// <summary>Pure surface tuning (<see cref="PerfMods"/>) initial-state multipliers for the
    /// crafted hull; identity = unchanged. Resolved by <see cref="CraftModelCatalog.Resolve"/>.</summary>
    public PerfMods Perf { get; init; } = PerfMods.Identity;

    /// <summary>Pure surface tuning (<see cref="SurvivalMods"/>) initial-state multipliers for
    /// the crafted hull; identity = unchanged (incl. integrity, which stays on
    /// <see cref="CraftSurvivalTuning"/>'s own <c>MaxIntegrity</c> field). Resolved by
    /// <see cref="CraftModelCatalog.Resolve"/> from <c>decoration:survival-*</c>.</summary>
    public SurvivalMods Survival { get; init; } = SurvivalMods.Identity;

    /// <summary>Decoration-slot catalog id, "" = none.</summary>
    public string DecorationId { get; init; } = "";

    /// <summary>Paint-job catalog id, "" = factory coat.</summary>
    public string PaintId { get; init; } = "";

    /// <summary>Underglow catalog id, "" = default.</summary>
    public string UnderglowId { get; init; } = "";

    /// <summary>Decal catalog id, "" = none.</summary>
    public string DecalId { get; init; } = "";

    /// <summary>Custom shell colour (0xRRGGBB) for the "plain" finish — replaces the catalog paint
    /// tint when <see cref="PaintFinish"/> is "plain"; 0 = catalog default. Other finishes keep
    /// their own recipe and ignore this (e.g. pearl stays its iridescent cream).</summary>
    public uint PaintColor { get; init; } = 0;

    /// <summary>Shell finish recipe — drives the procedural paint-job visual
    /// (<c>CraftModelComposer</c> via <c>GameRenderer.SetFinishMode</c>). Ids must match
    /// <c>CraftModelCatalog.Finishes</c>, but IDs are not validated here — an unknown finish just
    /// draws as plain paint, the same "tolerate an unknown unlock" rule as decorations. "none"
    /// = the default solid coat (finish off), "plain" = the graven recipe (the same look the old
    /// boolean "engraved" recorded), "metallic" = PBR steel flake, "pearl" = iridescent
    /// interference, "speckle" = random confetti dots, "chameleon" = two-tone camouflage patches
    /// (the only finish that uses <see cref="ChameleonColor2"/>), "graffiti" = persistent tagger
    /// strokes, "night" = reverse blackout with glowing window striping.</summary>
    public string PaintFinish { get; init; } = "";

    /// <summary>Speckle-finish confetti colour (0xRRGGBB); only read when
    /// <see cref="PaintFinish"/> is "speckle"; 0 = default cream. Picked via the M panel's
    /// speckle sub-picker — a finish ships many colours over just four ids.</summary>
    public uint SpeckleColor { get; init; }

    /// <summary>Chameleon finish secondary camouflage colour (0xRRGGBB); only read when
    /// <see cref="PaintFinish"/> is "chameleon" — the primary is <see cref="PaintColor"/> (if set)
    /// else the colour-slot tint. 0 = derive the secondary by darkening the primary.</summary>
    public uint ChameleonColor2 { get; init; }

    /// <summary>Custom <b>engine</b>-colour accent (0xRRGGBB) for the "plain" paint finish —
    /// overrides the accent colour the assembly profile handed to the renderer when
    /// <see cref="EnginePaintFinish"/> is "plain"; 0 = the default (the hull's catalog tint, or
    /// the assembly profile's own accent when there's no paint colour). Other finishes keep
    /// their own engine-glow recipe and ignore this (e.g. pearl stays its saturated mint-violet
    /// iridescence) — matches the shell's <see cref="PaintColor"/> rule exactly, independent of it:
    /// the engine's default accent still comes from the colour slot, not the custom shell paint.</summary>
    public uint EnginePaintColor { get; init; }

    /// <summary>Engine-paint finish recipe — drives how the engine accent is painted
    /// independently of the shell's own <see cref="PaintFinish"/> — the same finish set
    /// (<c>CraftModelCatalog.Finishes</c>), an unknown id draws as plain paint, exactly like the
    /// shell's. "" = none (the engine keeps its default accent colour); "plain" = the graven
    /// recipe (the same look the old boolean "engineGraven" recorded). Metallic, pearl,
    /// speckle, chameleon, graffiti, and night are accepted but have no visual effect on the
    /// engine (no PBR pass, no named/binary resource to apply them to) — the engine always
    /// draws with emissive priority, a finish change can't affect it.</summary>
    public string EnginePaintFinish { get; init; } = "";

    /// <summary>Three-way visual research for shell and engine finishes.</summary>
    public VisualResearch Research { get; init; } = VisualResearch.None;

    /// <summary>
    /// Does nothing itself, because each property initializer already supplies its default. Any
    /// instance made this way therefore equals the static None loadout under record value equality.
    /// Object initializers set the init-only properties after this constructor runs.
    /// </summary>
    public CraftLoadout()
    { }

    /// <summary>The empty loadout: nothing fitted, identity tuning, default cosmetics.</summary>
    public static readonly CraftLoadout None = new CraftLoadout();
}
