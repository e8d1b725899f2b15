/*
 * Tests that drive the main window as a user would, on the harness's UI thread, through the
 * helpers in Steps. Open writes connection files into a fresh root's Connections/Office folder,
 * and each test then opens sessions by double click, Enter, a context menu, Connect to All or
 * window.Connect. The tests check App.Sessions, the tab strip and the window title. Session and
 * Tab look things up by the name shown, so connection names must be unique within a test.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using SolraZo.Core.Connections;
using SolraZo.Core.Sessions;
using SolraZo.Sessions;
using SolraZo.Views;
using static SolraZo.Resources.Strings;
using static SolraZo.Tests.Jobs.Steps;

namespace SolraZo.Tests.Jobs;

/// <summary>Sessions in the window: opening them, their tabs, the overlay and Type in All.</summary>
public class SessionTests
{
    /// <summary>Connection files in the sample's Office folder (expanded at the start), written before the window reads them.</summary>
    private static (MainWindow Window, string Office) Open(params (string Name, int Port)[] files)
    {
        // A new root on each call, so files written by other tests never appear in this tree.
        var root = Harness.NewRoot();
        var office = Path.Combine(root, "Connections", "Office");
        Directory.CreateDirectory(office);
        foreach (var (name, port) in files)
        {
            var file = new ConnectionFile { Host = "127.0.0.1" };
            file.SetPort(port);
            file.Write(Path.Combine(office, name));
        }
        return (Harness.Window(root), office);
    }

    /// <summary>
    /// The name is the file name without its extension ("a" for a.telnetconn); this returns null
    /// once the session is closed, which the disconnect check relies on.
    /// </summary>
    private static OpenSession? Session(string name) => App.Sessions!.Sessions.FirstOrDefault(s => s.Connection.Name == name);

    /// <summary>The tab of a session, or the Details tab, as the strip shows it.</summary>
    private static Button Tab(MainWindow window, string title) =>
        window.GetVisualDescendants().OfType<Button>().First(b => AutomationProperties.GetName(b) == title && b.FindAncestorOfType<ScrollViewer>() is { Content: StackPanel });

    /// <summary>
    /// Both down-up pairs land on the same point with no wait between them, so they count as one
    /// double click; At puts that point 60 by 12 inside the row.
    /// </summary>
    private static void DoubleClick(MainWindow window, string name)
    {
        Settle(window);
        // A click elsewhere first, so no click of an earlier test counts towards this double click.
        var away = new Avalonia.Point(window.Bounds.Width - 4, window.Bounds.Height - 4);
        window.MouseDown(away, MouseButton.Left);
        window.MouseUp(away, MouseButton.Left);
        var point = At(window, Row(window, name));
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        Settle(window);
    }

    [Fact]
    public Task ConnectingOpensTabsToSwitchBetweenAndDisconnect() => Harness.Run(() =>
    {
        // Nothing listens on port 1, so each terminal fails at once and stays open as a tab.
        var (window, _) = Open(("a.telnetconn", 1), ("b.telnetconn", 1), ("c.telnetconn", 1), ("d.telnetconn", 1));
        // Three ways of connecting: a double click on a, Enter on the selected b, and the context
        // menu on c.
        DoubleClick(window, "a");
        Assert.NotNull(Session("a"));
        ClickRow(window, "b");
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Settle(window);
        Assert.NotNull(Session("b"));
        Choose(ContextMenu(window, "c"), Main_Connect);
        Settle(window);
        Assert.Same(Session("c"), App.Sessions!.Active);
        // While a session tab is active, the title is the session name followed by the app name;
        // with Details active, it is the app name alone.
        Assert.Equal("c - BelsaRel Connect", window.Title);

        Click(Tab(window, "a"));
        Settle(window);
        Assert.Same(Session("a"), App.Sessions.Active);
        Click(Tab(window, Main_Details));
        Settle(window);
        Assert.Null(App.Sessions.Active);
        Assert.Equal("BelsaRel Connect", window.Title);

        Choose(ContextMenu(window, "a"), Main_Disconnect);
        Settle(window);
        Assert.Null(Session("a"));
        // The IsEffectivelyVisible filter lets a hidden leftover button named "a" pass; only a
        // visible tab in the strip fails the test.
        Assert.DoesNotContain(window.GetVisualDescendants().OfType<Button>(), b => AutomationProperties.GetName(b) == "a" && b.IsEffectivelyVisible && b.FindAncestorOfType<ScrollViewer>() is { Content: StackPanel });

        // Two rows selected offer "Connect to All" in the details.
        ClickRow(window, "a");
        // The Control modifier adds d to the selection instead of replacing a.
        ClickRow(window, "d", RawInputModifiers.Control);
        Click(Named<Button>(window, Main_ConnectToAll));
        Settle(window);
        Assert.NotNull(Session("a"));
        Assert.NotNull(Session("d"));
        App.Sessions.CloseAll();
    });

    /// <summary>The VNC stand-in without a password listens on 127.0.0.1:5902 (.ci/servers/vnc.sh).</summary>
    [Fact]
    public Task TheOverlayReconnectsAfterTheEditorFixedThePort() => Harness.Run(async () =>
    {
        // Port 1 makes the first attempt fail, so the pane offers Reconnect before the port is
        // changed to 5902.
        var (window, office) = Open(("screen.vncconn", 1));
        DoubleClick(window, "screen");
        var session = Session("screen")!;
        // This resolves to Steps.Until, which gives up after 20 seconds rather than the harness's
        // 30.
        await Until(() => session.View.Status == SessionStatus.Ended, "the first attempt failed");
        Settle(window);
        var pane = window.GetVisualDescendants().OfType<SessionPane>().Single();
        Assert.NotNull(Named<Button>(pane, Main_Reconnect));

        // Back in the details the editor still edits the file while its tab is open.
        Click(Tab(window, Main_Details));
        Settle(window);
        var port = Named<TextBox>(window.GetVisualDescendants().OfType<ConnectionEditor>().Single(), Editor_Port);
        port.Text = "5902";
        port.Focus();
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        // The file is read with no settling in between, so the editor must write it while handling
        // Enter.
        Assert.Contains("5902", File.ReadAllText(Path.Combine(office, "screen.vncconn")));

        Click(Tab(window, "screen"));
        Settle(window);
        // The pane found earlier is still the one in use after the tab switch.
        Click(Named<Button>(pane, Main_Reconnect));
        await Until(() => session.View.Status == SessionStatus.Connected, "connected on the fixed port");
        App.Sessions!.CloseAll();
    });

    [Fact]
    public Task TypeInAllTurnsOnFromTheMenuAndOffFromATab() => Harness.Run(() =>
    {
        var (window, _) = Open(("a.telnetconn", 1), ("b.telnetconn", 1));
        // Connects both sessions straight through the window, without going through the tree.
        window.Connect([.. App.Store!.Connections.Where(c => c.Name is "a" or "b")]);
        Settle(window);
        Choose(AppMenu(window), TypeInAll_Menu);
        Settle(window);
        Assert.True(window.TypeInAll.IsOn);
        // Both open sessions are included when the mode is turned on from the app menu.
        Assert.Equal(2, window.TypeInAll.Included.Count);
        Assert.True(window.TypeInAllBar.IsVisible);

        Tab(window, "b").RaiseEvent(new ContextRequestedEventArgs());
        // The tab's context menu has a single item here, checked because Type in All is on.
        var item = Assert.IsType<MenuItem>(window.LastMenuItems.Single());
        Assert.True(item.IsChecked);
        Choose([item], TypeInAll_Menu);
        Settle(window);
        Assert.False(window.TypeInAll.IsOn);
        Assert.False(window.TypeInAllBar.IsVisible);
        App.Sessions!.CloseAll();
    });
}
