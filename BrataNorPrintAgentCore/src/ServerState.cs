/*
 * A closed set of server states: Running carries the bound port and Failed the message shown to
 * the user.
 */
namespace BrataNor.PrintAgent.Core;

/// <summary>Lifecycle of the localhost print server, as shown by the tray.</summary>
public abstract record ServerState
{
    public sealed record Stopped : ServerState;
    public sealed record Starting : ServerState;
    public sealed record Running(int Port) : ServerState;
    public sealed record Failed(string Message) : ServerState;
}
