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
        // and no clearing is scheduled. The clearing goes the same way as the copy.
        IClipboard? fallback = null;
        if (!await SystemClipboard.SetTextAsync(password, hideFromHistory: true))
        {
            fallback = owner.Clipboard; if (fallback is null) return;
            await fallback.SetTextAsync(password);
        }
        DispatcherTimer.RunOnce(async () =>
        {
            // Clipboard access can fail when the timer fires; those errors are ignored.
            try
            {
                if (fallback is not null)
                {
                    if (await fallback.TryGetTextAsync() == password) await fallback.SetTextAsync("");
                    return;
                }
                if (await SystemClipboard.GetTextAsync() != password) return;
                _ = await SystemClipboard.SetTextAsync("", hideFromHistory: true);
            }
            catch (Exception ex) when (ex is System.IO.IOException or System.InvalidOperationException) { }
        }, TimeSpan.FromSeconds(60));
    }
}
