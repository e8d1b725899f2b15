namespace SolraZo.Core.Sessions;

/// <summary>
/// ssh asking whether to accept a host key, with the connection it belongs to and ssh's own prompt.
/// </summary>
public sealed record HostKeyQuestion(string Connection, string Host, string KeyType, string Fingerprint, string Prompt);
