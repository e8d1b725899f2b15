using SolraZo.Core.Connections;

namespace SolraZo.Core.Files;

/// <summary>
/// The reusable connection a file session works with: enough to open it,
/// build the reconnect copy (SSH jump chain and SOCKS proxy included), and
/// key the password cache.
/// </summary>
public sealed record FileConnection
{
    public ConnectionKind Kind { get; init; } = ConnectionKind.Sftp;
    public string Host { get; init; } = "";
    public int Port { get; init; } = 22;
    public string User { get; init; } = "";
    public string IdentityFile { get; init; } = "";
    public bool Legacy { get; init; }
    /// The initial working folder the session opens at.
    public string StartPath { get; init; } = "";
    public bool Tls { get; init; }
    public bool Passive { get; init; } = true;
    public string Name { get; init; } = "";
    public IReadOnlyList<JumpHop> Hops { get; init; } = [];
    public string SocksProxy { get; init; } = "";

    public static FileConnection From(ConnectionKind kind, ConnectionFile file, string home) => new()
    {
        Kind = kind,
        Host = file.Host.Trim(),
        Port = file.Port(kind == ConnectionKind.Ftp ? 21 : 22),
        User = file.User.Trim(),
        IdentityFile = file.IdentityFile.Length == 0 ? "" : ConnectionFile.ExpandHome(file.IdentityFile, home),
        Legacy = file.Legacy,
        StartPath = file.RemotePath.Trim(),
        Tls = file.Tls,
        Passive = file.Passive,
    };

    public string PasswordKey => ConnectionFile.PasswordKey(User, Host);

    /// Same host policy the saved entries enforce, hop chain included.
    public bool IsUsable => Host.Length > 0 && !Host.StartsWith('-') && !User.StartsWith('-')
        && !Host.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c is '/' or '@')
        && !User.Any(c => char.IsControl(c) || c == '\n')
        && (Hops.Count == 0 || Sessions.SshJump.IsSafeHost(Host));

    public string SshDestination => User.Length == 0 ? Host : User + "@" + Host;

    /// scp-style target (IPv6 bracketed unless bracketed already); FTP ignores it.
    public string CopyDestination
    {
        get
        {
            // An IPv6 literal such as fe80::1 becomes [fe80::1] so its colons are not read as the
            // host:path separator. With user root this gives root@[fe80::1].
            var host = Host.Contains(':') && !Host.StartsWith('[') ? "[" + Host + "]" : Host;
            return User.Length == 0 ? host : User + "@" + host;
        }
    }
}
