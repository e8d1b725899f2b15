using SolraZo.Core.Connections;
using SolraZo.Core.Rdp;
using SolraZo.Core.Sessions;
using SolraZo.Foundation;
using SolraZo.Sessions.Files;
using SolraZo.Sessions.Rdp;
using SolraZo.Sessions.Terminal;
using SolraZo.Sessions.Vnc;
using SolraZo.Resources;

namespace SolraZo.Sessions;

/// <summary>
/// Builds the view for a connection of its kind.
///
/// The terminal view gets this executable's own path along with the terminal text size.
/// </summary>
public static class SessionFactory
{
    /// <summary>
    /// Every kind not matched here, SFTP and FTP among them, opens as a file session.
    /// </summary>
    public static ISessionView Create(Connection connection, ISessionHost host) => connection.Kind switch
    {
        ConnectionKind.Ssh or ConnectionKind.Telnet
            => new TerminalSessionView(connection, host,
                AppInfo.ExecutablePath, Preferences.Shared.TerminalTextSize),
        ConnectionKind.Vnc => new VncSessionView(connection, host),
        ConnectionKind.Rdp => new RdpSessionView(connection, host, RdpSettings),
        _ => new FileSessionView(connection, host),
    };

    private static RdpSessionSettings RdpSettings() => new()
    {
        UnicodeInput = Preferences.Shared.UnicodeInput,
        ClientShortcuts = !Preferences.Shared.SuperKeyToServer,
        FullResolution = Preferences.Shared.FullResolution,
        Sound = Preferences.Shared.Sound,
        SharedFolder = Preferences.Shared.SharedFolder ?? "",
    };
}
