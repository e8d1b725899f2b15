using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SolraZo.Core.Files;

public static class LocalFiles
{
    /// <summary>
    /// A target name that cannot clash with anything already there. `taken` covers the names this batch
    /// has already been given, which `Exists` cannot see before anything is written.
    /// </summary>
    public static string UniqueTarget(string folder, string name, IReadOnlySet<string>? taken = null)
    {
        // '/', the system's own separator ('\' on Windows) and NUL cannot be part of a local file name.
        name = name.Replace('/', '_').Replace(Path.DirectorySeparatorChar, '_').Replace('\0', '_');
        if (name is "" or "." or "..") name = "_";
        string target = Path.Combine(folder, name);
        string stem = Path.GetFileNameWithoutExtension(name);
        string extension = Path.GetExtension(name);
        // For ".bashrc", the stem would be empty, so the whole name is the stem and the result is
        // ".bashrc 2", not " 2.bashrc".
        if (stem.Length == 0) { stem = name; extension = ""; }
        // For example, "report.pdf" becomes "report 2.pdf", then "report 3.pdf", until a name is
        // free on disk and not in taken.
        for (int suffix = 2; File.Exists(target) || Directory.Exists(target) || taken != null && taken.Contains(target); suffix++)
            target = Path.Combine(folder, stem + " " + suffix.ToString(CultureInfo.InvariantCulture) + extension);
        return target;
    }

    /// <summary>
    /// Uses decimal units. For example, 999 gives "999 bytes", 1500 gives "2 KB" and 1500000 gives
    /// "1.5 MB".
    /// </summary>
    public static string Size(long bytes)
    {
        if (bytes < 1000) return L.F("Files_SizeBytes", "{0} bytes", bytes);
        double value = bytes / 1000.0;
        if (value < 1000) return L.F("Files_SizeKB", "{0} KB", Math.Round(value).ToString("N0", CultureInfo.CurrentCulture));
        value /= 1000;
        if (value < 1000) return L.F("Files_SizeMB", "{0} MB", value.ToString("0.#", CultureInfo.CurrentCulture));
        value /= 1000;
        if (value < 1000) return L.F("Files_SizeGB", "{0} GB", value.ToString("0.##", CultureInfo.CurrentCulture));
        return L.F("Files_SizeTB", "{0} TB", (value / 1000).ToString("0.##", CultureInfo.CurrentCulture));
    }
}
