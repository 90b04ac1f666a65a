/*
 * Joins a configured base URL and a path into an absolute Uri, allowing https for any host and
 * http only for loopback hosts. It never throws: failure comes back as false plus one of two fixed
 * messages, so every caller reports bad URLs the same way.
 */
using System.Diagnostics.CodeAnalysis;

namespace BrataNor.PrintAgent.Core;

/// <summary>
/// The one place a BrataNor base URL becomes a pair-init / connect-init / pair-finalize
/// destination, so these failures read identically whichever action was taken.
/// </summary>
public static class BrataNorServer
{
    public const string InvalidUrl = "Configured BrataNor URL is not a valid URL.";
    public const string InsecureUrl = "BrataNor URL must use https:// (only localhost may use http).";

    /// <summary>
    /// Joins the server URL with a custodian path, refusing anything but https — plus http for
    /// localhost only. Pairing over plain http to a remote host would expose the nonce and token
    /// to the network.
    /// </summary>
    public static bool TryResolve(string baseUrl, string path, [NotNullWhen(true)] out Uri? url,
        out string error)
    {
        url = null;
        error = "";
        var trimmed = baseUrl.Trim('/');
        if (!Uri.TryCreate($"{trimmed}{path}", UriKind.Absolute, out var candidate)
            || candidate.Scheme is not ("http" or "https"))
        {
            error = InvalidUrl;
            return false;
        }
        if (candidate.Scheme != "https" && !candidate.IsLoopback)
        {
            error = InsecureUrl;
            return false;
        }
        url = candidate;
        return true;
    }
}
