/*
 * Three unlock states, numbered Unlocked 0, Purchasable 1 and Locked 2.
 */
namespace HoverGame.Core.Progression;

public enum UnlockState { Unlocked, Purchasable, Locked }
