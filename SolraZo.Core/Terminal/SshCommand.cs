using System.Globalization;
using SolraZo.Core.Connections;
using SolraZo.Core.Files;
using SolraZo.Core.Sessions;

namespace SolraZo.Core.Terminal;

/// <summary>What ssh to run for a saved connection. Ssh and not a bundled Dropbear, for the same
/// reason the file workspace gave: it already has the user's keys, jump hosts, agent and
/// forwards, and one has to favour reusing it. Argv-shaped because env and args
/// travel by execve unquoted and a host name carrying a space must not become an option.</summary>
public static class SshCommand
{
    /// <summary>Who wins the forwards is ssh's own rule, decided by arguments and so testable.
    /// Local cannot shadow a rule from `~/.ssh/config`: ssh still reads that, and `-o
    /// ClearAllForwardings=yes` would throw away forwards the user wrote with Host-specific
    /// matching, which is most of why they use a Host block at all.</summary>
    public static List<string> Arguments(
        ConnectionFile file, string home, bool savedPassword,
        IReadOnlyList<JumpHop>? hops = null, string program = "ssh", SignInMarker? signedIn = null)
    {
        // A null or empty hop list both mean a direct connection; the `hops!` below relies on
        // this.
        bool jumped = hops is { Count: > 0 };

        // `ask` over the jump chain. Accepting unknown host keys automatically is the least bad
        // single-hop default, but a jump chain names machines the user configured deliberately,
        // and an automatically trusted hop in that middle is invisible to them — the alias in the
        // confirmation prompt may not even resolve locally.
        //
        // ConnectTimeout also only while direct. With -J the dialled host is the jump, which
        // reaches the target by forwarding the socket: bounding that dial to 15 seconds cuts
        // handshakes off that merely take a while and hands the failure to the transport as a
        // dead socket. Keepalives already detect a genuinely dead connection on this path, so
        // the stricter bound adds nothing but the false failure.
        var args = new List<string> { "-o", jumped ? SshJump.AskForNewHostKeys : "StrictHostKeyChecking=accept-new" };
        if (!jumped) args.AddRange(["-o", "ConnectTimeout=15"]);
        args.AddRange(["-o", "ServerAliveInterval=30", "-o", "ServerAliveCountMax=4"]);

        int port = file.Port(22);
        // Port 22 is never passed, so without -p ssh uses a Port from its own config, or 22.
        if (port != 22) args.AddRange(["-p", port.ToString(CultureInfo.InvariantCulture)]);
        if (file.IdentityFile.Length > 0)
            args.AddRange(["-i", ConnectionFile.ExpandHome(file.IdentityFile, home)]);
        if (file.Legacy) args.AddRange(SshCommands.LegacyOptions());
        if (jumped) args.AddRange(SshJump.Through(hops!, program));
        foreach (var f in file.Forwards.Where(f => f.IsUsable))
            args.AddRange([f.SshOption, f.SshArgument]);
        // The user travels as its own -l argument rather than joined to the host.
        if (file.User.Length > 0) args.AddRange(["-l", file.User]);
        // With a stored password, ssh asks once, so a wrong stored password fails instead of
        // prompting askpass again.
        if (savedPassword) args.AddRange(["-o", "NumberOfPasswordPrompts=1"]);
        if (signedIn is not null) args.AddRange(signedIn.SshOptions);
        // The host goes last, after every option, because ssh reads options only up to the
        // destination.
        args.Add(file.Host);
        return args;
    }

    /// <summary>Parent environment, terminal overrides, then askpass, in a dictionary so the
    /// result is a variable set rather than a list the caller must not let repeat.</summary>
    /// <remarks>C.UTF-8 is a fallback, not an override: a full locale in the parent stays, because
    /// translated output is what fails to parse and the bare POSIX locale is who produces it.
    /// glibc substitutes C.UTF-8 for an unset LANG; the child also inherits LC_ALL=C from the
    /// runtime, so that fallback alone is not enough.</remarks>
    public static Dictionary<string, string> Environment(
        IEnumerable<KeyValuePair<string, string>> current, IReadOnlyDictionary<string, string>? askpass)
    {
        var env = new Dictionary<string, string>(StringComparer.Ordinal);
        // Ordinal keys keep case-differing names apart; the later of two equal names wins.
        foreach (var pair in current) env[pair.Key] = pair.Value;

        env["TERM"] = "xterm-256color";
        // An empty LANG counts as unset and gets the fallback too.
        if (!env.TryGetValue("LANG", out var locale) || locale.Length == 0) env["LANG"] = "C.UTF-8";
        // An inherited bare LC_ALL would override LANG, so it is dropped; a full one stays.
        if (env.TryGetValue("LC_ALL", out var all) && all is "C" or "POSIX") env.Remove("LC_ALL");

        // Inherited askpass settings are always dropped, so only the set passed in here can answer
        // a prompt.
        env.Remove("SSH_ASKPASS");
        env.Remove("SSH_ASKPASS_REQUIRE");
        env.Remove(Askpass.Variable);
        if (askpass is not null) foreach (var pair in askpass) env[pair.Key] = pair.Value;
        return env;
    }

    /// <summary>The current process's environment as string pairs, skipping any entry whose
    /// name or value is not a string.</summary>
    public static IEnumerable<KeyValuePair<string, string>> ProcessEnvironment()
    {
        foreach (System.Collections.DictionaryEntry entry in System.Environment.GetEnvironmentVariables())
            if (entry.Key is string key && entry.Value is string value)
                yield return new(key, value);
    }

    /// <summary>The key a password is stored under, or null without both ends — ssh refuses an
    /// SSH_ASKPASS without a terminal, and an empty account name has none to answer with.</summary>
    public static string? PasswordKey(ConnectionFile file)
        => file.User.Length > 0 && file.Host.Length > 0
           ? ConnectionFile.PasswordKey(file.User, file.Host) : null;

    /// <summary>Where the ssh binary is. Absolute, because exec does not search PATH the way the
    /// user's shell does; falls back to the PATH walk for systems that keep it elsewhere.</summary>
    public static string? FindProgram(string? path = null)
    {
        // The usual location wins over PATH order.
        if (File.Exists("/usr/bin/ssh")) return "/usr/bin/ssh";

        path ??= System.Environment.GetEnvironmentVariable("PATH") ?? "";
        // Empty PATH segments are skipped. With no PATH, or no hit, the result is null.
        foreach (var dir in path.Split(':', StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir, "ssh");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}
