using System.Globalization;
using System.Reflection;
using SolraZo.Core.Resources;

namespace SolraZo.Core.Domain;

/// <summary>The service build that is actually running.</summary>
/// <remarks>Every field comes from the assembly and from the file on disk; none of them is written by hand, so the sheet and the log can never disagree about what is running.</remarks>
public sealed record BuildInfo(string Version, string? SourceRevision, DateTimeOffset? BuiltAt, string? ExecutablePath)
{
    /// <summary>The build this process is, read from the assembly it is running.</summary>
    public static BuildInfo Current { get; } = Read(Assembly.GetEntryAssembly() ?? typeof(BuildInfo).Assembly);

    /// <summary>Reads the version and revision from an assembly and the build time from the running executable.</summary>
    public static BuildInfo Read(Assembly assembly)
    {
        string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // "1.4.2+abcdef…" gives "1.4.2". Without an informational version the first three parts of
        // the assembly version are used, then "unknown".
        string version = informational?.Split('+')[0] ?? assembly.GetName().Version?.ToString(3) ?? "unknown";
        string? revision = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "SourceRevision")?.Value;
        // The build that wrote the project file is allowed to leave the revision out, and the commit is still sitting on the metadata line.
        if (string.IsNullOrWhiteSpace(revision) && informational?.Split('+') is { Length: >= 2 } parts)
        {
            string hash = parts[1];
            // A full 40-character commit hash is cut to its first 12 characters; a shorter one is
            // kept whole.
            revision = hash.Length > 12 ? hash[..12] : hash;
        }

        // The on-disk timestamp, not the build clock baked into the assembly: it is the only one that still
        // belongs to the build after the file has been zipped, copied, or opened from a read-only disk image.
        string? path = Environment.ProcessPath;
        DateTimeOffset? disk = null;
        // The existence check matters because File.GetLastWriteTime returns a placeholder time for
        // a missing file instead of throwing. The local time gets the local offset.
        try { if (path is not null && File.Exists(path)) disk = File.GetLastWriteTime(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        // A blank revision becomes null, so the texts and log fields below leave it out.
        return new BuildInfo(version, string.IsNullOrWhiteSpace(revision) ? null : revision.Trim(), disk, path);
    }

    /// <summary>Version and the date it was built; the line a sheet prints and a row in the app.</summary>
    public string StampText => BuiltAt is { } built
        ? Version + " · " + built.ToString("g", CultureInfo.CurrentCulture)
        : Version;

    /// <summary>All three, for the place that has room: what the app's about page shows.</summary>
    public string SummaryText
    {
        get
        {
            List<string> parts = [Version];
            // Strings.Build_BuiltAt gets the locally formatted time as its single argument.
            if (BuiltAt is { } built) parts.Add(string.Format(CultureInfo.CurrentCulture, Strings.Build_BuiltAt, built.ToString("g", CultureInfo.CurrentCulture)));
            if (SourceRevision is { } revision) parts.Add(revision);
            // This gives "version · built text · revision", skipping whichever of the last two is
            // absent.
            return string.Join(" · ", parts);
        }
    }

    /// <summary>The same fields for the persistent log, under the names this service has always used in it.</summary>
    public Dictionary<string, string> LogFields
    {
        get
        {
            Dictionary<string, string> fields = new() { ["version"] = Version };
            if (SourceRevision is { } revision) fields["sourceRevision"] = revision;
            // Round-trip format in the invariant culture, so the log reads the same whatever the
            // display culture.
            if (BuiltAt is { } built) fields["builtAt"] = built.ToString("o", CultureInfo.InvariantCulture);
            return fields;
        }
    }
}
