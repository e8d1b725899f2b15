namespace SolraZo.Core.Terminal;

// Tells when ssh(1) has finished signing in: with PermitLocalCommand, ssh runs
// LocalCommand once connected, and that command touches a file WaitAsync polls
// for. The path goes unquoted into ssh's option value, so it must be plain:
// spaces, quotes and backslashes would corrupt it.
public sealed class SignInMarker : IDisposable
{
    public string Path { get; }

    private SignInMarker(string path) => Path = path;

    /// <summary>
    /// Goes into ssh's option unquoted, which is why Create accepts only paths that pass IsPlain.
    /// </summary>
    public string LocalCommand => "touch " + Path;

    public IReadOnlyList<string> SshOptions =>
    [
        "-o", "PermitLocalCommand=yes",
        "-o", $"LocalCommand={LocalCommand}",
    ];

    /// <summary>
    /// An empty path is not plain.
    /// </summary>
    public static bool IsPlain(string path)
        => path.Length > 0 && path.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or '+'
            || c == System.IO.Path.DirectorySeparatorChar || c == System.IO.Path.VolumeSeparatorChar);

    public static SignInMarker? Create(params IEnumerable<string> folders)
    {
        foreach (string folder in folders)
        {
            // Made absolute here, since the command does not run in this
            // process's working folder.
            string directory = System.IO.Path.GetFullPath(folder);
            // The "N" format gives 32 hex digits, which are always plain, so only the folder can
            // make the path fail.
            string path = System.IO.Path.Combine(directory, Guid.NewGuid().ToString("N"));
            if (!IsPlain(path))
                continue;
            try
            {
                // Only the owner may reach the folder; Windows has no Unix mode.
                if (OperatingSystem.IsWindows())
                    System.IO.Directory.CreateDirectory(directory);
                else
                    System.IO.Directory.CreateDirectory(directory, System.IO.UnixFileMode.UserRead | System.IO.UnixFileMode.UserWrite | System.IO.UnixFileMode.UserExecute);
                // Only the folder is created here. The file appearing is the signal.
                return new SignInMarker(path);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException)
            {
                // not usable; try the next folder
            }
        }
        // Null when every folder was unusable or yielded a path that is not plain.
        return null;
    }

    // Waits until the local command has created the file, then removes it;
    // false when cancelled first.
    public async Task<bool> WaitAsync(TimeSpan poll, CancellationToken cancel)
    {
        try
        {
            while (!File.Exists(Path))
                await Task.Delay(poll, cancel).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        Remove();
        // Can be false even after the file appeared, if cancellation arrived in between. The file
        // is removed either way.
        return !cancel.IsCancellationRequested;
    }

    private void Remove()
    {
        try { File.Delete(Path); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Removes the file if it is there; delete errors are ignored.
    /// </summary>
    public void Dispose() => Remove();
}
