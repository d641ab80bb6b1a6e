/*
 * Per-model hovercraft settings as an init-only record: every property has a default, so a record
 * built without some fields still gets a complete set of values. Collections default to empty
 * rather than null. WithPerf uses `with` to copy every field and scale the four performance values
 * by a PerfMods. The copy is shallow, so the copy and the original share the same lists,
 * dictionaries and nested objects.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using HoverGame.Core.Simulation;

namespace HoverGame.Core.Content;

/// <summary>One tunable ribbon. Forward-compatible: unknown JSON fields are
/// ignored and missing ones fall back to the values given here.</summary>
public sealed record CraftTuning
{
    /// <summary>
    /// Id and DisplayName have non-empty defaults, so a record built with no fields still carries a
    /// name and an identifier.
    /// </summary>
    public string Id             { get; init; } = "default";
    public string DisplayName    { get; init; } = "Hovercraft";
    // factory flavour (all optional; empty → hidden/blank)
    public string Manufacturer   { get; init; } = "";
    public string ProductLine    { get; init; } = "";
    /// <summary>
    /// Pros and Cons start as empty collections, so a record that never sets them can be iterated
    /// without a null check.
    /// </summary>
    public IReadOnlyList<string> Pros { get; init; } = [];
    public IReadOnlyList<string> Cons { get; init; } = [];
    /// <summary>
    /// Each new record gets its own UnlockData instance from this initializer. Copies made by
    /// WithPerf reuse the same reference rather than a new one.
    /// </summary>
    public UnlockData Unlock          { get; init; } = new();
    /// <summary>Optional per-ribbon survival multipliers; null → neutral.</summary>
    public CraftSurvivalTuning? Survival { get; init; }
    /// <summary>Wing-slot gun/tool motif ids (3); "" = free. The shown
    /// equipment is also its stat profile.</summary>
    public MountPoints Mounts { get; init; } = new();
    /// <summary>Per-recipe passive bot perk; null → none.</summary>
    public BotPerkTuning? BotPerk { get; init; }
    /// <summary>STEP-016 hull-variant glb under Resources/; "" → seed.glb.</summary>
    public string ModelPath      { get; init; } = "";
    /// <summary>Wind loop id; "" = none (unknown ids = silence).</summary>
    public string EngineVoice    { get; init; } = "";

    // ---- Handling (STEP-018 knobs) ----
    public float Mass            { get; init; } = 800f;
    /// <summary>
    /// HoverHeight, HoverStiffness, HoverDamping and ClimbAssist are never scaled by WithPerf, so
    /// equipment perks leave them unchanged.
    /// </summary>
    public float HoverHeight     { get; init; } = 1.5f;
    public float HoverStiffness  { get; init; } = 120f;
    public float HoverDamping    { get; init; } = 8f;
    public float ClimbAssist     { get; init; } = 6f;
    /// <summary>Added to gravity on descent only (>1 faster drop).</summary>
    public float FallGravityScale { get; init; } = 1.45f;
    /// <summary>
    /// Thrust is one of the four values that WithPerf multiplies. For example, 28 with a ThrustMul
    /// of 1.1 gives 30.8 in the copy, while this record keeps 28.
    /// </summary>
    public float Thrust          { get; init; } = 28f;
    /// <summary>
    /// SteerRate is scaled by SteerMul in the perk copy. The default 2.6 with a SteerMul of 0.5
    /// becomes 1.3.
    /// </summary>
    public float SteerRate       { get; init; } = 2.6f;
    /// <summary>
    /// LinearDrag and AngularDrag are copied unchanged by WithPerf.
    /// </summary>
    public float LinearDrag      { get; init; } = 0.7f;
    public float AngularDrag     { get; init; } = 3f;
    /// <summary>
    /// The perk multiplies the existing boost factor rather than replacing it. The default 1.5 with
    /// a BoostMul of 1.2 gives 1.8.
    /// </summary>
    public float BoostMultiplier { get; init; } = 1.5f;
    /// <summary>
    /// MaxSpeed is scaled by MaxSpeedMul. The default 45 with a MaxSpeedMul of 0.9 gives 40.5.
    /// </summary>
    public float MaxSpeed        { get; init; } = 45f;
    /// <summary>
    /// BoostCapacity and BoostRecharge are never touched by WithPerf, so perks change the boost
    /// strength but not how much boost is stored or how fast it refills.
    /// </summary>
    public float BoostCapacity   { get; init; } = 2.5f;
    public float BoostRecharge   { get; init; } = 0.25f;

    // ---- Collision ----
    public float CollisionRadius { get; init; } = 1.8f; // hull — circle fallback
    /// <summary>Hull collider: SSOT mirror of Resources/collision.json (the
    /// app loads this object; the file exists for the CI diff gate). Empty →
    /// the seed capsule behind the cockpit. X/Z multiply by the ribbon's
    /// HullScale; Y/length stay fixed (the model scale is vertical).</summary>
    public IReadOnlyList<CollisionBox> CollisionBoxes { get; init; } = [];
    /// <summary>Navigation body radius — 0 → CollisionRadius. Bus NPCs are
    /// 1.8: centreline trips need it smaller than the physics disc.</summary>
    public float NavRadius        { get; init; } = 1.8f;
    /// <summary>Knocks standing bulwarks as it drives clean through them
    /// (roster `can_knock`; bus-only today).</summary>
    public bool CanKnockObstacles { get; init; }
    /// <summary>Extra clearance for the road's local headroom cap only
    /// (tunnel 7.9, bridges 5.4; ramps 0.75). Road-model roofing/wall
    /// checks are retired with the grid.</summary>
    public float OverheadClearance { get; init; } = 1.5f;

    /// <summary>Max banking roll into a lateral input, degrees (ribbon
    /// PivotRoot Z; the trim's own lean adds symmetrically).</summary>
    public float MaxBankDegrees { get; init; } = 18f;
    /// <summary>Roll slew, 1/s (≈6 → ~160 ms settle).</summary>
    public float BankResponse   { get; init; } = 6f;

    /// <summary>Hull language → pod offset + cockpit seat (roster
    /// style: pod_behind / flush / open_frame). Code policy: no
    /// authoring column yet.</summary>
    public CraftStyle Style { get; init; } = CraftStyle.PodBehind;
    /// <summary>Engine voice family (roster field; ###.43 table). Code
    /// policy (no authoring column yet).</summary>
    public EngineFamily EngineFamily { get; init; } = EngineFamily.Turbine;
    /// <summary>Per-ribbon wing-socket slot transforms (roster
    /// native_models.socket.* absorb), keyed by the FIXED motif prefix
    /// under index order (STEP-017): "motif_tok_*" = basket,
    /// "motif_cage_*" = crane, "motif_ent_*" = prybar; each float[10]
    /// = position(xyz) + rotation eulers(xyz) + scale(xyz). Empty =
    /// the wings.glb's own native transforms.</summary>
    public IReadOnlyDictionary<string, float[]> SocketOverrides {
        // The default is the shared ImmutableDictionary.Empty. The float arrays inside any
        // dictionary that is set are mutable, and `with` copies only the dictionary reference.
        // Writing into one array therefore changes both the record and every WithPerf copy made
        // from it.
        get; init; } = System.Collections.Immutable.ImmutableDictionary<string, float[]>.Empty;

    /// <summary>Perk-multiplied performance copy (ADR-011 equipment).
    /// Physics and every reader of the body's tuning MUST use this;
    /// the resting catalog `Type` stays pristine.</summary>
    public CraftTuning WithPerf(PerfMods p) => this with
    {
        Thrust          = Thrust          * p.ThrustMul,
        MaxSpeed        = MaxSpeed        * p.MaxSpeedMul,
        SteerRate       = SteerRate       * p.SteerMul,
        BoostMultiplier = BoostMultiplier * p.BoostMul,
    };
}
