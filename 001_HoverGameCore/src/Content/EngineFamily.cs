/*
 * Three engine families; an unset value defaults to Turbine, numbered zero.
 */
namespace HoverGame.Core.Content;

public enum EngineFamily { Turbine, SplitRadiator, Integrated }
