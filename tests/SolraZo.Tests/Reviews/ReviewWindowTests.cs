/*
 * Walks the review window from the main window. It opens the window by the "review" command and
 * cancels, then opens it again from the menu. The send path runs through a name the service
 * rejects, an address nobody answers and finally a successful send. Afterwards the menu item is
 * disabled and the command opens nothing. The services address is read from BELSAREL_SERVICES,
 * which the test changes between sends.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using SolraZo.Foundation;
using SolraZo.Resources;
using SolraZo.Views;

using SolraZo.Core.Tests.Reviews;

namespace SolraZo.Tests.Reviews;

/// <summary>
/// Tests in the same xUnit collection never run in parallel, and this test changes a process-wide
/// environment variable.
/// </summary>
[Collection("services")]
public class ReviewWindowTests
{
    /// <summary>
    /// Raises the Click routed event directly, MenuItem's for menu items and Button's otherwise,
    /// with no pointer input.
    /// </summary>
    static void Click(Control control) => control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

    static MenuItem ReviewItem(MainWindow main)
    {
        // The app menu button is found by its automation name or its tooltip. The review entry
        // then carries one of two captions, depending on whether a review was already sent.
        Click(main.GetVisualDescendants().OfType<Button>().First(b => AutomationProperties.GetName(b) == "BelsaRel Connect" || ToolTip.GetTip(b) as string == "BelsaRel Connect"));
        return main.LastMenuItems.OfType<MenuItem>().Single(i => i.Header as string is { } h && (h == Strings.Review_Command || h == Strings.Review_SentCommand));
    }

    [Fact]
    public Task ReviewIsCheckedThenSentOnceAndNothingOpensAgain() => Harness.Run(async () =>
    {
        using var services = new ServicesStandIn();
        var main = Harness.Window();
        // --review: the window opens, and Cancel closes it with nothing sent.
        var review = await Wait.ForWindow<ReviewWindow>(() => App.Current!.HandleCommand("review"));
        Click(review.GetVisualDescendants().OfType<Button>().First(b => b.IsCancel));
        Assert.False(review.IsVisible);

        review = await Wait.ForWindow<ReviewWindow>(() => Click(ReviewItem(main)));
        TextBox Box(string name) => review.GetVisualDescendants().OfType<TextBox>().Single(b => AutomationProperties.GetName(b) == name);
        bool Says(string text) => review.GetVisualDescendants().OfType<TextBlock>().Any(t => t.IsVisible && t.Text == text);
        var send = review.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == Strings.Review_Send);
        Box(Strings.Review_Text).Text = "Opens every session I need, and quickly.";
        Box(Strings.Review_Name).Text = "see https://spam.example";
        // With text and a name but no stars, Send stays disabled; choosing five stars enables it.
        Assert.False(send.IsEnabled);
        Click(review.GetVisualDescendants().OfType<Button>().First(b => AutomationProperties.GetName(b) == string.Format(Strings.Review_Stars, 5)));
        Assert.True(send.IsEnabled);

        Click(send);
        // A name containing a link is refused: the invalid-name message appears and Send becomes
        // usable again.
        await Wait.Until(() => Says(Strings.Review_InvalidName) && send.IsEnabled);

        // Starting a listener on port 0 takes a free port, and stopping it leaves an address
        // nobody answers, so the send ends with the try-later message.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        Environment.SetEnvironmentVariable("BELSAREL_SERVICES", $"http://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}/");
        closed.Stop();
        const string name = "Ana Beatriz Carvalho dos Santos de Oliveira Lima";
        Box(Strings.Review_Name).Text = name;
        Click(send);
        await Wait.Until(() => Says(Strings.Review_TryLater) && send.IsEnabled);

        Environment.SetEnvironmentVariable("BELSAREL_SERVICES", services.Address);
        var thanks = await Wait.ForWindow<MessageDialog>(() => Click(send));
        Assert.Contains(thanks.GetVisualDescendants().OfType<SelectableTextBlock>(), t => t.Text == Strings.Review_ThanksText);
        // services.Log() records each post, and the body of the last one must carry the long name.
        Assert.Equal(name, (string?)services.Log().Last()!["body"]!["name"]);
        thanks.Close();
        await Wait.Until(() => !review.IsVisible);

        Assert.True(ReviewWindow.Installation.ReviewSent);
        var item = ReviewItem(main);
        Assert.Equal(Strings.Review_SentCommand, item.Header);
        Assert.False(item.IsEnabled);
        // The count of opened windows is taken first, so only windows opened after the command are
        // checked.
        var opened = Wait.Opened.Count;
        App.Current!.HandleCommand("review");
        Harness.Settle();
        Assert.DoesNotContain(Wait.Opened.Skip(opened), window => window is ReviewWindow);
        // Exactly one post to /reviews with this name shows that neither failed attempt reached
        // the service.
        Assert.Single(services.Log(), post => (string?)post!["path"] == "/reviews" && (string?)post["body"]!["name"] == name);
    });
}
