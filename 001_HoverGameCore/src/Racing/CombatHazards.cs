using System.Numerics;

namespace HoverGame.Core.Racing;

/// <summary>
/// One part-vs-wall contact the tick produced this step. The host scores a
/// focus "Hit" for a big enough impulse.
/// </summary>
public readonly record struct WallContact(Vector3 Position, float Impulse);

/// <summary>
/// One craft-vs-craft contact the tick produced this step. The host scores a
/// focus hit on a big enough impulse and owes the guest a wire kick so its
/// own prediction stops drifting.
/// </summary>
public readonly record struct CraftCollision(Vector3 Position, float Impulse);

/// <summary>
/// The value-type mirror of one craft the craft-vs-craft clash solver sees.
/// </summary>
public readonly record struct CraftContact(
    int Id,
    Vector3 Position,
    Vector3 Velocity,
    float Radius,
    float Mass);
