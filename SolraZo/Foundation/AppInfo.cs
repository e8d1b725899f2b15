/*
 * Gathers the application's fixed identity strings and version, and resolves its folders from XDG
 * environment variables with fallbacks under the home folder. An XDG variable is honoured here
 * only when it is set and rooted; an empty or relative value falls back to the conventional
 * default. UseSettingsFolder pins the settings folder, which then redirects SettingsFolder,
 * TrustedCertificatesFile and RuntimeFolders. The paths are recomputed on every read, so a changed
 * environment takes effect on the next access.
 */
using System;
using System.IO;
using System.Reflection;

namespace SolraZo.Foundation;

// Application identity, version and the XDG folders the app keeps its data in.
public static class AppInfo
{
    public const string DisplayName = "BelsaRel Connect";
    public const string FolderName = "SolraZo Connections";
    public const string Id = "com.belsarel.SolraZoConnections";
    public const string PackageName = "solrazo";
    public const string UpdateFeed = "remote-linux";
    static readonly Assembly App = typeof(AppInfo).Assembly;

    public static string Version => SolraZo.Core.Domain.BuildInfo.Current.Version;
    public static string Copyright { get; } = App.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

    /// <summary>
    /// Falls back to the per-user folder until UseSettingsFolder has been called.
    /// </summary>
    public static string SettingsFolder => s_settingsFolder ?? UserSettingsFolder;

    public static string UserSettingsFolder => Path.Combine(ConfigHome, FolderName);

    static string? s_settingsFolder;

    internal static void UseSettingsFolder(string folder) => s_settingsFolder = folder;

    public static string LocalDataFolder => Path.Combine(DataHome, FolderName);

    public static string CacheFolder
    {
        get
        {
            var home = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
            // For example, with XDG_CACHE_HOME unset and home /home/u, the result is
            // /home/u/.cache followed by the FolderName subfolder.
            return Path.Combine(string.IsNullOrEmpty(home) || !Path.IsPathRooted(home) ? Path.Combine(Home, ".cache") : home, FolderName);
        }
    }

    // Folders for live runtime records: beside the settings when a settings folder is
    // pinned; otherwise the XDG runtime folder if there is one, then the cache folder.
    public static System.Collections.Generic.IEnumerable<string> RuntimeFolders
    {
        get
        {
            // With a pinned settings folder, only its run subfolder is yielded and the XDG
            // locations are never consulted.
            if (s_settingsFolder is { } pinned) { yield return Path.Combine(pinned, "run"); yield break; }
            var runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            if (!string.IsNullOrEmpty(runtime) && Path.IsPathRooted(runtime))
                yield return Path.Combine(runtime, PackageName);
            var cache = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
            // The cache-based entry is always yielded, so the sequence has at least one folder.
            // The runtime entry, when present, comes first. These entries are named after
            // PackageName, unlike CacheFolder, which uses FolderName.
            yield return Path.Combine(!string.IsNullOrEmpty(cache) && Path.IsPathRooted(cache) ? cache : Path.Combine(Home, ".cache"), PackageName);
        }
    }

    public static string TrustedCertificatesFile => Path.Combine(SettingsFolder, "trusted-certificates.json");

    public static string DownloadsFolder
    {
        get
        {
            try
            {
                var file = Path.Combine(ConfigHome, "user-dirs.dirs");
                if (File.Exists(file))
                {
                    foreach (var raw in File.ReadLines(file))
                    {
                        const string key = "XDG_DOWNLOAD_DIR=";
                        if (!raw.StartsWith(key, StringComparison.Ordinal)) continue;
                        // A line such as XDG_DOWNLOAD_DIR="$HOME/Downloads" becomes
                        // /home/u/Downloads. A value that is still relative after substitution is
                        // skipped, and the scan goes on.
                        var value = raw[key.Length..].Trim().Trim('"').Replace("$HOME", Home);
                        if (Path.IsPathRooted(value)) return value;
                    }
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            // Reached when the file is missing or unreadable, or when it has no rooted download
            // entry.
            return Path.Combine(Home, "Downloads");
        }
    }

    public static string ConfigHome
    {
        get
        {
            var value = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            return string.IsNullOrEmpty(value) || !Path.IsPathRooted(value) ? Path.Combine(Home, ".config") : value;
        }
    }

    public static string DataHome
    {
        get
        {
            var value = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            return string.IsNullOrEmpty(value) || !Path.IsPathRooted(value) ? Path.Combine(Home, ".local", "share") : value;
        }
    }

    public static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public static string ExecutablePath
    {
        get
        {
            var path = Environment.ProcessPath;
            // When running under the dotnet host, ProcessPath names the runtime rather than the
            // app, so the path is rebuilt from the base directory instead.
            return path is null || Path.GetFileNameWithoutExtension(path) == "dotnet"
                ? Path.Combine(AppContext.BaseDirectory, "SolraZo")
                : path;
        }
    }

    // The site language, when there is one, prefixes the section path.
    public static string WebPage(string page = "")
    {
        // A null site language gives no prefix. If SiteLanguage returned "fr", the page "help"
        // would yield fr/connect/help under the site root, and an empty page would end in
        // fr/connect/.
        var language = SolraZo.Core.Reviews.InstallationId.SiteLanguage(AppLanguage.Current.Name);
        var prefix = language is null ? "" : $"{language}/";
        return page.Length == 0 ? $"https://belsarel.example/{prefix}{WebSection}/" : $"https://belsarel.example/{prefix}{WebSection}/{page}";
    }

    public const string WebSection = "connect";
}
