namespace BrataNor.PrintAgent.Core;

/// <summary>
/// Where the agent keeps its files, and how it writes them.
/// </summary>
public static class AgentPaths
{
    /// <summary>
    /// The data directory: BRATANOR_AGENT_DATA_DIR when set, otherwise under local application data.
    /// Created if missing.
    /// </summary>
    public static string DataDirectory()
    {
        var overridden = Environment.GetEnvironmentVariable("BRATANOR_AGENT_DATA_DIR");
        // A whitespace-only override is ignored and the local application data path is used.
        var directory = !string.IsNullOrWhiteSpace(overridden)
            ? overridden
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrataNor", "Print Agent");
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Writes to a temporary file beside the target, then moves it over the target.
    /// </summary>
    internal static void WriteAtomically(string path, byte[] bytes)
    {
        // The temp name is fixed, so two writers of the same path must be serialised by their
        // callers.
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, bytes);
        // Overwriting move: if the write throws, the previous target is untouched and only the
        // .tmp file is partial.
        File.Move(temp, path, true);
    }
}
