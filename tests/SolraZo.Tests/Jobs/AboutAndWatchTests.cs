/*
 * Runs two UI scenarios in the headless harness. The first opens the About window from the app
 * menu and follows its what's-new link. The second watches a connections folder while files in it
 * are added, edited and deleted outside the app. Both use the Steps helpers to click, choose menu
 * items and wait, and they check results by walking the visual tree.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SolraZo.Core.Connections;
using SolraZo.Core.Domain;
using SolraZo.Views;
using static SolraZo.Resources.Strings;
using static SolraZo.Tests.Jobs.Steps;

namespace SolraZo.Tests.Jobs;

/// <summary>The About window, and the locations followed while another program changes their files.</summary>
public class AboutAndWatchTests
{
    [Fact]
    public Task AboutOpensFromTheMenuWithItsLinks() => Harness.Run(async () =>
    {
        var window = Harness.Window();
        AboutWindow? about = null;
        // The class handler catches the About window as it loads, and disposing it after the menu
        // step stops it from seeing windows from later tests.
        using (Control.LoadedEvent.AddClassHandler<AboutWindow>((shown, _) => about = shown))
        {
            Choose(AppMenu(window), Tray_About);
            Settle(window);
        }
        Assert.NotNull(about);
        // The version line is built with the same resource string, so the check holds in any
        // language.
        Assert.Contains(about.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == string.Format(About_Version, BuildInfo.Current.Version));

        // FakeOpener replaces the link opener with one that writes what it opens into the file at
        // opened, and restore puts the usual opener back.
        var (opened, restore) = FakeOpener();
        using (restore)
        {
            Click(Named<Button>(about, Update_WhatsNew));
            await Until(() => File.Exists(opened), "the web page opened");
        }
        Assert.EndsWith("whats-new", File.ReadAllText(opened).Trim());
        about.Close();
    });

    /// <summary>The harness leaves the store unwatched; the app watches it as this does.</summary>
    [Fact]
    public Task TheTreeAndTheEditorFollowChangesMadeOnDisk() => Harness.Run(async () =>
    {
        var root = Harness.NewRoot();
        var window = Harness.Window(root);
        // Changes are posted to the UI thread as the app does, so the tree and the editor update
        // there.
        App.Store!.Watch(action => Dispatcher.UIThread.Post(action));
        var office = Path.Combine(root, "Connections", "Office");
        // Opening dc01 in the editor first lets the later steps check that the editor follows its
        // file.
        ClickRow(window, "dc01");

        var outside = Path.Combine(office, "outside.sshconn");
        // The file is written through file APIs rather than the UI, so only the watch can make it
        // appear in the tree.
        new ConnectionFile { Host = "192.0.2.50" }.Write(outside);
        await Until(() => window.GetVisualDescendants().OfType<TreeViewItem>().Any(i => Avalonia.Automation.AutomationProperties.GetName(i) == "outside"), "the new file listed");

        var dc01 = Path.Combine(office, "dc01.rdp");
        File.WriteAllText(dc01, File.ReadAllText(dc01).Replace("dc01.example.com", "dc02.example.com"));
        await Until(() => window.GetVisualDescendants().OfType<ConnectionEditor>().Single().GetVisualDescendants().OfType<TextBox>().Any(b => b.Text == "dc02.example.com"), "the editor follows");

        // Deleting the open file has to close the editor as well.
        File.Delete(dc01);
        await Until(() => !window.GetVisualDescendants().OfType<ConnectionEditor>().Any(), "the editor gone with its file");
    });
}
