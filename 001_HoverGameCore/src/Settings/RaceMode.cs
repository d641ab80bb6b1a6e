/*
 * Race modes and ghost rivals; unset values read Standard and WorldRecord respectively.
 */
using System.Numerics;

namespace HoverGame.Core.Settings;

public enum RaceMode { Standard, TimeTrial, Expedition, PurePvP }

public enum RaceGhostRival { WorldRecord, SecondPlace, ThirdPlace, PersonalBest }
