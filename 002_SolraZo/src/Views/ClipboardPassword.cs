using System;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using SolraZo.Platform;

namespace SolraZo.Views;

/// <summary>
/// Copy a password, then clear the clipboard a minute later. The check before
/// clearing matters: the user may have copied something else inside the minute.
/// </summary>
public static class ClipboardPassword
{
    public static async void Copy(Window owner, string password)
    {
        // If the sensitive copy fails, use the window's clipboard; without one, nothing is copied
        // and no clearing is scheduled.
        if (!await SystemClipboard.SetTextAsync(password, hideFromHistory: true))
        {
            var clipboard = owner.Clipboard; if (clipboard is null) return;
            await clipboard.SetTextAsync(password);
        }
        DispatcherTimer.RunOnce(async () =>
        {
            // Clipboard access can fail when the timer fires; those errors are ignored.
            try
            {
                if (await SystemClipboard.GetTextAsync() != password) return;
                _ = await SystemClipboard.SetTextAsync("", hideFromHistory: true);
            }
            catch (Exception ex) when (ex is System.IO.IOException or System.InvalidOperationException) { }
        }, TimeSpan.FromSeconds(60));
    }
}
