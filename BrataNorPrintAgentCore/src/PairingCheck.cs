using System.Net;

namespace BrataNor.PrintAgent.Core;

/// <summary>
/// Periodically asks BrataNor whether it still recognises this computer's pairing, so a pairing
/// that was revoked or went stale on the server shows as rejected instead of the agent only
/// discovering it the next time it prints.
/// </summary>
public sealed class PairingCheck : IDisposable
{
    /// <summary>
    /// Fifteen minutes between checks; the first one runs at once.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

    /// <summary>
    /// A timeout here surfaces as TaskCanceledException, which AskAsync maps to Unknown rather than
    /// Rejected.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly ConfigStore _config;
    private readonly TokenStore _tokens;
    private Timer? _timer;
    private int _running; // Interlocked: at most one check in flight.

    public PairingCheck(ConfigStore config, TokenStore tokens)
    {
        _config = config;
        _tokens = tokens;
    }

    /// <summary>
    /// The first check fires immediately, then once every <see cref="Interval"/>.
    /// </summary>
    public void Start()
    {
        // The ??= makes a second Start a no-op instead of adding a second timer.
        _timer ??= new Timer(Tick, null, TimeSpan.Zero, Interval);
    }

    /// <summary>
    /// The task is discarded, but CheckNowAsync catches and logs every exception itself, so none
    /// goes unobserved.
    /// </summary>
    private void Tick(object? state) => _ = CheckNowAsync();

    public enum Verdict { Recognised, Rejected, Unknown }

    /// <summary>Only an answered pairing request settles it; anything else is "don't know".</summary>
    public static Verdict VerdictFor(HttpStatusCode status) => status switch
    {
        HttpStatusCode.OK => Verdict.Recognised,
        HttpStatusCode.Unauthorized => Verdict.Rejected,
        _ => Verdict.Unknown,
    };

    public async Task CheckNowAsync()
    {
        // Exchange returns the previous value, so a tick or manual call that lands while a check
        // is still awaiting the network returns at once.
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        try
        {
            string? token = _tokens.Read();
            // With no token there is no pairing to ask about, and the rejection flag is left as it
            // was.
            if (token is null) return;

            Verdict verdict = await AskAsync(_config.Config.EffectiveServerUrl(), token);
            // A check answered after the token changed is about a key that is no longer here;
            // the next tick, against the new key, is what sees the truth.
            if (_tokens.Read() != token) return;

            switch (verdict)
            {
                case Verdict.Recognised:
                    _tokens.SetPairingRejected(false);
                    break;
                case Verdict.Rejected:
                    // Logs only on the change to rejected, not on every tick that confirms it.
                    if (!_tokens.PairingRejected)
                        AgentLog.Write("BrataNor no longer recognises this computer's pairing; printing is stopped until it is paired again.");
                    _tokens.SetPairingRejected(true);
                    break;
                // Unknown (server unreachable or no clear answer): never claim the pairing is gone
                // just because no one answered.
            }
        }
        catch (Exception ex)
        {
            AgentLog.Write($"PairingCheck failed: {ex.Message}");
        }
        finally
        {
            // Reset in finally so a check that threw does not block all later ones.
            Interlocked.Exchange(ref _running, 0);
        }
    }

    private static async Task<Verdict> AskAsync(string baseUrl, string token)
    {
        // A server URL that cannot be resolved counts as Unknown, never as a rejection.
        if (!BrataNorServer.TryResolve(baseUrl, "/api/print-agent/pairing", out Uri? uri, out _))
            return Verdict.Unknown;

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.ParseAdd("application/json");
        try
        {
            using HttpResponseMessage response = await Http.SendAsync(request);
            return VerdictFor(response.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return Verdict.Unknown; // Offline, or nobody answered before the timeout.
        }
    }

    public void Dispose() => _timer?.Dispose();
}
