namespace BrataNor.PrintAgent.Core;

/// <summary>
/// Diagnostic log, agent.log in the data directory, started afresh once it grows past about
/// 1 MB. Separate from the print history.
/// </summary>
public static class AgentLog
{
    static string? _path;
    static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                // Resolved once; changing BRATANOR_AGENT_DATA_DIR later does not move the log.
                _path ??= Path.Combine(AgentPaths.DataDirectory(), "agent.log");
                var info = new FileInfo(_path);
                // Past 1,000,000 bytes the old log is deleted, not kept, and writing starts
                // afresh.
                if (info.Exists && info.Length > 1_000_000) File.Delete(_path);
                File.AppendAllText(_path, $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never be the thing that brings the agent down.
        }
    }
}
