namespace BelsaRel.SettingsSync;

/// <summary>Sync folders as the settings show them, and where the folder picker starts.</summary>
public static class SettingsSyncFolders
{
    /// <summary>Folders that cloud drives make in the home folder, the likeliest place to share settings.</summary>
    private static readonly string[] CloudDrives = ["Nextcloud", "ownCloud", "Dropbox", "OneDrive", "Google Drive", "pCloudDrive", "MEGA", "Sync"];

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>The folder with the home folder written as "~"; null means the user's own home.</summary>
    public static string Display(string folder, string? home)
    {
        home = (home ?? Home).TrimEnd('/');
        if (home.Length == 0) return folder;
        if (folder == home) return "~";
        return folder.StartsWith(home + "/", StringComparison.Ordinal) ? "~" + folder[home.Length..] : folder;
    }

    /// <summary>The first cloud drive found in the home folder, else the home folder.</summary>
    public static string Suggested()
    {
        var home = Home;
        foreach (var name in CloudDrives)
        {
            var path = Path.Combine(home, name);
            if (Directory.Exists(path)) return path;
        }
        return home;
    }
}
