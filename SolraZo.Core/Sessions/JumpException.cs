namespace SolraZo.Core.Sessions;

/// <summary>
/// Stops a connection attempt that could not become one.
/// </summary>
public sealed class JumpException : Exception
{
    public JumpException(string message) : base(message) { }

    /// <summary>
    /// Only this constructor sets Cancelled, which marks the person cancelling apart from a failed
    /// attempt.
    /// </summary>
    private JumpException() : base("") { Cancelled = true; }

    public static JumpException UserCancelled() => new();
    public bool Cancelled { get; }
}
