/*
 * Drives the connection editor in the headless harness and checks each change by reading the
 * connection file back from disk. Edit writes one file into the sample's Office folder, opens a
 * window on that root and selects the file's row. Editor looks the editor up again on every call.
 * Type mimics a user replacing a field's text. Saving then happens after a pause, on Ctrl+S or on
 * Enter, which the tests trigger explicitly.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SolraZo.Core.Connections;
using SolraZo.Views;
using static SolraZo.Resources.Strings;
using static SolraZo.Tests.Jobs.Steps;

namespace SolraZo.Tests.Jobs;

/// <summary>The connection editor's rows, each written to the connection's file.</summary>
public class EditorTests
{
    /// <summary>A file in the sample's Office folder, shown in the editor by clicking its row.</summary>
    private static (MainWindow Window, ConnectionEditor Editor, string Path) Edit(string name, string text)
    {
        var root = Harness.NewRoot();
        var office = Path.Combine(root, "Connections", "Office");
        // Created here so that a root whose sample lacks an Office folder still gets one.
        Directory.CreateDirectory(office);
        var path = Path.Combine(office, name);
        File.WriteAllText(path, text);
        var window = Harness.Window(root);
        // Rows are labelled with the file name without its extension.
        ClickRow(window, Path.GetFileNameWithoutExtension(name));
        return (window, Editor(window), path);
    }

    private static ConnectionEditor Editor(MainWindow window) => window.GetVisualDescendants().OfType<ConnectionEditor>().Single();

    /// <summary>Types into a field as a user does: focus, everything selected, the new text.</summary>
    private static TextBox Type(MainWindow window, string field, string text)
    {
        var box = Named<TextBox>(Editor(window), field);
        box.Focus();
        box.SelectAll();
        // Selecting everything first makes the typed text replace the field's contents instead of
        // adding to them.
        window.KeyTextInput(text);
        return box;
    }

    private static void Pick(ComboBox box, string label) =>
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().First(i => (i.Content as string)?.Trim() == label);

    /// <summary>
    /// Reloads from disk every time, so each assertion sees what was saved rather than what the
    /// editor holds.
    /// </summary>
    private static ConnectionFile Json(string path) => ConnectionFile.Load(path);

    [Fact]
    public Task FieldsSaveOnAPauseOnCtrlSAndEnterWhileEscPutsBack() => Harness.Run(async () =>
    {
        var (window, _, path) = Edit("gw.sshconn", """{ "host" : "192.0.2.7", "port" : 22 }""");
        Type(window, Editor_Server, "192.0.2.8");
        // No key is pressed here, so only the pause after typing can save.
        await Until(() => Json(path).Host == "192.0.2.8", "saved after a pause");

        Type(window, Editor_User, "ops");
        window.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);
        // Ctrl+S saves at once, so the file is read without waiting.
        Assert.Equal("ops", Json(path).User);

        var port = Type(window, Editor_Port, "2200");
        // Esc puts the saved port text back; the 700 ms wait and the UI jobs that follow show that
        // the abandoned 2200 is not saved later either.
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.Equal("22", port.Text);
        await Task.Delay(700);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(22, Json(path).Port(0));

        // Not a port: Enter puts the saved one back; a port is saved at once.
        Type(window, Editor_Port, "80a");
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Assert.Equal("22", Named<TextBox>(Editor(window), Editor_Port).Text);
        Type(window, Editor_Port, "2222");
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Assert.Equal(2222, Json(path).Port(0));
    });

    [Fact]
    public Task SshRowsKeyLegacyForwardsJumpHostAndFolder() => Harness.Run(() =>
    {
        var (window, editor, path) = Edit("gw.sshconn", """{ "host" : "192.0.2.7", "identityFile" : "~/.ssh/id_lab" }""");
        Click(Named<Button>(editor, Editor_Clear));
        // Clear leaves an empty string as the identity file.
        Assert.Equal("", Json(path).IdentityFile);
        // Switches save as soon as they change, with no key needed.
        Named<ToggleSwitch>(Editor(window), Editor_Legacy).IsChecked = true;
        Assert.True(Json(path).Legacy);

        Click(Named<Button>(Editor(window), Editor_AddForward));
        // The new forward row must be laid out before its fields can be found.
        Settle(window);
        Type(window, Editor_ForwardListenPort, "8080");
        Type(window, Editor_ForwardDestination, "intranet");
        Type(window, Editor_ForwardDestinationPort, "80");
        // One Enter saves the whole forward row, which becomes a local forward.
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        var forward = Assert.Single(Json(path).Forwards);
        Assert.Equal((PortForwardType.Local, 8080, "intranet", 80), (forward.Type, forward.ListenPort, forward.DestinationHost, forward.DestinationPort));

        // Any other SSH connection of the location can be the jump host.
        Pick(Named<ComboBox>(Editor(window), Editor_ConnectThrough), "Office › Network › core switch");
        // The jump host is stored as a path relative to the location, extension included, while
        // the picker shows it with › separators.
        Assert.Equal("Office/Network/core switch.sshconn", Json(path).JumpHost);

        Pick(Named<ComboBox>(Editor(window), Editor_Folder), "Lab");
        Settle(window);
        // Two directory levels up from the file is the folder that holds Lab; the file is moved
        // there, not copied, and the editor follows to the new path.
        var moved = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(path))!, "Lab", "gw.sshconn");
        Assert.True(File.Exists(moved));
        Assert.False(File.Exists(path));
        Assert.Equal(moved, Editor(window).Connection.Path);
    });

    [Fact]
    public Task FileTransferAndRdpRows() => Harness.Run(async () =>
    {
        var (window, _, path) = Edit("files.ftpconn", """{ "host" : "192.0.2.9" }""");
        Type(window, Editor_StartFolder, "/pub");
        // Enter saves the start folder.
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Named<ToggleSwitch>(Editor(window), Editor_Tls).IsChecked = true;
        Named<ToggleSwitch>(Editor(window), Editor_Passive).IsChecked = false;
        var ftp = Json(path);
        Assert.Equal(("/pub", true, false), (ftp.RemotePath, ftp.Tls, ftp.Passive));

        var rdp = Path.Combine(Path.GetDirectoryName(path)!, "dc01.rdp");
        ClickRow(window, "dc01");
        // These switches and the gateway are written to the .rdp file as its own keys, which are
        // read back below as strings.
        Named<ToggleSwitch>(Editor(window), Editor_FitResolution).IsChecked = false;
        Named<ToggleSwitch>(Editor(window), Editor_Clipboard).IsChecked = false;
        Named<ToggleSwitch>(Editor(window), Editor_SharedFolder).IsChecked = true;
        Type(window, Editor_Gateway, "gw.example.com");
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        var file = RdpFile.Load(rdp);
        // Fit resolution off writes 0 to dynamic resolution, clipboard off writes 0, and the
        // shared folder switch writes *.
        Assert.Equal(("0", "0", "*", "gw.example.com"),
            (file.String("dynamic resolution"), file.String("redirectclipboard"), file.String("drivestoredirect"), file.String("gatewayhostname")));

        // "Other user…" asks for a name, which becomes the user.
        Pick(Named<ComboBox>(Editor(window), Editor_User), Editor_OtherUser);
        Settle(window);
        // The name prompt is the window's only owned window.
        var dialog = window.OwnedWindows.Single();
        Named<TextBox>(dialog, Editor_OtherUserTitle).Text = @"CORP\kim";
        Click(dialog.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == Common_Use));
        // The file is saved after the dialog closes and not at once, so the test waits for the
        // file.
        await Until(() => RdpFile.Load(rdp).String("username") == @"CORP\kim", "the other user saved");
        // The entered name becomes the selected entry of the user list.
        Assert.Equal(@"CORP\kim", (Named<ComboBox>(Editor(window), Editor_User).SelectedItem as ComboBoxItem)?.Content);
    });

    [Fact]
    public Task APasswordIsRevealedCopiedAndRemoved() => Harness.Run(async () =>
    {
        var (window, editor, _) = Edit("gw.sshconn", """{ "host" : "192.0.2.7", "user" : "ops" }""");
        // Passwords are stored under a key built from the user and the host, so the checks below
        // look up this connection's entry.
        var key = ConnectionFile.PasswordKey("ops", "192.0.2.7");
        Type(window, Editor_Password, "s3cret");
        window.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);
        await Until(() => App.Secrets.Has(key), "the password saved");

        Click(Named<Button>(editor, Password_Show));
        // Show makes a visible, selectable text block display the password.
        await Until(() => editor.GetVisualDescendants().OfType<SelectableTextBlock>().Any(t => t.IsEffectivelyVisible && t.Text == "s3cret"), "the password shown");

        // The password menu opens from the last visible button named after the password field, and
        // Shown returns the menu that opened.
        var menu = Shown(() => Click(editor.GetVisualDescendants().OfType<Button>().Last(b => b.IsEffectivelyVisible && Avalonia.Automation.AutomationProperties.GetName(b) == Editor_Password)));
        Choose(menu, Password_Copy);
        string? copied = null;
        // The clipboard is filled asynchronously, so the test polls up to 40 times at 50 ms
        // intervals and runs UI jobs between reads.
        for (var i = 0; i < 40 && copied != "s3cret"; i++)
        {
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
            copied = await window.Clipboard!.TryGetTextAsync();
        }
        Assert.Equal("s3cret", copied);
        // The same menu removes the saved password, which the secret store then no longer holds.
        Choose(menu, Password_Remove);
        await Until(() => !App.Secrets.Has(key), "the password removed");
    });
}
