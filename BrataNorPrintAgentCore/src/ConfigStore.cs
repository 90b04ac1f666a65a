using System.Text.Json;

namespace BrataNor.PrintAgent.Core;

/// <summary>
/// Owns config.json: load at startup, raise Changed on every edit. Does not persist the
/// pairing token - that is TokenStore's job.
/// </summary>
public sealed class ConfigStore
{
    readonly object _gate = new();
    readonly string _path;
    AgentConfig _config;

    public event EventHandler? Changed;

    public ConfigStore(string dataDirectory)
    {
        _path = Path.Combine(dataDirectory, "config.json");
        _config = Load(_path, dataDirectory);
    }

    public AgentConfig Config
    {
        get { lock (_gate) return _config; }
    }

    /// <summary>
    /// Mutates a copy, swaps it in and saves it. Raises Changed whether or not anything
    /// actually changed.
    /// </summary>
    public void Update(Action<AgentConfig> change)
    {
        lock (_gate)
        {
            // The JSON round-trip makes a deep copy, so an AgentConfig a caller already holds
            // never changes under it.
            var copy = JsonSerializer.Deserialize<AgentConfig>(
                JsonSerializer.SerializeToUtf8Bytes(_config, AgentJson.Options), AgentJson.Options)!;
            // Runs under _gate; if it throws, _config and the file stay as they were and Changed
            // is not raised.
            change(copy);
            _config = copy;
            Save();
        }
        // Raised outside the lock so handlers can read Config or call Update again.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Sets the printer mapping for a label type; a null mapping removes it.
    /// </summary>
    public void SetMapping(string labelType, PrinterMapping? mapping)
    {
        Update(c =>
        {
            if (mapping == null) c.Mappings.Remove(labelType);
            else c.Mappings[labelType] = mapping;
        });
    }

    void Save()
    {
        try
        {
            AgentPaths.WriteAtomically(_path, JsonSerializer.SerializeToUtf8Bytes(_config, AgentJson.Pretty));
        }
        catch (Exception ex)
        {
            // A failed save is logged and swallowed; the in-memory config still holds the change.
            AgentLog.Write($"ConfigStore.Save failed: {ex.Message}");
        }
    }

    // A config.json that fails to load must not block startup: quarantine it so the agent comes up
    // with defaults and the next successful Update rewrites a fresh, valid file in its place.
    static AgentConfig Load(string path, string dataDirectory)
    {
        if (!File.Exists(path)) return new AgentConfig();

        try
        {
            // A file holding JSON null also yields defaults.
            return JsonSerializer.Deserialize<AgentConfig>(File.ReadAllBytes(path), AgentJson.Options) ?? new AgentConfig();
        }
        catch (Exception ex)
        {
            var stamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Unix-seconds suffix; a second failure within the same second makes the move fail and
            // config.json stays put.
            var quarantine = Path.Combine(dataDirectory, $"config.unreadable-{stamp}.json");
            try { File.Move(path, quarantine); }
            catch { /* Nothing sensible to do; defaults still apply */ }
            AgentLog.Write($"ConfigStore: config.json unreadable ({ex.Message}); moved to {Path.GetFileName(quarantine)}");
            return new AgentConfig();
        }
    }
}
