/*
 * Hands out serial values from per-key counters that persist across runs. The constructor loads
 * each key's next index from a JSON file into a concurrent dictionary. Next, NextBatch, Advance
 * and SetIndex take the lock, move the counter and rewrite the file, while Peek and PeekBatch only
 * read it. The provider turns an index into text using the config, so one index can render
 * differently under different settings.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

namespace BelreLia.Core.Serialization;

public class SerialService
{
    private readonly string _statePath;
    private readonly ConcurrentDictionary<string, long> _indices = new();
    private readonly Dictionary<string, ISerialProvider> _providers = new();
    private readonly object _lock = new();

    public SerialService(string? statePath = null)
    {
        _statePath = statePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LabelDesigner", "serial-state.json");

        _providers["Decimal"] = new DecimalSerialProvider();
        _providers["Radix"] = new RadixSerialProvider();

        LoadState();
    }

    public string Next(SerialConfig config)
    {
        lock (_lock)
        {
            var idx = _indices.GetOrAdd(config.Key, 0);
            var provider = GetProvider(config);
            var value = provider.GetValue(idx, config);
            // The value is formatted before the increment: a new key returns index 0's value and
            // leaves 1 stored.
            _indices[config.Key] = idx + 1;
            SaveState();
            return value;
        }
    }

    public List<string> NextBatch(SerialConfig config, int count)
    {
        lock (_lock)
        {
            var result = new List<string>(count);
            var provider = GetProvider(config);
            var idx = _indices.GetOrAdd(config.Key, 0);
            for (var i = 0; i < count; i++)
                result.Add(provider.GetValue(idx + i, config));
            // The counter is stored once per batch: 5 values from index 3 use 3 to 7 and leave 8.
            _indices[config.Key] = idx + count;
            SaveState();
            return result;
        }
    }

    public string Peek(SerialConfig config)
    {
        // For an unseen key, GetOrAdd inserts 0 in memory only; the file gains that key on the
        // next write.
        var idx = _indices.GetOrAdd(config.Key, 0);
        return GetProvider(config).GetValue(idx, config);
    }

    public List<string> PeekBatch(SerialConfig config, int count)
    {
        if (count <= 0)
            return [];

        lock (_lock)
        {
            var provider = GetProvider(config);
            var index = _indices.GetOrAdd(config.Key, 0);
            var values = new List<string>(count);
            for (var i = 0; i < count; i++)
                values.Add(provider.GetValue(index + i, config));
            return values;
        }
    }

    public void Advance(SerialConfig config, int count)
    {
        if (count <= 0)
            return;

        lock (_lock)
        {
            var idx = _indices.GetOrAdd(config.Key, 0);
            _indices[config.Key] = idx + count;
            SaveState();
        }
    }

    /// <summary>
    /// Unlike Peek, an unknown key reads as 0 and is not added.
    /// </summary>
    public long GetIndex(string key) => _indices.GetValueOrDefault(key, 0);

    public void SetIndex(string key, long index)
    {
        lock (_lock)
        {
            _indices[key] = index;
            SaveState();
        }
    }

    public void Reset(SerialConfig config) => SetIndex(config.Key, 0);

    public void ResetFromValue(SerialConfig config, string value)
    {
        // Stores the parsed index, so the next Next call formats that index.
        var idx = GetProvider(config).ParseIndex(value, config);
        SetIndex(config.Key, idx);
    }

    private ISerialProvider GetProvider(SerialConfig config) =>
        _providers.GetValueOrDefault(config.Radix != 10 ? "Radix" : "Decimal") ?? _providers["Decimal"];

    private void LoadState()
    {
        // A missing, unreadable or malformed file is ignored, which leaves the counters empty so
        // every key starts at 0.
        try
        {
            if (!File.Exists(_statePath)) return;
            var json = File.ReadAllText(_statePath);
            var state = JsonSerializer.Deserialize(json, BelreLiaJsonContext.Default.DictionaryStringInt64);
            if (state is null) return;
            // Loaded entries overwrite any same-named key already in memory.
            foreach (var kv in state)
                _indices[kv.Key] = kv.Value;
        }
        catch { /* ignore */ }
    }

    private void SaveState()
    {
        // Write errors are swallowed, so the in-memory counter still advances when the file is not
        // updated.
        try
        {
            var dir = Path.GetDirectoryName(_statePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // The JSON goes to a .tmp file and is then moved over the state file, so the file is
            // replaced in one move rather than rewritten in place.
            var tempPath = _statePath + ".tmp";
            // A copy of the dictionary is serialized, giving a snapshot of the counters.
            var json = JsonSerializer.Serialize(
                new Dictionary<string, long>(_indices),
                BelreLiaJsonContext.Default.DictionaryStringInt64);
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, _statePath, overwrite: true);
        }
        catch { /* ignore */ }
    }
}
