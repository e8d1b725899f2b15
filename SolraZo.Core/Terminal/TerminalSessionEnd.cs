namespace SolraZo.Core.Terminal;

/// <summary>How a terminal session ended: the exit code when there is one, or why it could not start.</summary>
public sealed record TerminalSessionEnd(int? ExitCode, string? Error);
