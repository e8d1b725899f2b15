/*
 * Sends review drafts through ReviewClient over HTTP and checks which ReviewResult each answer
 * maps to. Send builds a fresh transport and request for every call from one installation id,
 * version and system, so repeated sends come from the same installation.
 */
using System.Net;
using System.Net.Sockets;
using SolraZo.Core.Reviews;

namespace SolraZo.Core.Tests.Reviews;

[Collection("services")]
public class ReviewClientTests
{
    const string Text = "Opens every session I need, and quickly.";
    readonly Guid _installation = Guid.NewGuid();

    async Task<ReviewResult> Send(ReviewDraft draft, string language = "en")
    {
        using var transport = new HttpReviewTransport();
        return await new ReviewClient(transport).SendAsync(ReviewRequest.For(draft, _installation, "1.0.0", "Debian 12", language));
    }

    [Fact]
    public async Task ServiceSendsOnceAndNamesARefusedField()
    {
        using var services = new ServicesStandIn();
        // A refusal names the field the service rejected, here the name with a link in it.
        Assert.Equal(new ReviewResult.Invalid("name", ReviewField.Name), await Send(new(5, "see https://spam.example", Text)));
        // An unknown language has no matching ReviewField, so the field is null.
        Assert.Equal(new ReviewResult.Invalid("language", null), await Send(new(5, "Ana", Text), "xx"));
        // Spaces and the line break inside the name are collapsed and trailing line breaks are
        // dropped before sending, as the logged body below shows.
        Assert.Equal(new ReviewResult.Sent(), await Send(new(4, " Ana \n Lima ", Text + "\r\n")));
        // A second accepted draft from the same installation is refused as already reviewed.
        Assert.Equal(new ReviewResult.AlreadyReviewed(), await Send(new(4, "Ana", Text)));

        // Index 2 is the third post, the one accepted, because the two refused drafts were logged
        // as well.
        var sent = services.Log()[2]!["body"]!;
        Assert.Equal("Ana Lima", (string?)sent["name"]);
        Assert.Equal(Text, (string?)sent["text"]);
        Assert.Equal(_installation.ToString("D"), (string?)sent["installation"]);
    }

    [Fact]
    public async Task ServiceThatDoesNotAnswerIsTriedLater()
    {
        // Binding port 0 and stopping again yields a port with no listener, so the client's
        // connection is refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        // Points the client at that port for this test only; the finally block clears it so later
        // tests use the usual services.
        Environment.SetEnvironmentVariable("BELSAREL_SERVICES", $"http://127.0.0.1:{port}/");
        try
        {
            Assert.IsType<ReviewResult.TryLater>(await Send(new(5, "Ana", Text)));
        }
        finally
        {
            Environment.SetEnvironmentVariable("BELSAREL_SERVICES", null);
        }
    }
}
