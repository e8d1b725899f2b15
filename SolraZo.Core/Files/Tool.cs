using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace SolraZo.Core.Files;

/// <summary>One finished run of an external tool.</summary>
public sealed record ToolResult(int Status, string Output, string Errors);

/// <summary>The executable an operation needs is not installed or not on the PATH.</summary>
public sealed class ToolMissingException(string tool) : Exception($"'{tool}' is not installed or not on the PATH")
{
    public string Tool { get; } = tool;
}

/// <summary>A tool that the caller started and keeps running while its output is read as it arrives.</summary>
public interface IToolProcess : IDisposable
{
    bool HasExited { get; }
    string Errors { get; }
    void Stop();

    /// <summary>Everything the tool wrote to standard output. Only collected when it was requested.</summary>
    string Output => "";
}

/// <summary>
/// Reason returns the last non-empty line that is not connection chatter, or FileTexts.NoAnswer
/// when every line is filtered out. Splitting on both '\r' and '\n' turns each CRLF into an empty
/// entry, and the length check drops those. For example, "Warning: Permanently added
/// 'h'\r\nPermission denied (publickey).\r\n" gives "Permission denied (publickey).".
/// </summary>
public static class Tool
{
    /// <summary>
    /// The last thing a tool said that means something.
    /// ssh's verbose connection log has huge stretches before the answer, and diagnostics push that answer off the end of the window,
    /// so we cannot show from the top nor from the bottom.
    /// </summary>
    public static string Reason(string errors)
        => errors.Split('\n', '\r')
            .Select(line => line.Trim())
            .LastOrDefault(line => line.Length > 0
                                   && !line.StartsWith("Warning: Permanently added", StringComparison.Ordinal)
                                   && !line.StartsWith("** ", StringComparison.Ordinal)
                                   && !line.StartsWith("> ", StringComparison.Ordinal)
                                   && !line.StartsWith("< ", StringComparison.Ordinal)
                                   && !line.StartsWith("* ", StringComparison.Ordinal)
                                   && !line.StartsWith("{ ", StringComparison.Ordinal)
                                   && !line.StartsWith("} ", StringComparison.Ordinal))
        ?? FileTexts.NoAnswer;
}

/// <summary>The real runner, shared by macOS and Windows.</summary>
public sealed class ProcessToolRunner : IToolRunner
{
    /// <summary>The tools whose servers we started. Every exit path that is not ours — the owner's sign-out, a reboot, the OS relaunching the app — must take them down with us.</summary>
    private static readonly HashSet<Running> s_running = [];

    static ProcessToolRunner()
    {
        // This covers a normal exit. The signal handlers below cover the exits the OS asks for.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => StopAll();

        List<PosixSignalRegistration> registered = [];
        // A handler that leaves the signal uncancelled lets the default termination go ahead after
        // StopAll has run.
        foreach (PosixSignal signal in new[] { PosixSignal.SIGTERM, PosixSignal.SIGHUP, PosixSignal.SIGINT })
        {
            // Platforms that cannot register a given signal throw here, and that signal is simply
            // left out.
            try { registered.Add(PosixSignalRegistration.Create(signal, _ => StopAll())); }
            catch (PlatformNotSupportedException) { }
        }
        // The registrations are kept in a static field so they stay in force for the life of the
        // process.
        s_signals = registered.ToArray();
    }

    private static readonly PosixSignalRegistration[] s_signals;

    private static ProcessStartInfo Info(ToolCommand command, bool input)
    {
        // UseShellExecute must be false for any of the redirections below and for ArgumentList to
        // take effect.
        ProcessStartInfo start = new(command.Executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // Only when we write to it: UTF-8 without a byte order mark, so text with an accent or emoji arrives intact.
        if (input)
            start.StandardInputEncoding = new UTF8Encoding(false);
        // Each entry reaches the tool as one argument, so no quoting is done here.
        foreach (string argument in command.Arguments)
            start.ArgumentList.Add(argument);
        // Ours to remove from our environment so that a published tool uses its sibling instead — ldd follows $LD_LIBRARY_PATH before any file path.
        foreach (string key in command.RemoveEnvironment)
            start.Environment.Remove(key);
        // This runs after the removals, so a key that is both removed and given a value ends up
        // with the value.
        foreach ((string key, string value) in command.Environment)
            start.Environment[key] = value;
        return start;
    }

    private static Process Launch(ToolCommand command)
    {
        Process process = new() { StartInfo = Info(command, command.Input is not null) };
        try { process.Start(); }
        catch (Win32Exception) { process.Dispose(); throw new ToolMissingException(command.Executable); }
        return process;
    }

    /// <summary>Both reads start before we write and before we wait. A tool that fills its error buffer must not hold up a tool we are still writing to.</summary>
    public async Task<ToolResult> RunAsync(ToolCommand command, CancellationToken cancel = default)
    {
        // Checked before launching, so an already-cancelled call never starts a tool.
        cancel.ThrowIfCancellationRequested();
        using Process process = Launch(command);
        Task<string> output, errors;

        // The reads take no token so they are never abandoned mid-stream. They finish on their own
        // once the pipes close.
        output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            if (command.Input is not null)
                await process.StandardInput.WriteAsync(command.Input.AsMemory(), cancel).ConfigureAwait(false);
            // Closed even when there is no input, so a tool that reads stdin sees end-of-file
            // instead of waiting forever.
            process.StandardInput.Close();
        }
        // The tool stopped reading, and we learn it the way the tool would: from its own exit status, which is its answer.
        catch (IOException) { }
        // Cancelled while still writing: the tool is stopped, as when cancelled while waiting.
        catch (OperationCanceledException) { Kill(process); throw; }

        try { await process.WaitForExitAsync(cancel).ConfigureAwait(false); }
        catch (OperationCanceledException) { Kill(process); throw; }

        int status = process.ExitCode;
        // The reads end with the tool's output streams, which closed when it exited.
        string outputText = await output.ConfigureAwait(false);
        string errorText = await errors.ConfigureAwait(false);
        return new ToolResult(status, outputText, errorText);
    }

    /// <summary>Starts a tool we keep running, reading what it writes as it arrives.</summary>
    public IToolProcess Start(ToolCommand command) => new Running(Launch(command));

    /// <summary>How many servers we are still holding. Zero after SSHFS is down and the owner's disk is free again.</summary>
    public static int RunningCount { get { lock (s_running) return s_running.Count; } }

    /// <summary>The exits we are told about. The ones we are not — SIGKILL, a macOS password prompt — orphan the server, which is why we relaunch over one.</summary>
    public static void StopAll()
    {
        Running[] all;
        // The set is copied under the lock and the tools are stopped outside it, so a kill never
        // runs while the lock is held.
        lock (s_running) all = s_running.ToArray();
        foreach (Running tool in all) tool.Stop();
    }

    private sealed class Running : IToolProcess
    {
        private readonly Process _process;
        private readonly StringBuilder _errors = new();
        private readonly StringBuilder _output = new();
        private readonly ManualResetEventSlim _errorsEnded = new();

        public Running(Process process)
        {
            _process = process;
            // SSHFS reads nothing from us; the connection is given as a file, or in the URL for the test.
            process.StandardInput.Close();
            // The connection log goes to stderr with VERBOSE and arrives whenever ssh pleases; reading it only when we need it would block ssh on its own pipe.
            process.ErrorDataReceived += (_, e) =>
            {
                // A null line means stderr has ended, and Errors waits for this signal.
                if (e.Data is null) { _errorsEnded.Set(); return; }
                lock (_errors) _errors.AppendLine(e.Data);
            };
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data is not null)
                    lock (_output) { if (_output.Length < 64 * 1024) _output.AppendLine(e.Data); }
            };
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            // Added only once both reads are running, so StopAll only ever sees fully started
            // tools.
            lock (s_running) s_running.Add(this);
        }

        /// <summary>
        /// Asking a disposed process throws, and that is treated as exited.
        /// </summary>
        public bool HasExited { get { try { return _process.HasExited; } catch (InvalidOperationException) { return true; } } }
        public string Errors
        {
            get
            {
                // The reads end when the process does, and both might have happened without us in between.
                if (HasExited) _errorsEnded.Wait(TimeSpan.FromSeconds(2));
                lock (_errors) return _errors.ToString();
            }
        }
        public string Output { get { lock (_output) return _output.ToString(); } }
        /// <summary>
        /// Stop leaves the tool registered. Only Dispose removes it.
        /// </summary>
        public void Stop() => Kill(_process);
        public void Dispose()
        {
            // The tool is removed before it is killed, so a StopAll running at the same time skips
            // it.
            lock (s_running) s_running.Remove(this);
            Stop();
            _process.Dispose();
            _errorsEnded.Dispose();
        }
    }

    private static void Kill(Process process)
    {
        // The whole tree goes, so children the tool spawned do not keep running.
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }          // it left between the check and the kill
        catch (Win32Exception) { }
    }
}
