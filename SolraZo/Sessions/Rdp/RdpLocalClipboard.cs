using System.Diagnostics;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;

namespace SolraZo.Sessions.Rdp;

/// <summary>What the local clipboard has to offer: text, or files to paste into the remote one.</summary>
internal static class RdpLocalClipboard
{
    private static readonly DataFormat<string> UriListText = DataFormat.CreateStringPlatformFormat("text/uri-list");
    private static readonly string[] TextTypes = ["text/plain;charset=utf-8", "UTF8_STRING", "text/plain", "STRING", "TEXT"];

    /// <summary>
    /// Either part can be null: no text, or no file: entries in either clipboard form.
    /// </summary>
    public static async Task<(string Text, string Files)> ReadAsync(IClipboard clipboard)
    {
        return (await clipboard.TryGetTextAsync(), await FilesAsync(clipboard));
    }

    private static async Task<string?> FilesAsync(IClipboard clipboard)
    {
        try
        {
            // Copied files also come as text/uri-list - so ask for the plain list first.
            if (UriList((await clipboard.TryGetValueAsync(UriListText))?.Split('\n')) is { } listed)
                return listed;
        }
        catch (Exception)
        {
            // Then the storage items are asked for below.
        }

        try
        {
            // Items without an absolute URI are dropped here, and UriList keeps only the file:
            // ones.
            return UriList((await clipboard.TryGetFilesAsync())?.Select((IStorageItem item) =>
            {
                return item.Path.IsAbsoluteUri ? item.Path.AbsoluteUri : null;
            }));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Same files or none - the order and escaping do not matter.</summary>
    public static bool SameFiles(string? a, string? b)
    {
        static string[] Paths(string list)
        {
            return list.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(Uri.UnescapeDataString).Order(StringComparer.Ordinal).ToArray();
        }

        // Two nulls are the same. A null against any list never is.
        return a == null || b == null ? a == b : Paths(a).AsSpan().SequenceEqual(Paths(b));
    }

    public static string? UriList(IEnumerable<string?>? entries)
    {
        if (entries == null) return null;
        var list = new System.Text.StringBuilder();
        foreach (var entry in entries)
        {
            var item = entry?.Trim() ?? "";
            if (item.StartsWith("file://", StringComparison.Ordinal)) list.Append(item).Append("\r\n");
        }

        // With nothing kept the result is null, not an empty string, so an empty list reads as no
        // files.
        return list.Length == 0 ? null : list.ToString();
    }

    // The command's own standard output - with a timeout so a tool that wants something cannot hang the app.
    private static async Task<string?> RunAsync(string program, params string[] arguments)
    {
        try
        {
            var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, StandardOutputEncoding = System.Text.Encoding.UTF8 };
            foreach (var argument in arguments) start.ArgumentList.Add(argument);
            using var process = Process.Start(start);
            if (process == null) return null;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            // Reading starts before the wait, so a child that fills the output pipe cannot block
            // its own exit.
            var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
            try
            {
                await process.WaitForExitAsync(timeout.Token);
                // A nonzero exit yields null even when there was output.
                return process.ExitCode == 0 ? await output : null;
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(); } catch (Exception) { /* already gone */ }
                return null;
            }
        }
        catch (Exception)
        {
            return null;
        }
    }
}
