using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SolraZo.Foundation;

namespace SolraZo.Platform;

// NixOS keeps no libraries in the usual folders, so the X11, ICE and fontconfig libraries the
// toolkit opens by name are found only through LD_LIBRARY_PATH. The loader reads it once, when
// the process starts, so the app starts itself again with the system's library folder added.
public static class NixOS
{
    const string SystemLibraries = "/run/current-system/sw/lib";

    /// <summary>
    /// Returns at once off NixOS, or when the folder is already on the path. Otherwise the copy
    /// started with it does the work, and this process ends with its exit code.
    /// </summary>
    public static void EnsureLibraryPath(string[] args)
    {
        if (!File.Exists("/etc/NIXOS") || !Directory.Exists(SystemLibraries)) return;
        var current = Environment.GetEnvironmentVariable("LD_LIBRARY_PATH") ?? "";
        // The second copy finds the folder on its path, so it never starts a third.
        if (current.Split(':').Contains(SystemLibraries)) return;
        var start = new ProcessStartInfo(AppInfo.ExecutablePath) { UseShellExecute = false };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["LD_LIBRARY_PATH"] = current.Length == 0 ? SystemLibraries : SystemLibraries + ":" + current;
        Process? copy;
        // Without a copy, this process goes on as it is.
        try { copy = Process.Start(start); }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or IOException) { return; }
        if (copy is null) return;
        copy.WaitForExit();
        Environment.Exit(copy.ExitCode);
    }
}
