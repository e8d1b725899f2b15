namespace SolraZo.Core.Sessions;

using System.Net.Sockets;
using System.Text;

/// <summary>
/// The askpass protocol's other end. OpenSSH runs SSH_ASKPASS and reads the password from its
/// stdout; that child asks this listener over a Unix socket, which is how the answer reaches it.
/// </summary>
///
/// <remarks>
/// The directory is created mode 0700 here rather than relying on an umask being one.
/// </remarks>
public sealed class AskpassServer : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly Socket _listener;
    private readonly Func<string, CancellationToken, Task<string?>> _answer;

    /// <summary>The socket that SOLRAZO_ASKPASS is set to.</summary>
    public string SocketPath { get; }

    /// <summary>Answers password prompts with <paramref name="password"/>, at most <paramref name="answers"/> times.</summary>
    public AskpassServer(string password, int answers = 1, string? directory = null)
        : this(SavedPassword(password, answers), directory)
    {
    }

    public AskpassServer(Func<string, CancellationToken, Task<string?>> answer, string? directory = null)
    {
        _answer = answer;
        directory ??= DefaultDirectory();

        // The mode is set even when the directory already existed, so an existing one is tightened
        // to 0700 as well.
        Directory.CreateDirectory(directory);
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        // The random suffix lets several servers share the directory without their socket paths
        // clashing.
        SocketPath = Path.Combine(directory, "ask-" + Guid.NewGuid().ToString("N")[..12]);
        _listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        _listener.Bind(new UnixDomainSocketEndPoint(SocketPath));
        _listener.Listen(4);
        // The socket is already bound and listening, so SocketPath can be connected to as soon as
        // the constructor returns.
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Gives the saved password to the first password prompt and asks <paramref name="ask"/> for everything after it.</summary>
    public static Func<string, CancellationToken, Task<string?>> SavedThenAsk(
        string password, Func<string, CancellationToken, Task<string?>> ask)
    {
        var used = 0;
        // Interlocked.Exchange lets exactly one password prompt take the saved password, even when
        // prompts race. Any later password prompt, and every other prompt, goes to ask.
        return (prompt, cancel) => !Askpass.IsPasswordPrompt(prompt) || Interlocked.Exchange(ref used, 1) != 0
            ? ask(prompt, cancel)
            : Task.FromResult<string?>(password);
    }

    /// <summary>Only a password, and only <paramref name="answers"/> times.</summary>
    private static Func<string, CancellationToken, Task<string?>> SavedPassword(string password, int answers)
        => (prompt, _) => Task.FromResult<string?>(
            Askpass.IsPasswordPrompt(prompt) && Interlocked.Decrement(ref answers) >= 0 ? password : null);

    private static string DefaultDirectory()
    {
        var runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        // Falls back to the temp directory when XDG_RUNTIME_DIR is unset, empty or missing.
        // The temp directory is shared by every user, so each user gets a folder of their own there.
        return !string.IsNullOrEmpty(runtime) && Directory.Exists(runtime)
            ? Path.Combine(runtime, "solrazo")
            : Path.Combine(Path.GetTempPath(), "solrazo-" + Environment.UserName);
    }

    /// <summary>The environment every OpenSSH process this app starts is given, including the one OpenSSH runs to ask.</summary>
    public Dictionary<string, string> ToolEnvironment(string executable) => new()
    {
        ["SSH_ASKPASS"] = executable,
        ["SSH_ASKPASS_REQUIRE"] = "force",
        [Askpass.Variable] = SocketPath,
    };

    private async Task ServeAsync()
    {
        try
        {
            // Clients are served one at a time, each for a single prompt and a single answer.
            while (!_stop.IsCancellationRequested)
            {
                using var client = await _listener.AcceptAsync(_stop.Token).ConfigureAwait(false);
                using var stream = new NetworkStream(client);
                using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true);

                string? answer;
                // A client that closes without sending a line is treated as an empty prompt.
                var prompt = await reader.ReadLineAsync(_stop.Token).ConfigureAwait(false) ?? "";
                try
                {
                    // A handler that throws counts as no answer. Only cancellation ends the loop.
                    answer = await _answer(prompt, _stop.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    answer = null;
                }

                // With no answer nothing is written. The connection closes, so the askpass child
                // reads end of stream and exits 1.
                if (answer is not null)
                {
                    await stream.WriteAsync(Encoding.UTF8.GetBytes(answer + "\n"), _stop.Token).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (SocketException)
        {
        }
        catch (IOException)
        {
        }
    }

    public void Dispose()
    {
        // Cancelling first lets the loop treat the exception from the disposed listener as a stop.
        _stop.Cancel();
        _listener.Dispose();
        try
        {
            // The socket file outlives the listener unless it is deleted.
            File.Delete(SocketPath);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>
/// What the app does when OpenSSH runs it as its askpass: it passes the prompt to the parent's
/// socket and prints the answer it gets back.
/// </summary>
public static class Askpass
{
    /// <summary>Set by the parent to the socket it answers on.</summary>
    public const string Variable = "SOLRAZO_ASKPASS";

    public static bool IsPasswordPrompt(string prompt)
    {
        // Compared without case. Prompts that mention a passphrase, such as one for a key, are
        // never treated as password prompts.
        prompt = prompt.ToLowerInvariant();
        return prompt.Contains("password") && !prompt.Contains("passphrase");
    }

    /// <summary>
    /// Answers OpenSSH's prompt and returns the process exit code, or null when this invocation is
    /// the ordinary one (no variable set) and the caller should carry on with its usual work.
    /// </summary>
    public static int? AnswerIfAsked(string[] args, TextWriter output)
    {
        var socket = Environment.GetEnvironmentVariable(Variable);
        // OpenSSH passes the prompt as arguments, so they are joined back into one line.
        return string.IsNullOrEmpty(socket) ? null : Answer(socket, string.Join(" ", args), output);
    }

    public static int Answer(string socketPath, string prompt, TextWriter output)
    {
        try
        {
            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            socket.Connect(new UnixDomainSocketEndPoint(socketPath));
            using var stream = new NetworkStream(socket);
            // The server reads a single line, so a prompt with line breaks would otherwise be cut
            // at its first one.
            stream.Write(Encoding.UTF8.GetBytes(prompt.ReplaceLineEndings(" ") + "\n"));

            using var reader = new StreamReader(stream, Encoding.UTF8);
            var answer = reader.ReadLine();
            if (answer is null)
            {
                return 1; // no answer: exit nonzero rather than hang on its own prompt
            }

            // OpenSSH takes the password from this process's stdout.
            output.WriteLine(answer);
            output.Flush();
            return 0;
        }
        catch (SocketException)
        {
            return 1;
        }
        catch (IOException)
        {
            return 1;
        }
    }
}
