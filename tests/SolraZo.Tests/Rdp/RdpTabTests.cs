using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using SolraZo.Core.Sessions;
using SolraZo.Resources;
using SolraZo.Sessions;
using SolraZo.Views;

using SolraZo.Core.Tests.Rdp;

namespace SolraZo.Tests.Rdp;

/// <summary>
/// An RDP tab opened from the main window's sample location (dc01, EXAMPLE\alex), answered through
/// the app's own dialogs, with the stand-in bridge library (SOLRAZO_RDPBRIDGE), which accepts only
/// <see cref="Bridge.Password"/>.
/// </summary>
public sealed class RdpTabTests
{
    private static Task UntilAsync(Func<bool> done) => Harness.Until(done, "", 10);

    /// <summary>Clicks the button that reads label in the dialog that is open, after typing the password into it.</summary>
    private static async Task AnswerAsync(string label, string? password = null)
    {
        await UntilAsync(() => Harness.Opened.Any(dialog => dialog.IsVisible && dialog is not MainWindow));
        Window dialog = Harness.Opened.Last(dialog => dialog.IsVisible && dialog is not MainWindow);
        if (password != null)
        {
            dialog.GetVisualDescendants().OfType<TextBox>().Single(box => box.PasswordChar != default).Text = password;
        }
        Click(dialog, label);
        await UntilAsync(() => !dialog.IsVisible);
    }

    private static void Click(Visual root, string label) =>
        root.GetVisualDescendants().OfType<Button>().First(button => button.Content as string == label)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [Fact]
    public Task AWrongPasswordOffersEnterPasswordAndTheRightOneSignsIn() => Harness.Run(async () =>
    {
        string password = Bridge.Password;
        var window = Harness.Window();
        OpenSession session = App.Sessions!.Open(App.Store!.Connections.First(c => c.Name == "dc01"));

        await AnswerAsync(Strings.Certificate_TrustOnce);
        await AnswerAsync(Strings.SignIn_Button, "wrong");
        await UntilAsync(() => session.View.End?.SignInFailed == true);
        Harness.Settle();
        Click(window, Strings.Main_EnterPassword);
        await AnswerAsync(Strings.Certificate_TrustOnce);
        await AnswerAsync(Strings.SignIn_Button, password);

        await UntilAsync(() => session.View.Status == SessionStatus.Connected);
        Assert.Equal(password, await App.Secrets.GetAsync("example\\alex"));
        App.Sessions.CloseAll();
    });
}
