using HoverGame.Core.Simulation;

namespace HoverGame.Core.Net;

/// <summary>One fixed-step's worth of player intent, sent client→server and used for both
/// local prediction and authoritative replay.</summary>
/// <param name="ClientTick">Client's fixed-step counter at which this input is/should be applied.</param>
/// <param name="Intent">Quantized axes + button bitmask.</param>
/// <param name="LastServerTick">Latest authoritative tick the client has applied.</param>
public readonly record struct InputCommand(uint ClientTick, InputIntent Intent, uint LastServerTick = 0);
