namespace HoverGame.Core.Settings;

/// <summary>
/// The level-of-detail budgets shared by the renderers: terrain skin cell sizes and the scenery/craft-kit cull
/// distances per quality tier.
/// </summary>
public static class LodBudget
{
    /// <summary>Fine terrain skin band beyond the walls (m).</summary>
    public const float TerrainFineRange = 60f;

    /// <summary>Terrain skin cell INSIDE the fine band.</summary>
    public const float TerrainFineCell = 4f;

    /// <summary>Terrain skin cell BEYOND the fine band — distant ground needs less detail; fewer verts and bakes.</summary>
    public const float TerrainCoarseCell = 16f;

    /// <summary>Fade margin before the scenery/craft cull distance.</summary>
    public const float CullFadeMargin = 110f;

    /// <summary>Fade margin before the craft-kit cull distance.</summary>
    public const float CraftKitCullFadeMargin = 20f;

    /// <summary>Terrain skin cell size for a distance beyond the bounds: fine inside the fine band, coarse past it.</summary>
    public static float TerrainCellSize(float distanceBeyondBounds) =>
        distanceBeyondBounds <= TerrainFineRange ? TerrainFineCell : TerrainCoarseCell;

    /// <summary>The cull distance — High keeps 1000m; Low/Medium use 460m.</summary>
    public static float SceneryCullDistance(VfxQuality quality) => quality == VfxQuality.High ? 1000f : 460f;

    /// <summary>The craft-kit cull distance — High renders kit out to 80m; Low/Medium use 56m.</summary>
    public static float CraftKitCullDistance(VfxQuality quality) => quality == VfxQuality.High ? 80f : 56f;
}
