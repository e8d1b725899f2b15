/*
 * Checks the main window as the harness builds it. The cases are an empty start asking for a
 * location, the rows of the sample location, one session pane per open session with the title
 * following it, Ctrl+Alt+Enter full screen, the quit question while sessions are open, and logging
 * of unexpected errors. The window tests run inside Harness.Run and call Harness.Settle after each
 * change, so the visual tree reflects that change before it is checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using SolraZo.Foundation;
using SolraZo.Views;

namespace SolraZo.Tests.Main;

/// <summary>The main window as App.StartForTests and the window's constructor put it together.</summary>
public class MainWindowTests
{
    /// <summary>
    /// An item without an automation name gives an empty string, so the array keeps one entry per
    /// tree item.
    /// </summary>
    private static string[] Rows(Window window) => window.GetVisualDescendants().OfType<TreeViewItem>()
        .Select(item => AutomationProperties.GetName(item) ?? "").ToArray();

    [Fact]
    public Task APlainStartShowsTheWindowAskingForALocation() => Harness.Run(() =>
    {
        // With sampleLocation false the store has no location, so the tree has no rows and the
        // window asks for one.
        var window = Harness.Window(sampleLocation: false);
        Harness.Settle();
        Assert.True(window.IsVisible);
        Assert.Equal("BelsaRel Connect", window.Title);
        Assert.Empty(Rows(window));
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == global::SolraZo.Resources.Strings.Main_ChooseLocation);
    });

    [Fact]
    public Task UiTestingShowsTheSampleLocation() => Harness.Run(() =>
    {
        var window = Harness.Window();
        Harness.Settle();
        var rows = Rows(window);
        // The location and the folders expanded at the start, with their rows.
        Assert.Equal("Connections", rows[0]);
        Assert.Contains("Office", rows);
        Assert.Contains("Network", rows);
        Assert.Contains("dc01", rows);
    });

    /// <summary>OnSessionsChanged gives each open session a pane, brought to the front, and takes it away on close.</summary>
    [Fact]
    public Task OpenSessionsGetAPaneInFront() => Harness.Run(() =>
    {
        var window = Harness.Window();
        var connection = App.Store!.Connections.First(c => c.Name == "old switch");
        int Panes() => window.GetVisualDescendants().OfType<SessionPane>().Count();
        var session = App.Sessions!.Open(connection);
        Harness.Settle();
        Assert.Equal(1, Panes());
        // The title puts the session's connection name before the product name, and goes back to
        // the plain name once the session closes.
        Assert.Equal("old switch - BelsaRel Connect", window.Title);
        App.Sessions.Close(session);
        Harness.Settle();
        Assert.Equal(0, Panes());
        Assert.Equal("BelsaRel Connect", window.Title);
    });

    [Fact]
    public Task CtrlAltEnterTogglesFullScreenForTheSessionInFront() => Harness.Run(() =>
    {
        var window = Harness.Window();
        App.Sessions!.Open(App.Store!.Connections.First(c => c.Name == "old switch"));
        Harness.Settle();
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.Control | RawInputModifiers.Alt);
        Assert.Equal(WindowState.FullScreen, window.WindowState);
        // The same key press toggles: the first goes to FullScreen, the second back to Normal.
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.Control | RawInputModifiers.Alt);
        Assert.Equal(WindowState.Normal, window.WindowState);
        App.Sessions.CloseAll();
    });

    /// <summary>Closing with a session open asks first and doesn't quit; with none it quits.</summary>
    [Fact]
    public Task QuittingAsksFirstWhileSessionsAreOpen() => Harness.Run(() =>
    {
        var window = Harness.Window();
        App.Sessions!.Open(App.Store!.Connections.First(c => c.Name == "old switch"));
        // Closing with an open session leaves App.IsQuitting false and opens exactly one owned
        // window with the question, and closing that question doesn't quit either.
        window.Close();
        Harness.Settle();
        Assert.False(App.IsQuitting);
        var question = Assert.Single(window.OwnedWindows);
        question.Close();
        App.Sessions.CloseAll();
        Harness.Settle();
        // With no sessions left, Close quits straight away.
        window.Close();
        Assert.True(App.IsQuitting);
    });

    [Fact]
    public void UnexpectedErrorsAreWrittenToErrorsTxt()
    {
        // A fresh GUID as the message lets the check find this entry among any others already in
        // errors.txt.
        var marker = Guid.NewGuid().ToString("N");
        App.Log(new InvalidOperationException(marker));
        Assert.Contains("InvalidOperationException: " + marker, File.ReadAllText(Path.Combine(AppInfo.LocalDataFolder, "errors.txt")));
    }
}
