/*
 * Explicit values make Ongoing 0, so an unset status reads as Ongoing.
 */
namespace HoverGame.Core.Racing;

public enum EscortStatus { Ongoing = 0, Succeeded = 1, Failed = 2 }
