/*
 * Connects a SettingsSyncEngine to the shared Preferences through a fixed table of settings, each
 * pairing a sync key and a preference name with a getter and a checked setter. Start builds the
 * engine once, attaches it to the preferences, subscribes App.ApplyAppearance to its Applied event
 * and then starts it. Stop disposes it. Actions the engine dispatches are posted to the Avalonia
 * UI thread.
 */
using System.Text.Json.Nodes;
using BelsaRel.SettingsSync;
using SolraZo.Foundation;
using Avalonia.Threading;

namespace SolraZo.Foundation;

/// <summary>
/// Wires the settings-sync engine onto the app's preferences.
/// </summary>
internal static class AppSettingsSync
{
    /// <summary>
    /// Handed to the engine as its appId.
    /// </summary>
    public const string AppId = "remote";

    public static SettingsSyncEngine? Engine { get; private set; }

    /// <summary>Creates, attaches and starts the engine. Does nothing if it already exists.</summary>
    public static void Start()
    {
        // Makes repeated calls harmless: once Engine is set, no second engine is built or
        // attached.
        if (Engine is not null) return;
        Engine = new SettingsSyncEngine(
            appId: AppId,
            version: AppInfo.Version.Split(' ')[0],
            folder: AppInfo.SettingsFolder,
            settings: Settings(Preferences.Shared),
            dispatch: a => Dispatcher.UIThread.Post(a),
            staleCutoff: null);
        // Attaching and subscribing come before Start, so the Applied handler is already in place
        // by the time the engine is running.
        Engine.Attach(Preferences.Shared);
        Engine.Applied += App.ApplyAppearance;
        Engine.Start();
    }

    /// <summary>
    /// Null-conditional, so calling Stop before Start does nothing.
    /// </summary>
    public static void Stop() => Engine?.Dispose();

    /// <summary>
    /// Builds a new list on each call; every getter and setter closes over p, so reads and writes
    /// go straight to that Preferences instance.
    /// </summary>
    public static IReadOnlyList<SyncSetting> Settings(Preferences p) =>
    [
        SyncSetting.String("appearance", "Appearance",
            () => p.Appearance, v =>
            {
                // Only the exact lowercase strings pass; "Dark" or null throws and the preference
                // keeps its value.
                if (v is not ("system" or "light" or "dark")) throw new ArgumentException(null, nameof(v));
                p.Appearance = v;
            }),
        SyncSetting.String("connections.new.user", "DefaultUser",
            () => p.DefaultUser, v =>
            {
                // Null or longer than 200 characters is rejected; exactly 200 characters is
                // accepted, and so is an empty string.
                if (v is null || v.Length > 200)
                    throw new ArgumentException(null, nameof(v));
                p.DefaultUser = v;
            }),
        SyncSetting.Bool("connections.new.full_screen", "NewFullScreen",
            () => p.NewFullScreen, v => p.NewFullScreen = v),
        SyncSetting.Bool("connections.new.fit_resolution", "NewDynamicResolution",
            () => p.NewDynamicResolution, v => p.NewDynamicResolution = v),
        SyncSetting.Bool("connections.new.all_monitors", "NewAllMonitors",
            () => p.NewAllMonitors, v => p.NewAllMonitors = v),
        SyncSetting.Bool("connections.new.clipboard", "NewClipboard",
            () => p.NewClipboard, v => p.NewClipboard = v),
        SyncSetting.Bool("connections.new.shared_folder", "NewDrives",
            () => p.NewDrives, v => p.NewDrives = v),
        SyncSetting.Bool("sessions.unicode_input", "UnicodeInput",
            () => p.UnicodeInput, v => p.UnicodeInput = v),
        SyncSetting.Bool("sessions.sound", "Sound",
            () => p.Sound, v => p.Sound = v),
        // Accepts only a JSON number within the inclusive 9...24 range.
        SyncSetting.Json("terminal.text_size", "TerminalTextSize",
            () => JsonValue.Create(p.TerminalTextSize),
            node =>
            {
                // Each check must pass in order: a JsonValue, of number kind, readable as a
                // double, within 9 to 24 inclusive. The string "12" fails the kind check, 8.5
                // fails the range, 24 passes.
                if (node is not JsonValue v
                    || v.GetValueKind() != System.Text.Json.JsonValueKind.Number
                    || !v.TryGetValue(out double size)
                    || size is < 9 or > 24) return false;
                // Assigned only after every check passed, which the true result reports.
                p.TerminalTextSize = size;
                return true;
            }),
        SyncSetting.Bool("updates.check_automatically", "CheckForUpdates",
            () => p.CheckForUpdates, v => p.CheckForUpdates = v),
        SyncSetting.Bool("sessions.full_resolution", "FullResolution",
            () => p.FullResolution, v => p.FullResolution = v, SyncScope.System),
        SyncSetting.String("general.language", "Language",
            () => p.Language, v => p.Language = v, "system", SyncScope.System),
    ];
}
