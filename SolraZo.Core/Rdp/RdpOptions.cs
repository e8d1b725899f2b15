namespace SolraZo.Core.Rdp;

using SolraZo.Core.Connections;

/// Everything a session needs: the target, the login, and the display and redirection switches.
public sealed record RdpOptions
{
    public string Name { get; init; } = "";
    public string RdpFilePath { get; init; } = "";

    /// The full address line as the connection file states it, trimmed: a host, host:port, [v6]:port, or a bare IPv6.
    /// Parse it with RdpAddress.Parse rather than split it here, so the target is decoded one way everywhere.
    public string Address { get; init; } = "";

    /// The host, already decoded from Address.
    public string Host { get; init; } = "";

    /// The port, already decoded from Address or the server port line.
    public int Port { get; init; } = RdpAddress.DefaultPort;

    public string? ConnectAddress { get; init; }

    public string User { get; init; } = "";
    public string UserName { get; init; } = "";
    public string Domain { get; init; } = "";
    public string? Password { get; init; }
    public string Gateway { get; init; } = "";
    public string GatewayUser { get; init; } = "";
    public string GatewayPassword { get; init; } = "";

    public bool FullScreen { get; init; }
    public bool DynamicResolution { get; init; } = true;
    public bool Clipboard { get; init; } = true;

    /// The host folder shared with the session as a drive; null when none is.
    public string? SharedFolder { get; init; }

    /// The drive's name inside the session.
    public string DriveName { get; init; } = RdpOptionsBuilder.DriveName;

    /// Whether playback from the remote machine reaches this one.
    public bool Sound { get; init; } = true;

    /// Whether typed text reaches the remote machine as characters, whatever the local keyboard layout.
    public bool UnicodeInput { get; init; } = true;

    /// Whether key combinations the client claims itself still reach the remote machine while the window is focused.
    public bool ClientShortcuts { get; init; } = true;

    /// Whether the remote machine's display and inputs are taken at the window's native resolution, with no scaling.
    public bool FullResolution { get; init; } = true;

    /// The keyboard layout (KLID) the remote machine is told.
    public uint KeyboardLayout { get; init; }

    /// The saved-password lookup key.
    public string PasswordKey => RdpUser.PasswordKey(User);
}

/// Turning a parsed connection file into what a session is opened with.
public static class RdpOptionsBuilder
{
    /// The name a shared folder appears under in the session.
    public const string DriveName = "Linux";

    /// The options for reaching a connection through stated settings.
    /// The folder must exist: a missing path is dropped here.
    public static RdpOptions From(string name, string path, RdpFile file, RdpSessionSettings settings, string home, Func<string, bool> folderExists, uint keyboardLayout = 0)
    {
        // Only spaces and tabs are trimmed, so the stored Address keeps any other padding the line
        // carries.
        var address = file.String("full address").Trim([' ', '\t']);

        // No port in "full address" falls back to "server port", when that is a usable port.
        var (host, port) = RdpAddress.Parse(address);

        // A second parse with fallback 0 shows whether the address itself held a valid port,
        // because the first parse reports 3389 either way. For example, "host" gives 0 and "server
        // port" 3390 applies, while "host:3390" keeps 3390 whatever "server port" says.
        if (RdpAddress.Parse(address, 0).Port == 0)
            if (file.Int("server port") is { } serverPort and > 0 and <= 65535)
                port = serverPort;

        // Kept whole as the login line, so PasswordKey is derived from it and not from the split
        // parts.
        var user = file.String("username").Trim([' ', '\t']);
        // "DOM\alice" gives "alice" and "DOM". A line with no backslash leaves the domain null.
        var (userName, domain) = RdpUser.Split(user);

        // The folder is routed only when the file asks for it, and only when it exists.
        string? folder = null;

        // Only the presence of a "drivestoredirect" value counts, not what it says. A blank
        // setting or a folder that folderExists rejects leaves SharedFolder null rather than
        // failing.
        if (file.String("drivestoredirect").Length > 0 && settings.SharedFolder.Trim().Length > 0)
            if (ConnectionFile.ExpandHome(settings.SharedFolder.Trim(), home) is var expanded && folderExists(expanded))
                folder = expanded;

        // Full screen needs "screen mode id" to be exactly 2. Dynamic resolution and clipboard are
        // on when their lines are absent, and off for any value but 1. Sound and the input and
        // resolution switches come from settings, not the file.
        return new()
        {
            Name = name,
            RdpFilePath = path,
            Address = address,
            Host = host,
            Port = port,
            User = user,
            UserName = userName,
            Domain = domain,
            Gateway = file.String("gatewayhostname").Trim([' ', '\t']),
            FullScreen = file.Int("screen mode id") == 2,
            DynamicResolution = (file.Int("dynamic resolution") ?? 1) == 1,
            Clipboard = (file.Int("redirectclipboard") ?? 1) == 1,
            SharedFolder = folder,
            Sound = settings.Sound,
            UnicodeInput = settings.UnicodeInput,
            ClientShortcuts = settings.ClientShortcuts,
            FullResolution = settings.FullResolution,
            KeyboardLayout = keyboardLayout
        };
    }
}
