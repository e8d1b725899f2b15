/*
 * Builds OpenSSH ssh, sftp and scp invocations as ToolCommand values, along with the text of
 * single sftp batch and remote shell commands. Master starts a background ssh that owns a control
 * socket; Check and Exit talk to it, and SftpBatch, Shell and ScpCopy reuse its socket, so they
 * only work while that master runs.
 */
using System.Globalization;
using SolraZo.Core.Sessions;

namespace SolraZo.Core.Files;

public static class SshCommands {
    public const string Ssh = "ssh";
    public const string Sftp = "sftp";
    public const string Scp = "scp";

    public static ToolCommand Query(string list) =>
        new(Ssh, new[] { "-Q", list });

    /// <summary>
    /// Each entry gives the ssh_config option to extend, the ssh -Q list that names what the local
    /// ssh supports, and the old algorithm names to add back.
    /// </summary>
    public static readonly (string Option, string Query, string[] Legacy)[] LegacyAlgorithms = [
        ("KexAlgorithms", "kex",
            ["diffie-hellman-group1-sha1", "diffie-hellman-group14-sha1", "diffie-hellman-group-exchange-sha1"]),
        ("HostKeyAlgorithms", "HostKeyAlgorithms", ["ssh-rsa", "ssh-dss"]),
        ("PubkeyAcceptedAlgorithms", "PubkeyAcceptedAlgorithms", ["ssh-rsa"]),
        ("Ciphers", "cipher", ["aes128-cbc", "aes256-cbc", "3des-cbc"]),
        ("MACs", "mac", ["hmac-sha1"]),
    ];

    /// <summary>
    /// The leading plus in Option=+names appends to ssh's defaults rather than replacing them. With
    /// no supported map or no entry for the query, all legacy names except ssh-dss are kept; with
    /// an entry, only the listed names are. For example, with supported null the host key entry
    /// gives -o HostKeyAlgorithms=+ssh-rsa, and an entry whose names all fall away adds nothing.
    /// </summary>
    public static List<string> LegacyOptions(IReadOnlyDictionary<string, IReadOnlySet<string>>? supported = null) {
        var options = new List<string>();
        foreach (var (option, query, legacy) in LegacyAlgorithms) {
            var wanted = legacy.Where(name =>
                supported is not null && supported.TryGetValue(query, out var available) ? available.Contains(name) : name != "ssh-dss").ToList();
            if (wanted.Count == 0) {
                continue;
            }
            options.Add("-o");
            options.Add(option + "=+" + string.Join(",", wanted));
        }
        return options;
    }

    /// <summary>
    /// -M with -S makes this ssh own the control socket, -N runs no remote command, and
    /// ControlPersist=no ends the socket with the process. Without askpass it adds BatchMode=yes
    /// and strips the askpass variables so ssh cannot prompt; the password flag only changes
    /// anything when there are hops.
    /// </summary>
    public static ToolCommand Master(FileConnection connection, string socket,
        IReadOnlyDictionary<string, string>? askpass, IReadOnlyDictionary<string, IReadOnlySet<string>>? supported = null,
        bool password = true) {
        var jumped = connection.Hops.Count > 0;
        var arguments = new List<string> {
            "-M", "-N", "-S", socket,
            "-o", "ControlPersist=no",
            "-o", jumped ? SshJump.AskForNewHostKeys : "StrictHostKeyChecking=accept-new",
            "-o", "ServerAliveInterval=30"
        };
        // The 15 second connect timeout is only set for direct connections.
        if (!jumped) {
            arguments.AddRange(["-o", "ConnectTimeout=15"]);
        }
        if (connection.Legacy) {
            arguments.AddRange(LegacyOptions(supported));
        }
        if (connection.Port != 22) {
            arguments.AddRange(["-p", Port(connection)]);
        }
        if (connection.IdentityFile.Length > 0) {
            arguments.AddRange(["-i", connection.IdentityFile]);
        }
        if (jumped) {
            arguments.AddRange(Sessions.SshJump.Through(connection.Hops, Ssh, supported));
            if (!password) {
                arguments.AddRange(["-o", "PasswordAuthentication=no", "-o", "KbdInteractiveAuthentication=no"]);
            }
        }
        if (askpass is not null) {
            if (!jumped || password) {
                arguments.AddRange(["-o", "NumberOfPasswordPrompts=1"]);
            }
            arguments.Add(connection.SshDestination);
            return new(Ssh, arguments) { Environment = askpass };
        }
        arguments.AddRange(["-o", "BatchMode=yes"]);
        arguments.Add(connection.SshDestination);
        return new(Ssh, arguments) {
            RemoveEnvironment = [Askpass.Variable, "SSH_ASKPASS", "SSH_ASKPASS_REQUIRE"]
        };
    }

    static string Port(FileConnection connection) =>
        connection.Port.ToString(CultureInfo.InvariantCulture);

    public static ToolCommand Check(FileConnection connection, string socket) =>
        new(Ssh, new[] { "-S", socket, "-O", "check", connection.SshDestination });

    public static ToolCommand Exit(FileConnection connection, string socket) =>
        new(Ssh, new[] { "-S", socket, "-O", "exit", connection.SshDestination });

    /// <summary>
    /// Follow-up commands reuse the master's socket and never prompt, since the master has already
    /// signed in.
    /// </summary>
    static List<string> Shared(string socket) =>
        new(new[] { "-o", "ControlPath=" + socket, "-o", "BatchMode=yes" });

    /// <summary>
    /// -b - reads the batch from standard input, one command per line with a closing newline; sftp
    /// takes the port as uppercase -P, unlike ssh.
    /// </summary>
    public static ToolCommand SftpBatch(FileConnection connection, string socket, IEnumerable<string> commands) {
        var arguments = new List<string> { "-q", "-b", "-" };
        arguments.AddRange(Shared(socket));
        if (connection.Port != 22) {
            arguments.AddRange(["-P", Port(connection)]);
        }
        arguments.Add(connection.CopyDestination);
        return new(Sftp, arguments) { Input = string.Join("\n", commands) + "\n" };
    }

    public static ToolCommand Shell(FileConnection connection, string socket, string command) {
        var arguments = Shared(socket);
        if (connection.Port != 22) {
            arguments.AddRange(["-p", Port(connection)]);
        }
        arguments.Add(connection.SshDestination);
        arguments.Add(command);
        return new(Ssh, arguments);
    }

    /// <summary>
    /// -O selects the older scp protocol, where the remote shell reads the remote path, which is
    /// why ScpRemote shell-quotes it; -r recurses and -p keeps times and modes.
    /// </summary>
    public static ToolCommand ScpCopy(FileConnection connection, string socket, string from, string to) {
        var arguments = new List<string> { "-O", "-r", "-p", "-q" };
        arguments.AddRange(Shared(socket));
        if (connection.Port != 22) {
            arguments.AddRange(["-P", Port(connection)]);
        }
        arguments.Add(from);
        arguments.Add(to);
        return new(Scp, arguments);
    }

    public static string ScpRemote(FileConnection connection, string path) =>
        connection.CopyDestination + ":" + RemotePaths.QuoteForShell(path);

    static string Q(string path) => RemotePaths.QuoteForSftp(RemotePaths.NotAnOption(path));

    /// <summary>
    /// A trailing slash is added so ls lists the folder's contents: docs becomes docs/, while docs/
    /// is kept as is.
    /// </summary>
    public static string SftpList(string path) => "ls -la " + Q(path.EndsWith('/') ? path : path + "/");
    public static string SftpGet(string remote, string local, bool folder) =>
        "get " + (folder ? "-r " : "") + Q(remote) + " " + Q(local);
    public static string SftpPut(string local, string remote) => "put " + Q(local) + " " + Q(remote);
    public static string SftpPutFolder(string local, string remoteParent) =>
        "put -r " + Q(local) + " " + Q(remoteParent);
    public static string SftpMakeFolder(string path) => "mkdir " + Q(path);
    public static string SftpRename(string from, string to) => "rename " + Q(from) + " " + Q(to);
    public static string SftpRemove(string path) => "rm " + Q(path);
    public static string SftpRemoveFolder(string path) => "rmdir " + Q(path);

    static string S(string path) => RemotePaths.QuoteForShell(path);

    /// <summary>
    /// LC_ALL=C keeps ls output in the C locale whatever the remote settings, and -- stops a path
    /// starting with a dash from being read as an option.
    /// </summary>
    public static string ShellList(string path) =>
        "LC_ALL=C ls -la -- " + S(path.EndsWith('/') ? path : path + "/");
    public static string ShellMakeFolder(string path) => "mkdir -- " + S(path);
    public static string ShellRename(string from, string to) => "mv -- " + S(from) + " " + S(to);
    public static string ShellRemove(string path) => "rm -rf -- " + S(path);
}
