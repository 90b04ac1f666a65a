/*
 * Drives the local print server end to end over HTTP and raw TCP through TestAgent, whose printers
 * are spool subfolders, so a printed job shows up as a file and can be counted and read back. The
 * tests pin down which routes answer without a token (status, pair-init, connect-init, the
 * preflight) and which need the stored bearer token. They check that pairing binds a token to a
 * single-use nonce, and that the connect flow trades a grant for a pass that may print but not
 * manage. Port fallback, request parsing and the size limit are checked too. The "server"
 * collection runs these tests one at a time.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using BrataNor.PrintAgent.Core;

namespace BrataNor.PrintAgent.Tests;

[Collection("server")]
public class LocalPrintServerTests
{
    /// <summary>
    /// The default job content: a one-page PDF built by SimplePdf.TestPage, sent as base64 because
    /// the print route takes base64Content.
    /// </summary>
    static readonly string Pdf = Convert.ToBase64String(SimplePdf.TestPage("Zebra", "auspost"));
    static readonly string Zpl = Convert.ToBase64String("^XA^FDHello^FS^XZ"u8.ToArray());

    /// <summary>
    /// Builds the anonymous object that is serialized as the /print body; when no content is given,
    /// the PDF is sent even with a non-pdf fileType, so a case like "png" fails on the type and not
    /// on the bytes.
    /// </summary>
    static object Job(string labelType, string fileType = "pdf", string? content = null, int copies = 1) => new
    {
        labelType, jobId = "job-1", fileType, copies, base64Content = content ?? Pdf,
        metadata = new { orderNumber = "A100" },
    };

    /// <summary>
    /// Starts an agent with printers Zebra and Laser, stores the token and maps two label types.
    /// "gone" points at a printer that has no spool folder, which the failure test expects to be
    /// reported as no longer installed.
    /// </summary>
    static async Task<TestAgent> Mapped()
    {
        var agent = new TestAgent(true, "Zebra", "Laser");
        agent.Context.Tokens.Store(TestAgent.Token);
        agent.Context.Config.SetMapping("auspost", new PrinterMapping { PrinterName = "Zebra", PaperSize = "4x6" });
        agent.Context.Config.SetMapping("gone", new PrinterMapping { PrinterName = "Unplugged" });
        return agent;
    }

    [Fact]
    public async Task Status_answers_without_a_token_and_names_the_pairing_once_paired()
    {
        await using var agent = new TestAgent(true, "Zebra");
        agent.Context.Config.SetMapping("auspost", new PrinterMapping { PrinterName = "Zebra" });

        // No token is sent, so the 200 shows that /status is open.
        var (status, body, _) = await agent.Get("/status");
        Assert.Equal(200, status);
        Assert.Equal(AppInfo.Version, body.GetProperty("version").GetString());
        Assert.Equal(agent.Port, body.GetProperty("port").GetInt32());
        Assert.Equal("Zebra", body.GetProperty("printers")[0].GetProperty("name").GetString());
        Assert.Equal("auspost", body.GetProperty("configuredLabelTypes")[0].GetString());
        // Before a token is stored, the status body carries no pairing property at all.
        Assert.False(body.TryGetProperty("pairing", out _));

        agent.Context.Tokens.Store(TestAgent.Token);
        (_, body, _) = await agent.Get("/status");
        // The test recomputes the key id from the token's hash, so a caller can match a paired
        // agent without ever seeing the token.
        Assert.Equal(ConnectProof.KeyId(ConnectProof.TokenHash(TestAgent.Token)),
            body.GetProperty("pairing").GetProperty("keyId").GetString());
    }

    [Fact]
    public async Task Printers_and_mappings_need_the_token()
    {
        await using var agent = new TestAgent(true, "Zebra");
        agent.Context.Tokens.Store(TestAgent.Token);
        var mappings = new { mappings = new Dictionary<string, object> { ["auspost"] = new { printerName = "Zebra", paperSize = "4x6" } } };

        // Each route is refused with 401 in turn: with no token, with a wrong token, and on a
        // write without a token.
        Assert.Equal(401, (await agent.Get("/printers")).Status);
        Assert.Equal(401, (await agent.Get("/mappings", "wrong-token")).Status);
        Assert.Equal(401, (await agent.Post("/mappings", mappings)).Status);

        Assert.Equal("Zebra", (await agent.Get("/printers", TestAgent.Token)).Body.GetProperty("printers")[0].GetProperty("name").GetString());
        Assert.Equal(200, (await agent.Post("/mappings", mappings, TestAgent.Token)).Status);
        var stored = (await agent.Get("/mappings", TestAgent.Token)).Body.GetProperty("mappings").GetProperty("auspost");
        Assert.Equal("4x6", stored.GetProperty("paperSize").GetString());
        // The posted mapping is read back over HTTP and also found in ConfigStore, so the POST
        // both answers and persists.
        Assert.Equal("Zebra", agent.Context.Config.Config.Mappings["auspost"].PrinterName);
    }

    [Fact]
    public async Task Pdf_and_zpl_jobs_reach_the_mapped_printer_with_their_copies()
    {
        await using var agent = await Mapped();

        var (status, body, _) = await agent.Post("/print", Job("auspost", copies: 2), TestAgent.Token);
        Assert.Equal(200, status);
        Assert.True(body.GetProperty("success").GetBoolean());
        // "ZPL" is given in upper case and still accepted, and it asks for 3 copies.
        Assert.Equal(200, (await agent.Post("/print", Job("auspost", "ZPL", Zpl, 3), TestAgent.Token)).Status);

        var jobs = agent.Jobs("Zebra");
        // Each PDF copy becomes its own spool file whose name ends with the paper size and the
        // copy number, so copies: 2 gives -4x6-1.pdf and -4x6-2.pdf.
        Assert.Equal(2, jobs.Count(j => j.EndsWith("-4x6-1.pdf") || j.EndsWith("-4x6-2.pdf")));
        Assert.Equal(3, jobs.Count(j => j.EndsWith(".zpl")));
        // The ZPL spool file holds exactly the decoded bytes that were sent.
        Assert.Equal(Convert.FromBase64String(Zpl), File.ReadAllBytes(Path.Combine(agent.Spool, "Zebra", jobs.First(j => j.EndsWith(".zpl")))));
        Assert.All(agent.Context.Log.Entries, e => Assert.True(e.Success && e.PrinterName == "Zebra" && e.OrderNumber == "A100"));
        // There are two entries for five spool files, so the log records one entry per job and not
        // one per copy.
        Assert.Equal(2, agent.Context.Log.Entries.Count);
    }

    [Fact]
    public async Task Print_failures_are_400s_with_their_reason_and_a_failed_log_entry()
    {
        await using var agent = await Mapped();
        (object Job, string Error)[] cases =
        [
            (Job("dhl"), "dhl has not been assigned to a printer yet."),
            (Job("gone"), "Printer 'Unplugged' is no longer installed on this computer."),
            (Job("auspost", copies: 11), "copies must be between 1 and 10."),
            (Job("auspost", "png"), "Unsupported fileType 'png'. Expected 'pdf' or 'zpl'."),
            (Job("auspost", content: "not base64!"), "Could not decode base64 PDF content."),
        ];
        // Every case reads Entries[0], which relies on the newest log entry being first; each
        // failure must both return 400 with its reason and log that same reason as unsuccessful.
        foreach (var (job, error) in cases)
        {
            var (status, body, _) = await agent.Post("/print", job, TestAgent.Token);
            Assert.Equal(400, status);
            Assert.Equal(error, body.GetProperty("error").GetString());
            Assert.Equal(error, agent.Context.Log.Entries[0].Error);
            Assert.False(agent.Context.Log.Entries[0].Success);
        }
        // None of the failing jobs left a file in Zebra's spool.
        Assert.Empty(agent.Jobs("Zebra"));
        Assert.Equal(401, (await agent.Post("/print", Job("auspost"))).Status);
    }

    [Fact]
    public async Task Test_print_goes_by_printer_name_or_by_label_type()
    {
        await using var agent = await Mapped();

        // A test print named by printer alone uses A6 paper, as its file name shows, while one
        // named by label type takes the mapped 4x6.
        Assert.Equal(200, (await agent.Post("/test-print", new { printerName = "Laser" }, TestAgent.Token)).Status);
        Assert.Single(agent.Jobs("Laser"), j => j.Contains("-A6-"));
        Assert.Equal(200, (await agent.Post("/test-print", new { labelType = "auspost" }, TestAgent.Token)).Status);
        Assert.Single(agent.Jobs("Zebra"), j => j.Contains("-4x6-"));
        // An unmapped label type gives 400.
        Assert.Equal(400, (await agent.Post("/test-print", new { labelType = "dhl" }, TestAgent.Token)).Status);
    }

    [Fact]
    public async Task Pairing_stores_the_token_once_per_nonce_and_only_in_its_shape()
    {
        await using var agent = new TestAgent();

        // The nonce is fetched without a token, since pairing happens before any token exists.
        var nonce = (await agent.Get("/pair-init")).Body.GetProperty("nonce").GetString();
        Assert.Equal(200, (await agent.Post("/pair-finalize", new { nonce, token = TestAgent.Token })).Status);
        Assert.Equal(TestAgent.Token, agent.Context.Tokens.Read());

        // A second finalize with the same nonce is refused even though it carries a different
        // token, so each nonce works once.
        var reused = await agent.Post("/pair-finalize", new { nonce, token = TestAgent.Token + "x" });
        Assert.Equal("Pairing nonce expired or unknown.", reused.Body.GetProperty("error").GetString());
        nonce = (await agent.Get("/pair-init")).Body.GetProperty("nonce").GetString();
        // A fresh nonce with a short token is refused for its shape, and the stored token stays
        // the first one.
        var (status, body, _) = await agent.Post("/pair-finalize", new { nonce, token = "too short" });
        Assert.Equal(400, status);
        Assert.Equal("Pairing token has the wrong shape.", body.GetProperty("error").GetString());
        Assert.Equal(TestAgent.Token, agent.Context.Tokens.Read());
    }

    [Fact]
    public async Task Connect_gives_BrataNors_page_a_pass_that_prints_but_does_not_manage()
    {
        await using var agent = new TestAgent(true, "Zebra");
        // A foreign origin gets 403. The agent's own origin gets 409 while no token is stored,
        // because there is nothing yet to prove against.
        Assert.Equal(403, (await agent.Get("/connect-init", origin: "https://evil.example")).Status);
        Assert.Equal(409, (await agent.Get("/connect-init", origin: agent.Origin)).Status);
        agent.Context.Tokens.Store(TestAgent.Token);
        agent.Context.Config.SetMapping("auspost", new PrinterMapping { PrinterName = "Zebra" });

        // Once paired, the answer names the agent's own origin in Access-Control-Allow-Origin.
        var (_, init, response) = await agent.Get("/connect-init", origin: agent.Origin);
        Assert.Equal(agent.Origin, response.Headers.GetValues("Access-Control-Allow-Origin").Single());
        var nonce = init.GetProperty("nonce").GetString()!;
        // The grant is built the way the page would build it, from the token's hash and this
        // nonce, so the raw token never travels.
        var grant = ConnectProof.Grant(ConnectProof.TokenHash(TestAgent.Token), nonce);
        var (status, body, _) = await agent.Post("/connect", new { nonce, grant });
        Assert.Equal(200, status);
        var pass = body.GetProperty("token").GetString();

        // The pass is accepted by /print but gets 401 from /mappings.
        Assert.Equal(200, (await agent.Post("/print", Job("auspost"), pass)).Status);
        Assert.Equal(401, (await agent.Get("/mappings", pass)).Status);

        // A grant made for the earlier nonce is refused with 403 against a new nonce, so each
        // grant is bound to one nonce.
        nonce = (await agent.Get("/connect-init", origin: agent.Origin)).Body.GetProperty("nonce").GetString()!;
        Assert.Equal(403, (await agent.Post("/connect", new { nonce, grant })).Status);
    }

    [Fact]
    public async Task Preflight_admits_BrataNor_to_the_private_network_and_refuses_others()
    {
        await using var agent = new TestAgent();
        // Sends a bare OPTIONS request with the Private Network Access request header, as a
        // browser does before a public page calls a loopback address.
        async Task<HttpResponseMessage> Preflight(string origin)
        {
            var request = new HttpRequestMessage(HttpMethod.Options, $"http://127.0.0.1:{agent.Port}/print");
            request.Headers.Add("Origin", origin);
            request.Headers.Add("Access-Control-Request-Private-Network", "true");
            return await new HttpClient().SendAsync(request);
        }

        var allowed = await Preflight(agent.Origin);
        Assert.Equal(HttpStatusCode.NoContent, allowed.StatusCode);
        Assert.Equal(agent.Origin, allowed.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("true", allowed.Headers.GetValues("Access-Control-Allow-Private-Network").Single());
        Assert.Contains("Authorization", allowed.Headers.GetValues("Access-Control-Allow-Headers").Single());

        // Another origin gets 403 and no Access-Control-Allow-Origin header, so a browser would
        // block its request.
        var refused = await Preflight("http://localhost:3000");
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.False(refused.Headers.Contains("Access-Control-Allow-Origin"));
    }

    [Fact]
    public async Task With_the_first_port_taken_the_server_listens_on_the_next_and_keeps_it()
    {
        // Holds the first port in the window so the server must fall back to the second and record
        // it as ServerPort in config.
        var taken = new TcpListener(IPAddress.Loopback, LocalPrintServer.PortWindow[0]);
        taken.Start();
        try
        {
            await using var agent = new TestAgent();
            Assert.Equal(LocalPrintServer.PortWindow[1], agent.Port);
            Assert.Equal(LocalPrintServer.PortWindow[1], agent.Context.Config.Config.ServerPort);
            Assert.Equal(200, (await agent.Get("/status")).Status);
        }
        finally { taken.Stop(); }
    }

    [Fact]
    public async Task Requests_are_read_across_writes_and_bad_or_oversized_ones_refused()
    {
        await using var agent = new TestAgent();

        // The request is split in the middle of the Host header and carries a query string, and it
        // still gets 200, so the server reads until the blank line ends the head.
        var split = await agent.Raw("GET /status?x=1 HTTP/1.1\r\nHost: 127"u8.ToArray(), ".0.0.1\r\n\r\n"u8.ToArray());
        Assert.StartsWith("HTTP/1.1 200", split);
        // A request line it cannot parse gets 400.
        Assert.StartsWith("HTTP/1.1 400", await agent.Raw("HELLO\r\n\r\n"u8.ToArray()));

        // 15 * 1024 * 1024 is 15,728,640 bytes; the body is sized to limit - head.Length, so
        // exactly limit bytes go on the wire, and this gets 413.
        const int limit = 15 * 1024 * 1024;
        var head = Encoding.ASCII.GetBytes($"POST /print HTTP/1.1\r\nContent-Length: {limit}\r\n\r\n");
        var tooLarge = await agent.Raw(head, new byte[limit - head.Length]);
        Assert.StartsWith("HTTP/1.1 413", tooLarge);
    }
}
