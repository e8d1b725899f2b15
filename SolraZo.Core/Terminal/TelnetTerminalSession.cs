/*
 * Runs a Telnet session. Start records the size and launches RunAsync in the background. RunAsync
 * connects within a time limit, then loops: each chunk read goes through the protocol object,
 * which returns screen output plus negotiation replies, and the replies are written before the
 * output is raised. Every write goes through WriteAsync, so escaped user input, replies and
 * window-size updates never interleave. Release cancels the shared token and disposes the client,
 * which ends the read loop through its catch.
 */
using System.Net.Sockets;
using System.Text;

namespace SolraZo.Core.Terminal;

/// <summary>A pseudo-terminal held in a Telnet session.</summary>
public sealed class TelnetTerminalSession : TerminalSessionBase
{
    readonly string _host;
    readonly int _port;
    readonly TelnetLogin _login;
    readonly TcpClient _client = new();
    readonly CancellationTokenSource _stop = new();
    readonly TelnetProtocol _protocol = new();
    readonly SemaphoreSlim _writing = new(1, 1);
    /// <summary>
    /// Stays null until the connection is made, so WriteAsync and Resize send nothing before then.
    /// </summary>
    volatile NetworkStream _stream;
    volatile int _columns, _rows;

    public TelnetTerminalSession(string host, int port, TelnetLogin login = null)
    { _host = host; _port = port; _login = login; _columns = 80; _rows = 24; }

    public override void Start(int columns, int rows)
    {
        _columns = columns;
        _rows = rows;
        _ = Task.Run(RunAsync);
    }

    /// <summary>How long a device gets to answer before the attempt is given up.</summary>
    static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);

    async Task RunAsync()
    {
        try
        {
            using (var connecting = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token))
            {
                // The linked source also fires on _stop, and the filter below turns only the
                // timer's cancellation into a TimeoutException, so closing the session is not
                // reported as a device that did not answer.
                connecting.CancelAfter(ConnectTimeout);
                try
                {
                    await _client.ConnectAsync(_host, _port, connecting.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!_stop.IsCancellationRequested)
                { throw new TimeoutException(); }
            }
            _client.NoDelay = true;
            var stream = _client.GetStream();
            _stream = stream;
            RaiseConnected();
            StartWriting(data => WriteAsync(TelnetProtocol.Escape(data)));

            var buffer = new byte[16 * 1024];
            while (true)
            {
                var read = await stream.ReadAsync(buffer, _stop.Token).ConfigureAwait(false);
                if (read <= 0) break;

                // The size is read afresh for each chunk, so a resize between reads applies from
                // the next one.
                var (screen, replies) = _protocol.Consume(buffer.AsSpan(0, read), _columns, _rows);
                if (replies.Length > 0) await WriteAsync(replies).ConfigureAwait(false);
                RaiseOutput(screen);

                // The login question must reach the screen before the answer does.
                var answer = _login?.Answer(screen);
                // This goes through base.Send rather than the override, so the login helper is not
                // stopped by its own answer.
                if (answer is not null) base.Send([.. Encoding.UTF8.GetBytes(answer), (byte)'\r']);
            }

            // A read of zero bytes means the server closed the connection, which ends the session
            // with no error text.
            RaiseEnded(new TerminalSessionEnd(null, null));
        }
        catch (Exception error) when (error is SocketException or IOException or ObjectDisposedException or OperationCanceledException or ArgumentException or TimeoutException)
        { RaiseEnded(new TerminalSessionEnd(null, IsDisposed ? null : Describe(error))); }
    }

    /// <summary>What the server saying no sounds like.</summary>
    /// <remarks>The operating system's own sentence is the last resort.</remarks>
    string Describe(Exception error)
    {
        if (error is TimeoutException) return L.T("Terminal_NoAnswer", "The device did not answer. Check the address, and that this computer can reach its network.");

        // Connection failures can arrive wrapped, so the inner exception is checked as well.
        var socket = error as SocketException ?? error.InnerException as SocketException;
        if (socket?.SocketErrorCode is
            SocketError.ConnectionRefused)
            return L.T("Terminal_Refused", "The server refused the connection.");
        if (socket?.SocketErrorCode is
            SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.TimedOut
            or SocketError.HostDown or SocketError.HostUnreachable or SocketError.HostNotFound
            or SocketError.TryAgain or SocketError.NoData)
            return L.F("Terminal_Unreachable", "{0} cannot be reached. Check the network or VPN.", _host);

        return error.Message;
    }

    public override void Send(byte[] data)
    {
        // Anything the user types ends the automatic login.
        _login?.Stop();
        base.Send(data);
    }

    async Task WriteAsync(byte[] data)
    {
        var stream = _stream;
        if (stream is null) return;
        // WaitAsync sits outside the try, so a cancellation here reaches the caller, and Resize's
        // task catches it.
        await _writing.WaitAsync(_stop.Token).ConfigureAwait(false);
        try { await stream.WriteAsync(data, _stop.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        finally { _writing.Release(); }
    }


    public override void Resize(int columns, int rows)
    {
        _columns = columns;
        _rows = rows;
        // The size is stored regardless, but it is only sent once the protocol has agreed to send
        // window sizes.
        if (_stream is null || !_protocol.SendsWindowSize || IsDisposed) return;
        // Deferred so that a resize drag cannot block the caller on the network.
        _ = Task.Run(async () =>
        {
            try { await WriteAsync(TelnetProtocol.WindowSize(columns, rows)).ConfigureAwait(false); }
            catch (Exception error) when (error is IOException or ObjectDisposedException or SocketException or OperationCanceledException) { }
        });
    }

    protected override void Release()
    {
        // Cancelling first means pending reads and writes end by cancellation, not only by
        // disposal.
        _stop.Cancel();
        _client.Dispose();
    }
}
