namespace SolraZo.Core.Connections;

/// <summary>
/// What each kind of connection is stored as and connects to by default. Every kind but RDP is kept
/// in a JSON file; RDP uses the .rdp format.
/// </summary>
public static class ConnectionKinds
{
    public static int DefaultPort(ConnectionKind kind) => kind switch
    {
        ConnectionKind.Rdp => 3389,
        ConnectionKind.Telnet => 23,
        ConnectionKind.Vnc => 5900,
        ConnectionKind.Ftp => 21,
        _ => 22,
    };

    /// <summary>The file extension, without the dot.</summary>
    public static string FileExtension(ConnectionKind kind) => kind switch
    {
        ConnectionKind.Rdp => "rdp",
        _ => kind.ToString().ToLowerInvariant() + "conn",
    };

    /// <summary>The kind stored under an extension given with its dot; null for any other file.</summary>
    public static ConnectionKind? FromExtension(string extension)
    {
        foreach (var kind in Enum.GetValues<ConnectionKind>())
            if (string.Equals(extension, "." + FileExtension(kind), StringComparison.OrdinalIgnoreCase))
                return kind;
        return null;
    }

    public static bool IsFileTransfer(ConnectionKind kind) => kind is ConnectionKind.Sftp or ConnectionKind.Scp or ConnectionKind.Ftp;

    public static bool IsTerminal(ConnectionKind kind) => kind is ConnectionKind.Ssh or ConnectionKind.Telnet;

    public static bool UsesJsonFile(ConnectionKind kind) => kind != ConnectionKind.Rdp;
}
