using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SolraZo.Core.Files;

/// <summary>
/// Forward-slash paths on the server.
/// </summary>
public static class RemotePaths
{
    /// <summary>
    /// For example, Join("/", "a") gives "/a" and Join("/pub", "a") gives "/pub/a".
    /// </summary>
    public static string Join(string folder, string name) => folder.EndsWith('/') ? folder + name : folder + "/" + name;

    public static string? Parent(string path)
    {
        if (path is "/" or "") return null;
        string trimmed = path.EndsWith('/') ? path[..^1] : path;
        int at = trimmed.LastIndexOf('/');
        // For example, "/pub/a" gives "/pub", "/pub" gives "/", and a path without '/' gives null.
        return at < 0 ? null : at == 0 ? "/" : trimmed[..at];
    }

    public static string Name(string path)
    {
        string trimmed = path.TrimEnd('/');
        // For example, "/pub/a/" gives "a".
        return trimmed[(trimmed.LastIndexOf('/') + 1)..];
    }

    /// <summary>
    /// A CR or LF would end an FTP command line early, and the remainder would be read as another
    /// command.
    /// </summary>
    public static bool IsSendable(string path) => path.Length > 0 && path.IndexOfAny(['\n', '\r', '\0']) < 0;
    /// <summary>
    /// A usable name is a single part: no '/', not "." or "..", and not only blanks.
    /// </summary>
    public static bool IsUsableName(string name) => IsSendable(name) && !name.Contains('/') && name is not ("." or "..") && name.Trim().Length > 0;

    /// <summary>Refuse before building a command, so control characters never reach the tool.</summary>
    public static void Check(params string[] paths)
    {
        foreach (string path in paths)
            if (!IsSendable(path)) throw new FileEngineException(FileTexts.BadName);
    }

    public static void CheckName(string name)
    {
        if (!IsUsableName(name)) throw new FileEngineException(FileTexts.BadName);
    }

    /// <summary>
    /// A path beginning with `-` could be read as an option, so it gets `./` in front;
    /// any other path is sent unchanged.
    /// </summary>
    public static string NotAnOption(string path) => path.StartsWith('-') ? "./" + path : path;

    /// <summary>The path as the command line needs it, so a space does not end the name there.</summary>
    public static string QuoteForSftp(string path) => "\"" + path.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>The path in single quotes for a POSIX shell.</summary>
    public static string QuoteForShell(string path) => "'" + path.Replace("'", "'\\''") + "'";

    /// <summary>
    /// A URL path keeps only letters, digits and a few signs as themselves; everything else is percent-encoded.
    /// </summary>
    public static string EncodeForUrl(string path, bool folder)
    {
        // Empty parts are dropped, so "//a//b" gives "a/b". A folder gets a trailing slash unless
        // no parts remain.
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(EncodePart).ToList();
        return string.Join("/", parts) + (folder && parts.Count > 0 ? "/" : "");
    }

    private static string EncodePart(string part)
    {
        var result = new StringBuilder();
        // UTF-8, byte by byte.
        foreach (byte b in Encoding.UTF8.GetBytes(part))
        {
            // Bytes of 0x80 and above are never ASCII letters, so they are always encoded. For
            // example, "é" gives "%C3%A9" and a space gives "%20".
            char c = (char)b;
            if (char.IsAsciiLetterOrDigit(c) || "!$&'()*+,-.:=@_~".Contains(c)) result.Append(c);
            else result.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }
        return result.ToString();
    }
}
