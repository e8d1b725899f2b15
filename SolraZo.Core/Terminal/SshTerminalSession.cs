namespace SolraZo.Core.Terminal;

using SolraZo.Core.Connections;

/// <summary>
/// An ssh(1) client's terminal, as a pseudo terminal. Where a <i>shell</i> tab goes.
/// </summary>
/// <remarks>
/// <para>This is a client, not a server. Nothing listens: the user's own <c>ssh</c> runs in a
/// pseudo terminal and brings the user's own configuration -- agent, keys, ciphers, jumps.</para>
/// <para>When a password is asked for, the question goes through an askpass helper to the host's
/// dialog, with a saved password tried first when there is one.</para>
/// </remarks>
public sealed class SshTerminalSession(
    string program,
    IReadOnlyList<string> arguments,
    IReadOnlyDictionary<string, string?> environment,
    IDisposable? askpass = null) : TerminalSessionBase
{
    readonly string _program = program;
    readonly IReadOnlyList<string> _arguments = arguments;
    readonly IReadOnlyDictionary<string, string?> _environment = environment;
    readonly object _gate = new();
    readonly IDisposable? _askpass = askpass;
    Pty? _pty;

    /// <summary>A session to the connection, directly or over however many hops it has.</summary>
    public static SshTerminalSession For(
        ConnectionFile file,
        string name,
        Sessions.ISessionHost host,
        string program,
        string appExecutable,
        string home,
        IReadOnlyList<JumpHop>? hops = null,
        SignInMarker? signedIn = null)
    {
        // With hops, one router answers prompts for every hop and is given the saved password
        // itself, so remembered is false here. No askpass is set up without an app executable to
        // act as the helper.
        if (hops is { Count: > 0 } && appExecutable.Length > 0)
        {
            var key = SshCommand.PasswordKey(file);
            var route = new Sessions.AskpassServer(
                new Sessions.SshPromptRouter(host, name, hops, key, key is null ? null : host.SavedPassword(key), true).AnswerAsync);
            return new SshTerminalSession(
                program,
                SshCommand.Arguments(file, home, false, hops, program, signedIn),
                SshCommand.Environment(SshCommand.ProcessEnvironment(), route.ToolEnvironment(appExecutable)),
                route);
        }
        Sessions.AskpassServer? askpass = null;
        var remembered = false;
        // Direct connections get an askpass only when the connection has a password key.
        if (SshCommand.PasswordKey(file) is { } passwordKey && appExecutable.Length > 0)
        {
            // An empty saved password counts as none.
            if (host.SavedPassword(passwordKey) is { Length: > 0 } saved)
            {
                askpass = new Sessions.AskpassServer(
                    Sessions.AskpassServer.SavedThenAsk(saved, AskInDialog(name, passwordKey, host)));
                // The argument list is built knowing a saved password will be offered first.
                remembered = true;
            }
            else
                askpass = new Sessions.AskpassServer(AskInDialog(name, passwordKey, host));
        }

        var arguments = SshCommand.Arguments(file, home, remembered, hops, program, signedIn);
        var environment = SshCommand.Environment(SshCommand.ProcessEnvironment(), askpass?.ToolEnvironment(appExecutable));
        return new SshTerminalSession(program, arguments, environment, askpass);
    }

    /// <summary>What the host says when ssh asks. Saves the answer exactly when asked to.</summary>
    public static Func<string, CancellationToken, Task<string?>> AskInDialog(string name, string key, Sessions.ISessionHost host)
    {
        // Captured once per delegate, so a cancel holds for this session's later prompts only.
        var cancelled = false;
        return async (prompt, _) =>
        {
            if (cancelled)
                return null;
            var password = Sessions.Askpass.IsPasswordPrompt(prompt);
            var answer = await host.AskSecretAsync(new Sessions.SecretRequest(name, prompt.Trim(), password)).ConfigureAwait(false);
            if (answer is null)
            {
                cancelled = true;
                // Once the user cancels, every later prompt of this session is cancelled too.
                return null;
            }
            // Saved only when Askpass classes the prompt as a password prompt, the user asked to
            // remember it, and it is not empty.
            if (password && answer.Remember && answer.Text.Length > 0)
                host.SavePassword(key, answer.Text);
            return answer.Text;
        };
    }

    public override void Start(int columns, int rows)
    {
        Pty pty;
        try
        {
            // Spawn failures of these kinds end the session with a message. Any other exception
            // reaches the caller of Start.
            pty = Pty.Start(_program, _arguments, _environment, workingDirectory: null, columns, rows);
        }
        catch (Exception e) when (e is IOException or PlatformNotSupportedException or DllNotFoundException or EntryPointNotFoundException)
        {
            // A client could not even be spawned: name it, and end. Never a terminal that waits.
            _askpass?.Dispose();
            RaiseEnded(new TerminalSessionEnd(null, e.Message));
            return;
        }

        // Guards against Dispose running during the spawn. Release then found _pty null, so the
        // new pty is disposed here; otherwise Release will find it.
        lock (_gate)
        {
            if (IsDisposed)
            {
                pty.Dispose();
                return;
            }

            _pty = pty;
        }
        // Raised once the pty exists, before any output is read.
        RaiseConnected();
        StartWriting(data =>
        {
            // Keys go to the pty as they are: the pty and ssh decide what they mean.
            pty.Stream.Write(data);
            return Task.CompletedTask;
        });

        // Output is read on a thread of its own: the read blocks until the client writes or exits.
        var reading = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        new Thread(() =>
        {
            // One 16 KiB buffer is reused, so each chunk is copied before it is raised.
            var buffer = new byte[16 * 1024];
            try
            {
                int n;
                while ((n = pty.Stream.Read(buffer, 0, buffer.Length)) > 0)
                    RaiseOutput(buffer.AsSpan(0, n).ToArray());
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
            // Set on EOF and on a failing stream alike, so the end task always learns the reader
            // stopped.
            reading.TrySetResult();
        })
        { IsBackground = true, Name = "ssh output" }.Start();

        // A client is different from a shell here: it answers a dropped link and a refused host
        // with text on the pty, so the tab is given the rest of that output before it ends.
        _ = Task.Run(async () =>
        {
            // First wait for either the reader to hit EOF or the process to exit.
            await Task.WhenAny(reading.Task, pty.Exit).ConfigureAwait(false);
            // Then give the other up to 1.5 s, so text the client prints after exiting still
            // reaches the tab.
            await Task.WhenAny(Task.WhenAll(reading.Task, pty.Exit), Task.Delay(1500)).ConfigureAwait(false);
            // If the process has not exited within that window, the exit code is null.
            var code = pty.Exit.IsCompletedSuccessfully ? pty.Exit.Result : (int?)null;
            // The pty is disposed only after Ended has been reported.
            _askpass?.Dispose();
            RaiseEnded(new TerminalSessionEnd(code, null));
            pty.Dispose();
        });
    }

    public override void Resize(int columns, int rows)
    {
        // The lock orders Resize against Start assigning the pty and Release disposing it. Before
        // Start, it does nothing.
        lock (_gate)
            _pty?.Resize(columns, rows);
    }

    protected override void Release()
    {
        lock (_gate)
            _pty?.Dispose();
        _askpass?.Dispose();
    }
}
