using SolraZo.Core.Connections;
using SolraZo.Core.Files;

namespace SolraZo.Core.Sessions;

/// <summary>
/// The ssh command lines for reaching a server through jump hosts.
/// </summary>
public static class SshJump
{
    /// <summary>
    /// With "ask", ssh prints the authenticity question for an unknown host key instead of deciding
    /// alone. SshPromptRouter passes that question to the person.
    /// </summary>
    public const string AskForNewHostKeys = "StrictHostKeyChecking=ask";

    /// <summary>
    /// Printed by ssh when everything is up and the ports are bound, so the caller has a definite sign
    /// to wait for.
    /// </summary>
    public const string ReadyMarker = "solrazo-tunnel-ready";

    public static bool IsSafeHost(string host) => JumpHosts.IsSafeHost(host);

    /// <summary>
    /// The options one hop needs beyond its port forward: asking about new host keys, keep-alives,
    /// and the hop's own port, identity file, legacy algorithms and user.
    /// </summary>
    public static List<string> HopOptions(JumpHop hop, IReadOnlyDictionary<string, IReadOnlySet<string>>? supported = null, bool direct = true)
    {
        var options = new List<string> { "-o", AskForNewHostKeys };
        // Only a hop that ssh reaches directly, with no ProxyCommand before it, gets a connect
        // timeout.
        if (direct) options.AddRange(["-o", "ConnectTimeout=15"]);
        options.AddRange(["-o", "ServerAliveInterval=30", "-o", "ServerAliveCountMax=4"]);
        // ssh already uses 22 by default, so -p is left out for it. Invariant culture keeps the
        // digits ASCII.
        if (hop.Port != 22) options.AddRange(["-p", hop.Port.ToString(System.Globalization.CultureInfo.InvariantCulture)]);
        if (hop.IdentityFile.Length > 0) options.AddRange(["-i", hop.IdentityFile]);
        if (hop.Legacy) options.AddRange(SshCommands.LegacyOptions(supported));
        // An empty user adds no -l, which leaves ssh to choose its default login name.
        if (hop.User.Length > 0) options.AddRange(["-l", hop.User]);
        return options;
    }

    /// <summary>
    /// The command ssh runs for each connection it makes through <paramref name="hops"/>:
    /// <c>ssh -W [%h]:%p</c> to the last hop, which itself is reached through the hops before it.
    /// Null when there are no hops.
    ///
    /// Every word is quoted where it stands, and a literal percent is doubled, because the host and
    /// program name arrive unsanitised.
    /// </summary>
    public static string ProxyCommand(IReadOnlyList<JumpHop> hops, string program = "ssh", IReadOnlyDictionary<string, IReadOnlySet<string>>? supported = null)
    {
        // No hops gives null. The recursion below and Through both read null as "connect
        // directly".
        if (hops.Count == 0) return null!;
        var last = hops[^1];
        var words = new List<string> { Percent(program) };
        // The options are percent-escaped because this whole string becomes a ProxyCommand value
        // that ssh expands.
        words.AddRange(HopOptions(last, supported, direct: hops.Count == 1).Select(Percent));
        // The hops before the last one become a nested ProxyCommand. For hops A, B, C the command
        // is "ssh … -o ProxyCommand=(ssh … -o ProxyCommand=(ssh … A) -W [%h]:%p B) -W [%h]:%p C".
        // Each level is escaped once more, so every ssh expands only its own %h and %p.
        var through = ProxyCommand(hops.Take(hops.Count - 1).ToList(), program, supported);
        if (through is not null) words.AddRange(["-o", Percent("ProxyCommand=" + through)]);
        // "[%h]:%p" is not escaped, so that ssh substitutes the host and port it was asked for.
        // The brackets keep the colons of an IPv6 host apart from the port.
        words.AddRange(["-W", "[%h]:%p", Percent(last.Host)]);
        return string.Join(" ", words.Select(QuoteForShell));
    }

    /// <summary>
    /// ProxyCommand options for a chain of jump hosts, empty for a direct connection.
    /// </summary>
    public static List<string> Through(IReadOnlyList<JumpHop> hops, string program = "ssh", IReadOnlyDictionary<string, IReadOnlySet<string>>? supported = null)
    {
        var command = ProxyCommand(hops, program, supported);
        return command is null ? [] : ["-o", "ProxyCommand=" + command];
    }

    /// <summary>
    /// ssh expands <c>%</c> tokens in a ProxyCommand, so a literal percent is doubled.
    /// </summary>
    private static string Percent(string text) => text.Replace("%", "%%");

    /// <summary>
    /// A word left as it is when it holds only safe characters, otherwise single-quoted, so spaces,
    /// <c>*?[]{}()&lt;&gt;|;&amp;$!~</c> and the rest stay one word.
    /// </summary>
    public static string QuoteForShell(string text) => text.Length > 0 && text.All(c => char.IsAsciiLetterOrDigit(c) || c is '%' or '+' or ',' or '-' or '.' or '/' or ':' or '=' or '@' or '_')
        ? text
        : "'" + text.Replace("'", "'\\''") + "'";

    /// <summary>
    /// The tunnel for the last hop: a forward to <paramref name="targetHost"/>:<paramref name="targetPort"/>
    /// when a host is named, otherwise a SOCKS proxy for dynamic ports.
    /// </summary>
    public static ToolCommand Tunnel(IReadOnlyList<JumpHop> hops, string targetHost, int targetPort, int localPort, IReadOnlyDictionary<string, string>? askpass, string program = "ssh", IReadOnlyDictionary<string, IReadOnlySet<string>>? supported = null)
    {
        if (hops.Count == 0) throw new ArgumentException("A tunnel needs a jump host.", nameof(hops));
        var last = hops[^1];
        var arguments = new List<string> { "-N", "-T" };
        arguments.AddRange(HopOptions(last, supported, direct: hops.Count == 1));
        // ExitOnForwardFailure makes ssh exit rather than stay up without the port. The Control
        // options keep the tunnel from sharing or creating a master connection. LocalCommand
        // echoes ReadyMarker once the connection is made.
        arguments.AddRange(["-o", "ExitOnForwardFailure=yes", "-o", "ControlMaster=no", "-o", "ControlPath=none",
            "-o", "PermitLocalCommand=yes", "-o", "LocalCommand=echo " + ReadyMarker]);
        arguments.AddRange(Through(hops.Take(hops.Count - 1).ToList(), program, supported));
        // Forwards listen only on loopback.
        var bind = "127.0.0.1:" + localPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (targetHost is null)
        {
            arguments.AddRange(["-D", bind]);
        }
        else
        {
            // An IPv6 literal is bracketed so the colons in -L still split correctly: ::1 becomes
            // [::1]. A host that is already bracketed is left unchanged.
            var host = targetHost.Contains(':') && !targetHost.StartsWith('[') ? "[" + targetHost + "]" : targetHost;
            arguments.AddRange(["-L", bind + ":" + host + ":" + targetPort.ToString(System.Globalization.CultureInfo.InvariantCulture)]);
        }
        arguments.Add(last.Host);
        var command = new ToolCommand(program, arguments);
        // Without askpass, any inherited askpass variables are removed, so ssh cannot start a
        // program the caller did not supply.
        return askpass is null ? command with { RemoveEnvironment = [Askpass.Variable, "SSH_ASKPASS", "SSH_ASKPASS_REQUIRE"] }
            : command with { Environment = askpass };
    }

    /// <summary>
    /// ssh's own words for what went wrong: the first line of its errors that is not a warning, a
    /// banner line or debug output.
    /// </summary>
    public static string Reason(string errors)
    {
        // Splitting on both characters leaves an empty piece between \r and \n. The empty check
        // below skips it.
        foreach (var line in errors.Split('\n', '\r'))
        {
            var text = line.Trim();
            if (text.Length == 0) continue;
            if (text.StartsWith("Warning:", StringComparison.Ordinal)) continue;
            if (text.StartsWith("** ", StringComparison.Ordinal)) continue;
            if (text.StartsWith("debug", StringComparison.Ordinal)) continue;
            return text;
        }
        return FileTexts.NoAnswer;
    }

    /// <summary>
    /// ssh reporting that the server refused the login: "Permission denied (publickey,password)." or
    /// "Too many authentication failures", prefixed by the user and host it was trying.
    /// </summary>
    public static bool ServerRefusedSignIn(string errors, string user, string host)
    {
        // For example, user "u" and host "h" give the prefix "u@h: ".
        var prefix = (user.Length > 0 ? user + "@" : "") + host + ": ";
        foreach (var line in errors.Split('\n', '\r'))
        {
            var text = line.Trim();
            if (!text.Contains("Permission denied", StringComparison.Ordinal) &&
                !text.Contains("Too many authentication failures", StringComparison.Ordinal)) continue;
            // With no user given, a refusal for any user at that host counts.
            if (user.Length > 0 ? text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) : text.Contains("@" + host + ": ", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
