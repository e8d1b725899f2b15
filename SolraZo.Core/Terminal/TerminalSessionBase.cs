namespace SolraZo.Core.Terminal;

using System.Threading.Channels;

/// <summary>
/// The parts of a terminal session that do not know what a process is.
/// </summary>
/// <remarks>
/// The events, the queue that carries input to the wire in order, and the guarantee that a session
/// ends exactly once. A subclass starts the process or channel and decides how bytes are written.
/// </remarks>
public abstract class TerminalSessionBase : ITerminalSession
{
    /// <summary>Input waiting for the wire, drained in order by a single task.</summary>
    readonly Channel<byte[]> _outgoing = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// An int so Interlocked.Exchange can claim it; it stays 0 until the first RaiseEnded.
    /// </summary>
    int _ended;
    /// <summary>
    /// Read from the output thread and the writer task, so it is volatile.
    /// </summary>
    volatile bool _disposed;

    /// <summary>Bytes the screen produced.</summary>
    public event Action<byte[]>? Output;

    /// <summary>The channel opened. Not the first byte: "connected" must not wait for the host's banner.</summary>
    public event Action? Connected;

    /// <summary>The session ended. Fires exactly once.</summary>
    public event Action<TerminalSessionEnd>? Ended;

    /// <summary>Whether the session has been disposed.</summary>
    protected bool IsDisposed => _disposed;

    /// <summary>Starts the session at the given size.</summary>
    public abstract void Start(int columns, int rows);

    /// <summary>Tells the far end the terminal's new size.</summary>
    public abstract void Resize(int columns, int rows);

    /// <summary>Keys and pastes, in the order the user produced them.</summary>
    public virtual void Send(byte[] data)
    {
        // Empty input is never queued. After the queue is completed, TryWrite returns false and
        // the input is dropped quietly.
        if (data.Length > 0)
            _outgoing.Writer.TryWrite(data);
    }

    /// <summary>Drains the input queue onto the wire, one write at a time and in order.</summary>
    /// <remarks>Overrides that write synchronously need none of this.</remarks>
    protected void StartWriting(Func<byte[], Task> write) => Task.Run(async () =>
    {
        // The loop ends normally once the writer is completed, by RaiseEnded or Dispose.
        try
        {
            await foreach (var data in _outgoing.Reader.ReadAllAsync().ConfigureAwait(false))
                await write(data).ConfigureAwait(false);
        }
        // The peer went away, or the session was disposed under a write still in flight. Both are
        // the session ending, and Ended reports that: nobody is left to be told about a failed send.
        catch (Exception e) when (e is IOException or ObjectDisposedException
                                   or System.Net.Sockets.SocketException or InvalidOperationException) { }
    });

    /// <summary>Delivers a read's worth of output. A no-op once disposed.</summary>
    protected void RaiseOutput(byte[] data)
    {
        // A zero-length read is not delivered as output.
        if (!_disposed && data.Length > 0)
            Output?.Invoke(data);
    }

    /// <summary>Announces the session is open. A no-op once disposed.</summary>
    protected void RaiseConnected()
    {
        if (!_disposed)
            Connected?.Invoke();
    }

    /// <summary>
    /// The one way a session closes, however many things noticed.
    /// </summary>
    /// <remarks>
    /// A shell's exit is not only one thing: the read loop stops, the write fails, the wait
    /// returns. Each of those reports, and the host must hear exactly one closing.
    /// </remarks>
    protected void RaiseEnded(TerminalSessionEnd end)
    {
        // The first caller wins; every later one, on any thread, returns here.
        if (Interlocked.Exchange(ref _ended, 1) != 0)
            return;

        // Completing lets the reader drain what is already queued, then ends the write loop.
        _outgoing.Writer.TryComplete();
        // After Dispose, Ended is not raised: the host closed the tab and is not told again.
        if (!_disposed)
            Ended?.Invoke(end);
    }

    /// <summary>
    /// Closes the session. The tab going away, or the app exiting.
    /// </summary>
    /// <remarks>
    /// Closing the tab means <b>end</b> the session: the input queue is completed and the process
    /// or channel is released.
    /// </remarks>
    public void Dispose()
    {
        if (_disposed)
            return;
        // Set before Release so events raised during teardown are suppressed.
        _disposed = true;

        // RaiseEnded may complete the queue again later; TryComplete then just returns false.
        _outgoing.Writer.TryComplete();
        Release();
    }

    /// <summary>Stops the process or closes the channel.</summary>
    protected abstract void Release();
}
