using System.Numerics;
using HoverGame.Core.Simulation;

namespace HoverGame.Core.AI;

public enum FieldDifficulty { Easy, Medium, Hard }

/// One of the replaceable brains. `Drive` turns the shared world view
/// (`DriverContext`) into this craft's controls for this tick.
public interface IDriver
{
    InputIntent Drive(in CraftState self, in DriverContext ctx, float dt);
}
