namespace SolraZo.Core.Reviews;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>Describes the machine the report came from, so someone debugging it
/// can tell a 24.04 box from a 26.04 box.
///
/// On Linux it reads os-release's pretty name rather than the kernel version, which
/// says almost nothing about the userland these apps run on. macOS has no os-release,
/// so it uses the system version. Never throws.</summary>
public static class OsRelease
{
    /// <summary>Best-effort description of this machine.</summary>
    public static string Describe()
    {
        // /etc/os-release is tried first and /usr/lib/os-release only after it; the first file
        // that exists and can be read decides the result.
        foreach (var candidate in new[] { "/etc/os-release", "/usr/lib/os-release" })
        {
            // A file that exists but cannot be read falls through to the next candidate instead of
            // ending the method with an exception.
            try
            {
                if (File.Exists(candidate))
                {
                    return Describe(File.ReadAllText(candidate));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        if (OperatingSystem.IsMacOS())
        {
            // ToString(2) keeps only major and minor, so a version of 14.5.0 is reported as
            // "14.5".
            return "macOS " + Environment.OSVersion.Version.ToString(2);
        }
        return "Linux";
    }

    /// <summary>Describes an os-release body.
    ///
    /// Prefers "Ubuntu 26.04" over the pretty name, because pretty names already carry
    /// a codename and stop being short.</summary>
    public static string Describe(string content)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only '\n' splits lines; the Trim below also drops the '\r' a CRLF file leaves on each
        // line.
        foreach (var line in content.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed[0] == '#')
            {
                continue;
            }
            var equals = trimmed.IndexOf('=');
            // A line with no '=' or with an empty key is skipped. A key given twice keeps its last
            // value.
            if (equals > 0)
            {
                values[trimmed[..equals]] = Unquote(trimmed[(equals + 1)..]);
            }
        }

        values.TryGetValue("NAME", out var name);
        values.TryGetValue("VERSION_ID", out var version);
        values.TryGetValue("PRETTY_NAME", out var pretty);

        string result;
        // Both parts are needed for the short form: NAME="Ubuntu" with VERSION_ID="26.04" gives
        // "Ubuntu 26.04".
        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(version))
        {
            result = name + " " + version;
        }
        else if (!string.IsNullOrEmpty(pretty))
        {
            result = pretty;
        }
        else if (!string.IsNullOrEmpty(name))
        {
            result = name;
        }
        else
        {
            result = "Linux";
        }
        return ReviewLimits.Cut(ReviewDraft.CollapseWhitespace(result), 40);
    }

    /// <summary>Unwraps a shell-style value: quotes and backslash escapes.</summary>
    private static string Unquote(string value)
    {
        value = value.Trim();
        // Quotes are stripped only when both ends carry the same quote character; a lone or
        // mismatched quote stays in the value.
        if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[^1] == value[0])
        {
            value = value[1..^1];
        }
        // Only \", \$, \` and \\ are unescaped; any other backslash is kept as it is.
        return value.Replace("\\\"", "\"").Replace("\\$", "$").Replace("\\`", "`").Replace("\\\\", "\\");
    }
}
