using System.Net;
using System.Net.Sockets;
using BrataNor.PrintAgent.Core;

namespace BrataNor.PrintAgent.Tests;

/// The agent's calls to the BrataNor server, against a loopback listener that answers as told.
public sealed class BrataNorCallsTests : IAsyncLifetime
{
    readonly HttpListener _listener = new();
    readonly TestAgent _agent = new(start: false);
    int _status = 200;
    string _body = """{"labelTypes":[{"key":"auspost_parcel","displayName":"Parcel","carrier":"auspost","group":"domestic"}]}""";
    readonly List<string?> _authorizations = [];

    public Task InitializeAsync()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = AnswerAsync();
        _agent.Context.Config.Update(c => c.ServerUrlOverride = $"http://127.0.0.1:{port}");
        return Task.CompletedTask;
    }

    async Task AnswerAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            _authorizations.Add(context.Request.Headers["Authorization"]);
            context.Response.StatusCode = _status;
            await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(_body));
            context.Response.Close();
        }
    }

    public async Task DisposeAsync()
    {
        _listener.Close();
        await _agent.DisposeAsync();
    }

    TokenStore Tokens => _agent.Context.Tokens;
    AgentConfig Config => _agent.Context.Config.Config;

    [Fact]
    public async Task Label_types_fill_the_cache_and_a_401_marks_the_pairing_rejected()
    {
        Tokens.Store(TestAgent.Token);
        Tokens.SetPairingRejected(true);

        var rows = await _agent.Context.LabelTypes.RefreshAsync();
        Assert.Equal("auspost_parcel", Assert.Single(rows).Key);
        Assert.Equal("auspost_parcel", Assert.Single(Config.LabelTypeCache).Key);
        Assert.NotNull(Config.LastLabelTypeFetchAt);
        Assert.False(Tokens.PairingRejected);
        Assert.Equal($"Bearer {TestAgent.Token}", _authorizations.Single());

        _status = 401;
        await Assert.ThrowsAsync<PrintException>(_agent.Context.LabelTypes.RefreshAsync);
        Assert.True(Tokens.PairingRejected);
        Assert.Equal("auspost_parcel", Assert.Single(Config.LabelTypeCache).Key);
    }

    [Fact]
    public async Task Label_types_refuse_a_wrong_shape_no_token_and_plain_http_to_another_host()
    {
        var unpaired = await Assert.ThrowsAsync<PrintException>(_agent.Context.LabelTypes.RefreshAsync);
        Assert.Equal("Pair this computer with BrataNor first.", unpaired.Message);

        Tokens.Store(TestAgent.Token);
        _body = """{"types":[]}""";
        var shape = await Assert.ThrowsAsync<PrintException>(_agent.Context.LabelTypes.RefreshAsync);
        Assert.Equal("Server response didn't match the expected shape.", shape.Message);
        Assert.Empty(Config.LabelTypeCache);

        _agent.Context.Config.Update(c => c.ServerUrlOverride = "http://labels.example");
        var insecure = await Assert.ThrowsAsync<PrintException>(_agent.Context.LabelTypes.RefreshAsync);
        Assert.Equal(BrataNorServer.InsecureUrl, insecure.Message);
        Assert.Single(_authorizations);
    }

    [Fact]
    public async Task The_pairing_check_believes_only_a_clear_answer()
    {
        Tokens.Store(TestAgent.Token);

        _status = 401;
        await _agent.Context.Pairing.CheckNowAsync();
        Assert.True(Tokens.PairingRejected);

        _status = 500;
        await _agent.Context.Pairing.CheckNowAsync();
        Assert.True(Tokens.PairingRejected);

        _status = 200;
        await _agent.Context.Pairing.CheckNowAsync();
        Assert.False(Tokens.PairingRejected);
        Assert.Equal(3, _authorizations.Count);
    }
}
