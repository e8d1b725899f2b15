using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using SolraZo.Core.Connections;

namespace SolraZo.Core.Import;

/// <summary>
/// An mRemoteNG connection file: nodes with string-valued attributes, and a <c>Protected</c> attribute that checks the
/// one password a whole file is locked with. Passwords are encrypted per field, or the whole connection list is
/// encrypted. The file is opened with the default password where that works; <see cref="Unlock"/> opens it with another.
/// </summary>
public sealed class MRemoteNgFile
{
    private readonly XElement _root;

    public const string Namespace = "http://mremoteng.org";

    /// <summary>
    /// Each entry is kept with its ciphertext so that Unlock can reveal it later.
    /// </summary>
    private readonly List<(ImportEntry Entry, string Cipher)> _encrypted = [];
    private readonly MRemoteNgCipher? _cipher;
    private readonly bool _fullFile;
    private string? _password;

    public List<ImportEntry> Entries { get; } = [];
    public List<string> Folders { get; } = [];

    /// <summary>True when something in the file is locked and no password has opened it yet.</summary>
    public bool IsLocked => _cipher is not null && _password is null && (_fullFile || _encrypted.Count > 0);

    /// <summary>True when the Protected field guards the whole connection list rather than individual passwords.</summary>
    public bool IsFullyEncrypted => _fullFile;

    /// <summary>True when the file names an engine or mode <see cref="MRemoteNgCipher"/> cannot use — opening it is not a wrong password, and says so.</summary>
    public bool CipherUnknown => _cipher is null;

    public static bool Recognizes(XDocument document)
    {
        // The namespaced root, a ConfVersion attribute, or Node children mark the format.
        var root = document.Root;
        if (root is null || root.Name.LocalName != "Connections") return false;
        return root.Name.NamespaceName == Namespace
            || root.Attribute("ConfVersion") is not null
            || root.Elements().Any(e => e.Name.LocalName == "Node");
    }

    public MRemoteNgFile(XDocument document)
    {
        // Assumes a root element, as Recognizes requires.
        _root = document.Root!;
        var engine = Attribute(_root, "EncryptionEngine");
        // No EncryptionEngine means the legacy scheme. A named but unusable engine or mode leaves
        // _cipher null, which makes CipherUnknown true and IsLocked false. A missing mode is taken
        // as GCM, and an unparsable count as 1000.
        _cipher = engine is null
            ? MRemoteNgCipher.Legacy()
            : MRemoteNgCipher.Aead(engine,
                Attribute(_root, "BlockCipherMode") ?? "GCM",
                int.TryParse(Attribute(_root, "KdfIterations"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 1000);

        // Only the text "true", in any case, turns on full-file reading.
        _fullFile = string.Equals(Attribute(_root, "FullFileEncryption"), "true", StringComparison.OrdinalIgnoreCase);

        // A file protected with the default password opens straight away.
        if (_cipher is not null && Opens(MRemoteNgCipher.DefaultPassword)) _password = MRemoteNgCipher.DefaultPassword;

        // A fully encrypted file yields no entries or folders until a password opens it.
        if (_fullFile)
        {
            if (_password is not null) ReadEncryptedList();
        }
        else
        {
            // A plain list is read at once. Its password fields wait in _encrypted unless a
            // password is already set.
            Read(_root.Elements(), "");
        }
    }

    /// <summary>
    /// Attributes match by local name, case-insensitively, whatever their namespace.
    /// </summary>
    private static string? Attribute(XElement element, string name)
        => element.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;

    /// <summary>
    /// Whether the file's lock opens under <paramref name="password"/>: checked against the Protected field when it has
    /// one, otherwise against the encrypted list when the whole list is encrypted, otherwise against the first password
    /// field found.
    /// </summary>
    private bool Opens(string password)
    {
        if (_cipher is null) return false;

        string? protectedField = Attribute(_root, "Protected");
        if (!string.IsNullOrEmpty(protectedField))
        {
            string? result = _cipher.Decrypt(protectedField, password);
            // Either check value proves the password.
            return result is "ThisIsNotProtected" or "ThisIsProtected";
        }

        if (_fullFile)
        {
            // Without a Protected field, any non-empty decryption of the root's text counts as
            // opening.
            string? result = _cipher.Decrypt(_root.Value, password);
            return result is not null && result.Length > 0;
        }

        // With no lock at all, the first password field decides; a file without one opens under any password.
        string? sample = _root.Descendants()
            .Select(n => Attribute(n, "Password"))
            .FirstOrDefault(p => !string.IsNullOrEmpty(p));
        return sample is null || _cipher.Decrypt(sample, password) is not null;
    }

    /// <summary>Opens the file with the password that locks it, returning whether it now has one.</summary>
    public bool Unlock(string password)
    {
        // Once opened, any further call returns true without checking. This also keeps the
        // encrypted list from being read twice.
        if (_cipher is null || _password is not null) return _cipher is not null;
        if (!Opens(password)) return false;

        _password = password;
        // The list entries are added only here or in the constructor, and each runs only while
        // _password is still null.
        if (_fullFile) ReadEncryptedList();
        else foreach (var (entry, cipher) in _encrypted) Reveal(entry, cipher);
        return true;
    }

    private void Reveal(ImportEntry entry, string cipher)
    {
        // A field that does not open under the file's password stays marked as encrypted.
        var revealed = _cipher?.Decrypt(cipher, _password!);
        if (revealed is not null)
        {
            // An empty decrypted password is stored as null.
            entry.Password = revealed.Length > 0 ? revealed : null;
            entry.PasswordEncrypted = false;
        }
    }

    /// <summary>
    /// The encrypted list is itself a document fragment — several Node elements with no single root — so its nodes are
    /// collected under a wrapper element and read like the plain list.
    /// </summary>
    private void ReadEncryptedList()
    {
        // A failed or empty decryption leaves Entries and Folders empty.
        string? text = _cipher?.Decrypt(_root.Value.Trim(), _password!);
        if (text is null || text.Length == 0) return;

        // DTDs are prohibited and the fragment has no single root.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, ConformanceLevel = ConformanceLevel.Fragment };
        // Nodes are read only after the whole fragment parses, so a malformed list adds nothing at
        // all.
        try
        {
            var wrapper = new XElement("wrapper");
            using (var reader = XmlReader.Create(new StringReader(text), settings, new XmlParserContext(null, NamespaceManager(), null, XmlSpace.None)))
            {
                reader.MoveToContent();
                while (!reader.EOF)
                {
                    // XNode.ReadFrom already moves past the element. An extra Read here would skip
                    // the next sibling.
                    if (reader.NodeType == XmlNodeType.Element) wrapper.Add(XNode.ReadFrom(reader));
                    else reader.Read();
                }
                Read(wrapper.Elements(), "");
            }
        }
        catch (XmlException)
        {
        }
    }

    /// <summary>
    /// Binds the <c>mrng</c> prefix to the mRemoteNG namespace, so a fragment using it without declaring it still parses.
    /// </summary>
    private static XmlNamespaceManager NamespaceManager()
    {
        var manager = new XmlNamespaceManager(new NameTable());
        manager.AddNamespace("mrng", Namespace);
        return manager;
    }

    /// <summary>
    /// A setting whose <c>Inherit</c> flag is set takes the enclosing container's value, walking up as far as the
    /// nodes go.
    /// </summary>
    private static string Setting(XElement node, string name)
    {
        // The walk stops at the first ancestor that is not a Node. If every level inherits, the
        // result is "".
        for (var current = node; current is not null && current.Name.LocalName == "Node"; current = current.Parent)
        {
            if (!string.Equals(Attribute(current, "Inherit" + name), "true", StringComparison.OrdinalIgnoreCase))
                return Attribute(current, name) ?? "";
        }
        return "";
    }

    private void Read(IEnumerable<XElement> nodes, string folder)
    {
        foreach (var node in nodes.Where(n => n.Name.LocalName == "Node"))
        {
            string name = (Attribute(node, "Name") ?? "").Trim();
            string type = Attribute(node, "Type") ?? "";

            if (type.Equals("Container", StringComparison.OrdinalIgnoreCase))
            {
                // Folder paths join with "/", for example "Servers/Web".
                string path = folder.Length == 0 ? name : folder + "/" + name;
                // A container without a name adds no folder level.
                if (name.Length == 0) path = folder;
                else Folders.Add(path);
                Read(node.Elements(), path);
            }
            else
            {
                Add(node, name, folder);
                // Children of a connection node are read too, into the same folder.
                Read(node.Elements(), folder);
            }
        }
    }

    private void Add(XElement node, string name, string folder)
    {
        string source = (Attribute(node, "Protocol") ?? "").Trim();
        // Only the comparison is upper-cased. SourceType keeps the file's spelling.
        string protocol = source.ToUpperInvariant();

        ConnectionKind? kind = protocol switch
        {
            "RDP" => ConnectionKind.Rdp,
            "SSH1" or "SSH2" => ConnectionKind.Ssh,
            "TELNET" => ConnectionKind.Telnet,
            "VNC" or "ARD" => ConnectionKind.Vnc,
            _ => null,
        };

        string host = (Attribute(node, "Hostname") ?? "").Trim();
        // A missing, unparsable or out-of-range port becomes 0.
        int port = int.TryParse(Attribute(node, "Port"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int p) && p is > 0 and < 65536 ? p : 0;

        string user = Setting(node, "Username").Trim();
        string domain = Setting(node, "Domain").Trim();

        // An entry of an unknown protocol is still kept, without a kind.
        if (kind is ConnectionKind.Rdp)
        {
            user = RdmFile.WithDomain(user, domain);
            // A non-default RDP port travels in the host.
            if (port > 0 && port != ConnectionKinds.DefaultPort(ConnectionKind.Rdp) && host.Length > 0 && HostPort.Split(host).Port == 0)
                host = HostPort.Join(host, port);
            port = 0;
        }
        else if (kind is not null)
        {
            (string hostName, int embedded) = HostPort.Split(host);
            // A port written in the host overrides the Port attribute. The protocol's default port
            // is then stored as 0.
            if (embedded > 0) { host = hostName; port = embedded; }
            if (port == ConnectionKinds.DefaultPort(kind.Value)) port = 0;
        }

        var entry = new ImportEntry
        {
            Name = name.Length > 0 ? name : host,
            Folder = folder,
            Kind = kind,
            SourceType = source,
            Format = ImportFormat.MRemoteNG,
            Host = host,
            Port = port,
            User = user,
            RemotePath = "",
        };

        // The password honours inheritance like the other settings.
        string encrypted = Setting(node, "Password");
        // Entries of an unknown protocol never carry a password or an encrypted flag.
        if (encrypted.Length > 0 && kind is not null)
        {
            if (_cipher is null)
            {
                // Marked, with nothing in the password: the encrypted text is never used as one.
                entry.PasswordEncrypted = true;
            }
            else
            {
                entry.PasswordEncrypted = true;
                _encrypted.Add((entry, encrypted));
                // An entry read after opening is revealed at once. It is still listed so that the
                // list stays complete.
                if (_password is not null) Reveal(entry, encrypted);
            }
        }

        Entries.Add(entry);
    }
}
