using HoverGame.Core.Simulation;

namespace HoverGame.Core.AI;

/// <summary>An <see cref="IDriver"/> whose intent is set each frame by the player (keyboard / controller input).</summary>
public sealed class HumanDriver : IDriver
{
    private InputIntent _current = InputIntent.Neutral;
    public void SetIntent(InputIntent intent) => _current = intent;
    public InputIntent Drive(in CraftState self, in DriverContext ctx, float dt) => _current;
    InputIntent IDriver.Drive(in CraftState self, in DriverContext ctx, float dt) => Drive(in self, in ctx, dt);
}
