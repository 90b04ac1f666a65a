using System.Reflection;

namespace BrataNor.PrintAgent.Core;

public static class AppInfo
{
    public const string Name = "BrataNor Print Agent";

    /// <summary>
    /// Read from the assembly's informational version, without any "+build" suffix;
    /// a build that has none reports "dev".
    /// </summary>
    public static string Version { get; } = ReadVersion();

    private static string ReadVersion()
    {
        string? informational = typeof(AppInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(informational))
            return "dev";
        int plus = informational.IndexOf('+');
        // Drops build metadata, e.g. "1.4.0+abc123" becomes "1.4.0".
        return plus < 0 ? informational : informational[..plus];
    }
}
