/*
 * Carries out remote file operations over FTP by running curl commands. ConnectAsync must come
 * first: it resolves the password, opens an SSH tunnel when the connection has jump hops, and
 * proves the sign-in. Later calls build their commands from Current and the stored password.
 * Disconnect clears both and closes the tunnel. Paths are checked before a command is built, and a
 * non-zero curl exit becomes a FileEngineException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolraZo.Core.Sessions;

namespace SolraZo.Core.Files;

public sealed class FtpFileEngine : IFileEngine, IDisposable
{
    private FileConnection _connection;
    private ISessionHost _host;
    private IToolRunner _runner;
    /// <summary>
    /// Kept after ConnectAsync because every command carries the credentials again. Disconnect
    /// blanks it.
    /// </summary>
    private string _password;
    private bool _connected;
    private SshTunnel? _tunnel;

    /// <summary>
    /// Caps the -Q commands per curl call, so 120 files go out as calls of 50, 50 and 20.
    /// </summary>
    private const int DeletesPerCall = 50;

    public FtpFileEngine(FileConnection connection, ISessionHost host, IToolRunner runner, string? askpassExecutable = null)
    {
        _connection = connection;
        _host = host;
        _runner = runner;
        _password = "";
        Tunnels = new TunnelContext(_host, _runner, askpassExecutable);
    }

    public TunnelContext Tunnels { get; init; }

    public bool HandlesFolders => false;

    /// <summary>
    /// `_connected` alone is not enough: the jump host can die after the first command opened the tunnel,
    /// and the engine would then report a live connection it can no longer use.
    /// </summary>
    public bool IsConnected => _connected && (_tunnel?.IsAlive ?? true);

    /// <summary>
    /// With a tunnel open, curl uses the tunnel's address as its SOCKS proxy, replacing any saved
    /// proxy. The `with` expression returns a copy, so _connection itself is unchanged.
    /// </summary>
    private FileConnection Current => _tunnel == null ? _connection : _connection with { SocksProxy = _tunnel.Address };

    private async Task<ToolResult> RunAsync(ToolCommand command, CancellationToken cancel)
    {
        ToolResult result;
        try { result = await _runner.RunAsync(command, cancel).ConfigureAwait(false); }
        catch (ToolMissingException e) { throw new FileEngineException(FileTexts.ToolMissing(e.Tool)); }
        // Exit 67 is curl's rejected-login code, so it becomes the sign-in error that sets
        // NeedsPassword. Any other failure carries curl's own reason.
        if (result.Status == 0) return result;
        if (result.Status == 67) throw FileEngineException.SignIn();
        throw new FileEngineException(FtpCommands.Reason(result.Errors));
    }

    public async Task<string> ConnectAsync(string? password, CancellationToken cancel = default)
    {
        // Cleared first, so a failed attempt leaves the engine reporting no connection.
        _connected = false;
        if (_connection.Hops.Count > 0 && _connection.Host.Length > 0 && !SshJump.IsSafeHost(_connection.Host))
            throw new FileEngineException(L.T("Jump_BadServer", "This server name cannot be used through a jump host."));
        if (!_connection.IsUsable) throw new FileEngineException(FileTexts.NoServer);
        // An explicit password wins. Otherwise the saved one is looked up only for a named user,
        // and an anonymous sign-in uses an empty password.
        _password = password ?? (_connection.User.Length > 0 ? _host.SavedPassword(_connection.PasswordKey) : null) ?? "";
        // A named user without a password fails here, before any tunnel is opened or curl is run.
        if (_password.Length == 0 && _connection.User.Length > 0) throw FileEngineException.SignIn();

        // The tunnel carries every command of this session.
        if (_connection.Hops.Count > 0 && (_tunnel == null || !_tunnel.IsAlive))
        {
            // The dead tunnel is disposed and the field cleared first, so a failed open leaves no
            // stale tunnel.
            _tunnel?.Dispose();
            _tunnel = null;
            // The tunnel is labelled with the connection name, or with the host when there is no
            // name. A dismissed jump prompt becomes a silent cancellation.
            try { _tunnel = await SshTunnel.OpenAsync(Tunnels, _connection.Name.Length > 0 ? _connection.Name : _connection.Host, _connection.Hops, cancel: cancel).ConfigureAwait(false); }
            catch (JumpException e) { throw e.Cancelled ? FileEngineException.UserCancelled() : new FileEngineException(e.Message); }
        }
        ToolResult listing = await RunAsync(FtpCommands.SignIn(Current, _password), cancel).ConfigureAwait(false);
        _connected = true;
        // A configured start path wins, then the folder from the 257 reply in the verbose sign-in
        // report, then the root.
        return _connection.StartPath.Length > 0 ? _connection.StartPath : FtpCommands.StartFolder(listing.Errors) ?? "/";
    }

    public void Disconnect()
    {
        _password = "";
        _connected = false;
        _tunnel?.Dispose();
        _tunnel = null;
    }

    public void Dispose() => Disconnect();

    public async Task<IReadOnlyList<RemoteItem>> ListAsync(string path, CancellationToken cancel = default)
    {
        RemotePaths.Check(path);
        var result = await RunAsync(FtpCommands.List(Current, _password, path), cancel).ConfigureAwait(false);
        return Listing.Parse(result.Output);
    }

    public async Task DownloadAsync(RemoteItem item, string folder, string localPath, CancellationToken cancel = default)
    {
        // Folders are refused; the user opens the folder and copies its files instead.
        if (item.IsFolder) throw new FileEngineException(FileTexts.FilesOnly);
        string remote = RemotePaths.Join(folder, item.Name);
        RemotePaths.Check(remote);
        await RunAsync(FtpCommands.Download(Current, _password, remote, localPath), cancel).ConfigureAwait(false);
    }

    public async Task UploadAsync(string localPath, string folder, CancellationToken cancel = default)
    {
        // curl would read a folder as raw bytes and upload the garbage.
        if (Directory.Exists(localPath)) throw new FileEngineException(FileTexts.FilesOnly);
        // Only the local file name is kept, so the upload lands directly inside folder.
        string remote = RemotePaths.Join(folder, Path.GetFileName(localPath));
        RemotePaths.Check(remote);
        await RunAsync(FtpCommands.Upload(Current, _password, localPath, remote), cancel).ConfigureAwait(false);
    }

    private Task CommandAsync(CancellationToken cancel, params string[] commands)
    {
        return RunAsync(FtpCommands.Commands(Current, _password, commands), cancel);
    }

    public Task MakeFolderAsync(string name, string folder, CancellationToken cancel = default)
    {
        // CheckName forbids slashes, so MKD creates a single folder inside folder.
        RemotePaths.CheckName(name);
        string remote = RemotePaths.Join(folder, name);
        RemotePaths.Check(remote);
        return CommandAsync(cancel, "MKD " + remote);
    }

    public Task RenameAsync(RemoteItem item, string folder, string name, CancellationToken cancel = default)
    {
        RemotePaths.CheckName(name);
        string from = RemotePaths.Join(folder, item.Name);
        string to = RemotePaths.Join(folder, name);
        RemotePaths.Check(from, to);
        // RNFR and RNTO go in one curl call, in that order, as RNTO applies to the RNFR just
        // before it.
        return CommandAsync(cancel, "RNFR " + from, "RNTO " + to);
    }

    public Task DeleteAsync(RemoteItem item, string folder, CancellationToken cancel = default)
    {
        string remote = RemotePaths.Join(folder, item.Name);
        RemotePaths.Check(remote);
        // Files and links, including links to folders, go through DELE, so deleting a link never
        // empties its target.
        if (!item.IsFolder || item.IsLink) return CommandAsync(cancel, "DELE " + remote);
        return DeleteFolderAsync(remote, cancel);
    }

    /// <summary>RMD only deletes an empty folder, so empty the folder first, going down every folder.</summary>
    private async Task DeleteFolderAsync(string path, CancellationToken cancel)
    {
        var files = new List<string>();
        var listing = await ListAsync(path, cancel).ConfigureAwait(false);
        foreach (var item in listing)
        {
            // Names that cannot be sent or that contain a slash are skipped rather than failing
            // the whole delete.
            if (!RemotePaths.IsUsableName(item.Name)) continue;
            string remote = RemotePaths.Join(path, item.Name);
            RemotePaths.Check(remote);
            if (item.IsFolder && !item.IsLink) await DeleteFolderAsync(remote, cancel).ConfigureAwait(false);
            else files.Add("DELE " + remote);
        }
        // One call per batch rather than one per file. DeleteFolderAsync recurses into each folder on its own,
        // so a batch from here refers only to the folder being emptied now.
        foreach (var batch in files.Chunk(DeletesPerCall))
            await CommandAsync(cancel, batch).ConfigureAwait(false);
        // RMD runs last, after this folder's subfolders and files are gone.
        await CommandAsync(cancel, "RMD " + path).ConfigureAwait(false);
    }
}
