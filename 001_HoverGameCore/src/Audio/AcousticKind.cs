namespace HoverGame.Core.Audio;

/// What kind of acoustic space the camera currently stands in: open air, a
/// canyon, or a cave / tunnel interior.
public enum AcousticKind { Open, Canyon, Cave }
