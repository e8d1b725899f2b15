using System.Diagnostics;
using System.Linq;
using SolraZo.Foundation;
namespace SolraZo.Platform;

/// <summary>
/// How easily the Super key (the OS key - Meta/Win) can take the Local tab's place.  A held key
/// the desktop's own shortcut already claims can never reach us, and the desktops that claim it by
/// default let it be given up in their settings: the person, not the preset, decides which tab Super
/// selects.
/// </summary>
public static class SuperKey
{
    public enum Reach
    {
        /// <summary>Free: Super reaches the app when no other shortcut uses it.</summary>
        Yes,
        /// <summary>Reaches the app, but would then not open the app menu when pressed on its own.</summary>
        AlsoLocal,
        /// <summary>The desktop takes it at once, with no way to give it up from its settings.</summary>
        No,
    }

    /// <summary>Reads the current desktop's setting.</summary>
    public static Reach Detect()
    {
        var desktop = Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP") ?? "";
        // XDG_CURRENT_DESKTOP is a colon-separated list, e.g. "ubuntu:GNOME" matches GNOME; when
        // it is unset, the result is Yes.
        if (desktop.Split(':').Any(d => d.Equals("GNOME", StringComparison.OrdinalIgnoreCase)))
        {
            var overlay = GnomeOverlayKey();
            // Only an empty overlay key counts as given up; any key, or a failed read (null),
            // gives No.
            return overlay is "" ? Reach.Yes : Reach.No;
        }
        if (desktop.Split(':').Any(d => d.Equals("KDE", StringComparison.OrdinalIgnoreCase)))
            return KdeMetaShortcut() ? Reach.AlsoLocal : Reach.Yes;
        return Reach.Yes;
    }

    /// <summary>
    /// GNOME's own key for its window view, read from gsettings.  Empty when it has been removed;
    /// null when the reading itself fails, which is told apart from "removed" in the person's copy.
    /// </summary>
    static string? GnomeOverlayKey()
    {
        try
        {
            // There is no shell: each argument is passed as is.
            var startInfo = new ProcessStartInfo("gsettings")
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            foreach (var arg in new[] { "get", "org.gnome.mutter", "overlay-key" })
                startInfo.ArgumentList.Add(arg);
            using var process = Process.Start(startInfo);
            if (process is null) return null;
            // gsettings answers within milliseconds; a wedged gsettings daemon must not stall the
            // settings window (which builds from this), so let go after a couple of seconds. The
            // output is read alongside, so the wait is what times out.
            var read = process.StandardOutput.ReadToEndAsync();
            // A non-zero exit, such as a missing schema, also counts as a failed reading.
            if (!process.WaitForExit(2000) || process.ExitCode != 0) return null;
            // gsettings prints strings quoted, so 'Super_L' becomes Super_L, and '' becomes empty.
            return read.Result.Trim().Trim('\'');
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception
                                             or InvalidOperationException or IOException)
        {
            return null;
        }
    }

    /// <summary>Whether KWin claims the bare Meta key - any shortcut line in its Meta section.</summary>
    static bool KdeMetaShortcut()
    {
        var path = Path.Combine(AppInfo.ConfigHome, "kwinrc");
        try
        {
            if (!File.Exists(path)) return true; // the shipped default claims Meta
            var inMetaSection = false;
            foreach (var line in File.ReadLines(path))
            {
                var trimmed = line.Trim();
                // Every section header resets the flag, so only lines under
                // [ModifierOnlyShortcuts] count.
                if (trimmed.StartsWith('['))
                    inMetaSection = trimmed == "[ModifierOnlyShortcuts]";
                else if (inMetaSection && trimmed.StartsWith("Meta=", StringComparison.Ordinal))
                    return trimmed.Length > "Meta=".Length;
            }
            // With no Meta line in the section, the default applies, which claims Meta.
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return true; // unreadable config: say nothing rather than that nothing claims it
        }
    }
}
