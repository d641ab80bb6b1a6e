namespace HoverGame.Core.Content;

/// <summary>
/// A JSON content file could not be read or mapped into a domain record.
/// </summary>
public sealed class ContentLoadException(string message, Exception? inner = null)
    : Exception(message, inner);
