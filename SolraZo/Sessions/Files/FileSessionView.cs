/*
 * Runs one remote file session. ConnectAsync loads the connection file, resolves jump hosts and
 * creates an engine. When the engine needs a password that wasn't given, it asks through the host
 * once and retries. After that, every engine call goes through RunAsync, which queues calls on a
 * one-slot semaphore, shows the busy row and turns a failure into a message or an ended session.
 * Actions that change the folder list it again afterwards. Before awaiting, they capture the
 * engine and the folder, so a reconnect or a navigation in the meantime can't redirect them.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using SolraZo.Core.Connections;
using SolraZo.Core.Files;
using SolraZo.Core.Sessions;
using SolraZo.Foundation;
using SolraZo.Resources;
using SolraZo.Views;

namespace SolraZo.Sessions.Files;

/// <summary>
/// One SFTP, SCP or FTP connection: the remote folder as a table, and the buttons that copy,
/// create, rename and delete. Every engine call goes through one worker, one at a time.
/// </summary>
public sealed class FileSessionView : ISessionView
{
    private readonly Connection _connection;
    private readonly ISessionHost _host;
    private readonly DockPanel _panel = new() { Margin = new(12) };
    private readonly PathTextBlock _path = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly Table<RemoteItem> _table;
    private readonly TextBlock _message = Ui.Secondary("", 6);
    private readonly StackPanel _busy = new() { Orientation = Orientation.Horizontal, Spacing = 10, IsVisible = false };
    private readonly TextBlock _busyText = new() { VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Has one slot, so engine calls queue rather than overlap. Only RunAsync takes and releases
    /// it.
    /// </summary>
    private readonly SemaphoreSlim _worker = new(1, 1);
    private IFileEngine? _engine;
    /// <summary>
    /// Replaced on every connect and after every cancelled call. A Cancel pressed once therefore
    /// doesn't cancel the calls that follow.
    /// </summary>
    private CancellationTokenSource _cancel = new();
    /// <summary>
    /// Set by ConnectAsync from what the engine reports. It is the first folder listed and the Home
    /// button's target.
    /// </summary>
    private string _home = "/";
    /// <summary>
    /// Changes only after a listing succeeds, so it always names the folder the table shows.
    /// </summary>
    private string _folder = "/";
    /// <summary>The key the engine looks the saved password up by, from the connection's file.</summary>
    private string _passwordKey = "";
    private SessionStatus _status;
    private SessionEnd? _end;
    private bool _closed;

    public FileSessionView(Connection connection, ISessionHost host)
    {
        _connection = connection;
        _host = host;
        // The size column shows the folder label for folders instead of a size.
        _table = new Table<RemoteItem>([
            new(Strings.Files_Name, 320, item => item.Name),
            new(Strings.Files_Size, 110, item => item.IsFolder ? Strings.Files_Folder : LocalFiles.Size(item.Size)),
        ], double.NaN, SelectionMode.Multiple);
        _table.List.DoubleTapped += (_, _) => OpenSelected();
        // Tunnelled: a row takes Return for itself before it would bubble up to the list.
        _table.List.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Delete, F2 and Back start their work without waiting for it. Back lists the parent
            // folder, or lists the current folder again when Parent gives null.
            if (e.Key == Key.Enter) OpenSelected();
            else if (e.Key == Key.Delete) _ = DeleteAsync();
            else if (e.Key == Key.F2) _ = RenameAsync();
            else if (e.Key == Key.Back) Open(RemotePaths.Parent(_folder) ?? _folder);
            else return;
            // Only the keys above are marked handled. Any other key returned earlier, so it keeps
            // routing.
            e.Handled = true;
        }, RoutingStrategies.Tunnel);

        // Wraps, since the buttons need more width than a session tab may have.
        var bar = new WrapPanel { ItemSpacing = 8, LineSpacing = 8, Margin = new(0, 0, 0, 8) };
        bar.Children.AddRange([
            Ui.Button(Strings.Files_Home, () => Open(_home), Icons.Folder),
            Ui.Button(Strings.Files_EnclosingFolder, () => Open(RemotePaths.Parent(_folder) ?? _folder), Icons.ArrowUpRight),
            Ui.Button(Strings.Files_Reload, () => Open(_folder), Icons.ArrowClockwise),
            Ui.Button(Strings.Files_DownloadHere, () => _ = DownloadAsync(AppInfo.DownloadsFolder), Icons.ArrowDownload),
            Ui.Button(Strings.Files_DownloadTo, () => _ = DownloadToAsync(), null),
            Ui.Button(Strings.Files_Upload, () => _ = UploadAsync(false), Icons.ArrowUpload),
            Ui.Button(Strings.Files_UploadFolder, () => _ = UploadAsync(true), null),
            Ui.Button(Strings.Files_NewFolder, () => _ = NewFolderAsync(), Icons.FolderAdd),
            Ui.Button(Strings.Files_Rename, () => _ = RenameAsync(), Icons.Edit),
            Ui.Button(Strings.Files_Delete, () => _ = DeleteAsync(), Icons.Delete)]);
        // Index 3 is the fourth button, the one that downloads into the downloads folder.
        ToolTip.SetTip(bar.Children[3], Strings.Files_DownloadTip);
        _busy.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 120 });
        _busy.Children.Add(_busyText);
        // Reads _cancel at click time, so it cancels whichever source the running call uses.
        _busy.Children.Add(Ui.Button(Strings.Files_Cancel, () => _cancel.Cancel(), null));

        // The bar, path, busy row and message are docked and added before the table. The table, as
        // the last child, fills the remaining space.
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(_path, Dock.Top);
        DockPanel.SetDock(_busy, Dock.Bottom);
        DockPanel.SetDock(_message, Dock.Bottom);
        _panel.Children.Add(bar);
        _panel.Children.Add(_path);
        _panel.Children.Add(_busy);
        _panel.Children.Add(_message);
        _panel.Children.Add(_table);
    }

    public Control View => _panel;
    public SessionStatus Status => _status;
    public SessionEnd? End => _end;
    public event Action? StatusChanged;

    /// <summary>
    /// Starts with a null password so the engine tries the saved one first.
    /// </summary>
    public void Start() => _ = ConnectAsync(null);

    /// <summary>After a failed sign-in the person is asked for the password again.</summary>
    public void Reconnect() => _ = _end?.SignInFailed == true ? AskAndConnectAsync() : ConnectAsync(null);

    /// <summary>The list itself takes no focus, so its selected row, or its first, does.</summary>
    public void FocusSession() => _table.List.ContainerFromIndex(Math.Max(0, _table.List.SelectedIndex))?.Focus();

    /// <summary>
    /// Repeat calls do nothing. Later results of a connect or a call check _closed, or compare
    /// their engine with _engine, and are dropped.
    /// </summary>
    public void Close()
    {
        if (_closed) return;
        _closed = true;
        _cancel.Cancel();
        _engine?.Dispose();
        _engine = null;
    }

    /// <summary>
    /// Null when the panel isn't in a window. The pickers then return early, and the dialogs get no
    /// owner.
    /// </summary>
    private Window? Owner => TopLevel.GetTopLevel(_panel) as Window;

    private void SetStatus(SessionStatus status, SessionEnd? end = null)
    {
        _status = status;
        _end = end;
        StatusChanged?.Invoke();
    }

    private async Task ConnectAsync(string? password)
    {
        if (_closed) return;
        // Drops any previous engine first, so a reconnect never leaves two engines open.
        _engine?.Dispose();
        _engine = null;
        // A fresh source, so a cancel from earlier doesn't stop this attempt.
        _cancel = new CancellationTokenSource();
        SetStatus(SessionStatus.Connecting);
        FileConnection connection;
        try
        {
            // Only IO, access and JSON failures are caught here. They end the session with the
            // generic could-not-start text.
            var file = ConnectionFile.Load(_connection.Path);
            var route = JumpHosts.Resolve(_connection.Path, _connection.Folder, file.JumpHost, AppInfo.Home);
            if (route.Error is { } error)
            {
                SetStatus(SessionStatus.Ended, new SessionEnd(error));
                return;
            }
            // The settings come from the file. The display name and the resolved hops replace the
            // file's own.
            connection = FileConnection.From(_connection.Kind, file, AppInfo.Home) with { Name = _connection.Name, Hops = route.Hops };
            // Kept so AskAndConnectAsync can save a remembered password under the same key.
            _passwordKey = connection.PasswordKey;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            SetStatus(SessionStatus.Ended, new SessionEnd(Strings.Session_CouldNotStart));
            return;
        }

        // Assigned to both a local and the field. The local identifies this attempt, so the checks
        // after each await can tell whether a newer connect or a Close replaced it.
        var engine = _engine = FileEngines.Create(connection, _host, null, AppInfo.ExecutablePath);
        try
        {
            // A null password lets the engine use the saved one.
            _home = await engine.ConnectAsync(password!, _cancel.Token);
        }
        catch (FileEngineException e)
        {
            // A newer attempt or a Close owns the state now, so this failure is dropped.
            if (_closed || engine != _engine) return;
            engine.Dispose();
            _engine = null;
            // The prompt appears at most once per chain. The retry passes a non-null password, so
            // a second NeedsPassword ends the session marked as a sign-in failure.
            if (e.NeedsPassword && password is null)
                await AskAndConnectAsync();
            else
                SetStatus(SessionStatus.Ended, new SessionEnd(e.Cancelled ? null : e.Message, e.NeedsPassword));
            return;
        }
        catch (OperationCanceledException)
        {
            // A cancelled connect returns without changing the status.
            return;
        }
        if (_closed || engine != _engine) return;
        SetStatus(SessionStatus.Connected);
        Open(_home);
    }

    private async Task AskAndConnectAsync()
    {
        // The user name is shown but can't be edited; only the password is asked for.
        var answer = await _host.AskSignInAsync(new SignInRequest(_connection.Name, _connection.User, UserEditable: false));
        if (_closed) return;
        // A dismissed prompt ends the session marked as a sign-in failure, so Reconnect asks
        // again.
        if (answer is null)
        {
            SetStatus(SessionStatus.Ended, new SessionEnd(Strings.Files_SignInFailed, true));
            return;
        }
        // An empty password is never saved, even when Remember is set.
        if (answer.Remember && answer.Password.Length > 0)
            _host.SavePassword(_passwordKey, answer.Password);
        // Passes the typed password, even an empty one, so the engine doesn't fall back to the
        // saved one.
        await ConnectAsync(answer.Password);
    }

    /// <summary>
    /// Runs one engine call on the worker. A failure is shown under the table; a lost connection
    /// ends the session. Returns whether the call went through.
    /// </summary>
    private async Task<bool> RunAsync(Func<IFileEngine, CancellationToken, Task> work, string? busy = null)
    {
        // The engine is captured before waiting, so a queued call keeps the engine it was made
        // for. If a reconnect happens meanwhile, the identity check below drops its failure.
        if (_engine is not { } engine) return false;
        // No token is passed, so a queued call waits as long as the running one takes.
        await _worker.WaitAsync();
        // The busy row shows only when a busy text is given. Each call clears the previous
        // message.
        _busyText.Text = busy ?? "";
        _busy.IsVisible = busy is not null;
        _message.Text = "";
        try
        {
            await work(engine, _cancel.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            // A cancelled source can't be reset, so later calls get a new one, and this call
            // counts as not done.
            _cancel = new CancellationTokenSource();
            return false;
        }
        catch (FileEngineException e)
        {
            if (_closed || engine != _engine) return false;
            // A failure that left the engine disconnected ends the session. Any other failure
            // shows its text under the table, except a cancellation, which shows nothing.
            if (!engine.IsConnected)
                SetStatus(SessionStatus.Ended, new SessionEnd(FileTexts.ConnectionLost(_connection.Host)));
            else if (!e.Cancelled)
                _message.Text = e.Message;
            return false;
        }
        finally
        {
            // Runs on success and failure alike, so the slot is always released.
            _busy.IsVisible = false;
            _worker.Release();
        }
    }

    private async void Open(string folder)
    {
        // Stays empty unless the listing succeeds. On failure, the table, path and _folder keep
        // the previous folder.
        IReadOnlyList<RemoteItem> items = [];
        if (!await RunAsync(async (engine, cancel) => items = await engine.ListAsync(folder, cancel))) return;
        _folder = folder;
        _path.Path = folder;
        _table.Items = items;
        // Set after RunAsync has cleared the message, so the empty-folder note stays.
        if (items.Count == 0) _message.Text = Strings.Files_Empty;
    }

    /// <summary>
    /// Only the first selected item decides. If it is a file, the whole selection is downloaded.
    /// </summary>
    private void OpenSelected()
    {
        // A link may lead to a folder, so it is opened as one.
        if (_table.Selected.FirstOrDefault() is { } item && (item.IsFolder || item.IsLink))
            Open(RemotePaths.Join(_folder, item.Name));
        else
            _ = DownloadAsync(AppInfo.DownloadsFolder);
    }

    private async Task DownloadToAsync()
    {
        // Does nothing without a selection or a storage provider. A picked folder without a local
        // path is ignored.
        if (!_table.Selected.Any() || Owner?.StorageProvider is not { } storage) return;
        var chosen = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = Strings.Files_DownloadTo });
        if (chosen.FirstOrDefault()?.TryGetLocalPath() is { } folder) await DownloadAsync(folder);
    }

    private async Task DownloadAsync(string target)
    {
        // Holds the local paths already chosen in this batch. Two items with the same name
        // therefore get different files from UniqueTarget.
        var taken = new HashSet<string>();
        foreach (var item in _table.Selected.ToList())
        {
            // On an engine that can't handle folders, a selected folder stops the batch there.
            // Items before it have already been downloaded.
            if (item.IsFolder && _engine?.HandlesFolders == false)
            {
                _message.Text = FileTexts.FilesOnly;
                return;
            }
            // Creating the folder again does nothing once it exists. Failing to create it stops
            // the batch with the system's message.
            try { Directory.CreateDirectory(target); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _message.Text = e.Message;
                return;
            }
            string local = LocalFiles.UniqueTarget(target, item.Name, taken);
            taken.Add(local);
            // The first failed or cancelled download stops the rest.
            if (!await RunAsync((engine, cancel) => engine.DownloadAsync(item, _folder, local, cancel),
                    string.Format(Strings.Files_DownloadingName, item.Name))) return;
        }
    }

    private async Task UploadAsync(bool folders)
    {
        if (Owner?.StorageProvider is not { } storage) return;
        IEnumerable<IStorageItem> chosen = folders
            ? await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = Strings.Files_UploadFolder, AllowMultiple = true })
            : await storage.OpenFilePickerAsync(new FilePickerOpenOptions { Title = Strings.Files_UploadPrompt, AllowMultiple = true });
        // Captured so every upload and the final listing use the folder that was current at the
        // start, even if the view navigates meanwhile.
        string folder = _folder;
        // Picked items without a local path are skipped. A trailing slash is trimmed so a folder
        // path still gives its name.
        foreach (var local in chosen.Select(item => item.TryGetLocalPath()).OfType<string>())
            if (!await RunAsync((engine, cancel) => engine.UploadAsync(local, folder, cancel),
                    string.Format(Strings.Files_UploadingName, Path.GetFileName(local.TrimEnd('/'))))) return;
        // Reached only if no upload failed, including when nothing was chosen.
        Open(folder);
    }

    private async Task NewFolderAsync()
    {
        // A dismissed dialog gives null and nothing happens.
        if (await InputDialog.TextAsync(Owner, Strings.Files_NewFolder, Strings.Files_Name, Strings.Files_OK) is not { } name) return;
        string folder = _folder;
        if (await RunAsync((engine, cancel) => engine.MakeFolderAsync(name, folder, cancel))) Open(folder);
    }

    private async Task RenameAsync()
    {
        if (_table.Selected.FirstOrDefault() is not { } item) return;
        // An unchanged name or a dismissed dialog does nothing.
        if (await InputDialog.TextAsync(Owner, Strings.Files_Rename, Strings.Files_Name, Strings.Files_Rename, item.Name) is not { } name || name == item.Name) return;
        string folder = _folder;
        if (await RunAsync((engine, cancel) => engine.RenameAsync(item, folder, name, cancel))) Open(folder);
    }

    private async Task DeleteAsync()
    {
        var items = _table.Selected.ToList();
        if (items.Count == 0) return;
        // One item is named in the heading; several are counted instead.
        string heading = items.Count == 1 ? string.Format(Strings.Files_DeleteOne, items[0].Name) : string.Format(Strings.Files_DeleteMany, Ui.N(items.Count));
        // When any folder is selected, the warning about folders comes before the no-undo text.
        string message = items.Any(i => i.IsFolder) ? Strings.Files_DeleteFolders + " " + Strings.Files_DeleteNoUndo : Strings.Files_DeleteNoUndo;
        // Cancel is the default answer; only Yes goes on.
        if (await MessageDialog.AskAsync(Owner, heading, message, MessageBoxImage.Warning, MessageBoxResult.Cancel,
                (Strings.Files_DeleteButton, MessageBoxResult.Yes), (Strings.Files_Cancel, MessageBoxResult.Cancel)) != MessageBoxResult.Yes) return;
        string folder = _folder;
        // A failure stays on screen: opening the folder again would clear it.
        foreach (var item in items)
            if (!await RunAsync((engine, cancel) => engine.DeleteAsync(item, folder, cancel))) return;
        // Lists the folder again only when every delete succeeded.
        Open(folder);
    }
}
