/*
 * Reads Remote Desktop Manager connection XML into import entries and folder paths. Connections
 * selects each Connection element that has a ConnectionType child and is not nested inside another
 * Connection. Recognizes accepts a document with at least one such element, and Read walks the
 * same set: a Group item adds only its folder, other non-connection types are skipped, and the
 * rest go to Entry. Entry maps the type to a connection kind, picks the matching detail child, and
 * normalizes host, port, user and password from it. WithDomain is public because the mRemoteNG
 * reader also uses it for RDP users.
 */
using System.Globalization;
using System.Xml.Linq;
using SolraZo.Core.Connections;

namespace SolraZo.Core.Import;

/// <summary>
/// A Remote Desktop Manager connection file: each top-level Connection element with a ConnectionType is an entry. A
/// password in clear is taken as it is; a protected one only marks the entry as encrypted.
/// </summary>
public static class RdmFile
{
    // Types a Connections file also holds that are not connections.
    private static readonly HashSet<string> NotConnections = new(StringComparer.OrdinalIgnoreCase) { "Root", "Group", "Credential", "DataEntry", "Document", "Contact", "Attachment", "DataReport", "Template" };

    public static bool Recognizes(XDocument document) => Connections(document).Any();

    /// <summary>
    /// The ancestor check means a Connection nested inside another Connection is never treated as
    /// an entry of its own.
    /// </summary>
    private static IEnumerable<XElement> Connections(XDocument document)
        => document.Descendants().Where(e => e.Name.LocalName == "Connection"
            && Child(e, "ConnectionType") is not null
            && !e.Ancestors().Any(a => a.Name.LocalName == "Connection"));

    /// <summary>
    /// Matching uses the local name, ignoring namespace and case. A null element gives null, so
    /// lookups on a missing details element simply find nothing.
    /// </summary>
    private static XElement? Child(XElement? element, string name)
        => element?.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Tries the names in order and returns the first non-empty trimmed value, or "" when none
    /// matches. For example, with HostPort empty and Port "22", Text(details, "HostPort", "Port")
    /// gives "22".
    /// </summary>
    private static string Text(XElement? element, params string[] names)
    {
        foreach (string name in names)
        {
            string? value = Child(element, name)?.Value.Trim();
            if (value is not null && value.Length > 0) return value;
        }
        return "";
    }

    /// <summary>
    /// Joins a domain and a user as <c>domain\user</c>, unless either is empty or the user already carries a separator.
    /// </summary>
    public static string WithDomain(string user, string domain)
    {
        user = user.Trim();
        domain = domain.Trim();
        // For example, user "admin" with domain "CORP" gives "CORP\admin", while "admin@corp" or
        // "CORP\admin" is returned unchanged.
        return user.Length == 0 || domain.Length == 0 || user.Contains('\\') || user.Contains('@') ? user : domain + "\\" + user;
    }

    /// <summary>
    /// Backslashes and slashes both count as separators, and empty segments are dropped, so
    /// "Servers\ Web/" becomes "Servers/Web".
    /// </summary>
    private static string FolderOf(string group)
        => string.Join('/', group.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>
    /// Text that does not parse, or a port outside 1 to 65535, gives 0, which means no port.
    /// </summary>
    private static int Port(string text)
        => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int port) && port is > 0 and < 65536 ? port : 0;

    public static (List<ImportEntry> Entries, List<string> Folders) Read(XDocument document)
    {
        var entries = new List<ImportEntry>();
        var folders = new List<string>();

        foreach (var connection in Connections(document))
        {
            string type = Text(connection, "ConnectionType");
            string name = Text(connection, "Name");
            string folder = FolderOf(Text(connection, "Group"));

            if (type.Equals("Group", StringComparison.OrdinalIgnoreCase))
            {
                if (folder.Length > 0) folders.Add(folder);
                continue;
            }
            // Items that are not connections are skipped.
            if (NotConnections.Contains(type)) continue;

            if (folder.Length > 0) folders.Add(folder);
            entries.Add(Entry(connection, type, name, folder));
        }
        return (entries, folders.Distinct(StringComparer.Ordinal).ToList());
    }

    private static ImportEntry Entry(XElement connection, string type, string name, string folder)
    {
        string fallback = Text(connection, "Url");
        ConnectionKind? kind = type.ToUpperInvariant() switch
        {
            "RDPCONFIGURED" => ConnectionKind.Rdp,
            "SSHSHELL" => ConnectionKind.Ssh,
            "TELNET" => ConnectionKind.Telnet,
            "VNC" or "APPLEREMOTEDESKTOP" => ConnectionKind.Vnc,
            "SFTP" => ConnectionKind.Sftp,
            "SCP" => ConnectionKind.Scp,
            "FTP" => ConnectionKind.Ftp,
            _ => null,
        };

        // SFTP falls back to the Ftp element when there is no Sftp element. An unknown kind gets
        // no details, so every Text lookup on it returns "".
        XElement? details = kind switch
        {
            ConnectionKind.Rdp => Child(connection, "RDP"),
            ConnectionKind.Ssh or ConnectionKind.Telnet => Child(connection, "Terminal"),
            ConnectionKind.Vnc => Child(connection, "VNC"),
            ConnectionKind.Sftp => Child(connection, "Sftp") ?? Child(connection, "Ftp"),
            ConnectionKind.Scp => Child(connection, "Scp"),
            ConnectionKind.Ftp => Child(connection, "Ftp"),
            _ => null,
        };

        string host = kind is ConnectionKind.Rdp
            ? fallback    // an RDP connection's address is its Url element
            : Text(details, "Host");
        if (host.Length == 0) host = fallback;

        int port = Port(Text(details, "HostPort", "Port"));
        string user = Text(details, "UserName", "Username", "MsUser", "User");

        // An RDP user is joined with its domain.
        string domain = Text(details, "Domain");

        if (kind is ConnectionKind.Rdp)
        {
            user = WithDomain(user, domain);
            // A port other than the RDP default is folded into the host, unless the host already
            // carries a port. After that the RDP port field is always cleared to 0.
            if (port > 0 && port != ConnectionKinds.DefaultPort(ConnectionKind.Rdp) && HostPort.Split(host).Port == 0)
                host = HostPort.Join(host, port);
            port = 0;
        }
        else if (kind is not null)
        {
            (string hostName, int embedded) = HostPort.Split(host);
            host = hostName;
            // A port embedded in the host overrides the separate port field. A port equal to the
            // kind's default is then cleared to 0.
            if (embedded > 0) port = embedded;
            if (port == ConnectionKinds.DefaultPort(kind.Value)) port = 0;
        }

        // Passive mode is true unless PassiveMode reads "false", so an entry without the element
        // is passive.
        bool passive = !Text(details, "PassiveMode").Equals("false", StringComparison.OrdinalIgnoreCase);
        string keyPath = Text(details, "PrivateKeyFileName", "PrivateKeyPath", "PrivateKeyFile");

        var entry = new ImportEntry
        {
            Name = name.Length > 0 ? name : host,
            Folder = folder,
            Kind = kind,
            SourceType = type,
            Format = ImportFormat.RemoteDesktopManager,
            Host = host,
            Port = port,
            User = user,
            IdentityFile = kind is ConnectionKind.Ssh or ConnectionKind.Sftp or ConnectionKind.Scp ? keyPath : "",
            RemotePath = kind is not null && ConnectionKinds.IsFileTransfer(kind.Value) ? Text(details, "Directory", "RemoteDirectory", "Path") : "",
            Passive = passive,
        };
        // An entry of unknown kind is kept, but its password fields are not read.
        if (kind is null) return entry;

        // A password in the details element takes precedence over one on the connection itself.
        string password = Text(details, "Password");
        if (password.Length == 0) password = Text(connection, "Password");

        // A clear password is stored as it is. A SafePassword is never decoded; it only marks the
        // entry as encrypted.
        if (password.Length > 0) entry.Password = password;
        else if (Text(details, "SafePassword", "MsSafePassword").Length > 0 || Text(connection, "SafePassword").Length > 0) entry.PasswordEncrypted = true;

        return entry;
    }
}
