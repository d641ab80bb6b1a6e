/*
 * Casts rays for the core simulation against the Godot physics space. It converts System.Numerics
 * vectors to Godot vectors and back, and reports the first hit with its position, normal and
 * distance from the origin.
 */
using System.Numerics;
using System.Collections.Generic;
using Godot;
using HoverGame.Core.Ports;
using Vector3 = System.Numerics.Vector3;

namespace HoverGame.Game.Adapters;

/// <summary>
/// IPhysicsWorld implementation backed by PhysicsDirectSpaceState3D.
/// The instance is stateless beyond the world reference.
/// </summary>
public sealed class GodotPhysicsWorld : IPhysicsWorld
{
    private readonly World3D _world;

    public GodotPhysicsWorld(World3D world)
    {
        _world = world;
    }

    public bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RayHit hit)
    {
        PhysicsDirectSpaceState3D spaceState = _world.DirectSpaceState;

        Godot.Vector3 from = ToGodot(origin);
        // The end point is origin plus direction times maxDistance, so a non-unit direction
        // stretches the ray; for example, direction (0,-2,0) with maxDistance 5 reaches 10 units
        // down.
        Godot.Vector3 to = from + ToGodot(direction) * maxDistance;

        // Mask = uint.MaxValue collides against every collision layer.
        PhysicsRayQueryParameters3D query = PhysicsRayQueryParameters3D.Create(from, to, uint.MaxValue);

        Godot.Collections.Dictionary result = spaceState.IntersectRay(query);
        // An empty dictionary means the ray hit nothing; hit is set to default so the out
        // parameter is always assigned.
        if (result.Count == 0)
        {
            hit = default;
            return false;
        }

        Godot.Vector3 position = (Godot.Vector3)result["position"];
        Godot.Vector3 normal = (Godot.Vector3)result["normal"];

        hit = new RayHit(ToNumerics(position), ToNumerics(normal), from.DistanceTo(position));
        return true;
    }

    private static Godot.Vector3 ToGodot(Vector3 v) => new Godot.Vector3(v.X, v.Y, v.Z);
    private static Vector3 ToNumerics(Godot.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
}
