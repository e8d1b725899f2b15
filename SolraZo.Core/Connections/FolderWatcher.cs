namespace SolraZo.Core.Connections;

/// <summary>
/// Tells the connection list when something in the Connections folder has changed.
/// Several quick changes, like saving a file or dragging some in, cause only one warning.
/// <para>
/// If the folder cannot be watched, for example because it is on a network, the list
/// will simply not update by itself and can still be updated by hand.
/// </para>
/// </summary>
public sealed class FolderWatcher : IDisposable
{
    private readonly FileSystemWatcher? _watcher;
    private readonly Timer _timer;
    private readonly TimeSpan _delay;

    /// <param name="path">The folder to watch. Nothing is watched if it does not exist.</param>
    /// <param name="onChange">Called once after changes settle. Called in the background.</param>
    public FolderWatcher(string path, Action onChange, TimeSpan? delay = null)
    {
        _delay = delay ?? TimeSpan.FromMilliseconds(500);
        // The timer is created stopped and fires at most once per start. Each change restarts the
        // countdown, so a burst of events ends in one call to onChange after the delay has passed
        // quietly.
        _timer = new Timer(_ => onChange(), null, Timeout.Infinite, Timeout.Infinite);

        try
        {
            if (!Directory.Exists(path)) return;

            _watcher = new FileSystemWatcher(path)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
            };
            _watcher.Created += Changed;
            _watcher.Deleted += Changed;
            _watcher.Changed += Changed;
            _watcher.Renamed += Changed;
            // An error means events may have been lost, so the list is refreshed anyway.
            _watcher.Error += (_, _) => Schedule();
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // Nothing will be watched.
            _watcher = null;
        }
    }

    private void Changed(object sender, FileSystemEventArgs e)
    {
        // A hidden temp file, only there while a file is being saved.
        var name = e.Name;
        // With subfolders watched, the name can hold a relative path, so only its last part is
        // checked for the leading dot.
        if (name != null && Path.GetFileName(name).StartsWith('.') && name.EndsWith(".tmp", StringComparison.Ordinal))
            return;

        Schedule();
    }

    private void Schedule()
    {
        // An event that arrives after Dispose reaches a disposed timer and is ignored here.
        try { _timer.Change(_delay, Timeout.InfiniteTimeSpan); }
        catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        // The watcher goes first so that no new events arrive while the timer is torn down.
        _watcher?.Dispose();
        _timer.Dispose();
    }
}
