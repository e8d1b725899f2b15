using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using SolraZo.Core;
using SolraZo.Core.Connections;
using SolraZo.Core.Secrets;
using SolraZo.Foundation;
using SolraZo.Platform;
using SolraZo.Sessions;
using SolraZo.Shell;
using SolraZo.Views;
using SolraZo.Resources;

namespace SolraZo;

public class App : Avalonia.Application
{
    public static readonly Color Accent = Color.FromRgb(0x0D, 0x8F, 0x9E);
    public static BelsaRel.SettingsKit.SettingsAccent SettingsAccent { get; } = new(Accent);

    internal static string StartCommand { get; set; } = "show";

    internal static string? UiTestingRoot { get; set; }
    internal static bool UiTesting => UiTestingRoot is not null;
    internal static bool HasBus { get; set; }
    private static bool s_sample = true;

    // Every shared service - the one composition both the running app and the window harness rest on.
    private static void CreateServices()
    {
        if (UiTesting) SampleLocation.Ensure(UiTestingRoot!, s_sample);

        if (!UiTesting && HasBus)
        {
            Secrets = new LazySecretStore(Task.Run<ISecretStore>(async () => await SecretService.ConnectAsync()), action =>
                Dispatcher.UIThread.Post(action));
        }
        else Secrets = new MemorySecretStore(UiTesting);

        // CreateServices can run more than once, once for each StartForTests call, so the previous
        // store is disposed before it is replaced.
        Store?.Dispose();
        Store = new ConnectionStore(Preferences.Shared.Locations);
        Store.LocationsChanged += () =>
            Preferences.Shared.Locations = [.. Store!.Locations];
        if (!IsUnderTest) Store.Watch(action => Dispatcher.UIThread.Post(action));

        // Window is read through a delegate because CreateServices runs before Start assigns it.
        Host = new SessionHost(Secrets, () => Window);
        Sessions = new SessionManager(SessionFactory.Create, Host);
        // One open window per location on the server: refusing to raise a second is what keeps a
        // connection from being opened twice.
        Store.HasOpenSession = path => Sessions.Find(path) is not null;
    }

    private static bool IsUnderTest { get; set; }

    // Everything CreateServices needs, so the harness can build a working window without arranging one.
    public static void StartForTests(string root, bool sampleLocation = true)
    {
        IsUnderTest = true;
        IsQuitting = false;
        UiTestingRoot = root;
        Preferences.UseFolder(Path.Combine(root, "settings"));
        // The harness never runs Start, so the string lookup is set here as well.
        Core.L.Lookup = key => Strings.ResourceManager.GetString(key, Strings.Culture);
        s_sample = sampleLocation;
        CreateServices();
        Current?.ApplyAccent();
    }

    public static App? Current => Application.Current as App;
    public static MainWindow? Window { get; private set; }

    // Set while the app is winding down, whatever the reason.
    public static bool IsQuitting { get; private set; }
    public static ConnectionStore? Store { get; private set; }
    public static ISecretStore Secrets { get; private set; } = new MemorySecretStore(true);
    public static SessionManager? Sessions { get; private set; }
    public static SessionHost? Host { get; private set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        MenuPlacement.Install(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // The lifetime must not shut down on its own when the last window goes.
            lifetime.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            lifetime.Exit += (_, _) => OnExit();
            Start();
        }
        base.OnFrameworkInitializationCompleted();
    }

    private void Start()
    {
        AppLanguage.Apply();
        L.Lookup = key => Strings.ResourceManager.GetString(key, Strings.Culture);
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Log(e.Exception);
            MessageDialog.Show(e.Exception.Message, Strings.App_UnexpectedErrorTitle,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marked handled, so the app stays up after the dialog instead of ending.
            e.Handled = true;
        };

        ApplyAccent();
        ApplyAppearance();
        SystemAppearance.StartAsync();
        AppIcons.Start();

        CreateServices();
        // Background sync, install counting and update checks stay off while UI testing.
        if (!UiTesting) AppSettingsSync.Start();
        if (!UiTesting) AppInstallCount.Start();
        if (!UiTesting) Updater.Start(new UpdaterOptions(
            "remote-linux", "solrazo",
            () => Preferences.Shared.CheckForUpdates,
            () => false,
            Restart));
        Window = new MainWindow();
        Window.Show();

        // "show" only needs the window that was just shown. Any other command is handled on top of
        // it.
        if (StartCommand != "show")
            HandleCommand(StartCommand);
    }

    public void HandleCommand(string command)
    {
        // "settings" is eight characters, so index 9 skips it plus one separator:
        // "settings:network" tries "network", case ignored. TryParse also accepts a bare number
        // such as "7", which IsDefined then turns away.
        if (command.StartsWith("settings", StringComparison.Ordinal))
        {
            // A section name rides along after the command, so it opens straight to that section
            // instead of the first. Anything that is not a section still opens the list as it always has.
            SettingsSection? section = (command.Length > 9 &&
                Enum.TryParse<SettingsSection>(command[9..], true, out var parsed) &&
                Enum.IsDefined(parsed)) ? parsed : null;
            Window?.Settings.Open(section);
        }
        else if (command == "quit") Window?.Close();
        else if (command == "review") ReviewWindow.ShowSingle();
        else if (Window is { } window) Views.Ui.Present(window);
    }

    // Preferences.Appearance picks the theme variant; a value nothing names falls to Default.
    public static void ApplyAppearance() => Application.Current?.RequestedThemeVariant = Preferences.Shared.Appearance switch
    {
        "light" => ThemeVariant.Light,
        "dark" => ThemeVariant.Dark,
        _ => ThemeVariant.Default,
    };

    // The app's accent, mixed toward black and white for the darker and lighter steps. The widgets'
    // brushes reference these keys, which is what lets the choice repaint every window at once.
    private void ApplyAccent()
    {
        var resources = Resources;
        // Straight-line blend from a to b by t, rounded per channel; with t between 0 and 1 the
        // result stays in 0..255. For the accent's red of 13: toward black at 0.12 gives 11.44, so
        // 11; toward white at 0.16 gives 13 + 242 × 0.16 = 51.72, so 52.
        static Color Mix(Color a, Color b, double t) => Color.FromRgb(
            (byte)Math.Round(a.R + (b.R - a.R) * t),
            (byte)Math.Round(a.G + (b.G - a.G) * t),
            (byte)Math.Round(a.B + (b.B - a.B) * t));
        resources["SystemAccentColor"] = Accent;
        resources["SystemAccentColorDark1"] = Mix(Accent, Colors.Black, 0.12);
        resources["SystemAccentColorDark2"] = Mix(Accent, Colors.Black, 0.26);
        resources["SystemAccentColorDark3"] = Mix(Accent, Colors.Black, 0.40);
        resources["SystemAccentColorLight1"] = Mix(Accent, Colors.White, 0.16);
        resources["SystemAccentColorLight2"] = Mix(Accent, Colors.White, 0.34);
        resources["SystemAccentColorLight3"] = Mix(Accent, Colors.White, 0.52);
    }

    private void OnExit()
    {
        AppSettingsSync.Stop();
        AppInstallCount.Stop();
        try { Sessions?.CloseAll(); }
        catch (Exception error) { Log(error); }
        Store?.Dispose();
        if (_restart)
        {
            // Cleared first so a repeated exit cannot start a second instance.
            _restart = false;
            // Release the bus connection first, so the next instance can take the same name on it.
            try { Bus.Session.Dispose(); }
            catch { /* already down - nothing to release */ }
            // Disposing the Process object only drops this side's handle. The new instance keeps
            // running.
            try { Process.Start(new ProcessStartInfo(AppInfo.ExecutablePath) { UseShellExecute = false })?.Dispose(); }
            catch { }
        }
    }

    public static void Quit()
    {
        // A second call returns at once, so shutdown starts only once.
        if (IsQuitting) return;
        IsQuitting = true;
        if (Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // Closing a window takes it out of lifetime.Windows, so the loop walks a copy.
            foreach (var window in lifetime.Windows.ToList()) window.Close();
            lifetime.Shutdown();
        }
    }

    public static void Restart()
    {
        // The flag must be set before Quit, because OnExit reads it.
        if (Current is { } app) app._restart = true;
        Quit();
    }

    private bool _restart;

    public static void Log(Exception error)
    {
        try
        {
            // Logging must never throw, because the unhandled-exception handler calls it.
            Directory.CreateDirectory(AppInfo.LocalDataFolder);
            File.AppendAllText(Path.Combine(AppInfo.LocalDataFolder, "errors.txt"),
                $"{DateTime.Now:u}  {error}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { }
    }
}
