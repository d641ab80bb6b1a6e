using System.Numerics;
using HoverGame.Core.Simulation;

namespace HoverGame.Core.Ports;

public interface IRenderer
{
    /// Updates one craft's mesh transform from its simulated state.
    void SyncCraft(int craftId, in CraftState state);

    /// Lets the host camera frame this target without knowing how it renders.
    void SetCameraTarget(Vector3 position, Quaternion orientation);
}
