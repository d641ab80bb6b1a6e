/*
 * Records where a ray struck the world: hit point, surface normal, and distance along the ray.
 */
using System.Numerics;

namespace HoverGame.Core.Ports;

public readonly record struct RayHit(Vector3 Point, Vector3 Normal, float Distance);
