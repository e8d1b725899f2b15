using System.IO;
using System.Xml;
using System.Xml.Linq;
using SolraZo.Core.Connections;
using SolraZo.Core.Secrets;

namespace SolraZo.Core.Import;

/// <summary>Connections from everything the user selected, across formats.</summary>
public sealed partial class ImportSet
{
    /// <summary>Refuse files bigger than any plausible connection list.</summary>
    public const long MaxFileSize = 64 * 1024 * 1024;

    /// <summary>The password inside a saved .rdp. Never copied.</summary>
    private const string DpapiPassword = "password 51";

    public IReadOnlyList<ImportProblem> Problems { get; }
    public IReadOnlyList<ImportFormat> Formats { get; }

    /// <summary>Every file given, including any that were skipped.</summary>
    public IReadOnlyList<string> Paths { get; }

    /// <summary>
    /// Entries read from files of our own formats; mRemoteNG files are kept whole so their entries
    /// can change once unlocked.
    /// </summary>
    private readonly List<ImportEntry> _own = new();
    private readonly List<string> _ownFolders = new();
    private readonly List<MRemoteNgFile> _mRemoteNg = new();
    /// <summary>
    /// Kept sorted by path, so matching against saved connections does not depend on the store's
    /// enumeration order.
    /// </summary>
    private List<Connection> _existing = new();
    /// <summary>
    /// Ports read from saved connection files, keyed by path, so each file is loaded at most once.
    /// </summary>
    private readonly Dictionary<string, int> _ports = new(StringComparer.Ordinal);

    private ImportSet(
        IReadOnlyList<string> paths,
        List<ImportProblem> problems,
        List<ImportFormat> formats)
    {
        Paths = paths;
        Problems = problems;
        Formats = formats;
    }

    /// <summary>
    /// A new list on every access: own entries first, then mRemoteNG entries as they stand after
    /// any unlock.
    /// </summary>
    public IReadOnlyList<ImportEntry> Entries
    {
        get
        {
            List<ImportEntry> all = new();
            all.AddRange(_own);
            all.AddRange(_mRemoteNg.SelectMany(f => f.Entries));
            return all;
        }
    }

    public IReadOnlyList<string> Folders
    {
        get
        {
            List<string> folders = new();
            // Every level of every folder, including folders that hold no entries. For example
            // "A/B/C" adds "A", "A/B" and "A/B/C".
            folders.AddRange(_ownFolders
                .Concat(_mRemoteNg.SelectMany(f => f.Folders))
                .Concat(Entries.Select(e => e.Folder))
                .Where(f => f.Length > 0)
                .SelectMany(Ancestors)
                .Distinct(StringComparer.Ordinal));
            return folders;
        }
    }

    private static IEnumerable<string> Ancestors(string folder)
    {
        // Empty segments are kept, so "a//b" yields "a", "a/" and "a//b".
        string[] parts = folder.Split('/');
        for (int i = 1; i <= parts.Length; i++)
        {
            yield return string.Join('/', parts[..i]);
        }
    }

    /// <summary>An mRemoteNG file that needs a password to say what is in it.</summary>
    public bool IsLocked => _mRemoteNg.Any(f => f.IsLocked);

    /// <summary>Locked and nothing readable inside, so the whole file is missing from
    /// what you are about to import.</summary>
    public bool HidesConnections => _mRemoteNg.Any(f => f.IsLocked && f.IsFullyEncrypted);

    /// <summary>Connections that come with a readable password.</summary>
    public int ReadablePasswords => Entries.Count(e => e.IsSupported && !string.IsNullOrEmpty(e.Password));

    /// <summary>Connections whose password could not be read and will be lost. Counted
    /// apart, or "no saved passwords" reads as "no passwords".</summary>
    public int EncryptedPasswords => Entries.Count(e => e.IsSupported && e.PasswordEncrypted);

    /// <summary>Every locked file at once. Only one password is ever needed, so this is
    /// saying whichever one the file uses.</summary>
    public bool Unlock(string password)
    {
        bool any = false;
        foreach (MRemoteNgFile file in _mRemoteNg.Where(f => f.IsLocked))
        {
            // Not short-circuited: every locked file tries the password, even after one has
            // accepted it.
            any |= file.Unlock(password);
        }
        return any;
    }

    /// <summary>Reads every file given. What was not recognised comes back with a reason.</summary>
    public static ImportSet Read(IEnumerable<string> paths, string home)
    {
        List<string> all = paths.ToList();
        List<ImportProblem> problems = new();
        List<ImportFormat> formats = new();
        ImportSet set = new(all, problems, formats);

        foreach (string path in all)
        {
            // Snapshots taken before reading, so the empty check sees only what this file added.
            int entries = set.Entries.Count;
            // A fully encrypted locked file adds no entries but still hides connections, so it
            // must not be reported as empty.
            bool hidden = set.HidesConnections;
            ImportFormat? format = set.ReadOne(path, home, problems);
            if (format == null)
            {
                continue;
            }
            if (!formats.Contains(format.Value))
            {
                formats.Add(format.Value);
            }
            // recognised, but nothing in it (standard .ssh/config lists "*" and nothing else)
            if (set.Entries.Count == entries
                && set.HidesConnections == hidden
                && !problems.Any(p => p.Path == path))
            {
                problems.Add(new ImportProblem(path, ImportProblemKind.Empty));
            }
        }
        return set;
    }

    /// <summary>What was read out of one file. Null when it said something was wrong.</summary>
    private ImportFormat? ReadOne(string path, string home, List<ImportProblem> problems)
    {
        byte[] data;
        try
        {
            var info = new FileInfo(path);
            // Checked before reading, so an oversized file is never loaded. A missing file throws
            // here and is caught below.
            if (info.Length > MaxFileSize)
            {
                problems.Add(new ImportProblem(path, ImportProblemKind.Unreadable));
                return null;
            }
            data = File.ReadAllBytes(path);
        }
        catch (Exception error) when (error is IOException
            or UnauthorizedAccessException or System.Security.SecurityException
            or NotSupportedException or ArgumentException)
        {
            problems.Add(new ImportProblem(path, ImportProblemKind.Unreadable));
            return null;
        }

        string text = Decode(data);
        // The decoded text only decides whether XML is tried. A parse failure falls through to the
        // RDP and SSH checks.
        if (text.TrimStart().StartsWith('<'))
        {
            // Parsed from the raw bytes, so the reader detects the encoding and honours the XML
            // declaration.
            XDocument? xml = Xml(data);
            if (xml != null)
            {
                if (MRemoteNgFile.Recognizes(xml))
                {
                    MRemoteNgFile file = new(xml);
                    if (file.IsFullyEncrypted && file.CipherUnknown)
                    {
                        // readable, but decrypting would turn a wrong guess into saved
                        // passwords that look right and connect to the wrong place
                        problems.Add(new ImportProblem(path, ImportProblemKind.CannotDecrypt));
                        return null;
                    }
                    // Kept even while locked; its entries appear once it is unlocked.
                    _mRemoteNg.Add(file);
                    return ImportFormat.MRemoteNG;
                }
                if (RdmFile.Recognizes(xml))
                {
                    (List<ImportEntry> read, List<string> folders) = RdmFile.Read(xml);
                    _own.AddRange(read);
                    _ownFolders.AddRange(folders);
                    return ImportFormat.RemoteDesktopManager;
                }
                problems.Add(new ImportProblem(path, ImportProblemKind.NotRecognized));
                return null;
            }
        }
        // Checked before SSH config: the .rdp extension or any "full address:" line is enough.
        if (Path.GetExtension(path).Equals(".rdp", StringComparison.OrdinalIgnoreCase)
            || text.Split('\n').Any(l => l.TrimStart().StartsWith(
                "full address:", StringComparison.OrdinalIgnoreCase)))
        {
            // The raw bytes are kept so the written file keeps every setting.
            RdpFile file = new(data);
            _own.Add(new ImportEntry
            {
                Name = Path.GetFileNameWithoutExtension(path),
                Kind = ConnectionKind.Rdp,
                SourceType = "rdp",
                Format = ImportFormat.RdpFile,
                Host = file.String("full address").Trim(),
                User = file.String("username").Trim(),
                RdpBytes = data,
                PasswordEncrypted = file.String(DpapiPassword).Trim().Length > 0
            });
            return ImportFormat.RdpFile;
        }
        if (SshConfigFile.Recognizes(text))
        {
            _own.AddRange(SshConfigFile.Read(path, home));
            return ImportFormat.SshConfig;
        }
        problems.Add(new ImportProblem(path, ImportProblemKind.NotRecognized));
        return null;
    }

    /// <summary>UTF-16 and UTF-8, with or without a byte-order mark.</summary>
    private static string Decode(byte[] data)
    {
        // Without a byte-order mark, the data is read as UTF-8.
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
        {
            return System.Text.Encoding.Unicode.GetString(data, 2, data.Length - 2);
        }
        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
        {
            return System.Text.Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
        }
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
        {
            return System.Text.Encoding.UTF8.GetString(data, 3, data.Length - 3);
        }
        return System.Text.Encoding.UTF8.GetString(data);
    }

    private static XDocument? Xml(byte[] data)
    {
        XmlReaderSettings settings = new()
        {
            // A DOCTYPE entity named "password" makes the parser echo it back inside
            // every Password="..." attribute, which would disable encryption on every
            // connection imported. The internal DTD subset is still on by default.
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            MaxCharactersFromEntities = 1024
        };
        try
        {
            using XmlReader reader = XmlReader.Create(new MemoryStream(data), settings);
            return XDocument.Load(reader);
        }
        catch (XmlException)
        {
            // Null sends the file on to the plain-text formats.
            return null;
        }
    }

    /// <summary>Everything already saved, so importing twice does not double up.</summary>
    public void MarkDuplicates(IEnumerable<Connection> existing)
    {
        _existing = existing.OrderBy(c => c.Path, StringComparer.Ordinal).ToList();
        HashSet<string> known = _existing.Select(KeyOf).ToHashSet(StringComparer.Ordinal);
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (ImportEntry entry in Entries)
        {
            // Entries of unsupported kinds are never duplicates and take no part in repeat
            // detection.
            if (entry.Kind == null)
            {
                entry.Duplicate = ImportDuplicate.None;
                continue;
            }
            string key = KeyOf(entry);
            // Existing beats InFile. Among repeats, the first in Entries order stays None and
            // later ones are InFile.
            entry.Duplicate = known.Contains(key) ? ImportDuplicate.Existing
                : !seen.Add(key) ? ImportDuplicate.InFile : ImportDuplicate.None;
        }
    }

    private static string KeyOf(ImportEntry entry)
    {
        if (entry.Kind == null)
        {
            // Null marks an unsupported kind; SameAs checks for it.
            return null!;
        }
        (string host, int port) = Address(entry.Host);
        // A port written into the host beats the separate port, e.g. host "srv:2222" with port 22
        // keys on 2222.
        return ImportEntry.SameKey(entry.Kind.Value, host, port > 0 ? port : entry.Port, entry.User);
    }

    private string KeyOf(Connection connection)
    {
        return ImportEntry.SameKey(connection.Kind,
            Address(connection.Host).Host, PortOf(connection), connection.User);
    }

    /// <summary>The saved connections at this address. Same host on another port is not
    /// the same connection.</summary>
    private IEnumerable<Connection> SameAs(ImportEntry entry, string location)
    {
        string key = KeyOf(entry);
        if (key == null)
        {
            return Array.Empty<Connection>();
        }
        // Only connections whose top-level folder is this location count.
        return _existing.Where(c =>
            c.Folder.Split('/')[0] == location && KeyOf(c) == key);
    }

    private static (string Host, int Port) Address(string address) => HostPort.Split(address);

    /// <summary>The port a saved connection dials. A port in its host beats what is
    /// entered off to the side, since that is what connecting actually uses.</summary>
    private int PortOf(Connection connection)
    {
        int inHost = Address(connection.Host).Port;
        if (inHost > 0)
        {
            return inHost;
        }
        // The port of an RDP connection is taken only from its host, never from its file, so
        // anything else counts as the default.
        if (connection.Kind == ConnectionKind.Rdp)
        {
            return ConnectionKinds.DefaultPort(ConnectionKind.Rdp);
        }
        if (_ports.TryGetValue(connection.Path, out int cached))
        {
            return cached;
        }
        int port = ConnectionKinds.DefaultPort(connection.Kind);
        try
        {
            port = ConnectionFile.Load(connection.Path).Port(port);
        }
        catch (Exception error) when (IsFileError(error) || error is System.Text.Json.JsonException)
        {
            // an unreadable one is the same as the default for matching purposes
        }
        // The fallback default is cached too, so a broken file is not reread on every comparison.
        return _ports[connection.Path] = port;
    }

    /// <summary>Every chained host entry, and the connection it already maps to here.</summary>
    public IReadOnlyDictionary<ImportEntry, ImportJump> Jumps(string location)
    {
        // Entries is read once here so every chain resolves against the same list.
        IReadOnlyList<ImportEntry> selection = Entries;
        List<Connection> existing = _existing.Where(c =>
            c.Folder.Split('/')[0] == location).ToList();
        Dictionary<ImportEntry, ImportJump> result =
            new(ReferenceEqualityComparer.Instance);
        foreach ((ImportEntry host, IReadOnlyList<string> chain) in ImportJumps.Chains(selection))
        {
            result[host] = ImportJumps.Resolve(host, chain[^1], selection, existing,
                PortOf, h => SameAs(h, location));
        }
        return result;
    }

    public ImportJump? JumpOf(ImportEntry entry, string location)
        => Jumps(location).GetValueOrDefault(entry);

    /// <summary>The default ticks: everything fresh and readable, nothing already there.</summary>
    public void SelectDefaults()
    {
        foreach (ImportEntry entry in Entries)
        {
            // Existing and repeated entries start unticked, as do unsupported ones.
            entry.Selected = entry.IsSupported && entry.Duplicate == ImportDuplicate.None;
        }
    }

}
