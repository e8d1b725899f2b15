using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using SolraZo.Core.Connections;

namespace SolraZo.Core.Files;

/// <summary>One entry of a remote folder, whichever protocol it came in.</summary>
/// <remarks>
/// Modified holds the listed date text, with spaces collapsed but otherwise unparsed. Size is 0
/// when the listing shows no number, such as &lt;DIR&gt;.
/// </remarks>
public sealed record RemoteItem(string Name, bool IsFolder, bool IsLink, long Size, string Modified);

public sealed class FileEngineException : Exception
{
    /// <summary>
    /// True only for a sign-in failure, so the caller knows to ask for a password.
    /// </summary>
    public bool NeedsPassword { get; }

    public FileEngineException(string message, bool needsPassword = false) : base(message) =>
        NeedsPassword = needsPassword;

    public static FileEngineException SignIn() => new(L.T("Files_SignInFailed", "Sign-in failed. Check the user name and password."), true);
    public static FileEngineException NoAnswer() => new(FileTexts.NoAnswer);

    /// <summary>A prompt the user dismissed: not a mistake, say nothing.</summary>
    public bool Cancelled { get; private init; }

    /// <summary>
    /// The message is empty. Callers check Cancelled and show nothing.
    /// </summary>
    public static FileEngineException UserCancelled() => new("") { Cancelled = true };
}

public static class FileTexts
{
    public static string NoAnswer => L.T("Files_NoAnswer", "The server did not answer as expected.");
    public static string NoServer => L.T("Files_NoServer", "This connection has no server yet.");
    public static string FilesOnly => L.T("Files_FtpFilesOnly", "FTP copies files only. Open the folder and copy what is inside.");
    public static string BadName => L.T("Files_BadName", "This name cannot be used on the server.");
    public static string ToolMissing(string tool) => L.F("Files_ToolMissing", "{0} is not installed on this computer.", tool);
    public static string ConnectionLost(string server) => L.F("Files_ConnectionLost", "The connection to {0} was lost.", server);
}

/// <summary>
/// Parses folder listings as servers send them back, in Unix or DOS form.
/// </summary>
public static partial class Listing
{
    // Unix:   drwxr-xr-x   - user group     4096 Jan  1 12:00 name with spaces
    [GeneratedRegex(@"^([-dlbcps])[-rwxsStTl]{9}\S*\s+\S+\s+\S+\s+\S+\s+(\d+)\s+(\S+\s+\d{1,2}\s+[\d:]{4,5}|\d{1,2}\.?\s+[^\s\d]\S*\s+[\d:]{4,5}|\d{4}-\d{2}-\d{2}\s+[\d:]{5,8})\s(.+)$",RegexOptions.CultureInvariant)]
    private static partial Regex Unix();

    // Windows: 08-21-20  04:12PM        <DIR>          name
    [GeneratedRegex(@"^(\d{2}-\d{2}-\d{2,4}\s+\d{2}:\d{2}(?:[AP]M)?)\s+(<DIR>|\d+)\s+(.+)$",RegexOptions.CultureInvariant)]
    private static partial Regex Dos();

    /// <summary>
    /// In the Unix pattern, groups are type, size, date (month-day-time, day-month-time or ISO) and
    /// name. Only one space ends the date, so other leading spaces stay in the name. Lines matching
    /// neither pattern are skipped.
    /// </summary>
    public static List<RemoteItem> Parse(string text)
    {
        var result = new List<RemoteItem>();
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            Match match = Unix().Match(line);
            if (match.Success)
            {
                string kind = match.Groups[1].Value;
                string name = match.Groups[4].Value;
                // `name -> target` is a link, not two files.
                if (kind == "l")
                {
                    int at = name.IndexOf(" -> ", StringComparison.Ordinal);
                    if (at >= 0) name = name[..at];
                }
                // Some servers list paths rather than names, so only the last part is kept. For
                // example, "pub/a.txt" gives "a.txt".
                int slash = name.TrimEnd('/').LastIndexOf('/');
                if (slash >= 0) name = name[(slash + 1)..];
                // ".", ".." and empty names are dropped for both forms.
                if (name is not ("." or ".." or "")) result.Add(new RemoteItem(name, kind == "d", kind == "l", Number(match.Groups[2].Value), Tidy(match.Groups[3].Value)));
                continue;
            }
            match = Dos().Match(line);
            if (!match.Success) continue;
            string dosName = match.Groups[3].Value;
            if (dosName is "." or "..") continue;
            string size = match.Groups[2].Value;
            // For "<DIR>", Number gives a size of 0.
            result.Add(new RemoteItem(dosName, size == "<DIR>", false, Number(size), Tidy(match.Groups[1].Value)));
        }
        // Folders come first, then natural name order within each group.
        result.Sort((a, b) => a.IsFolder != b.IsFolder ? a.IsFolder ? -1 : 1 : NaturalComparer.Instance.Compare(a.Name, b.Name));
        return result;
    }

    /// <summary>
    /// Only plain digits are accepted. Signs, separators or overflow give 0.
    /// </summary>
    private static long Number(string text) => long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out long value) ? value : 0;

    /// <summary>
    /// For example, "Jan  1 12:00" becomes "Jan 1 12:00".
    /// </summary>
    private static string Tidy(string date) => string.Join(' ', date.Split(' ', StringSplitOptions.RemoveEmptyEntries));
}
