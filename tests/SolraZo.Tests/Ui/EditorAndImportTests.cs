/*
 * Works the connection editor on the sample connection dc01 in the Office folder, each test on a
 * new root and window. Each test checks that an edit is written through at once: a committed name
 * renames the .rdp file, a switch rewrites it, and a committed password goes to App.Secrets. The
 * last test imports an outside .rdp file through the main window's import.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using SolraZo.Resources;
using SolraZo.Views;

namespace SolraZo.Tests.Ui;

/// <summary>The connection editor's rows and the import window, on the sample location.</summary>
public class EditorAndImportTests
{
    /// <summary>
    /// Finds a control by its automation name only, never by its content.
    /// </summary>
    private static T Named<T>(Control root, string name) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().First(c => AutomationProperties.GetName(c) == name);

    /// <summary>
    /// Raises KeyDown for Enter with the box as source, which is how the editor's text boxes commit
    /// their text.
    /// </summary>
    private static void Enter(Control box) =>
        box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter, Source = box });

    /// <summary>
    /// Returns the window, an editor on the named connection, and the path of the Office folder
    /// where that connection's file lives.
    /// </summary>
    private static (MainWindow Window, ConnectionEditor Editor, string Office) Edit(string name)
    {
        var root = Harness.NewRoot();
        var window = Harness.Window(root);
        var editor = new ConnectionEditor(window, App.Store!.Connections.First(c => c.Name == name));
        return (window, editor, Path.Combine(root, "Connections", "Office"));
    }

    [Fact]
    public Task RenamingInTheEditorRenamesTheFile() => Harness.Run(() =>
    {
        var (_, editor, office) = Edit("dc01");
        var name = Named<TextBox>(editor, Strings.Editor_Name);
        name.Text = "dc02";
        Enter(name);
        Assert.True(File.Exists(Path.Combine(office, "dc02.rdp")));
        Assert.False(File.Exists(Path.Combine(office, "dc01.rdp")));
    });

    [Fact]
    public Task AnRdpSwitchIsWrittenToTheFile() => Harness.Run(() =>
    {
        var (_, editor, office) = Edit("dc01");
        Named<ToggleSwitch>(editor, Strings.Editor_FullScreen).IsChecked = true;
        Assert.Contains("screen mode id:i:2", File.ReadAllText(Path.Combine(office, "dc01.rdp")));
    });

    [Fact]
    public Task APasswordTypedInTheEditorIsStored() => Harness.Run(async () =>
    {
        var (_, editor, _) = Edit("dc01");
        var box = Named<TextBox>(editor, Strings.Editor_Password);
        box.Text = "s3cret";
        Enter(box);
        Harness.Settle();
        // The key comes from the connection's draft, so the test follows whatever key the store
        // assigns.
        var key = App.Store!.Draft(App.Store.Connections.First(c => c.Name == "dc01"))!.PasswordKey;
        Assert.Equal("s3cret", await App.Secrets.GetAsync(key));
    });

    [Fact]
    public Task ImportingAnRdpFileWritesItIntoTheTarget() => Harness.Run(async () =>
    {
        var root = Harness.NewRoot();
        var window = Harness.Window(root);
        // The source file sits in a separate root, outside the window's connections, and its name
        // contains a space, which the import keeps.
        var source = Path.Combine(Harness.NewRoot(), "jump box.rdp");
        File.WriteAllText(source, "full address:s:192.0.2.40\r\nusername:s:alex\r\n");
        var import = await window.Import([source]);
        Assert.NotNull(import);
        var outcome = await import.ImportAsync();
        // The outcome counts one import, and the file lands under its own name in the folder
        // FolderPath gives for import.Target.
        Assert.Equal(1, outcome?.Imported);
        Assert.True(File.Exists(Path.Combine(App.Store!.FolderPath(import.Target)!, "jump box.rdp")));
    });
}
