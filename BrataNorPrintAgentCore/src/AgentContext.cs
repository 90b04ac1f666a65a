namespace BrataNor.PrintAgent.Core;

/// <summary>
/// The program's composition: the stores, the local print server, the label-type fetch and the
/// pairing check over one data directory and the given printers.
/// </summary>
public sealed class AgentContext : IAsyncDisposable
{
    public AgentContext(string dataDirectory, IPrinterService printers)
    {
        DataDirectory = dataDirectory;
        Printers = printers;
        Config = new ConfigStore(dataDirectory);
        Tokens = new TokenStore(dataDirectory, new PlainTokenProtector());
        Log = new PrintLogStore(dataDirectory);
        LabelTypes = new LabelTypeFetcher(Config, Tokens);
        Server = new LocalPrintServer(Config, Tokens, Log, printers);
        Pairing = new PairingCheck(Config, Tokens);
    }

    public string DataDirectory { get; }
    public ConfigStore Config { get; }
    public TokenStore Tokens { get; }
    public PrintLogStore Log { get; }
    public IPrinterService Printers { get; }
    public LabelTypeFetcher LabelTypes { get; }
    public LocalPrintServer Server { get; }
    public PairingCheck Pairing { get; }

    public void Start()
    {
        Server.Start();
        Pairing.Start();
    }

    public async ValueTask DisposeAsync()
    {
        Pairing.Dispose();
        await Server.DisposeAsync();
    }
}
