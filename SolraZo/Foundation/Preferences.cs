/*
 * Holds the user's settings in one shared instance that is loaded lazily from settings.json and
 * written back in full after every change. Most setters go through Set, which ignores an equal
 * value, raises PropertyChanged with the property name and calls Save. Locations always announces
 * and saves, while ExpandedFolders only saves. UseFolder has to run before the first read of
 * Shared, because Shared caches whatever Load returns. During deserialization FilePath is still
 * null, so the setters the serializer calls do not write the file back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolraZo.Core.Connections;

namespace SolraZo.Foundation;

/// The user's own settings, stored as settings.json in AppInfo.SettingsFolder. Instances
/// announce their changes (PropertyChanged) and persist immediately, so the Preferences
/// screen needs no Save button. Collections are swapped whole so that announces the change too.
public sealed class Preferences : INotifyPropertyChanged
{
    /// <summary>
    /// Caches the result of Load; UseFolder clears it so that the next read of Shared loads from
    /// the new folder.
    /// </summary>
    private static Preferences? s_shared;
    /// <summary>
    /// When this is null, Load falls back to AppInfo.SettingsFolder.
    /// </summary>
    private static string? s_folder;
    private string _language = null!;
    private string _appearance = "system";
    private List<Location> _locations = new();
    private bool _countInstallation = true;
    /// <summary>
    /// Stays null until it is set, and the serializer options omit null values, so the key is
    /// absent from the file until then.
    /// </summary>
    private string? _installCountDay;
    private bool _checkForUpdates = true;
    private string _defaultUser = "";
    private string _defaultFolder = "";
    private bool _newFullScreen;
    private bool _newDynamicResolution = true;
    private bool _newAllMonitors;
    private bool _newClipboard = true;
    private bool _newDrives;
    private bool _superKeyToServer;
    private bool _unicodeInput = true;
    private bool _fullResolution = true;
    private bool _sound = true;
    private double _terminalTextSize = 13;
    private List<string> _expandedFolders = new();
    private string? _sharedFolder;
    /// <summary>
    /// These initialisers are the values used whenever settings.json is missing or unreadable, or
    /// lacks the key, because deserialization only sets properties that appear in the file.
    /// </summary>
    private double _windowWidth = 1180;
    private double _windowHeight = 760;
    private double _treeWidth = 280;

    public static Preferences Shared => s_shared ??= Load();

    /// Points the preferences at another folder; call before anything reads them.
    public static void UseFolder(string folder)
    {
        s_folder = folder;
        s_shared = null;
        // AppInfo is updated too, so its SettingsFolder and these preferences point at the same
        // place.
        AppInfo.UseSettingsFolder(folder);
    }

    /// <summary>
    /// Not serialized; Load sets it after deserialization, and Save does nothing while it is still
    /// null.
    /// </summary>
    [JsonIgnore]
    public string FilePath { get; private set; } = null!;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// The user interface language.
    public string Language { get => _language; set => Set(ref _language, value); }

    /// "system" / "light" / "dark"; anything else is stored as "system".
    public string Appearance
    { get => _appearance; set => Set(ref _appearance, value is "light" or "dark" ? value : "system"); }

    public List<Location> Locations
    {
        get => _locations;
        // Unlike Set, this setter has no equality check, so reassigning even the same instance
        // announces the change and saves. A null value becomes an empty list, and Changed picks up
        // the name Locations through CallerMemberName.
        set { _locations = value ?? new List<Location>(); Changed(); Save(); }
    }

    public bool CountInstallation { get => _countInstallation; set => Set(ref _countInstallation, value); }
    public bool CheckForUpdates { get => _checkForUpdates; set => Set(ref _checkForUpdates, value); }
    public string? InstallCountDay { get => _installCountDay; set => Set(ref _installCountDay, value); }

    /// The defaults for new connections. A user name longer than 200 characters is ignored.
    public string DefaultUser { get => _defaultUser; set => Set(ref _defaultUser, (value ?? "").Length <= 200 ? value ?? "" : _defaultUser); }
    /// <summary>
    /// Null is stored as an empty string.
    /// </summary>
    public string DefaultFolder { get => _defaultFolder; set => Set(ref _defaultFolder, value ?? ""); }
    public bool NewFullScreen { get => _newFullScreen; set => Set(ref _newFullScreen, value); }
    public bool NewDynamicResolution { get => _newDynamicResolution; set => Set(ref _newDynamicResolution, value); }
    public bool NewAllMonitors { get => _newAllMonitors; set => Set(ref _newAllMonitors, value); }
    public bool NewClipboard { get => _newClipboard; set => Set(ref _newClipboard, value); }
    public bool NewDrives { get => _newDrives; set => Set(ref _newDrives, value); }

    /// <summary>
    /// Built fresh from the current values on each read and left out of the file, since each of its
    /// parts is stored separately.
    /// </summary>
    [JsonIgnore]
    public NewConnectionDefaults NewConnection => new(
        DefaultUser, NewFullScreen, NewDynamicResolution, NewAllMonitors, NewClipboard, NewDrives);

    public bool UnicodeInput { get => _unicodeInput; set => Set(ref _unicodeInput, value); }
    public bool SuperKeyToServer { get => _superKeyToServer; set => Set(ref _superKeyToServer, value); }
    public bool FullResolution { get => _fullResolution; set => Set(ref _fullResolution, value); }
    public bool Sound { get => _sound; set => Set(ref _sound, value); }

    /// A folder every new session shares. Null or blank: no default.
    public string? SharedFolder { get => _sharedFolder; set => Set(ref _sharedFolder, string.IsNullOrWhiteSpace(value) ? null : value); }
    /// The terminal's text size, rounded and kept between 9 and 24.
    public double TerminalTextSize { get => _terminalTextSize; set => Set(ref _terminalTextSize, Math.Clamp(Math.Round(value), 9, 24)); }

    /// The expanded folders of the tree. Saved without announcing a change.
    public List<string> ExpandedFolders
    {
        get => _expandedFolders;
        // A null list becomes empty.
        set { _expandedFolders = value ?? new List<string>(); Save(); }
    }

    /// The remembered window and tree sizes.
    public double WindowWidth { get => _windowWidth; set => Set(ref _windowWidth, value); }
    public double WindowHeight { get => _windowHeight; set => Set(ref _windowHeight, value); }
    public double TreeWidth { get => _treeWidth; set => Set(ref _treeWidth, value); }

    /// <summary>
    /// Raises PropertyChanged without saving; the Locations setter pairs it with an explicit Save.
    /// </summary>
    private void Changed([CallerMemberName] string name = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        // EqualityComparer<T>.Default compares strings by value and lists by reference, so a
        // setter given an equal string returns without announcing or saving.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        Save();
    }

    /// <summary>
    /// Names are written in camelCase, enums as camelCase strings, and null values are omitted, so
    /// a cleared SharedFolder disappears from the file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private static Preferences Load()
    {
        // s_folder takes priority, which is what lets UseFolder redirect loading.
        var path = Path.Combine(s_folder ?? AppInfo.SettingsFolder, "settings.json");
        Preferences preferences;
        try
        {
            // A file holding the JSON literal null deserializes to null and also yields defaults.
            preferences = File.Exists(path)
                ? JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path), Json) ?? new Preferences()
                : new Preferences();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only IO, JSON and access errors give default settings, and the next Save replaces
            // the unreadable file with them; any other exception propagates out of Shared.
            preferences = new Preferences();
        }
        // Assigned only after every setter the serializer called has returned, so those calls
        // found FilePath null and skipped saving.
        preferences.FilePath = path;
        return preferences;
    }

    public void Save()
    {
        // Also covers instances the serializer creates before Load assigns the path.
        if (FilePath == null)
            return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Writing to a sibling .tmp file and then moving it over the target replaces
            // settings.json in one step, so a failed write leaves the previous file intact.
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
            File.Move(temp, FilePath, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Next change tries again
        }
    }
}
