/*
 * Turns the selected, supported import entries into new connection files in the store folder for
 * the target, then saves their readable passwords in the secret store. WriteAsync first gives
 * every entry a unique file path, using a per-folder cache of names already on disk. All paths are
 * therefore known before anything is written, so a jump-host reference can point at a file created
 * in the same run. Each file goes in through a temporary file that never overwrites, and file
 * errors become problems instead of stopping the loop. Passwords are saved only after the store
 * reloads, skipping repeated keys and keys that already hold a value.
 */
using System.IO;
using SolraZo.Core.Connections;
using SolraZo.Core.Secrets;

namespace SolraZo.Core.Import;

/// <summary>Writing the selected connections out into a store.</summary>
public sealed partial class ImportSet
{
    /// <summary>File names already in use, per folder.</summary>
    private struct ImportWriteState
    {
        /// <summary>
        /// Keyed by directory with ordinal comparison, while each set ignores case, so "Server.x"
        /// and "server.x" count as one name.
        /// </summary>
        public Dictionary<string, HashSet<string>> taken;
    }

    /// <summary>
    /// Lists a folder once and caches the set, so names reserved by earlier entries in this run
    /// stay taken although nothing has been written yet. A missing folder or a file error gives an
    /// empty set, and that set is cached too.
    /// </summary>
    private static HashSet<string> TakenNames(string directory, ref ImportWriteState state)
    {
        if (state.taken.TryGetValue(directory, out HashSet<string>? names))
        {
            return names;
        }
        names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (Directory.Exists(directory))
            {
                foreach (string entry in Directory.EnumerateFileSystemEntries(directory))
                {
                    names.Add(Path.GetFileName(entry));
                }
            }
        }
        catch (Exception error) when (IsFileError(error))
        {
        }
        return state.taken[directory] = names;
    }

    /// <summary>Writes each selected connection under the target, then saves their passwords.</summary>
    public async Task<ImportOutcome> WriteAsync(
        ConnectionStore store, string target, ISecretStore secrets,
        NewConnectionDefaults? defaults = null)
    {
        defaults ??= new NewConnectionDefaults("", false, true, false, true, false);
        List<string> problems = new();
        List<string> created = new();
        List<(string Key, string Password)> passwords = new();

        // Null means no location has been chosen, so nothing is written and the outcome carries
        // only this problem.
        string? storeRoot = store.FolderPath(target);
        if (storeRoot == null)
        {
            problems.Add(L.T("Store_ChooseLocationFirst",
                "Choose a location for your connections first."));
            return new ImportOutcome(0, 0, 0, created, problems, 0);
        }

        ImportWriteState state = new()
        {
            taken = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal)
        };
        (ImportEntry entry, ConnectionKind kind, string dir, string path)[] chosen = Entries
            .Where(e => e.Selected && e.IsSupported)
            .Select(e => (entry: e,
                kind: e.Kind!.Value,
                dir: Path.Combine(new[] { storeRoot }.Concat(SafeParts(e.Folder)).ToArray()),
                path: ""))
            .ToArray();
        // Every path starts empty and is filled in here before any file is written.
        for (int i = 0; i < chosen.Length; i++)
        {
            var (entry, kind, directory, _) = chosen[i];
            // The name falls back to the host, then to the localized "New Connection", so a file
            // name is never empty.
            string baseName = ConnectionStore.SafeFileName(entry.Name);
            if (baseName.Length == 0)
            {
                baseName = ConnectionStore.SafeFileName(entry.Host);
            }
            if (baseName.Length == 0)
            {
                baseName = L.T("Main_NewConnection", "New Connection");
            }
            string extension = "." + ConnectionKinds.FileExtension(kind);
            HashSet<string> names = TakenNames(directory, ref state);

            string fileName = baseName;
            // For base "Server" with "Server" and "Server 2" already taken under this extension,
            // the loop tries "Server 2", then settles on "Server 3".
            for (int number = 2; names.Contains(fileName + extension); number++)
            {
                fileName = $"{baseName} {number}";
            }
            // Reserving the name now keeps two entries with the same name in one folder from both
            // getting it.
            names.Add(fileName + extension);
            chosen[i] = (entry, kind, directory, Path.Combine(directory, fileName + extension));
        }

        Dictionary<ImportEntry, string> writtenFiles = chosen.ToDictionary(p => p.entry, p => p.path);
        string root = JumpHosts.LocationRoot(Path.Combine(storeRoot, "_"), target);
        string location = target.Split('/')[0];
        // Refreshes the saved connections from the store, so jump hosts are resolved against what
        // is saved now.
        _existing = store.Connections.OrderBy(c => c.Path, StringComparer.Ordinal).ToList();
        IReadOnlyDictionary<ImportEntry, ImportJump> jumps = Jumps(location);
        foreach ((ImportEntry entry, ConnectionKind kind, string dir, string file) in chosen)
        {
            ImportJump? jump = JumpHosts.CanUseJumpHost(kind) ? jumps.GetValueOrDefault(entry) : null;
            // A jump host written in this run is referenced by its new file, otherwise by the
            // saved connection's path. With neither, the value stays empty.
            string? jumpPath = jump?.Entry != null && writtenFiles.TryGetValue(jump.Entry, out string? written)
                ? written
                : jump?.Connection?.Path;
            string value = jumpPath == null ? "" : JumpHosts.Reference(root, jumpPath);
            try
            {
                Directory.CreateDirectory(dir);
                WriteNew(file, Contents(entry, kind, defaults, value));
                created.Add(file);
                // A password is queued only once its connection file exists and the entry has a
                // key to save it under.
                if (!string.IsNullOrEmpty(entry.Password) && entry.PasswordKey.Length > 0)
                {
                    passwords.Add((entry.PasswordKey, entry.Password));
                }
            }
            catch (Exception error) when (IsFileError(error))
            {
                problems.Add(error.Message);
            }
        }

        // Reloading before saving passwords makes the new files visible in the store.
        store.Reload();
        int saved = 0;
        int failed = 0;
        int kept = 0;
        HashSet<string> done = new(StringComparer.Ordinal);
        foreach ((string key, string password) in passwords)
        {
            // two connections can share one key; writing both would count one password twice
            if (!done.Add(SecretKeys.Normalize(key)))
            {
                continue;
            }
            // With the store unavailable, each remaining distinct key counts as failed.
            if (!secrets.IsAvailable)
            {
                failed++;
                continue;
            }
            // a password already saved under this key is kept
            if (secrets.Has(key) || !string.IsNullOrEmpty(await secrets.GetAsync(key)))
            {
                kept++;
                continue;
            }
            if (await secrets.SetAsync(key, password))
            {
                saved++;
            }
            else
            {
                failed++;
            }
        }
        // Created counts files written, so a file error lowers it and shows up among the problems.
        return new ImportOutcome(created.Count, saved, failed, created, problems, kept);
    }

    /// <summary>Each folder level as a safe file name, empty ones dropped.</summary>
    private static string[] SafeParts(string folder)
    {
        // Parts that become empty after cleaning, such as those from doubled or trailing slashes,
        // are dropped instead of creating blank folder levels.
        return folder.Split('/')
            .Select(ConnectionStore.SafeFileName)
            .Where(p => p.Length > 0)
            .ToArray();
    }

    /// <summary>
    /// Writes to a temporary file beside the target and moves it into place without
    /// overwriting anything already there.
    /// </summary>
    private static void WriteNew(string path, byte[] bytes)
    {
        // The leading dot and random suffix keep the temporary name from clashing with a real
        // connection file or with another write.
        string temp = Path.Combine(Path.GetDirectoryName(path)!,
            $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllBytes(temp, bytes);
            // With overwrite off, the move throws if the target already exists, and the finally
            // block then removes the temporary file.
            File.Move(temp, path, overwrite: false);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this only cleans up after a
            // failure.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>What gets written. A .rdp keeps every setting it had, so importing one
    /// and exporting it again changes nothing but the credentials.</summary>
    internal static byte[] Contents(ImportEntry entry, ConnectionKind kind,
        NewConnectionDefaults defaults, string jumpHost = "")
    {
        // An imported .rdp keeps its original bytes except for its saved password lines.
        if (kind == ConnectionKind.Rdp && entry.RdpBytes != null)
        {
            RdpFile file = new(entry.RdpBytes);
            // The loop runs until no matching line is left, however many lines each Remove takes
            // out.
            while (HasDpapiPassword(file))
            {
                file.Remove(DpapiPassword);
            }
            return file.ToBytes();
        }

        ConnectionDraft draft = new()
        {
            Kind = kind,
            Name = entry.Name,
            Host = entry.Host,
            User = entry.User,
            Port = entry.Port > 0 ? entry.Port : ConnectionKinds.DefaultPort(kind),
            IdentityFile = entry.IdentityFile,
            RemotePath = entry.RemotePath,
            Passive = entry.Passive,
            JumpHost = jumpHost,
            FullScreen = defaults.FullScreen,
            DynamicResolution = defaults.DynamicResolution,
            AllMonitors = defaults.AllMonitors,
            Clipboard = defaults.Clipboard,
            Drives = defaults.Drives
        };
        // New RDP connections are built from the draft, and every other kind goes into a
        // connection file.
        if (kind == ConnectionKind.Rdp)
        {
            RdpFile rdp = new();
            draft.ApplyTo(rdp);
            return rdp.ToBytes();
        }
        ConnectionFile saved = new();
        draft.ApplyTo(saved);
        return saved.ToBytes();
    }

    /// <summary>A saved password line, in any letter case.</summary>
    private static bool HasDpapiPassword(RdpFile file)
    {
        // Including the colon makes only the exact key match, not a longer key that starts with
        // the same words.
        return file.Lines.Any(line =>
            line.StartsWith("password 51:", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsFileError(Exception error)
    {
        // The same set of exceptions counts as a file error both when writing here and when
        // reading saved ports.
        return error is IOException or UnauthorizedAccessException or System.Security.SecurityException
            or NotSupportedException or ArgumentException;
    }

}
