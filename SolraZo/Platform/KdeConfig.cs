using System.Collections.Generic;
namespace SolraZo.Platform;

/// <summary>
/// KDE's INI-style configuration (kdeglobals, plasmarc, a Plasma style's colors), read from several
/// files in order: a key in a later file overrides the same key in an earlier one, as a user's file
/// overrides the system's.
/// </summary>
public sealed class KdeConfig
{
    readonly Dictionary<(string Group, string Key), string> _values = new();

    /// <summary>Files that are missing or unreadable are skipped.</summary>
    public static KdeConfig Load(IEnumerable<string> files)
    {
        var config = new KdeConfig();
        foreach (var file in files)
        {
            string[] lines;
            try { lines = File.ReadAllLines(file); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { continue; }
            var group = "";
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                // "[Colors:Window]"; nested groups such as "[A][B]" keep their brackets between parts.
                if (line[0] == '[' && line[^1] == ']') { group = line[1..^1]; continue; }
                var equals = line.IndexOf('=');
                if (equals <= 0) continue;
                // "Key[$e]" and other flags after the name are dropped; localized keys ("Name[de]") stay as they are.
                var key = line[..equals].Trim();
                if (key.IndexOf("[$", StringComparison.Ordinal) is var flags and > 0) key = key[..flags];
                config._values[(group, key)] = line[(equals + 1)..].Trim();
            }
        }
        return config;
    }

    /// <summary>The value of the key in the group, or null when no file sets it.</summary>
    public string? Get(string group, string key) => _values.GetValueOrDefault((group, key));

    /// <summary>An "r,g,b" colour value, or null when it is absent or not three bytes.</summary>
    public (byte, byte, byte)? Color(string group, string key)
    {
        var parts = Get(group, key)?.Split(',');
        return parts is { Length: >= 3 } && byte.TryParse(parts[0], out var r) && byte.TryParse(parts[1], out var g) && byte.TryParse(parts[2], out var b)
            ? (r, g, b) : null;
    }
}
