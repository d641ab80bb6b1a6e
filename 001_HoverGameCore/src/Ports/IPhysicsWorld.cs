using System.Numerics;
using HoverGame.Core.Simulation;

namespace HoverGame.Core.Ports;

public interface IPhysicsWorld
{
    /// Ray against the registered bodies.
    bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RayHit hit);
}
