/*
 * Builds curl commands for FTP and reads curl's output back. Each command goes through Run. Run
 * adds the shared options and passes the user name and password on standard input as a config
 * line, which -K - reads, rather than in the arguments. StartFolder and Reason read what curl
 * wrote to its error stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolraZo.Core.Files;

public static class FtpCommands
{
    public const string Curl = "curl";

    public static string Base(FileConnection connection)
    {
        string host = connection.Host.Contains(':') && !connection.Host.StartsWith('[') ? "[" + connection.Host + "]" : connection.Host;
        return "ftp://" + host + ":" + connection.Port.ToString(CultureInfo.InvariantCulture);
    }

    public static string Url(FileConnection connection, string path, bool folder) =>
        Base(connection) + "//" + RemotePaths.EncodeForUrl(path, folder);

    public static ToolCommand Run(FileConnection connection, string password, IEnumerable<string> args)
    {
        List<string> arguments = [ "-s", "-S", "--connect-timeout", "15", "-K", "-" ];
        if (connection.Tls) arguments.Add("--ssl-reqd");
        // With a SOCKS proxy, the proxy resolves the host name, and the address in the PASV reply
        // is ignored in favour of the control host. Otherwise, active mode is used only when
        // passive is off.
        if (connection.SocksProxy.Length > 0) arguments.AddRange(["--socks5-hostname", connection.SocksProxy, "--ftp-skip-pasv-ip"]);
        else if (!connection.Passive) arguments.AddRange(["--ftp-port", "-"]);
        arguments.AddRange(args);
        string user = connection.User.Length == 0 ? "anonymous" : connection.User;
        // Backslashes, quotes and control characters are escaped, so a password cannot close the
        // quoted value or start a new config line.
        return new ToolCommand(Curl, arguments) { Input = "user = \"" + Escaped(user) + ":" + Escaped(password) + "\"\n" };
    }

    private static string Escaped(string text) => text
        .Replace("\\", "\\\\")
        .Replace("\"", "\\\"")
        .Replace("\n", "\\n")
        .Replace("\r", "\\r")
        .Replace("\t", "\\t");

    public static ToolCommand SignIn(FileConnection connection, string password) =>
        Run(connection, password, ["-v", "--list-only", Base(connection) + "/"]);

    public static ToolCommand List(FileConnection connection, string password, string path) =>
        Run(connection, password, [ Url(connection, path, true) ]);

    public static ToolCommand Download(FileConnection connection, string password, string remote, string local) =>
        Run(connection, password, [ "-o", local, Url(connection, remote, false) ]);

    public static ToolCommand Upload(FileConnection connection, string password, string local, string remote) =>
        Run(connection, password, [ "-T", local, Url(connection, remote, false) ]);

    /// <summary>
    /// Each raw command goes out with -Q in the given order, ahead of a root listing that is
    /// written to discardTo. A failing command makes curl exit non-zero.
    /// </summary>
    public static ToolCommand Commands(FileConnection connection, string password, IEnumerable<string> commands, string discardTo = "/dev/null")
    {
        List<string> arguments = [];
        arguments.AddRange(commands.SelectMany(command => (IEnumerable<string>)[ "-Q", command ]));
        arguments.AddRange([ "--list-only", "-o", discardTo, Base(connection) + "/" ]);
        return Run(connection, password, arguments);
    }

    /// <summary>
    /// Takes the first 257 reply in the verbose report and returns the text between its quotes. For
    /// example, `&lt; 257 "/srv/ftp" is current` gives /srv/ftp. An empty name or no such line
    /// gives null.
    /// </summary>
    public static string? StartFolder(string report)
    {
        foreach (string raw in report.Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            if (!line.StartsWith("< 257 \"", StringComparison.Ordinal)) continue;
            string rest = line[7..];
            int end = rest.IndexOf('"');
            if (end > 0) return rest[..end];
        }
        return null;
    }

    /// <summary>
    /// Takes the last "curl: (" line, or Tool.Reason's pick if there is none, then strips the
    /// prefix and a short code. For example, "curl: (9) Access denied" becomes "Access denied".
    /// </summary>
    public static string Reason(string errors)
    {
        string? reason = errors.Split('\n', '\r').Select(line => line.Trim()).LastOrDefault(line => line.StartsWith("curl: (", StringComparison.Ordinal)) ?? Tool.Reason(errors);
        if (reason.StartsWith("curl: ", StringComparison.Ordinal)) reason = reason[6..];
        if (reason.StartsWith('('))
        {
            int close = reason.IndexOf(") ", StringComparison.Ordinal);
            if (close > 0 && close < 6) reason = reason[(close + 2)..];
        }
        return reason;
    }
}
