/*
 * Four settings enums; each unset value reads as its first member, such as Low.
 */
namespace HoverGame.Core.Settings;

public enum VfxQuality { Low, High }
public enum Handedness { RightHanded, LeftHanded }
public enum ColorblindMode { None, Protanopia, Deuteranopia, Tritanopia }
public enum TouchScheme { Stick, Tank }
