/*
 * Provides the texts of the settings' Sync group. Each property passes a key and an English text
 * to L.T. LastSyncedAt picks one of five phrasings from the gap between two instants.
 */
using System.Globalization;
using SolraZo.Core;

namespace BelsaRel.SettingsSync;

/// <summary>The words of the Sync group in the settings.</summary>
public static class SettingsSyncTexts
{
    public static string Group => L.T("Sync_Group", "Sync");
    public static string Toggle => L.T("Sync_Toggle", "Sync settings through a folder");
    public static string Explanation => L.T("Sync_Explanation",
        "Keeps these settings the same on every computer that syncs with the same folder, for example a folder in a cloud drive.");
    public static string Folder => L.T("Sync_Folder", "Folder");
    public static string Choose => L.T("Sync_Choose", "Choose…");
    public static string SyncNow => L.T("Sync_SyncNow", "Sync now");
    public static string Waiting => L.T("Sync_Waiting", "Waiting for the folder…");
    public static string Invalid => L.T("Sync_Invalid", "The settings file in this folder can't be read.");
    /// <summary>{0} is the app's name.</summary>
    public static string AlreadyInFolder => L.T("Sync_AlreadyInFolder", "This folder already holds settings from {0}. Which settings do you want to keep?");
    public static string UseFolderSettings => L.T("Sync_UseFolderSettings", "Use the folder's settings");
    public static string UseThisComputersSettings => L.T("Sync_UseThisComputersSettings", "Use this computer's settings");

    /// <summary>"Last synced just now", "… 5 minutes ago", "… at 14:05", or with the date when not today.</summary>
    public static string LastSyncedAt(DateTimeOffset at, DateTimeOffset now)
    {
        // Under a minute reads as just now, and so does a negative gap, when `at` is later than
        // `now`. Under an hour, ago.Minutes is the whole number of minutes, so 5 min 40 s gives "5
        // minutes ago".
        var ago = now - at;
        if (ago < TimeSpan.FromMinutes(1)) return L.T("Sync_LastSyncedJustNow", "Last synced just now");
        if (ago < TimeSpan.FromHours(1))
            return ago.Minutes == 1 ? L.T("Sync_LastSyncedMinuteAgo", "Last synced 1 minute ago")
                : L.F("Sync_LastSyncedMinutesAgo", "Last synced {0} minutes ago", ago.Minutes);
        // Both instants are moved to local time before their days are compared. A sync at 23:50
        // yesterday, read at 00:30 today, therefore shows the date as well as the time.
        var local = at.ToLocalTime();
        var time = local.ToString("t", CultureInfo.CurrentCulture);
        return local.Date == now.ToLocalTime().Date
            ? L.F("Sync_LastSyncedAt", "Last synced at {0}", time)
            : L.F("Sync_LastSyncedOn", "Last synced on {0} at {1}", local.ToString("d", CultureInfo.CurrentCulture), time);
    }
}
