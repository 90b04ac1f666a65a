/*
 * Runs a minimal HTTP server on a loopback TCP port that the web app calls to read status, manage
 * label-type-to-printer mappings, print PDF or ZPL labels, and complete the pairing and
 * browser-connect handshakes. Start binds the first free port in a small window, saves it, and
 * starts an accept loop. Each connection is read until HttpRequest.TryParse yields a whole
 * request, routed by RespondAsync, answered once, then closed. Most routes need a bearer token
 * checked by TokenStore; pairing and connect instead consume one-time nonces issued by their init
 * routes. State changes raise StateChanged.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;

namespace BrataNor.PrintAgent.Core;

/// <summary>
/// The localhost endpoint the BrataNor web app talks to, e.g. http://localhost:38271.
/// </summary>
public sealed class LocalPrintServer : IAsyncDisposable
{
    /// <summary>
    /// Start tries these in order after the saved port, and the failure message reports the first
    /// and last entries as the range.
    /// </summary>
    public static readonly int[] PortWindow = [38271, 38272, 38273, 38274, 38275];
    private const int MaxPdfBytes = 10 * 1024 * 1024;
    /// <summary>
    /// The encoded length is checked before decoding, so an oversized string is refused without
    /// allocating its bytes; 10 MB of data encodes to about 13.3 MB of base64.
    /// </summary>
    private const int MaxBase64Bytes = 14 * 1024 * 1024; // ~ base64 expansion of MaxPdfBytes
    /// <summary>
    /// Reading stops once the buffer reaches this size, and an unparsed request at that point gets
    /// 413.
    /// </summary>
    private const int MaxRequestBytes = 15 * 1024 * 1024;

    /// <summary>
    /// Starts as Stopped; only SetState changes it, and every change raises StateChanged.
    /// </summary>
    public ServerState State { get; private set; } = new ServerState.Stopped();
    public event EventHandler? StateChanged;

    /// <summary>
    /// Two separate pools: pairing nonces are consumed only by /pair-finalize and connect nonces
    /// only by /connect, so a code from one flow can't complete the other.
    /// </summary>
    private readonly PairingNonces _nonces = new();
    private readonly ConnectNonces _connectNonces = new();

    private readonly ConfigStore _config;
    private readonly TokenStore _tokens;
    private readonly PrintLogStore _log;
    private readonly IPrinterService _printers;
    private readonly Cors _cors;
    /// <summary>
    /// Normally PortWindow; the optional constructor argument replaces it.
    /// </summary>
    private readonly int[] _ports;
    /// <summary>
    /// Set together by a successful Start; StopAsync cancels the token and stops the listener.
    /// </summary>
    private TcpListener? _listener;
    private CancellationTokenSource? _stop;

    public LocalPrintServer(ConfigStore config, TokenStore tokens, PrintLogStore log, IPrinterService printers,
        int[]? ports = null)
    {
        _ports = ports ?? PortWindow;
        _config = config;
        _tokens = tokens;
        _log = log;
        _printers = printers;
        // A delegate rather than a config object is passed, so Cors can read the current config
        // after later updates.
        _cors = new Cors(() => _config.Config);
    }

    public void Start()
    {
        // A second Start while running does nothing; from Stopped or Failed it retries the whole
        // port list.
        if (State is ServerState.Running) return;
        SetState(new ServerState.Starting());

        // Example: with 38273 saved, the order is 38273, 38271, 38272, 38274, 38275; a saved port
        // outside the list is ignored and the list is tried from the start.
        var configured = _config.Config.ServerPort;
        // Try the last-good port first, then the rest of the window.
        IEnumerable<int> order = _ports.Contains(configured)
            ? new[] { configured }.Concat(_ports.Where(p => p != configured))
            : _ports;

        string? lastError = null;
        foreach (var port in order)
        {
            // Binding to the loopback address keeps other machines from connecting at the socket
            // level.
            var listener = new TcpListener(IPAddress.Loopback, port);
            if (OperatingSystem.IsWindows())
                // Windows binds loopback and wildcard independently: without this another process's
                // wildcard listener on the port could still claim it.
                listener.ExclusiveAddressUse = true;
            try
            {
                // Start throws SocketException when the port is taken; the catch records the
                // message and moves on.
                listener.Start();
            }
            catch (SocketException ex)
            {
                // Port in use — try the next one in the window.
                lastError = ex.Message;
                continue;
            }
            _listener = listener;
            _stop = new CancellationTokenSource();
            // Saving the port that worked makes the next Start try it first.
            if (port != configured)
                _config.Update(c => c.ServerPort = port);
            SetState(new ServerState.Running(port));
            // Not awaited: the loop runs until the stop token is cancelled or the listener is
            // stopped, and Start returns at once.
            _ = AcceptLoopAsync(listener, _stop.Token);
            AgentLog.Write($"Listening on 127.0.0.1:{port}");
            return;
        }

        // Only the last port's socket error is kept for the message.
        var reason = lastError is null ? "" : $" ({lastError})";
        SetState(new ServerState.Failed(
            $"Ports {_ports[0]}–{_ports[^1]} are all in use{reason}. Quit any other copy of Print Agent and try again."));
    }

    public async Task StopAsync()
    {
        // Cancelling ends the loop's pending accept with OperationCanceledException and stopping
        // the listener with ObjectDisposedException; both break the loop. Open connections share
        // the token, so their reads and writes are cancelled too.
        _stop?.Cancel();
        _listener?.Stop();
        _listener = null;
        SetState(new ServerState.Stopped());
        await Task.CompletedTask;
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    /// <summary>
    /// State is assigned before the event fires, so handlers reading State see the new value.
    /// </summary>
    private void SetState(ServerState state)
    {
        State = state;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken stop)
    {
        // Connections are handled without awaiting, so a slow client never delays the next accept.
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stop); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException ex)
            {
                // A failed accept is logged and skipped rather than stopping the server.
                AgentLog.Write($"Accept failed: {ex.Message}");
                continue;
            }
            _ = HandleConnectionAsync(client, stop);
        }
    }

    /// <summary>
    /// Serves exactly one request per connection: appends each chunk to a buffer, re-parses the
    /// whole buffer until it is complete, malformed or too large, writes one response and closes
    /// the socket.
    /// </summary>
    private async Task HandleConnectionAsync(TcpClient client, CancellationToken stop)
    {
        using (client)
        {
            // Belt & braces with the 127.0.0.1 bind: a non-loopback peer never reaches a handler —
            // no status, no nonce, no token acceptance, no PDF processing.
            if (client.Client.RemoteEndPoint is not IPEndPoint { Address: var peer }
                || !IPAddress.IsLoopback(peer))
                return;

            // Linked to the server's stop token, so either a stalled client or StopAsync cancels
            // the read and the write.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
            timeout.CancelAfter(HttpLimits.ConnectionTimeout);
            var stream = client.GetStream();
            var buffer = new MemoryStream();
            // Each read takes up to 256 KB, so the buffer can overshoot MaxRequestBytes by up to
            // one chunk before the size check ends the loop.
            var chunk = new byte[256 * 1024];

            HttpResponse? response = null;
            try
            {
                while (buffer.Length < MaxRequestBytes)
                {
                    var read = await stream.ReadAsync(chunk, timeout.Token);
                    // Zero bytes means the client closed its side; an incomplete request then
                    // falls to the 400 fallback below.
                    if (read == 0) break;
                    buffer.Write(chunk, 0, read);

                    // GetBuffer exposes the backing array without copying, and the slice to Length
                    // leaves out unused capacity.
                    var result = HttpRequest.TryParse(buffer.GetBuffer().AsSpan(0, (int)buffer.Length));
                    if (result.Status == HttpRequest.ParseStatus.NeedMore) continue;
                    response = result.Status == HttpRequest.ParseStatus.Done
                        ? await RespondAsync(result.Request!)
                        : HttpResponse.Error(400, result.Error!, _cors);
                    break;
                }
                // Only reached with no response yet: a full buffer gives 413, an early close gives
                // 400.
                response ??= buffer.Length >= MaxRequestBytes
                    ? HttpResponse.Error(413, "Request body too large", _cors)
                    : HttpResponse.Error(400, "Bad request", _cors);
                // If this or anything earlier throws, the catches drop the connection without a
                // reply: cancellation and IO errors quietly, anything else with a log entry.
                await stream.WriteAsync(response.Serialize(), timeout.Token);
            }
            catch (OperationCanceledException) { /* timeout / stop */ }
            catch (IOException) { }
            catch (Exception ex) { AgentLog.Write($"Connection failed: {ex}"); }
        }
    }

    /// <summary>
    /// Routes by method, then path. /status, /pair-init, /connect-init, /pair-finalize and /connect
    /// carry no bearer check; the other routes check the token themselves, and unknown routes or
    /// methods get 404. OPTIONS preflights also pass whether the private-network request header is
    /// exactly "true".
    /// </summary>
    internal async Task<HttpResponse> RespondAsync(HttpRequest req)
    {
        var origin = req.Header("origin");
        return req.Method switch
        {
            "GET" => req.Path switch
            {
                "/status" => Status(origin),
                "/printers" => Authorised(req) ? Json(new { printers = _printers.ListPrinters() }, origin) : Unauthorised(origin),
                "/mappings" => Authorised(req) ? Json(new { mappings = _config.Config.Mappings }, origin) : Unauthorised(origin),
                "/pair-init" => PairInit(origin),
                "/connect-init" => ConnectInit(origin),
                _ => HttpResponse.Error(404, "Not found", _cors, origin),
            },
            "POST" => req.Path switch
            {
                "/mappings" => SetMappings(req, origin),
                "/print" => await PrintAsync(req, origin),
                "/test-print" => await TestPrintAsync(req, origin),
                "/pair-finalize" => PairFinalize(req, origin),
                "/connect" => Connect(req, origin),
                _ => HttpResponse.Error(404, "Not found", _cors, origin),
            },
            "OPTIONS" => _cors.Preflight(origin, req.Header("access-control-request-private-network") == "true"),
            _ => HttpResponse.Error(404, "Not found", _cors, origin),
        };
    }

    /// <summary>
    /// Used by every authorised route except /print, which calls ValidatePrint instead.
    /// </summary>
    private bool Authorised(HttpRequest req) => _tokens.Validate(req.BearerToken());
    private HttpResponse Unauthorised(string? origin) => HttpResponse.Error(401, "Unauthorized", _cors, origin);

    private HttpResponse Json<T>(T body, string? origin, int status = 200) =>
        HttpResponse.Json(body, _cors, origin, status);

    // ── /status ─────────────────────────────────────────────────────────────
    private HttpResponse Status(string? origin)
    {
        // Config is read once, so every field comes from the same config object.
        var config = _config.Config;
        // Port is the bound port while running, otherwise the saved one. Pairing is null when no
        // key id is known, and Rejected is sent only when true.
        var body = new StatusResponse
        {
            AppName = AppInfo.Name,
            Version = AppInfo.Version,
            Port = State is ServerState.Running r ? r.Port : config.ServerPort,
            Printers = _printers.ListPrinters().ToList(),
            ConfiguredLabelTypes = config.Mappings.Keys.ToList(),
            UseZpl = config.UseZpl,
            Pairing = _tokens.PairingKeyId is { } kid
                ? new PairingInfo { KeyId = kid, Rejected = _tokens.PairingRejected ? true : null }
                : null,
        };
        return Json(body, origin);
    }

    // ── /mappings ───────────────────────────────────────────────────────────
    private HttpResponse SetMappings(HttpRequest req, string? origin)
    {
        if (!Authorised(req)) return Unauthorised(origin);
        var body = req.BodyJson<MappingsBody>();
        if (body is null) return HttpResponse.Error(400, "invalid body", _cors, origin);
        // Replaces the whole table with a copy of the posted dictionary rather than merging, so
        // label types left out become unassigned.
        _config.Update(c => c.Mappings = new Dictionary<string, PrinterMapping>(body.Mappings));
        return Json(new { ok = true }, origin);
    }

    // ── /print ──────────────────────────────────────────────────────────────
    private async Task<HttpResponse> PrintAsync(HttpRequest req, string? origin)
    {
        if (!_tokens.ValidatePrint(req.BearerToken())) return Unauthorised(origin);
        // A null body is answered without logging, since a log entry needs the request's job id
        // and label type; every later failure goes through Fail and is logged.
        var pr = req.BodyJson<LocalPrintRequest>();
        if (pr is null) return HttpResponse.Error(400, "invalid body", _cors, origin);

        // local helper to shorten early-exit lines below
        HttpResponse Fail(string error, string? printer = null) => LogAndReply(pr, printer, false, error, origin);

        // Copies default to 1; for example 0 or 11 is refused before any printer lookup.
        var copies = pr.Copies ?? 1;
        if (copies < 1 || copies > 10) return Fail("copies must be between 1 and 10.");

        // Lowercased, so "PDF" and "Zpl" pass, and the print branch below compares the lowered
        // value.
        var fileType = pr.FileType.ToLowerInvariant();
        if (fileType is not ("pdf" or "zpl"))
            return Fail($"Unsupported fileType '{pr.FileType}'. Expected 'pdf' or 'zpl'.");

        // Failures before a mapping is found are logged with a null printer name.
        if (!_config.Config.Mappings.TryGetValue(pr.LabelType, out var mapping))
            return Fail($"{pr.LabelType} has not been assigned to a printer yet.");
        if (!_printers.Exists(mapping.PrinterName))
            return Fail($"Printer '{mapping.PrinterName}' is no longer installed on this computer.", mapping.PrinterName);

        var base64 = pr.Base64Content;
        if (base64 is null)
            return Fail("base64Content required (fileUrl downloads are disabled in this version).", mapping.PrinterName);
        // The encoded length guards decoding; the decoded size is checked again below because the
        // encoded limit is only approximate.
        if (base64.Length > MaxBase64Bytes)
            return Fail($"PDF is too large to print (max {MaxPdfBytes / (1024 * 1024)} MB).", mapping.PrinterName);

        byte[] data;
        try { data = Convert.FromBase64String(base64); }
        catch (FormatException) { return Fail("Could not decode base64 PDF content.", mapping.PrinterName); }
        if (data.Length == 0) return Fail("Decoded PDF is empty.", mapping.PrinterName);
        if (data.Length > MaxPdfBytes)
            return Fail($"PDF is too large to print (max {MaxPdfBytes / (1024 * 1024)} MB).", mapping.PrinterName);

        try
        {
            // ZPL bytes go raw with no paper size; PDFs carry the mapping's paper size.
            if (fileType == "zpl")
                await _printers.PrintRawAsync(data, mapping.PrinterName, copies);
            else
                await _printers.PrintPdfAsync(data, mapping.PrinterName, mapping.PaperSize, copies);
        }
        catch (Exception ex)
        {
            AgentLog.Write($"Print failed ({pr.LabelType} → {mapping.PrinterName}): {ex}");
            // A PrintException message is passed through as is; any other exception is prefixed so
            // the reply says printing failed.
            return Fail(ex is PrintException ? ex.Message : $"Printing failed: {ex.Message}", mapping.PrinterName);
        }

        return LogAndReply(pr, mapping.PrinterName, true, null, origin);
    }

    /// <summary>
    /// Every /print outcome after body parsing ends here: one log entry, and a reply with the same
    /// success flag, 200 on success and 400 on any failure, printer errors included.
    /// </summary>
    private HttpResponse LogAndReply(LocalPrintRequest pr, string? printer, bool success, string? error, string? origin)
    {
        _log.Append(new PrintLogEntry
        {
            JobId = pr.JobId,
            LabelType = pr.LabelType,
            PrinterName = printer,
            OrderNumber = pr.Metadata?.OrderNumber,
            Carrier = pr.Metadata?.Carrier,
            Success = success,
            Error = error,
        });
        return Json(new LocalPrintResult
        {
            Success = success,
            JobId = pr.JobId,
            Printer = printer,
            Error = error,
            Message = success ? "Print job sent successfully" : null,
        }, origin, success ? 200 : 400);
    }

    // ── /test-print ─────────────────────────────────────────────────────────
    private async Task<HttpResponse> TestPrintAsync(HttpRequest req, string? origin)
    {
        if (!Authorised(req)) return Unauthorised(origin);
        // A missing or unparsable body becomes an empty one, which then fails printer resolution
        // with 400.
        var body = req.BodyJson<TestPrintBody>() ?? new TestPrintBody();

        string? printer = null, paper = null;
        // An installed explicit printer wins and prints on A6; an unknown printer name falls back
        // to the label mapping instead of failing.
        if (body.PrinterName is { } explicitPrinter && _printers.Exists(explicitPrinter))
        {
            printer = explicitPrinter;
            paper = "A6";
        }
        else if (body.LabelType is { } lt && _config.Config.Mappings.TryGetValue(lt, out var mapping))
        {
            printer = mapping.PrinterName;
            paper = mapping.PaperSize;
        }

        if (printer is null)
            return Json(new LocalPrintResult { Success = false, JobId = "test", Error = "No printer or mapping resolvable from request" }, origin, 400);

        try
        {
            // Always one PDF page; unlike /print, nothing goes to the print log and a printer
            // error returns 500.
            await _printers.PrintPdfAsync(SimplePdf.TestPage(printer, body.LabelType ?? ""), printer, paper, 1);
            return Json(new LocalPrintResult { Success = true, JobId = "test", Printer = printer, Message = "Test page sent" }, origin);
        }
        catch (Exception ex)
        {
            return Json(new LocalPrintResult
            {
                Success = false, JobId = "test", Printer = printer,
                Error = ex is PrintException ? ex.Message : $"Printing failed: {ex.Message}",
            }, origin, 500);
        }
    }

    /// <summary>UI entry point for the tray's per-row "Test print" — shares the printing path.</summary>
    public async Task<string?> PrintTestPageAsync(string labelType)
    {
        // Returns null on success or a message for the tray. A missing mapping returns without
        // logging; an uninstalled printer or a print failure is logged under job id "test".
        if (!_config.Config.Mappings.TryGetValue(labelType, out var mapping))
            return $"Choose a printer for {labelType} first.";
        string? error = null;
        if (!_printers.Exists(mapping.PrinterName))
            error = $"Printer '{mapping.PrinterName}' is no longer installed on this computer.";
        else
        {
            try { await _printers.PrintPdfAsync(SimplePdf.TestPage(mapping.PrinterName, labelType), mapping.PrinterName, mapping.PaperSize, 1); }
            catch (Exception ex) { error = ex is PrintException ? ex.Message : $"Printing failed: {ex.Message}"; }
        }
        _log.Append(new PrintLogEntry { JobId = "test", LabelType = labelType, PrinterName = mapping.PrinterName, Success = error is null, Error = error });
        return error;
    }

    // ── pairing / connect ───────────────────────────────────────────────────
    private HttpResponse PairInit(string? origin)
    {
        // No token or origin check here; expiresIn tells the caller in whole seconds how long the
        // nonce is meant to last before /pair-finalize.
        var nonce = _nonces.Issue();
        return Json(new
        {
            nonce,
            expiresIn = (int)PairingNonces.Ttl.TotalSeconds,
            appName = AppInfo.Name,
            version = AppInfo.Version,
            browserConnect = StatusResponse.BrowserConnectRevision,
        }, origin);
    }

    private HttpResponse PairFinalize(HttpRequest req, string? origin)
    {
        var body = req.BodyJson<PairFinalizeBody>();
        if (body is null) return HttpResponse.Error(400, "Invalid body — expected { nonce, token }.", _cors, origin);
        // The checks run in order: body, nonce via Consume, then token shape; only a request
        // passing all three reaches Store.
        if (!_nonces.Consume(body.Nonce))
            return HttpResponse.Error(400, "Pairing nonce expired or unknown.", _cors, origin);
        if (!TokenStore.IsWellFormed(body.Token))
            return HttpResponse.Error(400, "Pairing token has the wrong shape.", _cors, origin);
        _tokens.Store(body.Token);
        return Json(new { ok = true }, origin);
    }

    private HttpResponse ConnectInit(string? origin)
    {
        // Only the real BrataNor page (allowlisted origin) gets codes — a random localhost page
        // could otherwise mint them.
        if (origin is null || !_cors.IsAllowed(origin))
            return HttpResponse.Error(403, "Connect codes are only issued to BrataNor.", _cors, origin);
        // A 409 tells the page to pair before asking for a connect code.
        if (!_tokens.HasToken) return HttpResponse.Error(409, NotPaired, _cors, origin);
        var nonce = _connectNonces.Issue();
        return Json(new { nonce, expiresIn = (int)ConnectNonces.Ttl.TotalSeconds }, origin);
    }

    private HttpResponse Connect(HttpRequest req, string? origin)
    {
        var body = req.BodyJson<ConnectBody>();
        if (body is null) return HttpResponse.Error(400, "Invalid body — expected { nonce, grant }.", _cors, origin);
        // 409 signals "pair first".
        if (!_tokens.HasToken) return HttpResponse.Error(409, NotPaired, _cors, origin);
        // The paired check runs before Consume, so an unpaired request leaves the connect nonce
        // untouched.
        if (!_connectNonces.Consume(body.Nonce))
            return HttpResponse.Error(400, "Connect code expired or unknown.", _cors, origin);

        // IssuePass yields either a pass or a refusal: NotPaired maps to 409 and any other refusal
        // to 403. The lifetime in the reply comes from BrowserPasses.Lifetime.
        var (pass, refusal) = _tokens.IssuePass(body.Nonce, body.Grant);
        return refusal switch
        {
            null => Json(new { ok = true, token = pass, expiresIn = (int)BrowserPasses.Lifetime.TotalSeconds }, origin),
            TokenStore.PassRefusal.NotPaired => HttpResponse.Error(409, NotPaired, _cors, origin),
            _ => HttpResponse.Error(403, "BrataNor didn't vouch for this browser with this computer's pairing.", _cors, origin),
        };
    }

    // ── body models ─────────────────────────────────────────────────────────
    private const string NotPaired = "This computer isn't paired with BrataNor.";
    /// <summary>
    /// JSON bodies read through BodyJson; "required" marks members the posted JSON is expected to
    /// supply.
    /// </summary>
    private sealed class MappingsBody { public required Dictionary<string, PrinterMapping> Mappings { get; set; } }
    /// <summary>
    /// Both members are optional; TestPrintAsync decides which one is used.
    /// </summary>
    private sealed class TestPrintBody { public string? LabelType { get; set; } public string? PrinterName { get; set; } }
    private sealed class PairFinalizeBody { public required string Nonce { get; set; } public required string Token { get; set; } }
    private sealed class ConnectBody { public required string Nonce { get; set; } public required string Grant { get; set; } }
}
