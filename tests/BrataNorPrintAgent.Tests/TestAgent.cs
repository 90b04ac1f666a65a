/*
 * Runs a real AgentContext for one test over a fresh temporary root, with data in data/ and a
 * FolderPrinters over spool/, whose subfolders are the printers. Send, Get and Post call the
 * server over HttpClient and return status, parsed JSON and the raw response, while Raw writes
 * bytes straight to a TCP socket. Port reads the server's Running state, so every helper needs the
 * agent started. Disposal stops the context first and then deletes the temporary root.
 */
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using BrataNor.PrintAgent.Core;
using BrataNor.PrintAgent.Stubs;

namespace BrataNor.PrintAgent.Tests;

/// Tests that start the server share this collection, so they take the port window in turn.
[CollectionDefinition("server", DisableParallelization = true)]
public sealed class ServerCollection;

/// An agent started as the program starts it, over a temporary data folder and a spool folder
/// whose subfolders are the printers.
public sealed class TestAgent : IAsyncDisposable
{
    /// <summary>
    /// Serves both as the bearer token and as the token sent to /pair-finalize, and it is long
    /// enough to pass the shape check that refuses "too short".
    /// </summary>
    public const string Token = "0123456789abcdef0123456789abcdef-test-token";
    public readonly string Root = Directory.CreateTempSubdirectory("bratanor-agent-").FullName;
    public readonly string Spool;
    public readonly AgentContext Context;
    readonly HttpClient _http = new();

    /// <summary>
    /// The printer folders are made before the context, so FolderPrinters finds them. With start
    /// false the server is not Running, and Port's cast would throw.
    /// </summary>
    public TestAgent(bool start = true, params string[] printers)
    {
        Spool = Directory.CreateDirectory(Path.Combine(Root, "spool")).FullName;
        foreach (var printer in printers) Directory.CreateDirectory(Path.Combine(Spool, printer));
        Context = new AgentContext(Directory.CreateDirectory(Path.Combine(Root, "data")).FullName, new FolderPrinters(Spool));
        if (start) Context.Start();
    }

    public int Port => ((ServerState.Running)Context.Server.State).Port;
    /// <summary>
    /// The scheme, host and port of the configured server URL, which is the origin the agent
    /// admits.
    /// </summary>
    public string Origin => new Uri(Context.Config.Config.EffectiveServerUrl()).GetLeftPart(UriPartial.Authority);
    /// <summary>
    /// Returns bare file names, which the tests match by suffix.
    /// </summary>
    public string[] Jobs(string printer) => Directory.GetFiles(Path.Combine(Spool, printer)).Select(Path.GetFileName).ToArray()!;

    public async Task<(int Status, JsonElement Body, HttpResponseMessage Response)> Send(
        HttpMethod method, string path, object? body = null, string? token = null, string? origin = null)
    {
        var request = new HttpRequestMessage(method, $"http://127.0.0.1:{Port}{path}");
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (origin is not null) request.Headers.Add("Origin", origin);
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var response = await _http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty body yields a default JsonElement; Clone gives an element that no longer
        // depends on the parsed document.
        return ((int)response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone(), response);
    }

    public Task<(int Status, JsonElement Body, HttpResponseMessage Response)> Get(string path, string? token = null, string? origin = null) =>
        Send(HttpMethod.Get, path, null, token, origin);

    public Task<(int Status, JsonElement Body, HttpResponseMessage Response)> Post(string path, object body, string? token = null) =>
        Send(HttpMethod.Post, path, body, token);

    /// Writes each part on its own, a moment apart, and returns the whole answer.
    public async Task<string> Raw(params byte[][] parts)
    {
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", Port);
        var stream = client.GetStream();
        foreach (var part in parts)
        {
            await stream.WriteAsync(part);
            // The 50 ms pause makes the server see each part as a separate read.
            await Task.Delay(50);
        }
        // ReadToEnd returns only when the server closes the connection; Latin1 maps each byte to
        // one char, so the status line can be compared as text.
        return await new StreamReader(stream, Encoding.Latin1).ReadToEndAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // The context is disposed before the folder is deleted, so the server lets go of its
        // files; a delete that still fails with IOException is ignored.
        await Context.DisposeAsync();
        _http.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
