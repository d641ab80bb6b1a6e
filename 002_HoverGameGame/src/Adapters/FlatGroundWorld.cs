using System.Numerics;
using HoverGame.Core.Ports;

namespace HoverGame.Game.Adapters;

/// <summary>
/// Trivial <see cref="IPhysicsWorld"/> for harnesses and unit-style runs: casts a
/// vertical ray against the horizontal plane <c>y = groundY</c>. No Godot, no world
/// geometry. Lets the hover-feeler / first-person drivers run without a procedural
/// track.
/// </summary>
public sealed class FlatGroundWorld : IPhysicsWorld
{
    private readonly float _groundY;

    public FlatGroundWorld(float groundY = 0f)
    {
        _groundY = groundY;
    }

    public bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RayHit hit)
    {
        if (direction.Y >= 0)
        {
            hit = default;
            return false;
        }

        var t = (origin.Y - _groundY) / -direction.Y;
        if (t < 0 || t > maxDistance)
        {
            hit = default;
            return false;
        }

        hit = new RayHit(origin + (direction * t), Vector3.UnitY, t);
        return true;
    }
}
