/*
 * Holds three fixed sets of mesh segment and ring counts, a fine-detail flag and a triangle budget
 * as value records, and picks one from a visual-effects quality setting. Renderers read the chosen
 * record's fields when tessellating cylinders, spheres and tori and when capping triangle counts.
 */
namespace HoverGame.Core.Settings;

/// <summary>
/// Renderer draw-detail knobs derived from the VFX quality tier.
///
/// These are <b>draw detail only</b> — how faceted a ship is, how thick an ion
/// trail mesh sub-sample is. Deliberately NOT collision detail: if geometry
/// density ever gated gameplay the server/client authority contract would
/// break. Keep this struct render-side and never feed it into
/// <c>HoverGame.Physics</c>.
///
/// <see cref="From"/> returns <see cref="High"/> for high VFX quality and
/// <see cref="Low"/> for everything else.
/// </summary>
public readonly record struct DetailTier(
    int CylinderSegments,
    int SphereSegments,
    int SphereRings,
    int TorusSegments,
    bool FineDetail,
    int TriBudget)
{
    /// <summary>Top tier — maximum detail.</summary>
    public static readonly DetailTier High =
        new(CylinderSegments: 24, SphereSegments: 24, SphereRings: 12, TorusSegments: 24,
            FineDetail: true, TriBudget: 16_000);

    /// <summary>
    /// Reserved. Nothing collapses to Medium today; it is not an alias of
    /// <see cref="High"/>.
    /// </summary>
    public static readonly DetailTier Medium =
        new(CylinderSegments: 16, SphereSegments: 16, SphereRings: 8, TorusSegments: 24,
            FineDetail: true, TriBudget: 5_000);

    /// <summary>
    /// Bottom tier — the <c>FineDetail = false</c> profile.
    /// </summary>
    public static readonly DetailTier Low =
        new(CylinderSegments: 10, SphereSegments: 12, SphereRings: 6, TorusSegments: 12,
            FineDetail: false, TriBudget: 2_500);

    /// <summary>
    /// Only an exact match with VfxQuality.High selects the top tier, and every other value falls
    /// to Low, so Medium is never returned here. Since this is a record struct, callers get a copy,
    /// and comparing it to High or Low checks equality field by field.
    /// </summary>
    public static DetailTier From(VfxQuality quality) => quality == VfxQuality.High ? High : Low;
}
