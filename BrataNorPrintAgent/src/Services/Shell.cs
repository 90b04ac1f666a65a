using System.Diagnostics;

namespace BrataNor.PrintAgent.Services;

public static class Shell
{
    /// Opens a URL in the default browser, or a folder in Explorer.
    public static void Open(string target) =>
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
}
