namespace SolraZo.Platform;

/// <summary>Facts about the desktop session the app runs in.</summary>
public static class Desktop
{
    /// <summary>A Wayland session, where the app may run through XWayland but the clipboard tools differ.</summary>
    public static bool IsWayland => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));

    /// <summary>The program's full path from a PATH walk, or null when no directory has it.</summary>
    public static string? FindProgram(string name)
    {
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir, name);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}
