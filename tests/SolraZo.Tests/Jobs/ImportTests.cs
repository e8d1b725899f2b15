/*
 * Drives the import window end to end inside Harness.Run. Files are written to a fresh root, and
 * the window is opened either through the main window's Import call or through the application
 * menu. The tests then type, click and wait on the headless UI before checking what landed in the
 * store folder and the keyring. The first test covers a password-locked XML connections file read
 * together with a second export, a wrong password followed by the right one, and the skipping of
 * entries that already exist. The second test covers an SSH client config found through HOME.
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
using SolraZo.Core.Connections;
using SolraZo.Core.Import;
using SolraZo.Views;
using static SolraZo.Resources.Strings;
using static SolraZo.Tests.Jobs.Steps;

namespace SolraZo.Tests.Jobs;

/// <summary>Importing through the import window: a locked mRemoteNG file with a Remote Desktop Manager export, and ~/.ssh/config from the menu.</summary>
public class ImportTests
{
    /// <summary>
    /// Joins the text of every visible TextBlock in the window, one per line, so assertions can
    /// find a message anywhere on screen without knowing which control shows it.
    /// </summary>
    private static string Text(Window window) =>
        string.Join("\n", window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text));

    [Fact]
    public Task ALockedFileOpensWithItsPasswordAndItsPasswordsGoToTheKeyring() => Harness.Run(async () =>
    {
        // The cipher uses the engine, mode and iteration count that the file's root attributes
        // declare, so every encrypted value written below opens with the single password
        // "letmein". The ! assumes Aead returns a cipher for this combination.
        var cipher = MRemoteNgCipher.Aead("AES", "GCM", 1000)!;
        string Node(string name, string host, string user, string password) =>
            $"""<Node Name="{name}" Type="Connection" Protocol="RDP" Hostname="{host}" Port="3389" Username="{user}" Domain="EXAMPLE" Password="{cipher.Encrypt(password, "letmein")}" />""";
        var source = Harness.NewRoot();
        var mremote = Path.Combine(source, "confCons.xml");
        // The root's Protected attribute and both node passwords are encrypted under the same
        // password. dc01 is a name the sample location already holds, and jump is new.
        File.WriteAllText(mremote, $"""
            <?xml version="1.0" encoding="utf-8"?>
            <mrng:Connections xmlns:mrng="http://mremoteng.org" Name="Connections" EncryptionEngine="AES" BlockCipherMode="GCM" KdfIterations="1000" FullFileEncryption="false" Protected="{cipher.Encrypt("ThisIsProtected", "letmein")}" ConfVersion="2.7">
              {Node("dc01", "dc01.example.com", "alex", "old")}
              {Node("jump", "jump.example.com", "sam", "s3cret")}
            </mrng:Connections>
            """);
        var rdm = Path.Combine(source, "export.rdm");
        // Holds one SSH connection with no password, so it adds to the imported count but not to
        // the saved passwords.
        File.WriteAllText(rdm, """
            <?xml version="1.0"?>
            <RDMExport><Connections>
              <Connection><ConnectionType>SSHShell</ConnectionType><Name>runner</Name>
                <Terminal><Host>runner.example.org</Host><Username>root</Username></Terminal></Connection>
            </Connections></RDMExport>
            """);

        var window = Harness.Window();
        // Both paths go to one Import call, and the single window lists both sources, as the two
        // format checks on SourceText confirm.
        var import = (await window.Import([mremote, rdm]))!;
        Settle(import);
        Assert.Contains(Import_FormatMRemoteNg, import.SourceText);
        Assert.Contains(Import_FormatRdm, import.SourceText);
        var password = Named<TextBox>(import, Editor_Password);
        // A wrong password is tried first. Enter, pressed with the box focused, submits it, and
        // the window must report the error while the password box stays.
        password.Text = "wrong";
        password.Focus();
        import.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        await Until(() => Text(import).Contains(Import_WrongPassword), "the wrong password told");
        password.Text = "letmein";
        import.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        // The password box leaving the visual tree is the sign that the file was unlocked and the
        // window moved on to listing entries.
        await Until(() => !import.GetVisualDescendants().Contains(password), "unlocked");
        Settle(import);

        // The sample already holds dc01: marked, and left out unless ticked.
        Assert.Contains(Import_Existing, Text(import));
        Assert.False(Named<CheckBox>(import, "dc01").IsChecked);
        Assert.True(Named<CheckBox>(import, "jump").IsChecked);
        // The import button is found by its caption. Outcome stays null until the import finishes.
        Click(import.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == Import_Button));
        await Until(() => import.Outcome is not null, "imported");
        // Two are imported, jump and runner, because dc01 is unticked. One password is saved,
        // jump's, because runner has none.
        Assert.Equal((2, 1), (import.Outcome!.Imported, import.Outcome.PasswordsSaved));
        Assert.True(File.Exists(Path.Combine(App.Store!.FolderPath(import.Target)!, "jump.rdp")));
        // The keyring key is the domain and user joined by a backslash, with "EXAMPLE" and "sam"
        // giving example\sam.
        Assert.Equal("s3cret", await App.Secrets.GetAsync(@"example\sam"));
    });

    [Fact]
    public Task TheMenuImportsSshConfigFromTheHomeFolder() => Harness.Run(async () =>
    {
        var home = Harness.NewRoot();
        Directory.CreateDirectory(Path.Combine(home, ".ssh"));
        File.WriteAllText(Path.Combine(home, ".ssh", "config"), """
            Host bastion
              HostName bastion.example.net
              User ops
            Host db
              HostName 10.0.0.5
              ProxyJump bastion
            """);
        var window = Harness.Window();
        // The test waits for the import window before restoring HOME, so ~/.ssh/config is looked
        // up while HOME still points at the new root. The finally block restores HOME even if the
        // wait fails.
        var saved = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", home);
        try
        {
            Choose(AppMenu(window), Import_SshConfigMenu);
            await Until(() => window.OwnedWindows.OfType<ImportWindow>().Any(), "the import window");
        }
        finally { Environment.SetEnvironmentVariable("HOME", saved); }
        var import = window.OwnedWindows.OfType<ImportWindow>().Single();
        Settle(import);
        Assert.Contains(Import_FormatSshConfig, import.SourceText);
        // The ProxyJump line of db is shown as a jump host naming bastion.
        Assert.Contains(string.Format(Import_JumpHost, "bastion"), Text(import));
        Click(import.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == Import_Button));
        await Until(() => import.Outcome is not null, "imported");
        // The imported db file keeps the numeric HostName and refers to its jump host by the
        // imported file name, bastion.sshconn, not by the alias.
        var db = ConnectionFile.Load(Path.Combine(App.Store!.FolderPath(import.Target)!, "db.sshconn"));
        Assert.Equal(("10.0.0.5", "bastion.sshconn"), (db.Host, db.JumpHost));
    });
}
