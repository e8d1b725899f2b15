/*
 * Guess assigns a ServerKind to a connection from its name, host and protocol, using rules where
 * the first match wins. File-transfer protocols, VNC and terminal protocols each have their own
 * short rule list. Every other kind goes through word and substring tests. Colors maps each kind
 * to a top and bottom frame colour.
 */
namespace SolraZo.Core.Connections;

public static class ServerKinds
{
    public static ServerKind Guess(string name, string host, ConnectionKind kind = ConnectionKind.Rdp)
    {
        // Name and host are joined with a space, so a hint can come from either. For example,
        // "Files" with "fs01" yields "files fs01".
        var n = (name + " " + host).ToLowerInvariant();
        // This is a substring test, so "mini" also matches inside "gemini".
        bool Any(params string[] parts) => parts.Any(n.Contains);

        // The protocol decides here, whatever the name says.
        if (ConnectionKinds.IsFileTransfer(kind))
            return ServerKind.Transfer;

        // With no hint in the name, VNC defaults to Laptop.
        if (kind == ConnectionKind.Vnc)
        {
            if (Any("mini"))
                return ServerKind.MacMini;
            if (Any("imac", "studio", "macpro", "-pc-"))
                return ServerKind.Desktop;
            return ServerKind.Laptop;
        }

        if (ConnectionKinds.IsTerminal(kind))
        {
            if (Any("switch", "firewall", "router", "-sw-"))
                return ServerKind.Network;
            if (Any("esx", "vmh", "hyperv", "hyper-v", "proxmox", "pve", "vcenter"))
                return ServerKind.Hypervisor;
            if (Any("build", "runner"))
                return ServerKind.Build;
            if (Any("smtp", "relay", "mail"))
                return ServerKind.Management;
            return ServerKind.Terminal;
        }

        // AnyWord tests word prefixes only. For "srv-dc02", the words are "srv" and "dc02", so
        // "dc" matches; "adc01" does not match.
        var words = n.Split(new[] { ' ', '-', '_', '.', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
        bool AnyWord(params string[] parts) => words.Any(w => parts.Any(p => w.StartsWith(p, StringComparison.Ordinal)));

        // This test runs first, so "dc-backup" is classed as DomainController, not Backup.
        if (AnyWord("dc"))
            return ServerKind.DomainController;
        if (Any("backup", "bkp", "veeam", "tape"))
            return ServerKind.Backup;
        if (Any("storage") || AnyWord("nas", "san"))
            return ServerKind.Storage;
        if (AnyWord("file", "fs"))
            return ServerKind.File;
        // "db" is a plain substring here, so any name containing it ends at Database before the
        // print, build and later rules.
        if (Any("sap", "sql", "oracle", "postgres", "mongo", "db"))
            return ServerKind.Database;
        if (Any("print", "prt"))
            return ServerKind.Print;
        if (Any("build", "runner", "jenkins", "cicd"))
            return ServerKind.Build;
        if (Any("management", "mgmt", "admin", "monitor") || AnyWord("ca"))
            return ServerKind.Management;
        if (AnyWord("rds", "ts", "ctx", "avd") || Any("terminal", "citrix"))
            return ServerKind.Session;
        // "pc" is a substring test as well, but every earlier rule has already had its chance.
        if (Any("client", "desktop", "laptop", "workstation", "pc", "w10", "w11"))
            return ServerKind.Desktop;
        return ServerKind.Server;
    }

    /// <summary>
    /// Returns the top and bottom colours of a frame as RGB components from 0 to 1. In every arm,
    /// the top colour is lighter in each channel. Transfer has no arm of its own and takes the
    /// default.
    /// </summary>
    public static ((double R, double G, double B) FrameTop, (double R, double G, double B) FrameBottom) Colors(this ServerKind kind) => kind switch
    {
        ServerKind.DomainController    => ((0.98, 0.72, 0.24), (0.93, 0.50, 0.10)),
        ServerKind.File                => ((0.36, 0.68, 1.00), (0.13, 0.45, 0.93)),
        ServerKind.Storage             => ((0.55, 0.62, 0.72), (0.36, 0.42, 0.52)),
        ServerKind.Backup              => ((0.42, 0.84, 0.48), (0.16, 0.62, 0.30)),
        ServerKind.Database            => ((0.69, 0.55, 1.00), (0.45, 0.27, 0.91)),
        ServerKind.Print               => ((0.98, 0.50, 0.62), (0.88, 0.24, 0.40)),
        ServerKind.Build               => ((1.00, 0.58, 0.40), (0.90, 0.33, 0.20)),
        ServerKind.Management          => ((0.60, 0.64, 0.70), (0.40, 0.43, 0.50)),
        ServerKind.Session             => ((0.40, 0.80, 0.95), (0.12, 0.55, 0.80)),
        ServerKind.Desktop or ServerKind.Laptop or ServerKind.MacMini
                                       => ((0.45, 0.58, 1.00), (0.25, 0.33, 0.88)),
        ServerKind.Server              => ((0.25, 0.78, 0.8), (0.05, 0.53, 0.59)),
        ServerKind.Terminal            => ((0.58, 0.63, 0.72), (0.38, 0.43, 0.53)),
        ServerKind.Network             => ((0.30, 0.74, 0.56), (0.10, 0.52, 0.38)),
        ServerKind.Hypervisor          => ((0.55, 0.66, 0.98), (0.30, 0.40, 0.85)),
        _                              => ((1.00, 0.70, 0.28), (0.93, 0.48, 0.10)),
    };
}
