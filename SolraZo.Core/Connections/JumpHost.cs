using System.Text;

namespace SolraZo.Core.Connections;

/// <summary>
/// One step on the way to the server, as an SSH connection file says it.
/// </summary>
public sealed record JumpHop(string Name, string Host, int Port, string User, string IdentityFile, bool Legacy)
{
    public string PasswordKey => ConnectionFile.PasswordKey(User, Host);

    /// <summary>The parts a command line needs are all there.</summary>
    public bool IsUsable =>
        JumpHosts.IsSafeHost(Host) &&
        !User.StartsWith('-') &&
        !User.Any(c => char.IsControl(c) || char.IsWhiteSpace(c) || c is '%' or '\'');
}

/// <summary>
/// The jump hosts on the way to a connection's server, each one another connection file.
/// </summary>
/// <remarks>
/// <para>
/// The chain reads as the user saw it: the first hop is the box farthest out, the last is
/// the one that leads to the server.
/// </para>
/// <para>
/// A chain that leads back to itself gives an error rather than a route.
/// </para>
/// </remarks>
public sealed record JumpRoute(IReadOnlyList<JumpHop> Hops, string? Error = null)
{
    public static readonly JumpRoute Direct = new(Array.Empty<JumpHop>());

    /// <summary>
    /// A route with an error also has no hops, but it is not direct.
    /// </summary>
    public bool IsDirect => Hops.Count == 0 && Error is null;
}

public static class JumpHosts
{
    public const string RdpKey = "belsarel jump host";

    /// <summary>
    /// Enough for a deliberately built chain, and a cap against one that leads back to
    /// itself.
    /// </summary>
    public const int MaxHops = 8;

    /// <summary>
    /// Any connection can stand in a chain, and from any folder.
    /// </summary>
    public static bool CanUseJumpHost(this ConnectionKind kind) => true;

    /// <summary>Whether a host name is safe to put on a command line.</summary>
    public static bool IsSafeHost(string host) =>
        host.Length != 0 && !host.StartsWith('-') &&
        host.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or ':' or '_');

    /// <summary>
    /// The root of the connection list the host stands in: where its folder are counted
    /// from, and the extent of a reference to it.
    /// </summary>
    public static string LocationRoot(string connectionPath, string folder)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(connectionPath)) ?? "";
        // Climbs one directory for each level ConnectionStore.Depth gives for the folder, stopping
        // at the filesystem root. If the depth of a.ssh in /lib/Work/Prod is 2, the root is /lib.
        for (var depth = ConnectionStore.Depth(folder); depth > 0; depth--)
        {
            var up = Path.GetDirectoryName(dir);
            if (up is null) break;
            dir = up;
        }
        return dir;
    }

    /// <summary>
    /// How a connection references a host: its path relative to its library root, with
    /// forward slashes and the file ending.
    /// </summary>
    public static string Reference(string locationRoot, string jumpPath)
        => Nfc(Path.GetRelativePath(locationRoot, jumpPath).Replace(Path.DirectorySeparatorChar, '/'));

    /// <summary>
    /// The path a reference points at when that is certain from the reference alone, or
    /// null for a reference that is misformed or that escapes the library.
    /// </summary>
    public static string? PathOf(string locationRoot, string reference)
    {
        var trimmed = reference.Trim();
        // A reference must be relative and use forward slashes only.
        if (trimmed.Length == 0 || trimmed.StartsWith('/') || trimmed.StartsWith('\\') ||
            trimmed.Contains('\\') || trimmed.Contains('\0'))
            return null;

        var parts = trimmed.Split('/');
        // Empty, "." and ".." parts are refused, so "a//b" and "../x" both fail and nothing can
        // point outside the root.
        if (parts.Any(part => part is "" or "." or ".."))
            return null;
        // Only a file ending of the SSH kind can be a hop.
        if (ConnectionKinds.FromExtension(Path.GetExtension(trimmed)) != ConnectionKind.Ssh)
            return null;

        return Path.Combine([locationRoot, .. parts]);
    }

    /// <summary>
    /// A string in its Unicode NFC form. On a macOS drive, names keep the form they were
    /// typed in rather than being changed into another, so "Café" and its decomposed
    /// form are different characters there: a reference typed on Linux otherwise does
    /// not match a name on such a drive.
    /// </summary>
    public static string Nfc(string text)
    {
        try
        {
            return text.IsNormalized(NormalizationForm.FormC)
                ? text
                : text.Normalize(NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            // Unpaired surrogates. Such a name is not one this app listed either, so the
            // reference matches nothing rather than matching it by chance.
            return text;
        }
    }

    /// <summary>Unicode form aside, keeping the distinction between lower and upper case.</summary>
    public static bool SameReference(string a, string b) =>
        string.Equals(Nfc(a.Trim()), Nfc(b.Trim()), StringComparison.Ordinal);

    /// <summary>
    /// The connection file a reference of any form points at in the connections folder, or
    /// null when there is not one. If two were somehow to exist, the exact name wins so
    /// the connection keeps saying the same thing every time it is read.
    /// </summary>
    public static string? Locate(string locationRoot, string reference)
    {
        var exact = PathOf(locationRoot, reference);
        if (exact is null)
            return null;
        // The exact spelling is tried first, so it wins over a match that only differs in Unicode
        // form.
        if (File.Exists(exact))
            return exact;

        var dir = locationRoot;
        var parts = reference.Trim().Split('/');
        for (var i = 0; i < parts.Length; i++)
        {
            var wanted = Nfc(parts[i]);
            string? found = null;
            try
            {
                // One folder at a time, so a big drive is not enumerated far ahead.
                found = (i == parts.Length - 1 ? Directory.EnumerateFiles(dir) : Directory.EnumerateDirectories(dir))
                    .FirstOrDefault(candidate => Nfc(Path.GetFileName(candidate)) == wanted);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }

            if (found is null) return null;
            dir = found;
        }
        return dir;
    }

    /// <summary>A reference with its file ending left off, the way the file is named inside the program.</summary>
    public static string DisplayName(string reference)
    {
        var trimmed = reference.Trim();
        var ext = Path.GetExtension(trimmed);
        // Only known connection endings are dropped, so "Work/Jump" with such an ending shows as
        // "Work › Jump".
        if (ConnectionKinds.FromExtension(ext) is not null)
            trimmed = trimmed[..^ext.Length];
        return trimmed.Replace("/", " › ");
    }

    public static JumpRoute Resolve(string connectionPath, string folder, string reference, string home)
    {
        if (reference.Trim().Length == 0)
            return JumpRoute.Direct;

        var locationRoot = LocationRoot(connectionPath, folder);
        var hops = new List<JumpHop>();
        // The connection itself is seen from the start, so a chain that comes back to it counts as
        // a circle.
        var seen = new HashSet<string>(StringComparer.Ordinal) { Path.GetFullPath(connectionPath) };
        var next = reference;

        while (next.Trim().Length > 0)
        {
            var shown = DisplayName(next);
            var path = Locate(locationRoot, next);
            if (path is null)
                return new JumpRoute([], NotFound(shown));
            path = Path.GetFullPath(path);

            // A chain longer than MaxHops is reported as a circle too.
            if (!seen.Add(path) || hops.Count >= MaxHops)
                return new JumpRoute([], L.T("Jump_Circle", "The jump hosts of this connection lead in a circle."));

            ConnectionFile file;
            // Only read failures are turned into "not found". Other exceptions from Load pass to
            // the caller.
            try { file = ConnectionFile.Load(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new JumpRoute([], NotFound(shown));
            }

            var hop = new JumpHop(Path.GetFileNameWithoutExtension(path), file.Host.Trim(), file.Port(22),
                file.User.Trim(), file.IdentityFile.Length == 0 ? "" : ConnectionFile.ExpandHome(file.IdentityFile, home),
                file.Legacy);
            if (!hop.IsUsable || hop.Port is < 1 or > 65535)
                return new JumpRoute([], L.F("Jump_NoServer", "The jump host \"{0}\" has no server, or one that cannot be used.", hop.Name));

            // The first file read is the hop nearest the server, so each hop goes in front. For
            // server ← A ← B the route is [B, A].
            hops.Insert(0, hop);
            next = file.JumpHost;
        }

        return new JumpRoute(hops);
    }

    private static string NotFound(string shown) =>
        L.F("Jump_NotFound", "The jump host \"{0}\" was not found. Choose it again in this connection's settings.", shown);
}
