/*
 * Holds one course's content as an immutable record whose init-only properties default to empty
 * lists, nulls, false or fixed stock values, so partially specified content still yields a usable
 * object. The only logic is WidthAtFrac. It starts from the authored half-width and folds in each
 * width zone in turn, easing toward the zone's width with a smoothstep over one unit of position
 * beyond each zone edge. Zones are applied in list order, and each blends from the result of the
 * ones before it, so where zones overlap their order matters.
 */
using System.Numerics;
using HoverGame.Core.Racing;

namespace HoverGame.Core.Content;

/// <summary>
/// Being a record, instances compare property by property, but the list properties compare by
/// reference. Two tracks with equal but separately built lists are therefore not equal, and a with
/// expression copies the record while sharing the same list instances.
/// </summary>
public sealed record TrackData
{
    /// <summary>
    /// Stock defaults apply only when content leaves a property unset; nothing here checks for
    /// empty or duplicate identifiers.
    /// </summary>
    public string Id { get; init; } = "track";

    public string DisplayName { get; init; } = "Track";

    public string Description { get; init; } = "";

    /// <summary>
    /// No validation happens here: zero or negative lap counts are stored as given, and Loop is not
    /// tied to Laps.
    /// </summary>
    public int Laps { get; init; } = 1;
    public bool Loop { get; init; } = true;

    /// <summary>Half-width of the driveable tube (m). The authored value is also the
    /// blend target for <see cref="WidthSections"/>.</summary>
    public float Width { get; init; } = 14f;

    /// <summary>
    /// How wide the tube is over a piece of it — a wide <i>feel</i> (roomy huge bank,
    /// tight technical ramp), dialled in tier 9.22 and now a first-class schema concept. A zone
    /// ramps to its target width across a short transition at each edge, so the onRoadDist /
    /// AI-drift geometry never snaps; laps outside every zone run at the authored
    /// <see cref="Width"/>. Empty by default.
    /// </summary>
    public IReadOnlyList<WidthSection> WidthSections { get; init; } = Array.Empty<WidthSection>();

    /// <summary>Effective half-width at fraction <paramref name="frac"/> of the authored
    /// centreline: <see cref="Width"/> blended toward the width of every <see cref="WidthSections"/>
    /// zone the position is within, eased across a ~1-fraction-wide ramp at each edge — the
    /// authored value outside every zone, so the AI-drift + road-following geometry sees a
    /// smoothly blended target.</summary>
    public float WidthAtFrac(float frac)
    {
        // Start from the authored half-width; with no zones, or none whose ramps reach frac, the
        // loop leaves it untouched and Width is returned.
        float r = Width;
        foreach (WidthSection z in WidthSections)
        {
            // The ramp lies outside the zone, starting one unit of frac before From and ending one
            // unit after To, so the full zone width already holds at From and To exactly.
            float rampIn = z.From - 1f;
            float rampOut = z.To + 1f;
            // Positions on or beyond either ramp end skip this zone entirely; a zone whose To is
            // at least two below its From never matches any position.
            if (frac <= rampIn || frac >= rampOut) continue;
            // j is the distance to the nearer ramp end, capped at 1, so it is 0 at the ramp ends
            // and 1 everywhere from From to To. Example: From 10, To 20, frac 9.5 gives min(0.5,
            // 11.5) = 0.5.
            float j = float.Clamp(float.Min(frac - rampIn, rampOut - frac), 0f, 1f);
            // Smoothstep 3j² − 2j³ keeps the slope zero at both ramp ends, so the width changes
            // without a kink; j 0.5 stays 0.5, while j 0.25 becomes 0.15625.
            j = j * j * (3f - 2f * j);            // smoothstep the ramp
            // Lerp from the running result rather than from Width: with Width 14, zone width 8 and
            // j 0.5, r becomes 11. A later overlapping zone then blends from 11, so list order
            // changes the outcome where zones overlap.
            r += (z.Width - r) * j;
        }
        return r;
    }
    /// <summary>Authored XZ control points around the start line. If empty, debug builds fall
    /// back to the ready track shape until a finer authored terrain path exists.</summary>
    public IReadOnlyList<Vector3> Waypoints { get; init; } = Array.Empty<Vector3>();
    /// <summary>Optional alternate paths that open only when that direction is driven. Each inner
    /// list is one full XZ loop that replaces the slice between its two seams, making navigable
    /// bypasses instead of forwarding to the out-of-bounds reset.</summary>
    public IReadOnlyList<IReadOnlyList<Vector3>> Bypasses { get; init; } = Array.Empty<IReadOnlyList<Vector3>>();
    /// <summary>Authored ground-plane sample positions used to progress races and respawn
    /// ships. These should follow real tubes, ramps, and loops rather than the procedural
    /// ready track shape.</summary>
    public IReadOnlyList<Vector3> Checkpoints { get; init; } = Array.Empty<Vector3>();
    /// <summary>Optional authored forks. Each branch leaves the stored baked route at an outer
    /// waypoint index, follows its own XZ route to a waypoint marked <see cref="BranchData.Join"/>,
    /// then rejoins the stored route. Empty branch-free tracks keep the old baked centreline.</summary>
    public IReadOnlyList<BranchData> Branches { get; init; } = Array.Empty<BranchData>();
    /// <summary>First-class authored path. When present, Track Edit's compiled
    /// waypoints/branches/checkpoints/start metadata is generated from this route and the
    /// procedural ready-track generator is not used at runtime.</summary>
    public CentrelineData? Centreline { get; init; }
    /// <summary>Authored boost pad strips. <see cref="TrackFeature.A"/>/<see cref="TrackFeature.B"/>
    /// are the pad's two ends along the track surface; the feature detector centres the pad on the
    /// midpoint and turns it to run up/down the slope there (the old detector's orientation).</summary>
    public IReadOnlyList<TrackFeature> BoostPads { get; init; } = Array.Empty<TrackFeature>();
    /// <summary>Freeform static pickups (rock-ss-145 / A2): a sprinkling of PYROXENE, GARNETS, or
    /// VANADINITE dropped anywhere that helps cross-location ore runs (SS-138) and gives the
    /// deep-field fine tail a route reason. Each pickup's <see cref="TrackPickup.Kind"/> selects the
    /// ore species; the server spawns one static ring per entry keyed by index. Backwards-compatible
    /// with old track JSON that omits this list.</summary>
    public IReadOnlyList<TrackPickup> Pickups { get; init; } = Array.Empty<TrackPickup>();
    /// <summary>
    /// Like every list here, these default to a shared empty array rather than null, so callers can
    /// enumerate them without null checks unless content explicitly sets null.
    /// </summary>
    public IReadOnlyList<TrackFeature> Hazards { get; init; } = Array.Empty<TrackFeature>();
    public IReadOnlyList<TrackFeature> FuelZones { get; init; } = Array.Empty<TrackFeature>();
    public IReadOnlyList<TrackFeature> RepairZones { get; init; } = Array.Empty<TrackFeature>();
    public IReadOnlyList<ObstacleData> Obstacles { get; init; } = Array.Empty<ObstacleData>();
    /// <summary>Static scenery from the .world file: props, buildings, decals, ambient SFX.
    /// Client materializes render objects; others ignore.</summary>
    public IReadOnlyList<SceneryData> Scenery { get; init; } = Array.Empty<SceneryData>();
    /// <summary>Hazards from the .world file. Server subscribes to OnTriggerEnter; client
    /// renders the visual primitive (point light, fire particles, etc.).</summary>
    public IReadOnlyList<TrackHazard> TrackHazards { get; init; } = Array.Empty<TrackHazard>();
    /// <summary>Waterfall volumes (parsed from the .world file's <c>node Waterfall</c> blocks).
    /// The client must re-add the authored extent into the renderer as a flat quad with a
    /// translucent, flow-shaded material — see <see cref="WaterfallVolume"/>.</summary>
    public IReadOnlyList<WaterfallVolume> Waterfalls { get; init; } = Array.Empty<WaterfallVolume>();
    /// <summary>Walk-through interior tunnels (parsed from the <c>.world</c> file's <c>node
    /// Tunnel</c> blocks). The client must re-add the authored archway mesh and clear
    /// directly-overhead cover; the server keeps the centreline archway clear of road/surface
    /// terrain and physics colliders. See <see cref="TunnelSection"/>.</summary>
    public IReadOnlyList<TunnelSection> TunnelSections { get; init; } = Array.Empty<TunnelSection>();
    /// <summary>
    /// Vector3.Zero is also the value when no start is authored, so a start placed at the origin
    /// cannot be told apart from an unset one.
    /// </summary>
    public Vector3 StartPosition { get; init; } = Vector3.Zero;
    // Authored launch-heading override (degrees from North; null = fall back to the track-order
    // estimate). TrackEdit's compile stamps this from the exact start-arrow direction, and the chrome
    // round-trips it, so the server spawns each lap exactly where the artist aimed the arrow.
    public float? StartYawDeg { get; init; }
    /// <summary>
    /// The reverse-direction start position and yaw are nullable, unlike StartPosition, so their
    /// absence stays distinguishable from a zero value.
    /// </summary>
    public Vector3? ReverseStartPosition { get; init; }
    public float? ReverseStartYawDeg { get; init; }
    /// <summary>
    /// Nullable sections such as Terrain, Water, Weather, Earthquake and Wormhole have no default
    /// object; null means the content supplied none, and consumers must check before use.
    /// </summary>
    public TerrainData? Terrain { get; init; }
    /// <summary>
    /// These gameplay flags default to false, so each feature stays off unless content turns it on.
    /// </summary>
    public bool RoadIsCollider { get; init; } = false;
    public bool Walls { get; init; } = false;
    public bool Tunnels { get; init; } = false;
    /// <summary>Whether ship-vs-ship bumping runs on this track. The baked-maze / tube stock frames
    /// (classic, Nymbus, Megastar) have the lateral room for head-on bumping; narrow ready-track
    /// stock (Jump, Star Race, Medici Gauntlet) and most authored .world tracks don't, so their
    /// races are racers-only — no phantom walls. Default false; the _ready/_procedural_track paths
    /// flip it on; an authored world track can also opt in via a `crafts="true"` world attribute.</summary>
    public bool CraftCollisions { get; init; } = false;
    public WaterData? Water { get; init; }
    public WeatherData? Weather { get; init; }
    /// <summary>Authored per-track weather <i>schedule</i> (the world file's <c>weather
    /// &lt;at&gt; stars_halo=1 rain=0.3 snow=0 …</c> keyframes).
    /// Each keyframe is a progress threshold switching the sky/precipitation setup; the LAST one
    /// at progress ≤ a lap's progress overrides <see cref="Weather"/> at the lap boundary. Empty
    /// (the pre-authored-timeline default) = the station holds <see cref="Weather"/> all race —
    /// the deterministic per-seed roll or the point-in-time seed preset.</summary>
    public IReadOnlyList<WeatherKeyframe> WeatherTimeline { get; init; } = Array.Empty<WeatherKeyframe>();
    public EarthquakeData? Earthquake { get; init; }
    public WormholeData? Wormhole { get; init; }
    /// <summary>Seconds between creature cries (0 = outdoor-day stock default, no wildlife). Each
    /// track from "Seeding Days" onward sets its own pulse
    /// as a world attribute — pulse 2–5s tight-and-cramped … calm 7–12s; the soundtrack goes quiet
    /// between pulses (only those ~400m). Outdoor tracks only (the creatures don't cry indoors).
    /// Separate from the Earthquake creature cries (different data, Earthquake.cs).</summary>
    public float CreatureCryPeriod { get; init; } = 0f;
    /// <summary>Teratorn nesting-site config : zero or
    /// more wingspan-kit nests placed anywhere the creatures roam. Each nest has its own local
    /// cry pitch; the server converts this to per-placement wire data when the track starts.</summary>
    public TeratornConfig? Teratorn { get; init; }
    /// <summary>Fauna census config: the authored per-herd members of each
    /// creature family on this track — gerenuks/gazelles/alpacas/ibexes/sheep, snow hares, drifter.
    /// null/empty = the pre-authoring rule-derived defaults (gerenuks+gazelles), persisted
    /// byte-identically. Wire-backward-compatible: old clients/tracks lack the field. The server
    /// spawns the actual craftless bodies.</summary>
    public WildlifeConfig? Wildlife { get; init; }

    /// <summary>Sky/horizon backdrop the track wants — Ring (the
    /// pre-skymech silhouette ring) or Sky (the spherical dome with gradient/stars/haze). Additive:
    /// absent in an old world file = Ring, rendering unchanged.</summary>
    public BackdropStyle Backdrop { get; init; } = BackdropStyle.Ring;

    /// <summary>The track's static sky-mood: the TimeOfDay the baked
    /// decoration palette was authored for. Additive: absent in an old world file = Default.
    /// RenderClient's authored backdrop block may override it (the same seed can ship both a day
    /// and a night feel, like backdrop= the same rule).</summary>
    public TimeOfDay DefaultTimeOfDay { get; init; } = TimeOfDay.Default;

    /// <summary>Ground material tag: the surface feel the ore haze
    /// reads — "basalt" (grey, P1 default), "sandstone" (cream/rose), "water" (Der Maze channels), "sky".
    /// An open string so one authored track can mint a tag an older RenderClient treats as the
    /// basalt default (the OreNodeVisualizer.HazeFor fallback). Read by RenderClient's haze dress.</summary>
    public string GroundMaterial { get; init; } = "";

    /// <summary>Authored fuel-economy lifeline: the
    /// awarded fuel of a lap / full finish on this map, and the optional fallback-corridor repair
    /// pickup. null/absent = the stock defaults (AwardedFuelDefaults + no fallback repair).
    /// Authored via TrackEdit: <c>SURVIVAL</c> sets it on the loaded track,
    /// <c>SURVIVAL SAVE</c> writes it for the current track, <c>SURVIVAL CLEAR</c> drops it back to
    /// the defaults.</summary>
    public SurvivalData? Survival { get; init; }

    /// <summary>Authored stock event-unlock source controls for this track. Omitted from authored
    /// stock world JSON unless some event requirement differs from the server-known default
    /// threshold. See docs/STOCK-PROVENANCE.md.</summary>
    public UnlockData? Unlock { get; init; }
}
