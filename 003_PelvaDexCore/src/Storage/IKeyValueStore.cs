namespace PelvaDex.Core.Storage;

/// <summary>Plain (non-secret) key/value settings.</summary>
public interface IKeyValueStore
{
    string? Get(string key);
    /// <summary>
    /// Setting a null value stores null against the key.
    /// </summary>
    void Set(string key, string? value);
}
