using HoverGame.Core.Ports;

namespace HoverGame.Tests;

/// <summary>Test helper: an in-memory <see cref="IStorage"/>, one string per key.</summary>
internal sealed class MemoryStorage : Dictionary<string, string>, IStorage
{
    public bool TryLoad(string key, out string value) => TryGetValue(key, out value!);
    public void Save(string key, string value) => this[key] = value;
    public void Delete(string key) => Remove(key);
}
