/*
 * Maps the color-blind setting to eight fully opaque accent colours. For builds a new set on each
 * call, and any mode without its own branch gets the default palette. Current reads the session
 * setting on every access, so a changed setting shows on the next read. PaceGhost derives an extra
 * tint from a set instead of storing a ninth colour.
 */
using Godot;
using HoverGame.Core.Settings;

namespace HoverGame.Game.Visuals;

/// <summary>
/// Single source of truth for semantic UI/world accents so colors stay consistent and
/// respect display settings (color-blind palettes, reduced/high-contrast effects).
/// </summary>
public static class Palette
{
    public readonly record struct AccentSet(
        Color Boost,
        Color Hazard,
        Color Fuel,
        Color Repair,
        Color Player,
        Color Rival,
        Color Ghost,
        Color Highlight);

    /// <summary>
    /// Deuteranopia and Protanopia share boost, fuel, player, ghost and highlight and differ only
    /// in hazard, repair and rival. Tritanopia reuses one teal for boost and player, one red for
    /// hazard and rival, and one pink for fuel and highlight.
    /// </summary>
    public static AccentSet For(ColorblindMode mode) => mode switch
    {
        // Okabe-Ito inspired, high separation for protanopia/deuteranopia.
        ColorblindMode.Deuteranopia => new AccentSet(
            Rgb(0.337f, 0.706f, 0.914f),
            Rgb(0.902f, 0.475f, 0f),
            Rgb(0.941f, 0.894f, 0.259f),
            Rgb(0f, 0.620f, 0.451f),
            Rgb(0f, 0.447f, 0.698f),
            Rgb(0.95f, 0.75f, 0.15f),
            Rgb(0.800f, 0.475f, 0.655f),
            Rgb(0.941f, 0.894f, 0.259f)),
        ColorblindMode.Protanopia => new AccentSet(
            Rgb(0.337f, 0.706f, 0.914f),
            Rgb(0.835f, 0.369f, 0f),
            Rgb(0.941f, 0.894f, 0.259f),
            Rgb(0f, 0.667f, 0.769f),
            Rgb(0f, 0.447f, 0.698f),
            Rgb(0.902f, 0.624f, 0f),
            Rgb(0.800f, 0.475f, 0.655f),
            Rgb(0.941f, 0.894f, 0.259f)),
        ColorblindMode.Tritanopia => new AccentSet(
            Rgb(0f, 0.600f, 0.600f),
            Rgb(0.840f, 0f, 0.150f),
            Rgb(0.800f, 0.475f, 0.655f),
            Rgb(0f, 0.620f, 0.450f),
            Rgb(0f, 0.600f, 0.600f),
            Rgb(0.840f, 0f, 0.150f),
            Rgb(0.850f, 0.850f, 0.900f),
            Rgb(0.800f, 0.475f, 0.655f)),
        _ => new AccentSet(
            Rgb(0.2f, 0.9f, 1f),
            Rgb(1f, 0.25f, 0.2f),
            Rgb(1f, 0.78f, 0.2f),
            Rgb(0.3f, 0.95f, 0.5f),
            Rgb(0.3f, 0.85f, 1f),
            Rgb(1f, 0.6f, 0.25f),
            Rgb(0.72f, 0.76f, 1f),
            Rgb(1f, 0.9f, 0.5f)),
    };

    public static AccentSet Current => For(Session.Settings.Colorblind);

    /// <summary>
    /// Moves 60% from Ghost toward Boost; with the default set, R = 0.72 + 0.6 × (0.2 − 0.72) =
    /// 0.408, G = 0.844, B = 1.
    /// </summary>
    public static Color PaceGhost(AccentSet a) => a.Ghost.Lerp(a.Boost, 0.6f);

    private static Color Rgb(float r, float g, float b) => new(r, g, b, 1f);
}
