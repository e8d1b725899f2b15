using Avalonia;
using Avalonia.Threading;
using Tmds.DBus.Protocol;
namespace SolraZo.Platform;

/// <summary>
/// One per session: a desktop command only ever reaches a single instance.  The first process to
/// start takes the D-Bus name; any later one finds it busy, sends its command to that process, and exits.
/// </summary>
public sealed class SingleInstance : IPathMethodHandler
{
    const string ObjectPath = "/com/belsarel/SolraZo";
    const string Interface = "com.belsarel.SolraZoConnections";

    Action<string>? _command;
    public string Path => ObjectPath;
    public bool HandlesChildPaths => false;

    /// <summary>
    /// Takes the single-instance name, or returns null when another process already has it.  The
    /// command callback keeps receiving messages for as long as the instance lives.
    /// </summary>
    public static async Task<SingleInstance?> TryClaimAsync(Action<string> onCommand)
    {
        var connection = Bus.Session;
        // The handler is registered before the name is requested, so a command sent right after
        // the claim finds the object.
        var instance = new SingleInstance { _command = onCommand };
        connection.AddMethodHandler(instance);
        // The bus name is the interface string itself.
        if (await connection.TryRequestNameAsync(Interface, RequestNameOptions.None))
            return instance;
        // When another process owns the name, this one stops answering at the path.
        connection.RemoveMethodHandler(ObjectPath);
        return null;
    }

    /// <summary>Whether another instance already owns the name.</summary>
    public static Task<bool> IsRunningAsync() => Bus.HasOwnerAsync(Interface);

    /// <summary>Sends a command to the running instance.</summary>
    public static Task SendAsync(string command) =>
        Bus.CallAsync(Interface, ObjectPath, Interface, "Command", "s", (ref MessageWriter w) => w.WriteString(command));

    public ValueTask HandleMethodAsync(MethodContext context)
    {
        var request = context.Request;
        // Anything but Command with one string argument is answered with an unknown-method error.
        if (request.InterfaceAsString != Interface || request.MemberAsString != "Command" || request.SignatureAsString != "s")
        {
            context.ReplyUnknownMethodError();
            return ValueTask.CompletedTask;
        }
        var command = request.GetBodyReader().ReadString();
        // D-Bus callbacks run off the UI thread; hop back for anything that touches a window.
        if (Application.Current is not null)
            Dispatcher.UIThread.Post(() => _command?.Invoke(command));
        // An empty reply completes the sender's call, so the sending process can exit.
        using var reply = context.CreateReplyWriter(null);
        context.Reply(reply.CreateMessage());
        return ValueTask.CompletedTask;
    }
}
