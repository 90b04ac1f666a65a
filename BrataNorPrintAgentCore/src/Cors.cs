namespace BrataNor.PrintAgent.Core;

/// <summary>
/// The browser allowlist: only BrataNor's own origin (scheme, host and port of the effective
/// server URL) gets CORS headers, and so only its pages can read the agent's answers.
/// </summary>
public sealed class Cors
{
    readonly Func<AgentConfig> _config;

    public Cors(Func<AgentConfig> config) => _config = config;

    public bool IsAllowed(string origin) =>
        Uri.TryCreate(origin, UriKind.Absolute, out var presented)
        && Uri.TryCreate(_config().EffectiveServerUrl(), UriKind.Absolute, out var allowed)
        && string.Equals(presented.GetLeftPart(UriPartial.Authority), allowed.GetLeftPart(UriPartial.Authority),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Answers an OPTIONS preflight, including Private Network Access's request to reach a
    /// loopback address from a public page.
    /// </summary>
    public HttpResponse Preflight(string? origin, bool privateNetwork)
    {
        if (origin is null || !IsAllowed(origin))
            return HttpResponse.Error(403, "Origin not allowed", this, origin);
        var response = new HttpResponse(204, [], this, origin)
            .With("Access-Control-Allow-Methods", "GET, POST, OPTIONS")
            .With("Access-Control-Allow-Headers", "Authorization, Content-Type");
        return privateNetwork ? response.With("Access-Control-Allow-Private-Network", "true") : response;
    }
}
