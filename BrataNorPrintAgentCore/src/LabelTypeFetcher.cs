using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace BrataNor.PrintAgent.Core;

/// <summary>
/// Pulls the label-type list from BrataNor (<c>GET /api/print-agent/label-types</c>) using the
/// operator's pairing token and caches it in the local config so later runs aren't blank if the
/// network drops.
/// </summary>
public sealed class LabelTypeFetcher
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// LabelTypes is required and names are matched case-sensitively, so a body without
    /// "labelTypes" fails to deserialize and is reported as a shape error.
    /// </summary>
    private sealed class Body
    {
        public required List<LabelTypeRow> LabelTypes { get; set; }
    }

    private readonly ConfigStore _config;
    private readonly TokenStore _tokens;

    public LabelTypeFetcher(ConfigStore config, TokenStore tokens)
    {
        _config = config;
        _tokens = tokens;
    }

    /// <exception cref="PrintException">No token, no reachable server, or a response we can't read.</exception>
    public async Task<List<LabelTypeRow>> RefreshAsync()
    {
        string token = _tokens.Read() ?? throw new PrintException("Pair this computer with BrataNor first.");

        if (!BrataNorServer.TryResolve(_config.Config.EffectiveServerUrl(), "/api/print-agent/label-types", out Uri? uri, out string reason))
            throw new PrintException(reason);

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.ParseAdd("application/json");

        HttpResponseMessage response;
        try { response = await Http.SendAsync(request); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { throw new PrintException($"Couldn't reach BrataNor: {ex.Message}"); }

        // Disposes the response on every throw path below as well as on return.
        using (response)
        {
            // Sets the same marker PairingCheck sets, so a 401 seen here also shows the pairing as
            // rejected.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                _tokens.SetPairingRejected(true);
                throw new PrintException("BrataNor no longer recognises this computer's pairing. Unpair it in Settings, then pair it again.");
            }
            if (response.StatusCode != HttpStatusCode.OK)
                throw new PrintException($"Server returned HTTP {(int)response.StatusCode}.");

            Body? body;
            try
            {
                // A read failure, malformed JSON or a literal null all end as a null body.
                byte[] bytes = await response.Content.ReadAsByteArrayAsync();
                body = JsonSerializer.Deserialize<Body>(bytes, AgentJson.Options);
            }
            catch { body = null; }

            if (body is null) throw new PrintException("Server response didn't match the expected shape.");

            // It authenticated, so the pairing is recognised: clear any stale rejection marker.
            _tokens.SetPairingRejected(false);

            // The cache is replaced only after a successful parse, so any failure above leaves the
            // previous list for offline runs.
            _config.Update(c =>
            {
                c.LabelTypeCache = body.LabelTypes;
                c.LastLabelTypeFetchAt = DateTimeOffset.UtcNow;
            });
            return body.LabelTypes;
        }
    }
}
