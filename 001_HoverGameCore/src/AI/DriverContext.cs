/*
 * Carries the race snapshot one computer driver reads: rival states, hazard circles, its standing
 * in the field, progress values, and an optional perk and integrity limit.
 */
using System.Numerics;
using HoverGame.Core.Racing;

namespace HoverGame.Core.AI;

public readonly record struct RivalView(int Id, Vector3 Position, Vector3 Velocity, float Progress, bool Finished=false);

public readonly record struct HazardDanger(Vector3 Position, float Radius, float Avoid);

public readonly record struct DriverContext(
    IReadOnlyList<RivalView> Rivals,
    int Position,
    int FieldSize,
    float SelfProgress,
    float LeaderProgress,
    float PlayerProgress,
    IReadOnlyList<HazardDanger>? Dangers=null,
    PerkKind? Perk=null,
    float MaxIntegrity=0f)
{
    public IReadOnlyList<HazardDanger> ActiveDangers => Dangers ?? Array.Empty<HazardDanger>();
    public static DriverContext None { get => new(Array.Empty<RivalView>(), 1, 1, 0, 0, 0, null, null, 0f); }

    /// <summary>
    /// Positive when ahead of the player, negative when behind; GapToLeader is zero or negative
    /// whenever LeaderProgress is at least SelfProgress.
    /// </summary>
    public float GapToPlayer => SelfProgress - PlayerProgress;
    public float GapToLeader => SelfProgress - LeaderProgress;
}
