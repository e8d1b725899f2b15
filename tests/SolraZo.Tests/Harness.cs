using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using SolraZo.Views;

namespace SolraZo.Tests;

/// <summary>
/// The real app (App.axaml, its theme and resources) under Avalonia.Headless, for tests that need
/// windows. One session serves the whole test assembly and has its own UI thread.
///
/// A test runs its body on that thread with <see cref="Run(Action)"/> (or the async overloads) and,
/// inside it, opens the main window with <see cref="Window"/>, which goes through
/// <c>App.StartForTests</c>, the app's own harness: fresh services on a private root, no bus, no
/// keyring. Bodies run one at a time, because the app keeps its services in statics.
/// </summary>
/// <example><code>
/// await Harness.Run(() =>
/// {
///     var window = Harness.Window();
///     Harness.Settle();
///     Assert.True(window.IsVisible);
/// });
/// </code></example>
public static class Harness
{
    private static readonly Lazy<HeadlessUnitTestSession> s_session =
        new(() => HeadlessUnitTestSession.StartNew(typeof(Harness), AvaloniaTestIsolationLevel.PerAssembly));
    private static readonly SemaphoreSlim s_one = new(1, 1);
    private static readonly System.Collections.Generic.List<Avalonia.Controls.Window> s_opened = [];

    static Harness() => Avalonia.Controls.Window.WindowOpenedEvent.AddClassHandler<Avalonia.Controls.Window>((window, _) => s_opened.Add(window));

    /// <summary>Every window opened so far, dialogs without an owner among them (the harness leaves App.Window unset).</summary>
    public static System.Collections.Generic.IReadOnlyList<Avalonia.Controls.Window> Opened => s_opened;

    /// <summary>Read by the headless session: the app's own App class on the headless platform.</summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Runs the body on the UI thread, after every earlier body has finished.</summary>
    public static Task Run(Action body) => Run(() => { body(); return Task.FromResult(0); });

    public static Task Run(Func<Task> body) => Run(async () => { await body(); return 0; });

    public static async Task<T> Run<T>(Func<Task<T>> body)
    {
        await s_one.WaitAsync();
        try { return await s_session.Value.Dispatch(body, CancellationToken.None); }
        finally { s_one.Release(); }
    }

    /// <summary>A new empty folder for one test's settings and connections.</summary>
    public static string NewRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), "solrazo-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        return root;
    }

    /// <summary>
    /// On the UI thread: the app's services on <paramref name="root"/> (a new one when null), with
    /// the sample location unless told otherwise, and a main window, shown.
    /// </summary>
    public static MainWindow Window(string? root = null, bool sampleLocation = true)
    {
        // An earlier test's sessions would otherwise go on, and take the focus when they connect,
        // and a dialog it left open would answer for this test's.
        App.Sessions?.CloseAll();
        foreach (var dialog in s_opened.Where(w => w.IsVisible && w is not MainWindow).ToList()) dialog.Close();
        // Closing hands activation back to the dialogs' windows; that settles before this window comes.
        Settle();
        App.StartForTests(root ?? NewRoot(), sampleLocation);
        var window = new MainWindow();
        window.Show();
        window.Activate();
        Settle();
        return window;
    }

    /// <summary>On the UI thread: runs its work until the condition holds, or fails after <paramref name="seconds"/>.</summary>
    public static Task Until(Func<bool> condition, string what = "", int seconds = 30) => Until(condition, () => what, seconds);

    public static async Task Until(Func<bool> condition, Func<string> what, int seconds = 30)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(seconds)) Assert.Fail("Timed out: " + what());
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }

    /// <summary>On the UI thread: runs what has been posted, layout and focus among it.</summary>
    public static void Settle() => Dispatcher.UIThread.RunJobs();
}
