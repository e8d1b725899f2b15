using System.ComponentModel;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SolraZo.Core.Connections;

namespace BelsaRel.SettingsSync;

/// <summary>
/// Keeps settings in step with a settings file in a folder the user picks, for example one in a
/// cloud drive that several computers share.
/// <para>
/// Each computer keeps its own state in its settings folder: whether sync is on, the folder, and
/// the values it last agreed with the file. Against those, a value that changed in the file is
/// applied here and a value that changed here is written to the file. Shared settings sit in one
/// list in the file; System ones in a list per computer.
/// </para>
/// </summary>
public sealed class SettingsSyncEngine : IDisposable
{
    /// <summary>The sync file's format; a file with a higher one is left alone.</summary>
    private const int Format = 1;
    /// <summary>Folders on cloud drives do not always raise file events, so the file is also read on a timer.</summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan Soon = TimeSpan.FromMilliseconds(300);

    private readonly string _appId;
    private readonly string _version;
    private readonly string _statePath;
    private readonly IReadOnlyList<SyncSetting> _settings;
    private readonly Action<Action> _dispatch;
    private readonly TimeSpan? _staleCutoff;
    private readonly object _gate = new();
    private readonly Timer _timer;
    private FileSystemWatcher? _watcher;
    private INotifyPropertyChanged? _source;
    /// <summary>The values last agreed with the file, by key.</summary>
    private JsonObject _agreed = new();
    private bool _disposed;
    private string? _savedState;

    /// <param name="folder">This computer's settings folder, where the engine keeps its state.</param>
    /// <param name="dispatch">Runs incoming values on the thread that owns the settings.</param>
    /// <param name="staleCutoff">Other computers' lists not written for this long are dropped from the file.</param>
    public SettingsSyncEngine(string appId, string version, string folder, IReadOnlyList<SyncSetting> settings,
        Action<Action> dispatch, TimeSpan? staleCutoff)
    {
        _appId = appId;
        _version = version;
        _statePath = Path.Combine(folder, "settings-sync.json");
        _settings = settings;
        _dispatch = dispatch;
        _staleCutoff = staleCutoff;
        _timer = new Timer(_ => Check(), null, Timeout.Infinite, Timeout.Infinite);
        LoadState();
    }

    /// <summary>Raised on the dispatch thread after values from the file were applied.</summary>
    public event Action? Applied;

    /// <summary>Raised when Status changes; may come on any thread.</summary>
    public event Action? StatusChanged;

    public bool Enabled { get; private set; }

    /// <summary>The sync folder. It is kept after sync is turned off, so a new pick starts there.</summary>
    public string? Folder { get; private set; }

    public SyncStatus Status { get; private set; } = new(SyncStatusKind.Off, null);

    /// <summary>The name this computer's own list has in the file.</summary>
    internal string Machine { get; init; } = Environment.MachineName;

    private string FilePath(string folder) => Path.Combine(folder, _appId + "-settings.json");

    /// <summary>Changes announced by <paramref name="source"/> are written to the folder soon after.</summary>
    public void Attach(INotifyPropertyChanged source)
    {
        _source = source;
        source.PropertyChanged += OnPropertyChanged;
    }

    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (Enabled && _settings.Any(s => s.Property == e.PropertyName)) CheckSoon();
    }

    public void Start()
    {
        if (!Enabled) return;
        Watch();
        CheckSoon();
    }

    /// <summary>Reads the folder shortly, and every little while after.</summary>
    public void CheckSoon()
    {
        if (!Enabled) return;
        // Each call restarts the countdown, so a burst of changes ends in one check.
        try { _timer.Change(Soon, Interval); }
        catch (ObjectDisposedException) { }
    }

    public void SyncNow() => Check();

    public bool FolderHasFile(string folder) => File.Exists(FilePath(folder));

    /// <summary>
    /// Turns sync on with <paramref name="folder"/>. UseFolderSettings applies the values the folder
    /// holds and adds those it lacks; UseThisComputersSettings writes this computer's values over
    /// them. Neither leaves everything as it was.
    /// </summary>
    public void Answer(string folder, FolderAnswer answer)
    {
        if (answer == FolderAnswer.Neither) return;
        lock (_gate)
        {
            Enabled = true;
            Folder = folder;
            // Nothing is agreed with a newly picked folder yet.
            _agreed = new JsonObject();
            SaveState();
        }
        Watch();
        Check(ours: answer == FolderAnswer.UseThisComputersSettings);
        CheckSoon();
    }

    public void TurnOff()
    {
        lock (_gate)
        {
            Enabled = false;
            SaveState();
        }
        _timer.Change(Timeout.Infinite, Timeout.Infinite);
        Unwatch();
        SetStatus(new SyncStatus(SyncStatusKind.Off, null));
    }

    private void Check(bool ours = false)
    {
        List<(SyncSetting Setting, JsonNode? Value)> incoming;
        SyncStatus status;
        lock (_gate)
        {
            if (_disposed || !Enabled || Folder is null) return;
            incoming = new();
            // A file of an unexpected shape is one this app cannot read; the timer's thread must not end the app over it.
            try { status = Sync(Folder, ours, incoming); }
            catch (Exception e) when (e is InvalidOperationException or JsonException or FormatException)
            {
                incoming.Clear();
                status = new SyncStatus(SyncStatusKind.Invalid, null);
            }
        }
        SetStatus(status);
        // A folder that was missing at the start, such as a cloud drive mounted later, is watched once it is there.
        if (status.Kind == SyncStatusKind.Synced && _watcher is null) Watch();
        if (incoming.Count > 0) _dispatch(() => Apply(incoming));
    }

    /// <summary>
    /// Compares each setting here, in the file and as last agreed. A value the file changed is
    /// handed back in <paramref name="incoming"/>; a value changed here, or missing from the file, is
    /// written. With <paramref name="ours"/> this computer's values win.
    /// </summary>
    private SyncStatus Sync(string folder, bool ours, List<(SyncSetting, JsonNode?)> incoming)
    {
        if (!Directory.Exists(folder)) return new SyncStatus(SyncStatusKind.Waiting, null);
        var path = FilePath(folder);
        JsonObject file;
        try
        {
            var problem = Read(path, out file);
            // A file this app cannot read is only replaced when this computer's values were chosen.
            if (problem != SyncFileProblem.None)
            {
                if (!ours) return new SyncStatus(SyncStatusKind.Invalid, null);
                file = new JsonObject();
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new SyncStatus(SyncStatusKind.Waiting, null);
        }
        var shared = Child(file, "settings");
        var machines = Child(file, "machines");
        var mine = Child(Child(machines, Machine), "settings");
        var write = false;
        foreach (var setting in _settings)
        {
            var values = setting.Scope == SyncScope.Shared ? shared : mine;
            var local = setting.Read();
            var inFile = values.TryGetPropertyValue(setting.Key, out var there);
            var known = _agreed.TryGetPropertyValue(setting.Key, out var agreed);
            if (!ours && inFile && !(known && Same(there, agreed)))
            {
                incoming.Add((setting, there?.DeepClone()));
                continue;
            }
            if (!inFile || !Same(local, there))
            {
                values[setting.Key] = local?.DeepClone();
                write = true;
            }
            _agreed[setting.Key] = local?.DeepClone();
        }
        var now = DateTimeOffset.Now;
        try
        {
            if (write)
            {
                file["app"] = _appId;
                file["format"] = Format;
                file["version"] = _version;
                machines[Machine]!["seen"] = now;
                if (_staleCutoff is { } cutoff)
                    foreach (var (name, list) in machines.ToList())
                        if (name != Machine && (list?["seen"] is JsonValue v && v.TryGetValue(out DateTimeOffset seen) ? seen : DateTimeOffset.MinValue) < now - cutoff)
                            machines.Remove(name);
                WriteFile(path, file.ToJsonString(Indented));
            }
            SaveState();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new SyncStatus(SyncStatusKind.Waiting, null);
        }
        return new SyncStatus(SyncStatusKind.Synced, now);
    }

    /// <summary>Runs on the dispatch thread, so the settings change where they live.</summary>
    private void Apply(List<(SyncSetting Setting, JsonNode? Value)> incoming)
    {
        var refused = false;
        foreach (var (setting, value) in incoming)
        {
            if (!setting.Write(value)) refused = true;
            // A refused value counts as agreed too, so the next check writes this computer's value
            // over it instead of offering it again.
            lock (_gate) _agreed[setting.Key] = value?.DeepClone();
        }
        lock (_gate) SaveState();
        Applied?.Invoke();
        if (refused) CheckSoon();
    }

    private SyncFileProblem Read(string path, out JsonObject file)
    {
        file = new JsonObject();
        if (!File.Exists(path)) return SyncFileProblem.None;
        JsonNode? node;
        try { node = JsonNode.Parse(File.ReadAllText(path)); }
        catch (JsonException) { return SyncFileProblem.InvalidJson; }
        if (node is not JsonObject root) return SyncFileProblem.InvalidJson;
        try
        {
            if ((string?)root["app"] != _appId) return SyncFileProblem.OtherApp;
            if (((int?)root["format"] ?? 0) > Format) return SyncFileProblem.NewerFormat;
            if (root["settings"] is not (null or JsonObject) || root["machines"] is not (null or JsonObject))
                return SyncFileProblem.InvalidJson;
        }
        catch (Exception e) when (e is InvalidOperationException or FormatException) { return SyncFileProblem.InvalidJson; }
        file = root;
        return SyncFileProblem.None;
    }

    private static JsonObject Child(JsonObject parent, string name)
    {
        if (parent[name] is JsonObject child) return child;
        child = new JsonObject();
        parent[name] = child;
        return child;
    }

    private static bool Same(JsonNode? a, JsonNode? b) =>
        (a?.ToJsonString() ?? "null") == (b?.ToJsonString() ?? "null");

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>Through <see cref="AtomicFile"/>, so a reader never sees half a file.</summary>
    private static void WriteFile(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        AtomicFile.Write(path, Encoding.UTF8.GetBytes(text));
    }

    private void LoadState()
    {
        try
        {
            if (!File.Exists(_statePath) || JsonNode.Parse(File.ReadAllText(_statePath)) is not JsonObject state) return;
            Folder = (string?)state["folder"];
            Enabled = Folder is not null && ((bool?)state["enabled"] ?? false);
            _agreed = state["agreed"] as JsonObject ?? new JsonObject();
            state.Remove("agreed");
        }
        // A state file that cannot be read leaves sync off.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { }
    }

    private void SaveState()
    {
        var state = new JsonObject
        {
            ["enabled"] = Enabled,
            ["folder"] = Folder,
            ["agreed"] = _agreed.DeepClone(),
        };
        var text = state.ToJsonString(Indented);
        // Most checks agree on everything, so the file is only written when the state changed.
        if (text == _savedState) return;
        try { WriteFile(_statePath, text); _savedState = text; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private void SetStatus(SyncStatus status)
    {
        if (status == Status) return;
        Status = status;
        StatusChanged?.Invoke();
    }

    private void Watch()
    {
        Unwatch();
        if (Folder is not { } folder || !Directory.Exists(folder)) return;
        try
        {
            var watcher = new FileSystemWatcher(folder, Path.GetFileName(FilePath(folder)));
            watcher.Created += (_, _) => CheckSoon();
            watcher.Changed += (_, _) => CheckSoon();
            watcher.Renamed += (_, _) => CheckSoon();
            watcher.EnableRaisingEvents = true;
            _watcher = watcher;
        }
        // The timer still reads the folder.
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException or PlatformNotSupportedException) { }
    }

    private void Unwatch()
    {
        _watcher?.Dispose();
        _watcher = null;
    }

    public void Dispose()
    {
        lock (_gate) _disposed = true;
        if (_source is not null) _source.PropertyChanged -= OnPropertyChanged;
        Unwatch();
        _timer.Dispose();
    }
}
