/*
 * Browses and changes remote files over OpenSSH by starting one ssh master per connection and
 * running every later sftp, ssh or scp command through its control socket. ConnectAsync must
 * succeed first: it creates the socket path, starts the master with any askpass prompt server,
 * polls until the master answers a check, then returns the starting folder. Each listing,
 * transfer, rename or delete then runs short tool processes, sftp batches unless the connection
 * kind is Scp, which uses shell commands and scp. Disconnect stops the master and removes the
 * socket file.
 */
using System.Linq;
using SolraZo.Core.Connections;
using SolraZo.Core.Sessions;

namespace SolraZo.Core.Files;

/// Sets its connection up once, then reuses it for every folder.
public sealed class SshFileEngine : IFileEngine {
    readonly FileConnection _connection;
    readonly ISessionHost _host;
    readonly IToolRunner _runner;
    readonly string? _askpassExecutable;
    readonly Func<string> _newSocket;
    readonly bool _sftp;
    /// <summary>
    /// _master is the running ssh master, or null when disconnected; it and _socket are read by
    /// every command method, which rely on ConnectAsync having set them.
    /// </summary>
    IToolProcess? _master;
    string _socket = "";

    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// With the defaults, PollCount times PollInterval gives 120 × 250 ms = 30 seconds for the
    /// master to answer, not counting passes spent while a prompt is open.
    /// </summary>
    public int PollCount { get; init; } = 120;

    public bool HandlesFolders => true;
    public bool IsConnected => _master is { HasExited: false };

    public SshFileEngine(FileConnection connection, ISessionHost host, IToolRunner runner,
        string? askpassExecutable, Func<string>? newSocket = null) {
        _connection = connection;
        _host = host;
        _runner = runner;
        _askpassExecutable = askpassExecutable;
        _newSocket = newSocket ?? ControlSocket.Create;
        _sftp = connection.Kind != ConnectionKind.Scp;
    }

    public async Task<string> ConnectAsync(string? password, CancellationToken cancel = default) {
        // Any earlier master is stopped first, so reconnecting does not leave two masters running.
        Disconnect();
        if (_connection.Hops.Count > 0 && _connection.Host.Length > 0 && !SshJump.IsSafeHost(_connection.Host)) {
            throw new FileEngineException(L.T("Jump_BadServer", "This server name cannot be used through a jump host."), false);
        }
        if (!_connection.IsUsable) {
            throw new FileEngineException(FileTexts.NoServer, false);
        }
        // With no password given, a saved one is looked up only when a user name is set; the
        // result may still be null.
        password ??= _connection.User.Length > 0 ? _host.SavedPassword(_connection.PasswordKey) : null;
        var jump = _connection.Hops.Count > 0;
        var router = jump
            ? new SshPromptRouter(_host, _connection.Name.Length > 0 ? _connection.Name : _connection.Host,
                _connection.Hops, _connection.PasswordKey, password, askForServer: false)
            : null;
        // No askpass server is made when there is no helper executable, or for a direct connection
        // without a non-empty password; Master then adds BatchMode so ssh cannot prompt.
        var askpass = _askpassExecutable is null ? null
            : router is not null ? new AskpassServer(router.AnswerAsync)
            : password is { Length: > 0 }
                ? new AskpassServer(AskpassServer.SavedThenAsk(password,
                    Terminal.SshTerminalSession.AskInDialog(
                        _connection.Name.Length > 0 ? _connection.Name : _connection.Host,
                        _connection.PasswordKey, _host)))
                : null;
        try {
            try {
                _socket = _newSocket();
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
                throw new FileEngineException(e.Message, false);
            }
            // Supported algorithms are queried only when the server or any hop is marked legacy; a
            // null result makes LegacyOptions fall back to its default filtering.
            IReadOnlyDictionary<string, IReadOnlySet<string>>? supported =
                _connection.Legacy || _connection.Hops.Any(hop => hop.Legacy)
                    ? await SupportedAlgorithmsAsync(cancel).ConfigureAwait(false) : null;
            IToolProcess master;
            try {
                master = _runner.Start(SshCommands.Master(_connection, _socket, askpass?.ToolEnvironment(_askpassExecutable), supported,
                    password is { Length: > 0 }));
            } catch (ToolMissingException e) {
                throw new FileEngineException(FileTexts.ToolMissing(e.Tool), false);
            }
            _master = master;
            // Each pass waits, then treats an exited master as failure and a zero status from the
            // control check as success.
            for (var i = 0; i < PollCount; i++) {
                try {
                    await Task.Delay(PollInterval, cancel).ConfigureAwait(false);
                } catch (OperationCanceledException) {
                    Disconnect();
                    throw;
                }
                if (router?.IsAsking == true) {
                    // While the router is waiting on the user the pass is not counted, so time
                    // spent answering a prompt does not use up the timeout.
                    i--;
                }
                if (master.HasExited) {
                    var errors = master.Errors;
                    // _master is cleared only if it still holds this process, since Disconnect may
                    // already have taken it.
                    if (ReferenceEquals(_master, master)) {
                        _master = null;
                    }
                    master.Dispose();
                    if (jump) {
                        if (router!.Cancelled) {
                            throw FileEngineException.UserCancelled();
                        }
                        if (SshJump.ServerRefusedSignIn(errors, _connection.User, _connection.Host)) {
                            throw FileEngineException.SignIn();
                        }
                        throw new FileEngineException(SshJump.Reason(errors), false);
                    }
                    // For a direct connection, these two ssh messages mean the server rejected the
                    // credentials, which becomes a sign-in error.
                    if (errors.Contains("Permission denied", StringComparison.Ordinal)
                        || errors.Contains("Too many authentication failures", StringComparison.Ordinal)) {
                        throw FileEngineException.SignIn();
                    }
                    throw new FileEngineException(Tool.Reason(errors), false);
                }
                try {
                    if ((await RunAsync(SshCommands.Check(_connection, _socket), cancel).ConfigureAwait(false)).Status == 0) {
                        return await StartFolderAsync(cancel).ConfigureAwait(false);
                    }
                } catch (OperationCanceledException) {
                    Disconnect();
                    throw;
                }
            }
            Disconnect();
            throw FileEngineException.NoAnswer();
        } finally {
            // The askpass server only serves prompts during sign-in, so it is disposed whether
            // connecting succeeded or failed.
            askpass?.Dispose();
        }
    }

    /// <summary>
    /// Runs ssh -Q for each legacy list and keeps the names as ordinal sets keyed by query. If any
    /// query fails or prints nothing, the whole result is null.
    /// </summary>
    async Task<IReadOnlyDictionary<string, IReadOnlySet<string>>?> SupportedAlgorithmsAsync(CancellationToken cancel) {
        var supported = new Dictionary<string, IReadOnlySet<string>>();
        foreach (var (_, query, _) in SshCommands.LegacyAlgorithms) {
            var result = await RunAsync(SshCommands.Query(query), cancel).ConfigureAwait(false);
            if (result.Status != 0 || result.Output.Trim().Length == 0) {
                return null;
            }
            supported[query] = result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToHashSet(StringComparer.Ordinal);
        }
        return supported;
    }

    /// <summary>
    /// A configured start path wins; otherwise the remote working directory is asked for. sftp's
    /// pwd prints a line like Remote working directory: /home/u, and the text after the colon and
    /// space, /home/u, is returned; if no line matches, / is used.
    /// </summary>
    async Task<string> StartFolderAsync(CancellationToken cancel) {
        if (_connection.StartPath.Length > 0) {
            return _connection.StartPath;
        }
        if (_sftp) {
            foreach (var line in (await SftpAsync(cancel, ["pwd"]).ConfigureAwait(false)).Split('\n')) {
                if (line.IndexOf(": /", StringComparison.Ordinal) is var at and >= 0) {
                    return line[(at + 2)..].TrimEnd('\r');
                }
            }
            return "/";
        }
        var path = (await ShellAsync(cancel, "pwd").ConfigureAwait(false)).Trim();
        return path.StartsWith('/') ? path : "/";
    }

    public void Disconnect() {
        // Exchange hands the master to one caller only, so repeated or concurrent calls after the
        // first return at once.
        var master = Interlocked.Exchange(ref _master, null);
        if (master is null) {
            return;
        }
        var socket = _socket;
        // A running master is asked to exit through its socket, waiting at most one second;
        // failures are ignored and the process is disposed anyway.
        if (!master.HasExited) {
            try {
                _runner.RunAsync(SshCommands.Exit(_connection, socket)).Wait(TimeSpan.FromSeconds(1));
            } catch (AggregateException) {
            }
        }
        master.Dispose();
        try {
            File.Delete(socket);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }

    public void Dispose() => Disconnect();

    async Task<ToolResult> RunAsync(ToolCommand command, CancellationToken cancel) {
        try {
            return await _runner.RunAsync(command, cancel).ConfigureAwait(false);
        } catch (ToolMissingException e) {
            throw new FileEngineException(FileTexts.ToolMissing(e.Tool), false);
        }
    }

    /// <summary>
    /// A non-zero exit status becomes a FileEngineException built from the tool's error output;
    /// otherwise standard output is returned.
    /// </summary>
    async Task<string> CheckedAsync(ToolCommand command, CancellationToken cancel) {
        var result = await RunAsync(command, cancel).ConfigureAwait(false);
        if (result.Status != 0) {
            throw new FileEngineException(Tool.Reason(result.Errors), false);
        }
        return result.Output;
    }

    Task<string> SftpAsync(CancellationToken cancel, params string[] commands) =>
        CheckedAsync(SshCommands.SftpBatch(_connection, _socket, commands), cancel);

    Task<string> ShellAsync(CancellationToken cancel, string command) =>
        CheckedAsync(SshCommands.Shell(_connection, _socket, command), cancel);

    public async Task<IReadOnlyList<RemoteItem>> ListAsync(string path, CancellationToken cancel = default) {
        // If RemotePaths.Check throws, no tool process is started; the other operations check
        // their paths the same way before building commands.
        RemotePaths.Check(path);
        var output = _sftp
            ? await SftpAsync(cancel, SshCommands.SftpList(path)).ConfigureAwait(false)
            : await ShellAsync(cancel, SshCommands.ShellList(path)).ConfigureAwait(false);
        return Listing.Parse(output);
    }

    public async Task DownloadAsync(RemoteItem item, string folder, string localPath, CancellationToken cancel = default) {
        var remote = RemotePaths.Join(folder, item.Name);
        RemotePaths.Check(remote, localPath);
        if (_sftp) {
            await SftpAsync(cancel, SshCommands.SftpGet(remote, localPath, item.IsFolder)).ConfigureAwait(false);
        } else {
            await CheckedAsync(SshCommands.ScpCopy(_connection, _socket, SshCommands.ScpRemote(_connection, remote), localPath), cancel).ConfigureAwait(false);
        }
    }

    public async Task UploadAsync(string localPath, string folder, CancellationToken cancel = default) {
        // Trailing separators are trimmed so a folder path such as /tmp/photos/ on Unix still
        // gives the name photos.
        var remote = RemotePaths.Join(folder, Path.GetFileName(localPath.TrimEnd(Path.DirectorySeparatorChar)));
        RemotePaths.Check(localPath, remote);
        if (!_sftp) {
            await CheckedAsync(SshCommands.ScpCopy(_connection, _socket, localPath, SshCommands.ScpRemote(_connection, folder)), cancel).ConfigureAwait(false);
        } else if (Directory.Exists(localPath)) {
            try {
                // The folder is made in its own sftp run, so a failure here does not abort the put
                // batch that follows.
                await SftpAsync(cancel, SshCommands.SftpMakeFolder(remote)).ConfigureAwait(false);
            } catch (FileEngineException) {
                // It is there already.
            }
            await SftpAsync(cancel, SshCommands.SftpPutFolder(localPath, folder)).ConfigureAwait(false);
        } else {
            await SftpAsync(cancel, SshCommands.SftpPut(localPath, remote)).ConfigureAwait(false);
        }
    }

    public async Task MakeFolderAsync(string name, string folder, CancellationToken cancel = default) {
        RemotePaths.CheckName(name);
        var path = RemotePaths.Join(folder, name);
        RemotePaths.Check(path);
        if (_sftp) {
            await SftpAsync(cancel, SshCommands.SftpMakeFolder(path)).ConfigureAwait(false);
        } else {
            await ShellAsync(cancel, SshCommands.ShellMakeFolder(path)).ConfigureAwait(false);
        }
    }

    public async Task RenameAsync(RemoteItem item, string folder, string name, CancellationToken cancel = default) {
        RemotePaths.CheckName(name);
        var oldPath = RemotePaths.Join(folder, item.Name);
        var newPath = RemotePaths.Join(folder, name);
        RemotePaths.Check(oldPath, newPath);
        if (_sftp) {
            await SftpAsync(cancel, SshCommands.SftpRename(oldPath, newPath)).ConfigureAwait(false);
        } else {
            await ShellAsync(cancel, SshCommands.ShellRename(oldPath, newPath)).ConfigureAwait(false);
        }
    }

    public async Task DeleteAsync(RemoteItem item, string folder, CancellationToken cancel = default) {
        var path = RemotePaths.Join(folder, item.Name);
        RemotePaths.Check(path);
        if (!_sftp) {
            await ShellAsync(cancel, SshCommands.ShellRemove(path)).ConfigureAwait(false);
        } else if (item.IsFolder) {
            await DeleteFolderAsync(path, cancel).ConfigureAwait(false);
        } else {
            await SftpAsync(cancel, SshCommands.SftpRemove(path)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Depth first: each child folder is emptied and removed before its parent, and every file
    /// removal is a separate sftp run, so a failure stops the delete partway with earlier items
    /// already gone.
    /// </summary>
    async Task DeleteFolderAsync(string path, CancellationToken cancel) {
        foreach (var child in await ListAsync(path, cancel).ConfigureAwait(false)) {
            var childPath = RemotePaths.Join(path, child.Name);
            if (child.IsFolder) {
                await DeleteFolderAsync(childPath, cancel).ConfigureAwait(false);
            } else {
                await SftpAsync(cancel, SshCommands.SftpRemove(childPath)).ConfigureAwait(false);
            }
        }
        await SftpAsync(cancel, SshCommands.SftpRemoveFolder(path)).ConfigureAwait(false);
    }
}
