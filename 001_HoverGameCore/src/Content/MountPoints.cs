/*
 * Holds a vehicle class's item caps for its weapon, distraction and shield slots, and maps a slot
 * key to its cap.
 */
using System;

namespace HoverGame.Core.Content;

/// <summary>
/// Maximum equipped items per class, by mount-point slot. Every slot
/// defaults to 1 and never caps below 1.
/// </summary>
public sealed record MountPoints
{
    /// <summary>
    /// A cap set to 0 or below still reads as 1 through Cap, which clamps with Math.Max.
    /// </summary>
    public int Weapon { get; init; } = 1;
    public int Distraction { get; init; } = 1;
    public int Shield { get; init; } = 1;

    /// <summary>Cap for a slot key ("weapon"/"distraction"/"shield").</summary>
    public int Cap(string slotKey) => Math.Max(1, slotKey switch
    {
        "weapon" => Weapon,
        "distraction" => Distraction,
        "shield" => Shield,
        _ => 1
    });
}
