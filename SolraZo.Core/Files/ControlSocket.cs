namespace SolraZo.Core.Files;

/// Picks a private folder for ssh control sockets whose path stays within the socket path length limit.
public static class ControlSocket
{
    /// <summary>
    /// Byte limit for the whole socket path: folder, separator and name.
    /// </summary>
    public const int MaxBytes = 86;

    public static string ChooseFolder(string? runtimeFolder, string tempFolder, string fallback, int nameBytes)
    {
        var candidates = new List<string>();
        if (runtimeFolder is not null && runtimeFolder.Length > 0)
            candidates.Add(Path.Combine(runtimeFolder, "solrazo"));
        // The temp folder is shared by every user, so each user gets a folder of their own there.
        candidates.Add(Path.Combine(tempFolder, "solrazo-" + Environment.UserName));
        foreach (var folder in candidates)
            if (System.Text.Encoding.UTF8.GetByteCount(folder) + 1 + nameBytes <= MaxBytes)
                return folder;
        // The fallback is returned without any length check.
        return fallback;
    }

    public static string Create()
    {
        // "cm-" plus 12 hex digits makes a 15-byte name.
        var name = "cm-" + Guid.NewGuid().ToString("N")[..12];
        var runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        // A set but missing XDG_RUNTIME_DIR is ignored, so the temp folder is tried instead.
        if (runtime is { Length: > 0 } && !Directory.Exists(runtime))
            runtime = null;
        var folder = ChooseFolder(runtime, Path.GetTempPath(), "/tmp/solrazo-" + Environment.UserName, name.Length);
        Directory.CreateDirectory(folder);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return Path.Combine(folder, name);
    }
}
