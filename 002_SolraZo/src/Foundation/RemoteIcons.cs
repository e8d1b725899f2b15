using SolraZo.Core.Connections;

namespace SolraZo.Foundation;

/// The icon glyphs used by the panes, by code point.
public static class RemoteIcons
{
    private static string G(int codePoint) => char.ConvertFromUtf32(codePoint);

    /// The symbol shown for each kind of server.
    public static string Symbol(ServerKind kind) => kind switch
    {
        ServerKind.Internet => G(0xF08FF),
        ServerKind.Remote => G(0xF41D),
        ServerKind.WindowsXp => G(0xF0319),
        ServerKind.WindowsServer2003 => G(0xF486),
        ServerKind.WindowsServer2000 => G(0xE473),
        ServerKind.WindowsLoginClient => G(0xF635),
        ServerKind.VMware => G(0xEE88),
        ServerKind.VmwareVSphere => G(0xF013C),
        ServerKind.Other => G(0xF0BDF),
        ServerKind.LoginClient => G(0xF35A),
        ServerKind.XenApp => G(0xF784),
        ServerKind.CitrixStoreFront => G(0xEE6F),
        ServerKind.RemoteApp => G(0xF683),
        ServerKind.CitrixReceiver => G(0xF7BE),
        ServerKind.Powershell => G(0xF4CE),
        ServerKind.Ssh => G(0xE4A6),
        _ => G(0xE085)
    };

    /// Connect badge for one location, by its connection kind.
    public static string ConnectGlyph(ConnectionKind kind) =>
        ConnectionKinds.IsTerminal(kind) ? Console : ConnectionKinds.IsFileTransfer(kind) ? "\uF419" : "\uF606";

    /// <summary>
    /// These are built once when the type initialises. Some share a code point with Symbol entries
    /// without being linked to them: Console and CitrixStoreFront both use 0xEE6F, and Desktop and
    /// LoginClient both use 0xF35A.
    /// </summary>
    public static readonly string Tray = G(0xF76C);
    public static readonly string Details = G(0xF7A9);
    public static readonly string PlugConnected = G(0xE99A);
    public static readonly string PlugDisconnected = G(0xF60A);
    public static readonly string People = G(0xF5A9);
    public static readonly string Rename = G(0xF66A);
    public static readonly string ArrowUp = G(0xF19C);
    public static readonly string Home = G(0xF481);
    public static readonly string WindowMultiple = G(0xF0B61);
    public static readonly string Desktop = G(0xF35A);
    public static readonly string Console = G(0xEE6F);
    public static readonly string Transfer = G(0xE085);
}
