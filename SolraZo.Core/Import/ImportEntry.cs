using SolraZo.Core.Connections;

namespace SolraZo.Core.Import;

/// <summary>A connection an import source offers, before it is saved.</summary>
public sealed class ImportEntry
{
    /// <summary>The tree label.</summary>
    public required string Name { get; init; }

    /// <summary>The protocol, or null when there is none.</summary>
    public ConnectionKind? Kind { get; init; }

    /// <summary>Only an entry with a protocol this program opens can be imported.</summary>
    public bool IsSupported => Kind is not null;

    public ImportFormat Format { get; init; }

    /// <summary>The port; 0 lets the kind decide.</summary>
    public int Port { get; init; }

    /// <summary>The raw RDP file contents, when the entry carries them.</summary>
    public byte[]? RdpBytes { get; init; }

    /// <summary>The folder the entry is filed under; empty for the root.</summary>
    public string Folder { get; init; } = "";

    public string SourceType { get; init; } = "";

    /// <summary>
    /// For kinds other than RDP the password key is built from User and Host, so changing Host
    /// moves the saved credential slot.
    /// </summary>
    public string Host { get; init; } = "";

    /// <summary>
    /// For RDP the password key is User alone, trimmed of spaces and tabs. Duplicate keys compare
    /// it without regard to case.
    /// </summary>
    public string User { get; init; } = "";

    public string IdentityFile { get; init; } = "";

    public string RemotePath { get; init; } = "";

    public bool Passive { get; init; } = true;

    /// <summary>
    /// This is never null, and an entry without hops holds an empty list.
    /// </summary>
    public IReadOnlyList<string> ProxyJump { get; init; } = Array.Empty<string>();

    /// <summary>The password the source carried, if any.</summary>
    public string? Password { get; internal set; }

    /// <summary>Whether the carried password is still encrypted.</summary>
    public bool PasswordEncrypted { get; internal set; }

    /// <summary>Where this entry stands against what is already saved.</summary>
    public ImportDuplicate Duplicate { get; internal set; }

    public bool DirectOnly { get; init; }

    /// <summary>Selected for the batch.</summary>
    public bool Selected { get; set; }

    /// <summary>The saved credential slot this entry's password belongs under.</summary>
    public string PasswordKey => Kind == ConnectionKind.Rdp
        ? User.Trim(' ', '\t')
        : ConnectionFile.PasswordKey(User, Host);

    /// <summary>A case-insensitive key for one kind, host, port and user.</summary>
    internal static string SameKey(ConnectionKind kind, string host, int port, string user) =>
        $"{kind}\n{host.Trim(' ', '\t').ToLowerInvariant()}\n{(port > 0 ? port : ConnectionKinds.DefaultPort(kind)).ToString(System.Globalization.CultureInfo.InvariantCulture)}\n{user.Trim(' ', '\t').ToLowerInvariant()}";
}
