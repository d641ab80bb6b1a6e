/*
 * Six teratorn actions; None is 0, so an unset value reads as None.
 */
namespace HoverGame.Core.Simulation;

public enum TeratornAction
{
    None,
    Circling,
    ShadowSweep,
    Screech,
    Swoop,
    TalonGrab,
}
