/*
 * Drives Updater through the two places a user reaches it: the settings row of status text, check
 * button and install button, and the menu's check command, which answers with a MessageDialog.
 * Each test builds its own Updater. Disposing one ServicesStandIn and creating the next lets a
 * single Updater see a newer version, then an older one, then no reachable service.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using SolraZo.Foundation;
using SolraZo.Resources;

using SolraZo.Core.Tests.Reviews;

namespace SolraZo.Tests.Reviews;

/// <summary>
/// Tests in one xUnit collection never run in parallel, which matters here because the second test
/// changes the process-wide BELSAREL_SERVICES variable.
/// </summary>
[Collection("services")]
public class UpdaterTests
{
    static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// True when any SelectableTextBlock in the dialog's visual tree holds exactly the given text.
    /// </summary>
    static bool Says(Window dialog, string text) => dialog.GetVisualDescendants().OfType<SelectableTextBlock>().Any(t => t.Text == text);

    [Fact]
    public Task SettingsRowFindsDownloadsInstallsAndRestarts() => Harness.Run(async () =>
    {
        using var services = new ServicesStandIn(latest: "99.0.0");
        var restarted = false;
        // The last callback sets restarted, so the test can wait for the restart that ends an
        // install.
        var updater = new Updater(new UpdaterOptions("remote-linux", "solrazo", () => false, () => false, () => restarted = true));
        TextBlock status = new() { Text = "Connect" };
        Button check = new(), install = new();
        updater.AttachSettings(status, check, install);
        // The install button stays hidden until a check has found a newer version.
        Assert.False(install.IsVisible);

        Click(check);
        await Wait.Until(() => install.IsVisible);
        Assert.Equal(string.Format(Strings.Update_Available, "99.0.0"), status.Text);
        Assert.Equal(string.Format(Strings.Update_MenuAvailable, "99.0.0"), updater.MenuTitle);

        Click(install);
        await Wait.Until(() => restarted);
        // The last request the services received is the install, and its body names the package
        // for the offered version.
        var installed = services.Log().Last()!;
        Assert.Equal("/install", (string?)installed["path"]);
        Assert.Equal("solrazo_99.0.0.deb", (string?)installed["body"]);
    });

    [Fact]
    public Task MenuSaysUpToDateOffersTheNewVersionOrSaysOffline() => Harness.Run(async () =>
    {
        // Every path in this test stops at a dialog, so a restart fails the test.
        var updater = new Updater(new UpdaterOptions("remote-linux", "solrazo", () => false, () => false, () => Assert.Fail("no restart")));
        using (new ServicesStandIn(latest: "0.0.1"))
        {
            var upToDate = await Wait.ForWindow<MessageDialog>(updater.CheckFromMenu);
            Assert.Equal(Strings.Update_UpToDateTitle, upToDate.Title);
            Assert.True(Says(upToDate, string.Format(Strings.Update_UpToDateText, AppInfo.Version)));
            upToDate.Close();
        }
        using (new ServicesStandIn(latest: "99.0.0"))
        {
            var offer = await Wait.ForWindow<MessageDialog>(updater.CheckFromMenu);
            Assert.Contains(offer.GetVisualDescendants().OfType<SelectableTextBlock>(), t => t.Text!.EndsWith("What's new in 99.0.0: the stand-in's notes."));
            Click(offer.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == Strings.Update_Later));
            await Wait.Until(() => !offer.IsVisible);
        }

        // Port 0 lets the system pick a free port. Stopping the listener straight away leaves an
        // address where nothing listens, so the check fails as offline.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        Environment.SetEnvironmentVariable("BELSAREL_SERVICES", $"http://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}/");
        closed.Stop();
        try
        {
            var offline = await Wait.ForWindow<MessageDialog>(updater.CheckFromMenu);
            Assert.Equal(Strings.Update_CheckFailedTitle, offline.Title);
            Assert.True(Says(offline, Strings.Update_ErrorOffline));
            offline.Close();
            // After the failure, the menu goes back to offering a plain check.
            Assert.Equal(Strings.Update_MenuCheck, updater.MenuTitle);
        }
        finally
        {
            Environment.SetEnvironmentVariable("BELSAREL_SERVICES", null);
        }
    });
}
