/*
 * Exercises the connection tree of the main window on a fresh copy of the sample location. It
 * covers clicking and Ctrl-clicking rows, searching, and making, renaming, duplicating, moving,
 * dragging and deleting folders, connections and locations. Every test opens the window through
 * Open, which puts the trash inside the test root, and checks both the screen and the files on
 * disk, including what ends up in the trash. Settle follows each input so that layout and bindings
 * catch up before the next assertion.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using SolraZo.Foundation;
using SolraZo.Views;
using static SolraZo.Resources.Strings;
using static SolraZo.Tests.Jobs.Steps;

namespace SolraZo.Tests.Jobs;

/// <summary>Browsing and organising the tree of locations, folders and connections (the sample location).</summary>
public class TreeTests
{
    /// <summary>
    /// The window on a new root, with the trash inside it: the store takes the trash folder from
    /// XDG_DATA_HOME when it is built.
    /// </summary>
    private static (MainWindow Window, string Root, string Trash) Open()
    {
        var root = Harness.NewRoot();
        // The previous XDG_DATA_HOME is kept so the finally block can put it back once the window
        // and its store exist.
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
        // Trash/files under the data folder is where deleted folders and connections are expected
        // to appear.
        try { return (Harness.Window(root), root, Path.Combine(root, "data", "Trash", "files")); }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); }
    }

    /// <summary>
    /// Gathers visible TextBlock text under any control, so it works on the whole window or on just
    /// the results list.
    /// </summary>
    private static string Shown(Control details) =>
        string.Join("\n", details.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text));

    [Fact]
    public Task BrowsingShowsDetailsAndSearchFiltersUntilEsc() => Harness.Run(() =>
    {
        var (window, _, _) = Open();
        // The counts in the folder details come from the sample location's contents under Office.
        ClickRow(window, "Office");
        Assert.Contains("5 connections", Shown(window));
        Assert.Contains(string.Format(Main_ConnectTo, 3), Shown(window));
        ClickRow(window, "dc01");
        // Ctrl-click adds sql 2 to the selection instead of replacing dc01, so the details report
        // two selected.
        ClickRow(window, "sql 2", RawInputModifiers.Control);
        Assert.Contains(string.Format(Main_Selected, 2), Shown(window));

        window.KeyPressQwerty(PhysicalKey.F, RawInputModifiers.Control);
        window.KeyTextInput("switch");
        Settle(window);
        var results = Named<ListBox>(window, Main_Results);
        Assert.True(results.IsVisible);
        // Typing "switch" after Ctrl+F leaves two results, in the order core switch, then old
        // switch.
        Assert.Equal(["core switch", "old switch"], results.Items.OfType<ListBoxItem>().Select(i => Avalonia.Automation.AutomationProperties.GetName(i)));
        // Enter on a result connects, as on the tree.
        var result = results.GetVisualDescendants().OfType<ListBoxItem>().Last();
        // The last result is selected by a click at a point inside it, translated into window
        // coordinates. Enter then opens a session for it, and the active session's name shows
        // which item was taken.
        var point = result.TranslatePoint(new Point(30, 10), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Assert.Equal("old switch", App.Sessions!.Active?.Connection.Name);
        // Sessions are closed so the rest of the test works on the tree alone.
        App.Sessions.CloseAll();
        Settle(window);

        window.KeyPressQwerty(PhysicalKey.F, RawInputModifiers.Control);
        window.KeyTextInput("xyz");
        Settle(window);
        // A query with no match keeps the results list with its no-results message. Esc then hides
        // the list and empties the search box.
        Assert.Contains(Main_NoResults, Shown(results));
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Settle(window);
        Assert.False(results.IsVisible);
        Assert.Equal("", Named<TextBox>(window, Main_Search).Text);
    });

    [Fact]
    public Task FoldersAndLocationsAreMadeRenamedDeletedAndRemoved() => Harness.Run(() =>
    {
        var (window, root, trash) = Open();
        var location = Path.Combine(root, "Connections");

        // The sidebar's button makes "New Folder" in the location and opens its name for typing.
        Click(Named<Button>(window, Main_NewFolder));
        Settle(window);
        // The folder exists on disk before any name is typed, and Enter then renames it.
        Assert.True(Directory.Exists(Path.Combine(location, "New Folder")));
        window.KeyTextInput("Racks");
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Settle(window);
        Assert.True(Directory.Exists(Path.Combine(location, "Racks")));

        // F2 opens the name again; Esc leaves it as it was.
        ClickRow(window, "Racks");
        window.KeyPressQwerty(PhysicalKey.F2, RawInputModifiers.None);
        Settle(window);
        window.KeyTextInput("Nope");
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Settle(window);
        // After Esc the folder keeps its old name and no folder with the typed name exists.
        Assert.True(Directory.Exists(Path.Combine(location, "Racks")));
        Assert.False(Directory.Exists(Path.Combine(location, "Nope")));

        // A location's new name is only its name in the list.
        ClickRow(window, "Connections");
        window.KeyPressQwerty(PhysicalKey.F2, RawInputModifiers.None);
        Settle(window);
        window.KeyTextInput("Home Lab");
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Settle(window);
        // Renaming a location changes only its entry in Preferences.Shared.Locations. The
        // Connections directory keeps its name, which later checks on location rely on.
        Assert.Equal("Home Lab", Assert.Single(Preferences.Shared.Locations).Name);

        // An empty folder goes to the trash once confirmed.
        Choose(ContextMenu(window, "Racks"), Main_DeleteFolder);
        // Answer presses the dialog's confirm button. The folder then sits in the trash under the
        // same name.
        Answer(window, Delete_Button);
        Assert.False(Directory.Exists(Path.Combine(location, "Racks")));
        Assert.True(Directory.Exists(Path.Combine(trash, "Racks")));

        // A removed location leaves its files on disk.
        Choose(ContextMenu(window, "Home Lab"), Main_RemoveLocation);
        Answer(window, Remove_Button);
        // After removal the store has no locations and the window asks for one again, while
        // dc01.rdp is still in the old folder.
        Assert.Empty(App.Store!.Locations);
        Assert.Contains(Main_ChooseLocation, Shown(window));
        Assert.True(File.Exists(Path.Combine(location, "Office", "dc01.rdp")));
    });

    [Fact]
    public Task ConnectionsAreMadeCopiedMovedShownAndDeleted() => Harness.Run(async () =>
    {
        var (window, root, trash) = Open();
        var location = Path.Combine(root, "Connections");

        // "+" offers every kind; each lands in the location with its own extension.
        string[] kinds = [Kind_Rdp, Kind_Ssh, Kind_Telnet, Kind_Vnc, Kind_Sftp, Kind_Scp, Kind_Ftp];
        foreach (var kind in kinds)
        {
            // Each pass opens the "+" menu again and picks one kind from LastMenuItems, the items
            // of the menu most recently shown.
            Click(Named<Button>(window, Main_NewConnection));
            Choose([.. window.LastMenuItems], kind);
            Settle(window);
        }
        // The extensions are sorted before comparing, so the order in which the kinds were made
        // doesn't matter. [1..] drops the leading dot.
        Assert.Equal(["ftpconn", "rdp", "scpconn", "sftpconn", "sshconn", "telnetconn", "vncconn"],
            Directory.GetFiles(location, "New Connection*").Select(f => Path.GetExtension(f)[1..]).Order());

        Choose(ContextMenu(window, "dc01"), Main_Duplicate);
        Settle(window);
        // Duplicate makes "dc01 2" beside the original and opens the copy in the editor.
        Assert.True(File.Exists(Path.Combine(location, "Office", "dc01 2.rdp")));
        Assert.Equal("dc01 2", Assert.IsType<ConnectionEditor>(window.GetVisualDescendants().OfType<ConnectionEditor>().Single()).Connection.Name);

        // The extra argument picks Lab from the Move To submenu.
        Choose(ContextMenu(window, "dc01 2"), Main_MoveTo, "Lab");
        Settle(window);
        Assert.True(File.Exists(Path.Combine(location, "Lab", "dc01 2.rdp")));

        // Dragged onto a folder's row, the selected connection moves there.
        var from = At(window, Row(window, "dc01 2"));
        var to = At(window, Row(window, "Network"));
        // A press, a short move of 10 pixels, a move onto the Network row and a release make the
        // drag. Network sits in Office, so the file lands in Office/Network.
        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(from.WithY(from.Y + 10), RawInputModifiers.LeftMouseButton);
        window.MouseMove(to, RawInputModifiers.LeftMouseButton);
        window.MouseUp(to, MouseButton.Left);
        Settle(window);
        var moved = Path.Combine(location, "Office", "Network", "dc01 2.rdp");
        Assert.True(File.Exists(moved));

        // The file at opened is where the replacement opener writes what it was given, and
        // disposing restore ends the replacement.
        var (opened, restore) = FakeOpener();
        using (restore)
        {
            Choose(ContextMenu(window, "dc01 2"), Main_ShowInFileManager);
            await Until(() => File.Exists(opened), "the file manager opened");
        }
        // The opener was given the folder that holds the moved file.
        Assert.Contains(Path.GetDirectoryName(moved)!, File.ReadAllText(opened));

        ClickRow(window, "dc01 2");
        // The Delete key on the selected row asks for the same confirmation as the menu, and the
        // file then goes to the trash.
        window.KeyPressQwerty(PhysicalKey.Delete, RawInputModifiers.None);
        Answer(window, Delete_Button);
        Assert.False(File.Exists(moved));
        Assert.True(File.Exists(Path.Combine(trash, "dc01 2.rdp")));
    });
}
