/*
 * String key-value store; TryLoad follows the Try pattern, returning false on a miss.
 */
namespace HoverGame.Core.Ports;

public interface IStorage
{
    bool TryLoad(string key, out string value);
    void Save(string key, string value);
    void Delete(string key);
}
