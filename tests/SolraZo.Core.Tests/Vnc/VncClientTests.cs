/*
 * Connects a real VncClient to local servers and reads the outcome from two callbacks turned into
 * tasks. Start returns once the first update arrives, the connection ends or ten seconds pass,
 * whichever comes first. Tests then check which task completed instead of relying on timing.
 */
using SolraZo.Core.Vnc;

namespace SolraZo.Core.Tests.Vnc;

/// <summary>Against the Xvnc servers that .ci/servers/vnc.sh starts: 5901 with a password, 5902 without.</summary>
public class VncClientTests
{
    static async Task<(VncClient Client, Task<VncException?> Ended, Task Updated)> Start(int port, string password)
    {
        var client = new VncClient(new VncFrame());
        // Continuations run asynchronously, so an awaiting test does not resume on the client's
        // thread inside the callback.
        var ended = new TaskCompletionSource<VncException?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var updated = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Ended receives null or the VncException saying why the connection ended; TrySetResult
        // ignores any later call.
        client.Ended = failure => ended.TrySetResult(failure);
        client.Updated = () => updated.TrySetResult();
        client.Start("127.0.0.1", port, "", password);
        await Task.WhenAny(ended.Task, updated.Task, Task.Delay(10000));
        return (client, ended.Task, updated.Task);
    }

    [Fact]
    public async Task SignsInAndReceivesTheRemoteScreen()
    {
        var (client, ended, updated) = await Start(5901, "vncpass1");
        // On failure the message shows the ending exception's text, or says that no update came.
        Assert.True(updated.IsCompleted, ended.IsCompleted ? ended.Result?.Message : "no update");
        Assert.Equal((800, 600), (client.Frame.Width, client.Frame.Height));
        client.SendPointer(10, 10, 0);
        client.SendKey('a', true);
        client.SendKey('a', false);
        client.Stop();
        // A stop by the client also ends through Ended, with the failure Stopped.
        Assert.Equal(VncFailure.Stopped, (await ended)?.Failure);
    }

    [Fact]
    public async Task AWrongPasswordFailsTheSignInAndNoPasswordIsNeededWhereNoneIsSet()
    {
        var (_, ended, _) = await Start(5901, "wrong");
        Assert.Equal(VncFailure.SignIn, (await ended)?.Failure);
        var (_, none, _) = await Start(5901, "");
        // An empty password against the protected server is a sign-in failure as well.
        Assert.Equal(VncFailure.SignIn, (await none)?.Failure);
        var (open, _, updated) = await Start(5902, "");
        Assert.True(updated.IsCompleted);
        open.Stop();
    }

    [Fact]
    public async Task AServerThatIsNotThereIsUnreachable()
    {
        // No server listens on this port, so the connection fails as Unreachable.
        var (_, ended, _) = await Start(5999, "");
        Assert.Equal(VncFailure.Unreachable, (await ended)?.Failure);
    }
}
