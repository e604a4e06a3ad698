using System.Text.Json;

namespace PelvaDex.Core.Storage;

/// <summary>A small string key/value store. Implementations decide durability (in-memory vs <see cref="JsonFileKeyValueStore"/>).</summary>
public interface IKeyValueStore
{
    /// <summary>The stored value for <paramref name="key"/>, or <c>null</c> when absent.</summary>
    string? Get(string key);

    /// <summary>Persist <paramref name="value"/> under <paramref name="key"/>, or remove the entry when <c>null</c>.</summary>
    void Set(string key, string? value);
}

/// <summary>Volatile, in-process <see cref="IKeyValueStore"/>.</summary>
public sealed class InMemoryKeyValueStore : IKeyValueStore
{
    /// <summary>
    /// Null values are never stored here; Set removes the key instead.
    /// </summary>
    private readonly Dictionary<string, string?> _values = new();
    /// <summary>
    /// Plain Dictionary is not thread-safe, so every read and write goes through this lock.
    /// </summary>
    private readonly object _gate = new();

    /// <inheritdoc />
    public string? Get(string key)
    {
        lock (_gate)
        {
            return _values.TryGetValue(key, out var value) ? value : null;
        }
    }

    /// <inheritdoc />
    public void Set(string key, string? value)
    {
        lock (_gate)
        {
            if (value == null)
            {
                _values.Remove(key);
            }
            else
            {
                _values[key] = value;
            }
        }
    }
}

/// <summary>Identity secret protector: returns values unchanged.</summary>
public sealed class NullSecretProtector : ISecretProtector
{
    /// <inheritdoc />
    public string Protect(string plaintext) => plaintext;

    /// <inheritdoc />
    public string? Unprotect(string stored) => stored;
}

/// <summary>
/// <see cref="IKeyValueStore"/> backed by a single JSON object on disk (temp-file + move), so everything
/// the app remembers survives a restart. Reads the whole file once; it is small.
/// </summary>
public sealed class JsonFileKeyValueStore : IKeyValueStore
{
    private readonly string _path;
    private readonly Dictionary<string, string?> _values;
    private readonly object _gate = new();

    public JsonFileKeyValueStore(string path)
    {
        _path = path;
        // The whole file is read once here; later changes made to the file by other processes are
        // not picked up.
        _values = Load(path);
    }

    private static Dictionary<string, string?> Load(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return new Dictionary<string, string?>();
            }

            // A JSON "null" document deserializes to null, which falls back to an empty store.
            return JsonSerializer.Deserialize<Dictionary<string, string?>>(File.ReadAllText(path)) ?? new Dictionary<string, string?>();
        }
        catch (Exception)
        {
            // Corrupt settings file: start fresh rather than refusing to launch.
            return new Dictionary<string, string?>();
        }
    }

    /// <inheritdoc />
    public string? Get(string key)
    {
        lock (_gate)
        {
            return _values.TryGetValue(key, out var value) ? value : null;
        }
    }

    /// <inheritdoc />
    public void Set(string key, string? value)
    {
        lock (_gate)
        {
            if (value == null)
            {
                // Removing an absent key is a no-op, so no disk write happens.
                if (!_values.Remove(key))
                {
                    return;
                }
            }
            else
            {
                // Writing an unchanged value skips the file rewrite.
                if (_values.TryGetValue(key, out var existing) && existing == value)
                {
                    return;
                }

                _values[key] = value;
            }

            // Persist runs inside the lock, so concurrent Sets cannot interleave their file
            // writes.
            Persist();
        }
    }

    private void Persist()
    {
        var directory = Path.GetDirectoryName(_path);
        // A bare file name has no directory part, and the current directory is used.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Write to a temp file first so a crash mid-write never corrupts the store.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_values, new JsonSerializerOptions { WriteIndented = true }));
        // The overwriting move replaces the old file in one step, so readers see either the old or
        // new content.
        File.Move(tmp, _path, overwrite: true);
    }
}
