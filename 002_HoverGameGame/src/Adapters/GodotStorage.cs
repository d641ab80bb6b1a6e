using Godot;
using FileAccess = Godot.FileAccess;
using HoverGame.Core.Ports;

namespace HoverGame.Game.Adapters;

/// <summary>
/// IStorage backed by the Godot user:// filesystem. Values are written as
/// plain text; callers handle serialization themselves.
/// </summary>
public sealed class GodotStorage : IStorage
{
    private static string PathFor(string key) => "user://" + key + ".json";

    public bool TryLoad(string key, out string value)
    {
        string path = PathFor(key);
        if (!FileAccess.FileExists(path))
        {
            value = string.Empty;
            return false;
        }

        value = FileAccess.GetFileAsString(path);
        // A file that exists but is empty counts as not loaded, though value is still set to the
        // empty text.
        return !string.IsNullOrEmpty(value);
    }

    public void Save(string key, string value)
    {
        using FileAccess file = FileAccess.Open(PathFor(key), FileAccess.ModeFlags.Write);
        if (file == null)
        {
            GD.PushError($"GodotStorage: could not open {PathFor(key)} for write: {FileAccess.GetOpenError()}");
            return;
        }

        file.StoreString(value);
    }

    public void Delete(string key)
    {
        string path = PathFor(key);
        if (FileAccess.FileExists(path))
        {
            // Nothing is done when the file is absent, so deleting an unknown key is a no-op.
            DirAccess.RemoveAbsolute(path);
        }
    }
}
