/*
 * A terminal connection: Start opens it at a size, Send writes input, Resize changes the size, and
 * Output delivers the bytes received.
 */
namespace SolraZo.Core.Terminal;

public interface ITerminalSession : IDisposable
{
    event Action<byte[]>? Output;
    event Action? Connected;
    event Action<TerminalSessionEnd>? Ended;

    void Start(int columns, int rows);
    void Send(byte[] data);
    void Resize(int columns, int rows);
}
