using SolraZo.Core.Connections;

namespace SolraZo.Foundation;

/// The icon glyphs used by the panes, by code point.
public static class RemoteIcons
{
    private static string G(int codePoint) => char.ConvertFromUtf32(codePoint);

    /// The symbol shown for each kind of server. ServerIconView draws it in the filled font, so
    /// these are Icons.Filled glyphs; kinds alike in use share one.
    public static string Symbol(ServerKind kind) => kind switch
    {
        ServerKind.DomainController => Icons.Filled.Shield,
        ServerKind.File => Icons.Filled.Folder,
        ServerKind.Storage => Icons.Filled.Save,
        ServerKind.Backup => Icons.Filled.History,
        ServerKind.Database => Icons.Filled.Copy,
        ServerKind.Print => Icons.Filled.Document,
        ServerKind.Build => Icons.Filled.Code,
        ServerKind.Management => Icons.Filled.Settings,
        ServerKind.Session => Icons.Filled.Person,
        ServerKind.Desktop or ServerKind.Laptop or ServerKind.MacMini => Icons.Filled.Desktop,
        ServerKind.Terminal => Icons.Filled.Keyboard,
        ServerKind.Network => Icons.Filled.Globe,
        ServerKind.Hypervisor => Icons.Filled.Apps,
        ServerKind.Transfer => Icons.Filled.FolderOpen,
        _ => Icons.Filled.Window // Server
    };

    /// Connect badge for one location, by its connection kind.
    public static string ConnectGlyph(ConnectionKind kind) =>
        ConnectionKinds.IsTerminal(kind) ? Console : ConnectionKinds.IsFileTransfer(kind) ? Icons.Folder : Icons.Play;

    /// <summary>
    /// These are built once when the type initialises. They are regular-font glyphs, unlike
    /// Symbol's.
    /// </summary>
    public static readonly string Tray = G(0xF76C);
    public static readonly string Details = G(0xF7A9);
    public static readonly string PlugConnected = Icons.PlugConnected;
    public static readonly string PlugDisconnected = G(0xF60A);
    public static readonly string People = G(0xF5A9);
    public static readonly string Rename = G(0xF66A);
    public static readonly string ArrowUp = G(0xF19C);
    public static readonly string Home = G(0xF481);
    public static readonly string WindowMultiple = G(0xF0B61);
    public static readonly string Desktop = Icons.Desktop;
    public static readonly string Console = G(0xEE6F);
    public static readonly string Transfer = G(0xE085);
}
