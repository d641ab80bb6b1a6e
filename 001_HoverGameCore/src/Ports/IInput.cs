/*
 * Sample returns one InputIntent each time a caller polls the input source.
 */
using HoverGame.Core.Simulation;

namespace HoverGame.Core.Ports;

public interface IInput
{
    InputIntent Sample();
}
