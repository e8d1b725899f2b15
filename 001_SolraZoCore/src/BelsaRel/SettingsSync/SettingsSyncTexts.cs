using System.Globalization;

namespace BelsaRel.SettingsSync;

/// <summary>The words of the Sync group in the settings.</summary>
public static class SettingsSyncTexts
{
    public static string Group => "Sync";
    public static string Toggle => "Sync settings through a folder";
    public static string Explanation =>
        "Keeps these settings the same on every computer that syncs with the same folder, for example a folder in a cloud drive.";
    public static string Folder => "Folder";
    public static string Choose => "Choose…";
    public static string SyncNow => "Sync now";
    public static string Waiting => "Waiting for the folder…";
    public static string Invalid => "The settings file in this folder can't be read.";
    /// <summary>{0} is the app's name.</summary>
    public static string AlreadyInFolder => "This folder already holds settings from {0}. Which settings do you want to keep?";
    public static string UseFolderSettings => "Use the folder's settings";
    public static string UseThisComputersSettings => "Use this computer's settings";

    /// <summary>"Last synced just now", "… 5 minutes ago", "… at 14:05", or with the date when not today.</summary>
    public static string LastSyncedAt(DateTimeOffset at, DateTimeOffset now)
    {
        var ago = now - at;
        if (ago < TimeSpan.FromMinutes(1)) return "Last synced just now";
        if (ago < TimeSpan.FromHours(1))
            return ago.Minutes == 1 ? "Last synced 1 minute ago" : $"Last synced {ago.Minutes} minutes ago";
        var local = at.ToLocalTime();
        var time = local.ToString("t", CultureInfo.CurrentCulture);
        return local.Date == now.ToLocalTime().Date
            ? "Last synced at " + time
            : "Last synced on " + local.ToString("d", CultureInfo.CurrentCulture) + " at " + time;
    }
}
