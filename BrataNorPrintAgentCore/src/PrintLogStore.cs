namespace BrataNor.PrintAgent.Core;

/// <summary>
/// The last 200 print jobs - survives restarts so the operator can verify after the fact that
/// something did or did not print. Every access takes _gate.
/// </summary>
public sealed class PrintLogStore
{
    public const int MaxEntries = 200;

    readonly string _path;
    List<PrintLogEntry> _entries;
    readonly object _gate = new();

    public event EventHandler<PrintLogEntry>? Appended;

    public PrintLogStore(string dataDirectory)
    {
        _path = Path.Combine(dataDirectory, "print-log.json");
        _entries = Load(_path);
    }

    /// <summary>
    /// Newest first, capped at 200.
    /// </summary>
    public IReadOnlyList<PrintLogEntry> Entries
    {
        // A copy, so callers can enumerate without holding _gate.
        get { lock (_gate) return _entries.ToList(); }
    }

    /// <summary>
    /// Adds the entry at the front, trims to MaxEntries and saves; Appended fires even when the
    /// save fails.
    /// </summary>
    public void Append(PrintLogEntry entry)
    {
        lock (_gate)
        {
            _entries.Insert(0, entry);
            // E.g. 201 entries after the insert lose the oldest one.
            if (_entries.Count > MaxEntries) _entries.RemoveRange(MaxEntries, _entries.Count - MaxEntries);
            try { AgentPaths.WriteAtomically(_path, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(_entries, AgentJson.Options)); }
            catch (Exception ex)
            {
                AgentLog.Write($"PrintLogStore.Save failed: {ex.Message}");
            }
        }

        // Raised outside the lock so handlers can read Entries.
        Appended?.Invoke(this, entry);
    }

    static List<PrintLogEntry> Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return new List<PrintLogEntry>();
            // A loaded file longer than MaxEntries is not trimmed until the next Append.
            return System.Text.Json.JsonSerializer.Deserialize<List<PrintLogEntry>>(File.ReadAllBytes(path), AgentJson.Options)
                   ?? new List<PrintLogEntry>();
        }
        catch
        {
            // An unreadable file gives an empty log, and the next Append overwrites it with the
            // new list.
            return new List<PrintLogEntry>();
        }
    }
}
