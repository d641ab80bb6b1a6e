/*
 * Six tutorial goals, numbered 0 to 5 in declaration order, Drive first.
 */
using System.Numerics;
using HoverGame.Core.Progression;
using HoverGame.Core.Racing;
using HoverGame.Core.Simulation;

namespace HoverGame.Core.Onboarding;

public enum TutorialGoal
{
    Drive,
    ReachGate,
    Boost,
    Fire,
    UsePerk,
    Finish,
}
