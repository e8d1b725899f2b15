namespace SolraZo.Core.Files;

/// <summary>
/// One remote session over one backend. Implementations hold the session and answer requests
/// one at a time; the UI funnels every call through a single worker so a navigation that
/// arrives while a transfer is running waits its turn instead of interleaving on the wire.
/// </summary>
public interface IFileEngine : IDisposable
{
    /// <summary>Whether folders exist as such, and so can be downloaded whole. FTP is flat:
    /// every entry it names is a file, and descending into one fails on the server.</summary>
    bool HandlesFolders { get; }

    bool IsConnected { get; }

    /// <summary>Opens the session. Returns the opening folder: a server's home on SFTP, the root
    /// on FTP. The password is consumed; nothing about it outlives the session.</summary>
    Task<string> ConnectAsync(string password, CancellationToken cancel = default);

    /// <summary>Lists one folder. Failure throws <see cref="FileEngineException"/>.</summary>
    Task<IReadOnlyList<RemoteItem>> ListAsync(string path, CancellationToken cancel = default);

    /// <summary>Copies a remote file or folder into the local folder, writing through a
    /// temporary name so an interrupted transfer never leaves a truncated file under the real one.</summary>
    Task DownloadAsync(RemoteItem item, string folder, string localPath, CancellationToken cancel = default);

    /// <summary>Copies a local file into a remote folder.</summary>
    Task UploadAsync(string localPath, string folder, CancellationToken cancel = default);

    /// <summary>
    /// Creates the folder name inside folder. Like every call, it runs one at a time on the single
    /// worker.
    /// </summary>
    Task MakeFolderAsync(string name, string folder, CancellationToken cancel = default);

    /// <summary>
    /// Renames item inside folder to name.
    /// </summary>
    Task RenameAsync(RemoteItem item, string folder, string name, CancellationToken cancel = default);

    Task DeleteAsync(RemoteItem item, string folder, CancellationToken cancel = default);

    /// <summary>
    /// Ends the session. Releasing the engine is left to Dispose.
    /// </summary>
    void Disconnect();
}
