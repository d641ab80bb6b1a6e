/*
 * Decide turns a single Observation into an InputIntent; nothing else is passed in.
 */
using HoverGame.Core.Simulation;

namespace HoverGame.Core.AI;

public interface IDrivingPolicy
{
    InputIntent Decide(in Observation observation);
}
