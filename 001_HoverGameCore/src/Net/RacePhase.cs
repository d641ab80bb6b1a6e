/*
 * Byte-backed, so each phase fits one byte; an unset value reads Lobby.
 */
namespace HoverGame.Core.Net;

public enum RacePhase : byte { Lobby, Countdown, Racing, Results }
