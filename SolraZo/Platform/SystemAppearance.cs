/*
 * Determines whether the desktop prefers dark and, on KDE, which colour panel text uses, and
 * raises Changed when either value changes. StartAsync computes an answer at once from local
 * sources, then asks the XDG desktop portal over the session D-Bus and subscribes to its
 * SettingChanged signal. Platform colour events and writes to the KDE config files also trigger
 * recomputation. Update resolves darkness in order: portal, then kdeglobals, then the platform
 * theme. Signal, file and timer paths post their work to the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using SolraZo.Core;
using Tmds.DBus.Protocol;

namespace SolraZo.Platform;

// The desktop's light/dark preference and, on KDE/Plasma, the panel text colour.
// The XDG portal is asked first; KDE's kdeglobals and the platform theme are fallbacks
// where the portal is absent or has nothing to say.
public static class SystemAppearance
{
    const string PortalService = "org.freedesktop.portal.Desktop";
    const string PortalPath = "/org/freedesktop/portal/desktop";
    const string SettingsInterface = "org.freedesktop.portal.Settings";
    const string AppearanceNamespace = "org.freedesktop.appearance";

    public static bool IsDark { get; private set; }
    public static bool IsKde { get; } = DesktopAppearance.IsKde(Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP"));

    /// <summary>
    /// Starting colour used before the first Update that finds a different value.
    /// </summary>
    public static Color PanelForeground { get; private set; } = Color.FromRgb(35, 38, 41);

    /// <summary>
    /// Null means the portal has given no usable answer, which lets Update fall through to
    /// kdeglobals and then the platform theme.
    /// </summary>
    static bool? s_portalDark;

    static bool s_started;
    static FileSystemWatcher? s_watcher;
    static IDisposable? s_signal;
    static DispatcherTimer? s_settle;

    public static event Action? Changed;

    public static async Task StartAsync()
    {
        if (s_started) return;
        s_started = true;
        // This first Update runs before any await, so IsDark is usable without waiting on D-Bus.
        // The second Update, after the portal read, applies the portal's answer if one came back.
        Update();

        if (Application.Current?.PlatformSettings is { } platform)
            platform.ColorValuesChanged += (_, _) => Dispatcher.UIThread.Post(Update);
        WatchKdeFiles();

        try { s_portalDark = DesktopAppearance.FromColorScheme(await ReadColorSchemeAsync()); }
        catch { } // no portal frontend: the KDE/platform answer stands
        Update();

        try
        {
            s_signal = await Bus.Session.WatchSignalAsync<(string Namespace, string Key, VariantValue Value)>(
                PortalService,
                PortalPath,
                SettingsInterface,
                "SettingChanged",
                static (Message message, object? _) =>
                {
                    // The signal body is namespace, key, variant; the reader is sequential, so the
                    // three values must be read in this order.
                    var reader = message.GetBodyReader();
                    var ns = reader.ReadString();
                    var key = reader.ReadString();
                    return (ns, key, reader.ReadVariantValue());
                },
                static (Exception? error, (string Namespace, string Key, VariantValue Value) setting) =>
                {
                    // Errors and changes to any other setting are ignored.
                    if (error is not null || setting.Namespace != AppearanceNamespace || setting.Key != "color-scheme") return;
                    // A value we can't interpret still re-resolves the fallback chain.
                    bool? dark = null;
                    // If the value is not an integer, dark stays null, which clears any earlier
                    // portal answer so the KDE and platform answers apply again.
                    try { dark = DesktopAppearance.FromColorScheme(Bus.AsInt64(setting.Value)); }
                    catch (InvalidCastException) { }
                    // Both the field write and the recompute are posted to the UI dispatcher,
                    // where the file and timer paths also run Update.
                    Dispatcher.UIThread.Post(() =>
                    {
                        s_portalDark = dark;
                        Update();
                    });
                }, null, false, ObserverFlags.None);
        }
        catch { } // watching is best-effort; the current answer still applies
    }

    static async Task<long> ReadColorSchemeAsync()
    {
        // Portals without ReadOne answer with an error reply; fall back to Read.
        try
        {
            // Both calls ask for the same namespace and key and convert the returned variant with
            // Bus.AsInt64. Only an error reply from ReadOne switches to Read; any other failure
            // propagates to StartAsync.
            return Bus.AsInt64(await Bus.CallAsync<VariantValue>(
                PortalService,
                PortalPath,
                SettingsInterface,
                "ReadOne",
                "ss",
                static (ref MessageWriter w) =>
                {
                    w.WriteString(AppearanceNamespace);
                    w.WriteString("color-scheme");
                },
                static (Message m, object? _) => m.GetBodyReader().ReadVariantValue()));
        }
        catch (DBusErrorReplyException)
        {
            return Bus.AsInt64(await Bus.CallAsync<VariantValue>(
                PortalService,
                PortalPath,
                SettingsInterface,
                "Read",
                "ss",
                static (ref MessageWriter w) =>
                {
                    w.WriteString(AppearanceNamespace);
                    w.WriteString("color-scheme");
                },
                static (Message m, object? _) => m.GetBodyReader().ReadVariantValue()));
        }
    }

    // kdeglobals/plasmarc are saved as a whole file: watching the containing directory is
    // the only signal there is.
    static void WatchKdeFiles()
    {
        if (!IsKde) return;
        try
        {
            var directory = ConfigHome();
            // With no config directory there is nothing to watch, and s_watcher stays null.
            if (!Directory.Exists(directory)) return;
            s_watcher = new FileSystemWatcher(directory)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
            };
            s_watcher.Changed += static (_, e) => OnFileEvent(e);
            s_watcher.Created += static (_, e) => OnFileEvent(e);
            s_watcher.Renamed += static (_, e) => OnFileEvent(e);
            s_watcher.EnableRaisingEvents = true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or PlatformNotSupportedException)
        {
            s_watcher = null; // no watcher: the answer computed now simply stands
        }
    }

    static void OnFileEvent(FileSystemEventArgs e)
    {
        if (e.Name is "kdeglobals" or "plasmarc")
            Dispatcher.UIThread.Post(Settle);
    }

    // Colour schemes are applied as a burst of file writes; recompute once it settles.
    static void Settle()
    {
        if (s_settle is null)
        {
            // The timer is created lazily once and reused for every later burst.
            s_settle = new DispatcherTimer(TimeSpan.FromMilliseconds(400), DispatcherPriority.Background, (_, _) =>
            {
                // The timer is stopped on its tick so it fires once per burst instead of
                // repeating.
                s_settle!.Stop();
                Update();
            });
        }
        // Stopping and starting restarts the 400 ms countdown. For example, writes 100 ms apart
        // produce a single Update 400 ms after the last write.
        s_settle.Stop();
        s_settle.Start();
    }

    static void Update()
    {
        var kde = IsKde ? KdeConfig.Load(ConfigFiles("kdeglobals")) : null;
        // For example, with no portal answer and no usable answer from kdeglobals, a platform
        // reporting Dark makes dark true. With no current application, the comparison yields
        // false.
        var dark = s_portalDark
                   ?? (kde is null ? null : DesktopAppearance.IsDarkFromKdeGlobals(kde))
                   ?? Application.Current?.PlatformSettings?.GetColorValues().ThemeVariant == PlatformThemeVariant.Dark;
        var foreground = IsKde
            ? DesktopAppearance.PanelForeground(PlasmaStyleColors(), kde, dark)
            : dark ? DesktopAppearance.BreezeDarkText : DesktopAppearance.BreezeLightText;
        var color = Color.FromRgb(foreground.Item1, foreground.Item2, foreground.Item3);
        // Changed fires only when something actually differs, so repeated file or signal events do
        // not make listeners refresh.
        if (dark == IsDark && color == PanelForeground) return;
        IsDark = dark;
        PanelForeground = color;
        Changed?.Invoke();
    }

    // The colors file of the active Plasma style, looked up under
    // <data dir>/plasma/desktoptheme/<theme>/colors.
    static KdeConfig? PlasmaStyleColors()
    {
        var theme = DesktopAppearance.PlasmaStyle(KdeConfig.Load(ConfigFiles("plasmarc")));
        // A theme name containing a slash or ".." is rejected, so the combined path cannot leave
        // the desktoptheme folder.
        if (theme.Contains('/') || theme.Contains("..", StringComparison.Ordinal)) return null;
        foreach (var dataDir in DataDirs())
        {
            var colors = Path.Combine(dataDir, "plasma", "desktoptheme", theme, "colors");
            if (File.Exists(colors)) return KdeConfig.Load([colors]);
            // First data dir with the theme's folder wins, so a lower XDG_DATA_DIRS entry
            // cannot mask a style installed under HOME.
            if (Directory.Exists(Path.GetDirectoryName(colors))) return null;
        }
        return null;
    }

    static string ConfigHome()
    {
        var value = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        return string.IsNullOrEmpty(value)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config")
            : value;
    }

    // Lowest precedence first: XDG_CONFIG_DIRS (default /etc/xdg) reversed, then XDG_CONFIG_HOME.
    static IEnumerable<string> ConfigFiles(string name)
    {
        var dirs = Environment.GetEnvironmentVariable("XDG_CONFIG_DIRS");
        // For example, XDG_CONFIG_DIRS of "/a:/b" yields /b/kdeglobals, /a/kdeglobals, then the
        // file under the config home.
        foreach (var dir in (string.IsNullOrEmpty(dirs) ? "/etc/xdg" : dirs)
                     .Split(':', StringSplitOptions.RemoveEmptyEntries)
                     .Reverse())
            yield return Path.Combine(dir, name);
        yield return Path.Combine(ConfigHome(), name);
    }

    static IEnumerable<string> DataDirs()
    {
        var home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // The user's data folder comes first, so a Plasma style installed there is found before
        // any system copy.
        yield return string.IsNullOrEmpty(home)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share")
            : home;
        var dirs = Environment.GetEnvironmentVariable("XDG_DATA_DIRS");
        // When XDG_DATA_DIRS is unset, /usr/local/share and then /usr/share are searched, and
        // empty entries are skipped.
        foreach (var dir in (string.IsNullOrEmpty(dirs) ? "/usr/local/share:/usr/share" : dirs)
                     .Split(':', StringSplitOptions.RemoveEmptyEntries))
            yield return dir;
    }
}
