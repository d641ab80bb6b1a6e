/*
 * Byte-backed with explicit numbers, so each member keeps its value if reordered.
 */
namespace HoverGame.Core.Content;

public enum HeadingDir : byte { World = 0, LineNormal = 1 }
