using System.Net;
using System.Net.Sockets;
using SolraZo.Core.Connections;
using SolraZo.Core.Files;

namespace SolraZo.Core.Sessions;

/// <summary>
/// What opening a tunnel needs: who answers the questions, what runs ssh, and the program ssh runs
/// to ask for a password (null: ssh asks nobody).
/// </summary>
public sealed record TunnelContext(ISessionHost Host, IToolRunner Runner, string? AskpassExecutable);

/// <summary>
/// One ssh process through the jump hosts that forwards a port on loopback to the server, or, with
/// no server named, serves a SOCKS proxy there.
/// </summary>
public sealed class SshTunnel : IDisposable
{
    static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>How long ssh may take to come up, not counting the time a question waits for the person.</summary>
    const int PollCount = 300;

    readonly IToolProcess _process;

    SshTunnel(IToolProcess process, int port)
    {
        _process = process;
        Port = port;
    }

    public string Host => "127.0.0.1";
    public int Port { get; }
    public string Address => Host + ":" + Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public bool IsAlive => !_process.HasExited;

    /// <exception cref="JumpException">ssh failed, or the person cancelled a question.</exception>
    public static async Task<SshTunnel> OpenAsync(TunnelContext context, string name, IReadOnlyList<JumpHop> hops, string? host = null, int port = 0, CancellationToken cancel = default)
    {
        var router = new SshPromptRouter(context.Host, name, hops);
        using var askpass = context.AskpassExecutable is null ? null : new AskpassServer(router.AnswerAsync);
        var localPort = FreePort();
        IToolProcess process;
        try { process = context.Runner.Start(SshJump.Tunnel(hops, host!, port, localPort, askpass?.ToolEnvironment(context.AskpassExecutable!))); }
        catch (ToolMissingException e) { throw new JumpException(FileTexts.ToolMissing(e.Tool)); }
        try
        {
            for (var i = 0; i < PollCount; i++)
            {
                await Task.Delay(PollInterval, cancel).ConfigureAwait(false);
                if (router.IsAsking) i--;
                if (process.Output.Contains(SshJump.ReadyMarker, StringComparison.Ordinal))
                    return new SshTunnel(process, localPort);
                if (process.HasExited)
                {
                    if (router.Cancelled) throw JumpException.UserCancelled();
                    throw new JumpException(L.F("Jump_Failed", "The connection through the jump host failed: {0}", SshJump.Reason(process.Errors)));
                }
            }
            throw new JumpException(L.F("Jump_Failed", "The connection through the jump host failed: {0}", FileTexts.NoAnswer));
        }
        catch
        {
            process.Dispose();
            throw;
        }
    }

    /// <summary>A port on loopback that nothing listens on right now.</summary>
    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    public void Dispose() => _process.Dispose();
}
