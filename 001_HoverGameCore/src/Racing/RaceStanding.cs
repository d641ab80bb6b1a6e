/*
 * Immutable value type whose equality and hashing compare every field, including Time.
 */
namespace HoverGame.Core.Racing;

public readonly record struct RaceStanding(int Position, int EntrantId, string Name, bool IsPlayer, int Lap, int CheckpointsPassed, double Time, bool Finished, int FinishPlace);
