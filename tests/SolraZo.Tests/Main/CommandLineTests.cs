/*
 * Starts the built program as a child process with chosen arguments and environment, and checks
 * its exit code, standard output and standard error. The cases are the version, diagnostics, the
 * self-test, askpass mode and a missing D-Bus session bus. The last test claims the
 * single-instance name inside this test process, then starts a second copy on the same bus and
 * waits for its command to arrive through the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using SolraZo.Core.Sessions;
using SolraZo.Platform;
using SolraZo.Tests.Platform;

namespace SolraZo.Tests.Main;

/// <summary>The jobs of the command line, through the built program.</summary>
public class CommandLineTests
{
    /// <summary>Runs SolraZo.dll, built next to the tests, and waits for it to end.</summary>
    internal static (int Code, string Output, string Error) Start(Dictionary<string, string>? environment, params string[] args)
    {
        // When DOTNET_HOST_PATH is set, it names the dotnet host to use; otherwise "dotnet" is
        // looked up on PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SolraZo.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // The askpass variable is removed from the inherited environment, so the program starts in
        // its normal mode unless a test puts the variable back through environment.
        start.Environment.Remove(Askpass.Variable);
        // Entries in environment override inherited values of the same name.
        foreach (var (name, value) in environment ?? new()) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        // Both streams are read asynchronously before waiting, so a child that fills one pipe
        // cannot stall while the test waits for it to exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // After 60 seconds the whole process tree is killed, and the TimeoutException carries the
        // arguments.
        if (!process.WaitForExit(60_000)) { process.Kill(true); throw new TimeoutException(string.Join(" ", args)); }
        return (process.ExitCode, output.Result, error.Result);
    }

    [Fact]
    public void VersionPrintsTheProductAndBuild()
    {
        var (code, output, _) = Start(null, "--version");
        Assert.Equal(0, code);
        // The output must begin with the product name followed by a space.
        Assert.StartsWith("BelsaRel Connect ", output);
    }

    [Fact]
    public void DiagnoseReportsTheSetUp()
    {
        var (code, output, _) = Start(null, "--diagnose");
        Assert.Equal(0, code);
        Assert.Contains("app id: com.belsarel.SolraZoConnections", output);
        Assert.Contains("secret service: ", output);
    }

    [Fact]
    public void SelfTestPassesEveryCheck()
    {
        var report = Path.Combine(Harness.NewRoot(), "report.txt");
        // The self-test writes its report to the given path. No check may print FAIL, and the
        // report's last line must say the self-test passed.
        var (code, output, _) = Start(null, "--self-test", report);
        Assert.DoesNotContain("FAIL", output);
        Assert.Equal(0, code);
        Assert.EndsWith("Self-test passed", File.ReadAllText(report).Trim());
    }

    [Fact]
    public void AskpassModeAnswersFromTheAppsSocket()
    {
        using var server = new AskpassServer("s3cret", 1, Harness.NewRoot());
        // The two arguments together form the prompt text, and standard output must carry only the
        // server's answer.
        var (code, output, _) = Start(new() { [Askpass.Variable] = server.SocketPath }, "alex@host's", "password:");
        Assert.Equal(0, code);
        Assert.Equal("s3cret", output.Trim());
    }

    [Fact]
    public void WithoutABusItSaysWhyAndQuitEndsAtOnce()
    {
        // The bus address names a socket under a fresh root that was never created, so connecting
        // fails. --quit must still exit with 0 after printing the reason to standard error.
        var nowhere = "unix:path=" + Path.Combine(Harness.NewRoot(), "no-bus");
        var (code, _, error) = Start(new() { ["DBUS_SESSION_BUS_ADDRESS"] = nowhere }, "--quit");
        Assert.Equal(0, code);
        Assert.Contains("No D-Bus session bus", error);
    }

    /// <summary>
    /// This process holds the single-instance name on the tests' session bus, as a running copy
    /// would; a second start hands its command over and exits.
    /// </summary>
    [Fact]
    public async Task ASecondStartHandsItsCommandToTheRunningCopy()
    {
        await KeyringBus.ConnectAsync();
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TryClaimAsync runs under Harness.Run, and a non-null result means this process now owns
        // the name.
        var claimed = await Harness.Run(async () =>
            await SingleInstance.TryClaimAsync(command => received.TrySetResult(command)) is not null);
        Assert.True(claimed);
        // The child is given the test bus address. Exit code 0 means it handed its command over,
        // and on failure its standard error becomes the assertion message.
        var (code, _, error) = Start(new() { ["DBUS_SESSION_BUS_ADDRESS"] = KeyringBus.Address }, "--settings", "Users");
        Assert.True(code == 0, error);
        // The command reaches the running copy through its UI thread, which runs only inside Harness.Run.
        Assert.Equal("settings Users", await Harness.Run(async () =>
        {
            // Waits up to 200 passes of 50 ms, about 10 seconds, settling the UI on each pass. An
            // empty string on timeout makes the equality check fail.
            for (var i = 0; i < 200 && !received.Task.IsCompleted; i++) { Harness.Settle(); await Task.Delay(50); }
            return received.Task.IsCompleted ? received.Task.Result : "";
        }));
    }
}
