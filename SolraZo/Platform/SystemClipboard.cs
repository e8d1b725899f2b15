using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;

namespace SolraZo.Platform;

// The system clipboard, with KDE's password-manager hint so that clipboard managers that
// honour it keep what we write out of history. Managers that ignore it record the text
// as before, so treat it as best-effort.
public static class SystemClipboard
{
    static Window? s_host;
    static IClipboard? Clipboard
    {
        get
        {
            if (s_host is null)
            {
                // A hidden window is created on first use and reused, only as a source of an
                // IClipboard.
                s_host = new Window { ShowInTaskbar = false };
            }
            return s_host.Clipboard;
        }
    }

    static readonly DataFormat<byte[]> PasswordHint = DataFormat.CreateBytesPlatformFormat("x-kde-passwordManagerHint");
    /// <summary>
    /// These bytes are the hint's value. Only the presence of the hint format marks the entry as a
    /// password.
    /// </summary>
    static readonly byte[] Secret = "secret"u8.ToArray();

    static readonly string[] TextTypes =
    [
        "text/plain;charset=utf-8",
        "text/plain",
        "UTF8_STRING",
        "STRING",
        "TEXT"
    ];

    public static async Task<bool> SetTextAsync(string text, bool hideFromHistory = true)
    {
        try
        {
            var clipboard = Clipboard;
            if (clipboard is null)
            {
                return false;
            }
            var item = new DataTransferItem();
            item.SetText(text);
            if (hideFromHistory)
            {
                // RestoreAsync passes false, so restored text goes back into history as normal.
                item.Set(PasswordHint, Secret);
            }
            var data = new DataTransfer();
            data.Add(item);
            await clipboard.SetDataAsync(data).ConfigureAwait(true);
            return true;
        }
        catch (Exception error)
        {
            App.Log(error);
            return false;
        }
    }

    /// <summary>The clipboard's text, or null when it holds none.</summary>
    public static async Task<string?> GetTextAsync()
    {
        // On Wayland wl-paste reads the clipboard without our window having focus: the first text
        // type on offer is asked for, and the clipboard API answers when that fails.
        if (Desktop.IsWayland && Desktop.FindProgram("wl-paste") is { } program &&
            await RunAsync(program, ["--list-types"], null) is { } offered &&
            TextTypes.FirstOrDefault(type => offered.Split('\n').Contains(type)) is { } textType &&
            await RunAsync(program, ["--no-newline", "--type", textType], null) is { } text)
            return text;
        return Clipboard is { } clipboard ? await clipboard.TryGetTextAsync() : null;
    }

    // Put the text the user had back on the clipboard once a one-shot secret has been pasted.
    public static async Task RestoreAsync(string? previous)
    {
        // Null means there is nothing to restore, and the clipboard is left as it is.
        if (previous is null) return;

        // On Wayland wl-copy is tried first; otherwise, or if it fails, the clipboard API is used.
        if (Desktop.IsWayland && Desktop.FindProgram("wl-copy") is { } program &&
            await RunAsync(program, ["--type", "text/plain;charset=utf-8"], previous) is not null)
            return;
        // Reached when not on Wayland, when wl-copy is absent, or when it failed or exceeded the
        // three-second wait.
        await SetTextAsync(previous, false);
    }

    static async Task<string?> RunAsync(string program, string[] arguments, string? input)
    {
        try
        {
            var startInfo = new ProcessStartInfo(program)
            {
                UseShellExecute = false,
                RedirectStandardOutput = input is null,
                RedirectStandardInput = input is not null,
                RedirectStandardError = input is null
            };
            foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
            using var process = Process.Start(startInfo);
            if (process is null) return null;
            // When input is written, success returns "" rather than null. Only null means failure.
            var output = "";
            if (input is not null)
            {
                await process.StandardInput.WriteAsync(input);
                process.StandardInput.Close();
            }
            else output = await process.StandardOutput.ReadToEndAsync();
            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(3));
            // Waits at most 3 s. The resulting OperationCanceledException is caught below and
            // gives null.
            await process.WaitForExitAsync(timeout.Token);
            return process.ExitCode == 0 ? output : null;
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or System.IO.IOException or
                 InvalidOperationException or OperationCanceledException) { return null; }
    }
}
