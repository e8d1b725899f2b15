using System.Diagnostics;
using Tmds.DBus.Protocol;
namespace SolraZo.Platform;

/// <summary>Hands links and folders to the desktop: the browser, the file manager.</summary>
public static class FileManager
{
    /// <summary>Opens a web address or file in the program the desktop has for it.</summary>
    public static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo("xdg-open") { ArgumentList = { url }, UseShellExecute = false })?.Dispose(); }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException) { App.Log(error); }
    }

    public static void OpenFolder(string path) => Open(path);

    /// <summary>
    /// Opens the file's folder with the file selected, through the file manager's D-Bus service; a
    /// desktop without one (or without a bus) gets the folder opened instead.
    /// </summary>
    public static async void ShowItem(string path)
    {
        try
        {
            await Bus.CallAsync("org.freedesktop.FileManager1", "/org/freedesktop/FileManager1", "org.freedesktop.FileManager1",
                "ShowItems", "ass", (ref MessageWriter w) =>
                {
                    w.WriteArray(new[] { new Uri(path).AbsoluteUri });
                    w.WriteString("");
                });
        }
        catch (Exception error) when (error is DBusExceptionBase or InvalidOperationException or UriFormatException)
        {
            OpenFolder(Path.GetDirectoryName(path) ?? path);
        }
    }
}
