using System.Text;

namespace SolraZo.Core.Connections;

/// Discovers the connection files in every location.
///
/// Files are the source of truth: folders are real directories, connections are real files, and
/// anything changed in Finder or another app is reflected here.
public sealed class ConnectionStore : IDisposable {
    /// Allows nil, so that "there is no trash" never leaks out of Core.
    readonly ITrash _trash;

    readonly List<Location> _locations;
    List<Connection> _connections = new();
    List<string> _folders = new();
    string _signature = "";
    public ConnectionStore(IEnumerable<Location> locations, ITrash? trash = null) {
        _locations = locations.ToList();
        _trash = trash ?? new HomeTrash();
        Reload();
    }
    public IReadOnlyList<Location> Locations => _locations;
    public IReadOnlyList<Connection> Connections => _connections;

    /// Folder paths for the sidebar, sorted: locations in their order, the folders within each naturally.
    /// Includes every subfolder, so the sidebar never walks the file tree itself.
    public IReadOnlyList<string> Folders => _folders;
    public event Action? Changed;
    public event Action? LocationsChanged;
    public event Action<string>? Failed;
    public Func<string, bool>? HasOpenSession { get; set; }
    void Fail(string message) => Failed?.Invoke(message);

    Timer? _poll;
    Action<Action>? _post;
    /// Watch every location directory: the polling fallback was 15 s, so changes in Finder showed up late.
    /// The poll stays as a fallback for anything the watcher misses; it therefore gets cheaper on its own,
    /// because the folder signature returns from the description cache.
    public void Watch(Action<Action> post, double pollSeconds = 15) {
        _post = post;
        StartWatching();
        // Calling Watch again replaces both the timer and the watchers.
        _poll?.Dispose();
        // The first poll comes after one full interval. The timer callback runs on a pool thread,
        // so Reload is handed to post.
        _poll = new Timer
          (_ => post(Reload),
           null,
           TimeSpan.FromSeconds(pollSeconds),
           TimeSpan.FromSeconds(pollSeconds));
    }
    List<FolderWatcher> _watchers = new();
    void StartWatching() {
        foreach (FolderWatcher watcher in _watchers)
            watcher.Dispose();
        _watchers = new();
        // Before Watch has provided post, this only disposes the old watchers.
        if (_post is not { } post)
            return;
        foreach (Location location in _locations)
            _watchers.Add(new(location.Path,
                                () => post(Reload)));
    }
    public void Dispose() {
        _poll?.Dispose();
        foreach (FolderWatcher watcher in _watchers)
            watcher.Dispose();
        _watchers = new();
    }
    public Location? Location(string name) => _locations.FirstOrDefault(l => l.Name == name);

    /// A folder path is either "Location" or "Location/Sub/Folder": the same format the folder view uses.
    public static bool IsLocation(string folder) => !folder.Contains('/');

    void LocationsDidChange() {
        LocationsChanged?.Invoke();
        // Watchers are rebuilt first, so the new set of locations is watched before reloading.
        StartWatching();
        Reload();
    }

    public string AddLocation(string path) {              // -> name of the location (existing one if it was already added)
        string resolved = Path.GetFullPath(path).TrimEnd('/');
        // Trimming the root "/" leaves an empty string, which is mapped back to "/".
        path = resolved.Length > 0 ? resolved : "/";
        // Both sides are normalised the same way, so "/a/b/" and "/a/b" count as one location.
        Location? existing = _locations.FirstOrDefault(l => Path.GetFullPath(l.Path).TrimEnd('/') == path.TrimEnd('/'));
        if (existing is not null)
            return existing.Name;
        try {
            _ = Directory.CreateDirectory(path);
        } catch (Exception e) when (IsFileError(e)) {
            Fail(e.Message);
            return null!;
        }
        string baseName = SafeFileName(Path.GetFileName(path));
        if (baseName.Length == 0)
            baseName = L.T("Settings_Connections", "Connections");
        string name = baseName;
        int n = 2;
        // Names are unique ignoring case: "Connections", then "Connections 2", "Connections 3",
        // and so on.
        while (_locations.Any(l => string.Equals(l.Name, name, StringComparison.CurrentCultureIgnoreCase))) {
            name = $"{baseName} {n}";
            n++;
        }
        _locations.Add(new(name, path));
        LocationsDidChange();
        return name;
    }
    public void RemoveLocation(string name) {
        // Removal matches the exact name, case included.
        if (_locations.RemoveAll(l => l.Name == name) > 0)
            LocationsDidChange();
    }

    /// "Name" or "Name/Sub/Folder" -> absolute path. Null if unknown location.
    public string? FolderPath(string folder) {
        // With a count of 2, the rest stays whole: "Lab/VMs/Prod" gives "Lab" and "VMs/Prod".
        string[] split = folder.Split('/', 2);
        Location? location = Location(split[0]);
        if (location is null)
            return null;
        return split.Length > 1
             ? Path.Combine(location.Path, split[1])
             : location.Path;
    }

    /// Rebuild the folder tree and the (kind-filtered) connection list from disk.
    public void Reload() {
        List<string> folders = new();
        HashSet<string> seen = new(StringComparer.Ordinal);
        List<Connection> found = new();
        foreach (Location location in _locations) {
            folders.Add(location.Name);
            Scan(location.Path, location.Name);
        }

        // Descriptions of deleted files no longer return.
        foreach (string stale in _read.Keys.Where(path => !seen.Contains(path)).ToList())
            _ = _read.Remove(stale);
        Dictionary<string, int> order = new();
        for (int i = 0; i < _locations.Count; i++)
            _ = order.TryAdd(_locations[i].Name, i);
        // A folder whose location is not in the map gets 0 and sorts with the first location.
        int OrderOf(string folder) => order.GetValueOrDefault(folder.Split('/', 2)[0]);
        folders.Sort((a, b) => OrderOf(a) == OrderOf(b)
              ? CompareInTree(a, b)
              : OrderOf(a).CompareTo(OrderOf(b)));
        found.Sort((a, b) => {
            int byName = NaturalComparer.Instance.Compare(a.Name, b.Name);
            return byName != 0
                 ? byName
                 : string.CompareOrdinal(a.Path, b.Path);
        });
        // Only the folder tree and each file's path, host and user form the signature. Kind, name
        // and folder all derive from the path.
        string signature = string.Join('\n', folders)
              + "\n\n"
              + string.Join('\n', found.Select(c => $"{c.Path}\t{c.Host}\t{c.User}"));
        // The lists are replaced on every reload, but Changed fires only when the signature
        // differs.
        _folders = folders;
        _connections = found;
        if (signature == _signature)
            return;
        _signature = signature;
        Changed?.Invoke();

        // Hidden entries and linked directories are skipped; unreadable directories are left out.
        void Scan(string directory, string folder) {
            List<FileSystemInfo> entries;
            try {
                entries = new DirectoryInfo(directory).EnumerateFileSystemInfos().ToList();
            } catch (Exception e) when (IsFileError(e)) {
                return;
            }
            foreach (FileSystemInfo entry in entries) {
                if (entry.Name.StartsWith('.'))
                    continue;
                if (entry is DirectoryInfo) {
                    // Linked directories are not followed, so a link pointing back up the tree
                    // cannot recurse forever.
                    if (entry.LinkTarget is not null)
                        continue;
                    string sub = folder + "/" + entry.Name;
                    folders.Add(sub);
                    Scan(entry.FullName, sub);
                } else if (entry is FileInfo file && ConnectionKinds.FromExtension(file.Extension) is { } kind) {
                    // Only files actually found are recorded, which is what lets stale cache
                    // entries be dropped after the scan.
                    _ = seen.Add(file.FullName);
                    found.Add(Load(file, kind, folder));
                }
            }
        }
    }

    /// Finder's order: level by level, so "VMs" comes before "VMs-prod", and "VMs/Z" before "VMs-prod/A".
    public static int CompareInTree(string a, string b) {
        string[] aParts = a.Split('/'),
              bParts = b.Split('/');
        // Parts are compared level by level. "VMs" and "VMs-prod" differ at depth 0 and are
        // compared naturally.
        for (int depth = 0; depth < Math.Min(aParts.Length, bParts.Length); depth++) {
            if (aParts[depth] != bParts[depth])
                return NaturalComparer.Instance.Compare(aParts[depth], bParts[depth]);
        }
        // When all shared levels are equal, the shorter path comes first, so "VMs" precedes
        // "VMs/Z".
        return aParts.Length.CompareTo(bParts.Length);
    }

    /// Descriptions, keyed by path and file date: the connection screen reads them every time a location is
    /// attached, and over a share that read cost seconds. An edit in the app writes the file, so the date-and-size key
    /// covers the app and Finder alike.
    readonly Dictionary<string, (DateTime Modified, long Size, string Host, string User)> _read = new(StringComparer.Ordinal);
    Connection Load(FileInfo file, ConnectionKind kind, string folder) {
        string name = Path.GetFileNameWithoutExtension(file.Name);
        // A cached entry is reused only while both the write time and the length match, so an edit
        // that keeps the timestamp but changes the size is still read again.
        if (!_read.TryGetValue(file.FullName, out (DateTime Modified, long Size, string Host, string User) cached) || cached.Modified != file.LastWriteTimeUtc || cached.Size != file.Length) {
            string host = "", user = "";
            try {
                switch (kind) {
                    case ConnectionKind.Rdp: {
                            RdpFile rdp = RdpFile.Load(file.FullName);
                            host = rdp.String("full address");
                            user = rdp.String("username");
                            break;
                        }
                    default: {
                            ConnectionFile json = ConnectionFile.Load(file.FullName);
                            host = json.Host;
                            user = json.User;
                            break;
                        }
                }
            } catch (Exception e) when (IsFileError(e)) {
                // Unreadable files are still listed; opening them will produce the actual error.
            }
            cached = (file.LastWriteTimeUtc, file.Length, host, user);
            _read[file.FullName] = cached;
        }
        return new(file.FullName, kind, folder, name, cached.Host, cached.User);
    }

    /// The connection for a path, or null if it is gone (deleted or moved out of its location).
    /// To get the most up to date one, call this after Reload().
    public Connection? Connection(string path) => _connections.FirstOrDefault(c => c.Path == path);
    public ConnectionDraft? Draft(Connection connection) {
        try {
            return connection.Kind == ConnectionKind.Rdp
                 ? ConnectionDraft.From(connection, RdpFile.Load(connection.Path))
                 : ConnectionDraft.From(connection, ConnectionFile.Load(connection.Path));
        } catch (Exception e) when (IsFileError(e)) {
            // The connection window opens anyway: an empty form, or the editor, which can fix the file.
            return connection.Kind == ConnectionKind.Rdp
                 ? ConnectionDraft.From(connection, new RdpFile())
                 : ConnectionDraft.From(connection, new ConnectionFile());
        }
    }

    /// Missing rights, broken names etc. Not programming errors: those must not be caught.
    static bool IsFileError(Exception error)
        => error is System.IO.IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException or ArgumentException;
    public static string SafeFileName(string name) {      // "/" is the POSIX path separator
        StringBuilder sb = new(name.Length);
        foreach (char c in name)
            _ = sb.Append("/\\:*?\"<>|".Contains(c) || char.IsControl(c)
                 ? '-'
                 : c);
        // Spaces and tabs, then dots, then spaces and tabs again are trimmed, so " ..a:b.. "
        // becomes "a-b". An empty result is how callers detect an unusable name.
        return sb.ToString().Trim(' ', '\t').Trim('.').Trim(' ', '\t');
    }
    /// Whether two paths point to the same entry. On a case-sensitive file system two paths that differ
    /// only in case are distinct entries, so only the very same path counts.
    static bool SamePath(string a, string b) => Path.GetFullPath(a) == Path.GetFullPath(b);
    public string? Save(ConnectionDraft draft, Connection? original) {
        // If the edited file has vanished, this returns null without reporting a failure.
        if (original is not null && !File.Exists(original.Path))
            return null;
        try {
            if (FolderPath(draft.Folder) is not { } folder) {
                Fail(L.T("Store_ChooseLocationFirst", "Choose a location for your connections first."));
                return null;
            }
            if (SafeFileName(draft.Name) is not { Length: > 0 } name)
                return null;
            _ = Directory.CreateDirectory(folder);
            // An edit keeps the original file's extension, while a new connection takes its kind's
            // extension.
            string extension = original is null ? "." + ConnectionKinds.FileExtension(draft.Kind) : Path.GetExtension(original.Path),
                  target = Path.Combine(folder, name + extension);
            // A new connection always counts as renamed, so the clash check below applies to it.
            bool renamed = original is null || !SamePath(original.Path, target);
            // Only on a case-insensitive file system can the target be the very same file as the original
            // (a case-only rename) - and then it is not a clash but the original itself.
            bool sameFile = original is not null && File.Exists(target) && SameFile(original.Path, target);
            if (renamed && File.Exists(target) && !sameFile) {
                Fail(L.F("Store_ConnectionExists", "\"{0}\" already exists in {1}.", draft.Name,
                          NameOf(draft.Folder)));
                return null;
            }
            // A running session still uses the old file, so it has to be closed before renaming or moving.
            if (original is not null && renamed && !sameFile && (HasOpenSession?.Invoke(original.Path) ?? false)) {
                Fail(L.T("Store_CloseSessionFirst", "Close this connection's session before renaming or moving it."));
                return null;
            }
            if (draft.Kind != ConnectionKind.Rdp) {
                ConnectionFile file = original is null
                      ? new()
                      : ConnectionFile.Load(original.Path);
                draft.ApplyTo(file);
                file.Write(target);
            } else {
                RdpFile rdp = original is null
                      ? new()
                      : RdpFile.Load(original.Path);
                draft.ApplyTo(rdp);
                rdp.Write(target);
            }
            // The new file is written before the old one is deleted, so a failed write leaves the
            // original in place.
            if (original is not null && renamed && !sameFile)
                File.Delete(original.Path);
            else if (original is not null && renamed && sameFile && Path.GetFileName(original.Path) != Path.GetFileName(target)) {
                try { File.Move(original.Path, target); } catch (System.IO.IOException) { }  // best effort: only the clashing letters differ
            }
            // Jump-host references follow the file only when its path actually changed.
            if (original is not null && renamed)
                JumpHostMoved(original.Path, target);
            Reload();
            return target;
        } catch (Exception e) when (IsFileError(e)) {
            Fail(e.Message);
            return null;
        }
    }

    /// Whether two existing paths name the very same file, e.g. paths differing only in case on a case-insensitive file system.
    static bool SameFile(string a, string b) {
        if (SamePath(a, b))
            return true;
        if (!string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase))
            return false;
        string? folder = Path.GetDirectoryName(Path.GetFullPath(a));
        if (folder is null)
            return false;
        string aFile = Path.GetFileName(a),
              bFile = Path.GetFileName(b);
        // This lists the folder's real names with exact case. If both spellings are present, they
        // are two separate files. If one is absent, both paths resolved to the same file on a
        // case-insensitive file system.
        HashSet<string> present = Directory.EnumerateFiles(folder).Select(Path.GetFileName).ToHashSet(StringComparer.Ordinal)!;
        // Both names are present only on a case-sensitive file system with two distinct files.
        return !present.Contains(aFile) || !present.Contains(bFile);
    }
    public string? Duplicate(Connection connection) {                     // -> new path
        if (FolderPath(connection.Folder) is not { } folder)
            return null;
        string extension = "." + ConnectionKinds.FileExtension(connection.Kind);
        string target;
        int n = 2;
        // Numbers start at 2 and count up until a free name is found: "Web 2", "Web 3", and so on.
        do
            target = Path.Combine(folder, SafeFileName($"{connection.Name} {n++}") + extension);
        while (File.Exists(target));
        try {
            File.Copy(connection.Path, target);
            Reload();
            return target;
        } catch (Exception e) when (IsFileError(e)) {
            Fail(e.Message);
            return null;
        }
    }
    public void Move(IEnumerable<string> paths, string folder) {
        if (FolderPath(folder) is not { } directory)
            return;
        foreach (string source in paths) {
            // This only consults the list from the last Reload.
            if (Connection(source) is null)                                // only known connections
                continue;
            string? here = Path.GetDirectoryName(Path.GetFullPath(source));
            // A file already in the target folder is left alone without an error.
            if (here is not null && SamePath(here, directory))
                continue;
            if (HasOpenSession?.Invoke(source) ?? false) {
                Fail(L.T("Store_CloseSessionFirst", "Close this connection's session before renaming or moving it."));
                continue;
            }
            string destination = Path.Combine(directory, Path.GetFileName(source));
            if (File.Exists(destination)) {
                Fail(L.F("Store_ConnectionExists", "\"{0}\" already exists in {1}.",
                          Path.GetFileNameWithoutExtension(source), NameOf(folder)));
                continue;
            }
            try {
                _ = Directory.CreateDirectory(directory);
                File.Move(source, destination);
                JumpHostMoved(source, destination);
            } catch (Exception e) when (IsFileError(e)) {
                Fail(e.Message);   // whatever already moved stays moved
                continue;
            }
        }
        // One reload runs after the whole batch, including after partial failures.
        Reload();
    }

    /// The location in which a file lives. Null if the file is outside all locations.
    Location? LocationOf(string path) {
        string full = Path.GetFullPath(path);
        // The separator is appended before the prefix test, so a location at "/x/Lab" does not
        // claim a file under "/x/Lab2".
        return _locations.FirstOrDefault(l => full.StartsWith(Path.GetFullPath(l.Path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal));
    }

    /// A jump host refers to another connection by its path relative to the location. Moving a connection
    /// therefore must take the reference along.
    /// Only connections inside the same location change: from another location the reference means something else.
    void JumpHostMoved(string from, string to) {
        if (ConnectionKinds.FromExtension(Path.GetExtension(from)) != ConnectionKind.Ssh)
            return;
        // Both ends must lie in the same location, because the reference is relative to the
        // location root.
        if (LocationOf(from) is not { } location || LocationOf(to) != location)
            return;
        string old = JumpHosts.Reference(location.Path, from), now = JumpHosts.Reference(location.Path, to);
        RewriteJumpHosts(location, reference => JumpHosts.SameReference(reference, old) ? now : null);
    }

    /// Jump hosts refer to another connection as "Sub/Folder/Name". When a folder is renamed, every
    /// connection whose jump host lies inside it has to change its reference along with it.
    void JumpHostFolderMoved(string from, string to) {
        if (LocationOf(from) is not { } location || LocationOf(to) != location)
            return;
        // The trailing "/" keeps folder "VMs" from matching references under "VMs-prod".
        string oldPrefix = JumpHosts.Reference(location.Path, from) + "/", newPrefix = JumpHosts.Reference(location.Path, to) + "/";
        string start = JumpHosts.Nfc(oldPrefix);
        // References are NFC-normalised before the prefix test, so differently composed accents
        // still match. For example, old "VMs/", new "Servers/" and reference "VMs/Web" give
        // "Servers/Web".
        RewriteJumpHosts(location, reference => JumpHosts.Nfc(reference.Trim()) is { } value && value.StartsWith(start, StringComparison.Ordinal)
                 ? newPrefix + value[start.Length..] : null);
    }

    /// Writes every connection of a location whose jump host the rewrite changes; returning null keeps it.
    static void RewriteJumpHosts(Location location, Func<string, string?> rewrite) {
        // This walks the disk rather than the cached list, so files not yet seen by Reload are
        // also rewritten.
        foreach ((string path, ConnectionKind kind) in Files(location.Path)) {
            if (!JumpHosts.CanUseJumpHost(kind))
                continue;
            try {
                if (kind == ConnectionKind.Rdp) {
                    RdpFile rdp = RdpFile.Load(path);
                    // A null result leaves the file unread-modified and unwritten, so untouched
                    // files keep their dates.
                    if (rewrite(rdp.String(JumpHosts.RdpKey).Trim()) is not { } updated)
                        continue;
                    rdp.Set(JumpHosts.RdpKey, updated);
                    rdp.Write(path);
                } else {
                    ConnectionFile json = ConnectionFile.Load(path);
                    if (rewrite(json.JumpHost.Trim()) is not { } updated)
                        continue;
                    json.JumpHost = updated;
                    json.Write(path);
                }
            } catch (Exception e) when (IsFileError(e)) {
            }
        }
    }

    /// Every connection file below a directory, skipping hidden entries and linked directories.
    static IEnumerable<(string Path, ConnectionKind Kind)> Files(string directory) {
        List<FileSystemInfo>? entries = null;
        try {
            // The listing is made eagerly here because an iterator cannot yield inside a try block
            // that has a catch.
            entries = new DirectoryInfo(directory).EnumerateFileSystemInfos().ToList();
        } catch (Exception e) when (IsFileError(e)) {
        }
        // A directory that cannot be listed contributes nothing, and its siblings are still
        // walked.
        if (entries is null)
            yield break;
        foreach (FileSystemInfo entry in entries) {
            if (entry.Name.StartsWith('.'))
                continue;
            if (entry is DirectoryInfo) {
                if (entry.LinkTarget is null)
                    foreach ((string Path, ConnectionKind Kind) nested in Files(entry.FullName))
                        yield return nested;
            } else if (entry is FileInfo file && ConnectionKinds.FromExtension(file.Extension) is { } kind)
                yield return (file.FullName, kind);
        }
    }
    public void Delete(IEnumerable<string> paths) {
        foreach (string path in paths)
            Remove(path);
        Reload();
    }

    void Remove(string path) {
        try {
            // The trash is tried first. Permanent deletion is the fallback, and a failure is
            // reported only when both attempts fail.
            _trash.Move(path);
        } catch (Exception e) when (IsFileError(e)) {
            try {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                else
                    File.Delete(path);
            } catch (Exception inner) when (IsFileError(inner)) {
                Fail(inner.Message);
            }
        }
    }

    /// Direct subfolders of "parent" ("" = location roots), as folder paths.
    public IReadOnlyList<string> Subfolders(string parent)
        => parent.Length > 0
         ? _folders.Where(f => Parent(f) == parent).ToList()
         : _locations.Select(l => l.Name).ToList();

    public static string Parent(string folder) {
        // A location has no parent and gives "".
        int slash = folder.LastIndexOf('/');
        return slash >= 0
             ? folder[..slash]
             : "";
    }
    public static string NameOf(string folder) {
        int slash = folder.LastIndexOf('/');
        return slash >= 0
             ? folder[(slash + 1)..]
             : folder;
    }
    /// Locations are depth 0, their subfolders 1, etc.
    public static int Depth(string folder) => folder.Count(c => c == '/');
    /// Whether a folder is the ancestor itself or one of its subfolders.
    public static bool IsInside(string folder, string ancestor) => folder == ancestor || folder.StartsWith(ancestor + "/", StringComparison.Ordinal);
    public string? AddFolder(string name, string parent = "") {
        string clean = SafeFileName(name);
        if (clean.Length == 0)
            return null;
        if (parent.Length == 0)
            parent = _locations.FirstOrDefault()?.Name ?? "";
        if (parent.Length == 0 || FolderPath(parent + "/" + clean) is not { } path) {
            Fail(L.T("Store_ChooseLocationFirst", "Choose a location for your connections first."));
            return null;
        }
        try {
            _ = Directory.CreateDirectory(path);
        } catch (Exception e) when (IsFileError(e)) {
            Fail(e.Message);
            return null;
        }
        Reload();
        return parent + "/" + clean;
    }
    public string? RenameFolder(string old, string name) {
        string clean = SafeFileName(name);
        // An unchanged name returns null without reporting an error.
        if (clean.Length == 0 || clean == NameOf(old))
            return null;
        if (IsLocation(old)) {
            if (_locations.Any(l => l.Name != old && string.Equals(l.Name, clean, StringComparison.CurrentCultureIgnoreCase))) {
                Fail(L.F("Store_LocationExists", "A location named \"{0}\" already exists.", clean));
                return null;
            }
            int index = _locations.FindIndex(l => l.Name == old);
            if (index < 0)
                return null;
            // Renaming a location changes only its display name. Its directory on disk keeps its
            // path.
            _locations[index] = _locations[index] with { Name = clean };
            LocationsDidChange();
            return clean;
        }
        string renamed = Parent(old) + "/" + clean;
        if (FolderPath(old) is not { } source || FolderPath(renamed) is not { } destination)
            return null;
        // Only on a case-insensitive file system can the target be the folder's own path (a case-only
        // rename) - then nothing is in the way, unless a folder with exactly that name is listed.
        // On a case-sensitive file system the target counts as taken first,
        // to raise a named error instead of a raw one.
        bool caseOnly = string.Equals(source, destination, StringComparison.OrdinalIgnoreCase);
        // GetDirectories returns real names, and Contains compares them exactly. A case-only
        // rename is blocked only if a folder with exactly the new spelling is listed.
        if ((Directory.Exists(destination) || File.Exists(destination)) && (!caseOnly || Directory.GetDirectories(Path.GetDirectoryName(destination)!).Contains(destination))) {
            Fail(L.F("Store_FolderExists", "A folder named \"{0}\" already exists.", clean));
            return null;
        }
        try {
            Directory.Move(source, destination);
        } catch (Exception e) when (IsFileError(e)) {
            Fail(e.Message);
            return null;
        }
        // References are rewritten only after the directory has actually moved.
        JumpHostFolderMoved(source, destination);
        Reload();
        return renamed;
    }
    public bool DeleteFolder(string folder) {
        if (IsLocation(folder)) {
            // A location is only removed from the list. Its directory and files stay on disk.
            RemoveLocation(folder);
            return true;
        }
        if (FolderPath(folder) is not { } path)
            return false;
        bool hasFiles;
        try {
            // Only these system metadata files are ignored. Any other file, connection or not,
            // blocks the delete.
            hasFiles = Directory.Exists(path) && Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Any(file => {
                string name = Path.GetFileName(file);
                return name != ".DS_Store" && name != ".directory" && name != "desktop.ini" && name != "Thumbs.db";
            });
        } catch (Exception e) when (IsFileError(e)) {
            Fail(e.Message);
            return false;
        }
        if (hasFiles) {
            Fail(L.F("Store_FolderNotEmpty", "\"{0}\" still contains files. Move or delete them first.", NameOf(folder)));
            return false;
        }
        Remove(path);
        Reload();
        return true;
    }

    /// Connections in a folder including all subfolders; null counts every connection.
    public int Count(string? folder) => folder is null
         ? _connections.Count
         : _connections.Count(c => IsInside(c.Folder, folder));
    public string? CreateConnection(string folder, ConnectionKind kind, NewConnectionDefaults? defaults = null) {
        defaults ??= new("", false, true, false, true, false);
        string baseName = L.T("Main_NewConnection", "New Connection");
        string name = baseName;
        int n = 2;
        // Uniqueness is checked per folder and kind, ignoring case. Different kinds differ in
        // extension and may share a name.
        while (_connections.Any(c => c.Folder == folder && c.Kind == kind && string.Equals(c.Name, name, StringComparison.CurrentCultureIgnoreCase))) {
            name = $"{baseName} {n}";
            n++;
        }
        return Save(new() {
            Kind = kind,
            Name = name,
            Folder = folder,
            User = ConnectionKinds.UsesJsonFile(kind) ? "" : defaults.User,
            Port = ConnectionKinds.DefaultPort(kind),
            FullScreen = defaults.FullScreen,
            DynamicResolution = defaults.DynamicResolution,
            AllMonitors = defaults.AllMonitors,
            Clipboard = defaults.Clipboard,
            Drives = defaults.Drives
        }, null);
    }
    public string CreateFolder(string parent = "") {
        if (parent.Length == 0)
            parent = _locations.FirstOrDefault()?.Name ?? "";
        string baseName = L.T("Main_NewFolder", "New Folder");
        // Lower-casing both sides makes the check case-insensitive against existing folder names.
        HashSet<string> existing = Subfolders(parent).Select(f => NameOf(f).ToLowerInvariant()).ToHashSet();
        string name = baseName;
        int n = 2;
        while (existing.Contains(name.ToLowerInvariant())) {
            name = $"{baseName} {n}";
            n++;
        }
        return AddFolder(name, parent)!;
    }

    /// Everything whose name, host, user or folder contains text. No fuzzy ranking: a list of 200
    /// lab machines wants an exact filter, not the least wrong guess first.
    public IReadOnlyList<Connection> Search(string text) {
        text = text.Trim();
        // An empty or whitespace-only query returns the full list itself.
        return text.Length == 0
             ? _connections
             : _connections.Where(c => Matches(c.Name) || Matches(c.Host) || Matches(c.User) || Matches(c.Folder)).ToList();
        bool Matches(string value) => value.Contains(text, StringComparison.CurrentCultureIgnoreCase);
    }

    /// Every user of an RDP connection, deduplicated, plus the configured default so an untouched user
    /// field keeps its name even with no connection on it yet.
    public IReadOnlyList<string> Users(string defaultUser = "") {
        // The set uses the default ordinal comparer, so "Admin" and "admin" are listed separately.
        HashSet<string> users = _connections.Where(c => c.Kind == ConnectionKind.Rdp
                                                     && c.User.Length > 0)
                                            .Select(c => c.User).ToHashSet();
        if (defaultUser.Length > 0)
            _ = users.Add(defaultUser);
        return users.OrderBy(a => a, NaturalComparer.Instance).ToList();
    }
    public int ConnectionCount(string user) => _connections.Count(c => c.Kind == ConnectionKind.Rdp && c.User == user);

    /// Rewrites the username of every connection that uses it. -> false on an empty or unchanged name.
    public bool RenameUser(string old, string name) {
        string trimmed = name.Trim(' ', '\t');
        if (trimmed.Length == 0 || trimmed == old)
            return false;
        // The list is snapshotted because Reload replaces it. A failed file is reported and the
        // rest are still rewritten.
        foreach (Connection connection in _connections.Where(c => c.Kind == ConnectionKind.Rdp && c.User == old).ToList())
            try {
                RdpFile rdp = RdpFile.Load(connection.Path);
                rdp.Set("username", trimmed);
                rdp.Write(connection.Path);
            } catch (Exception e) when (IsFileError(e)) {
                Fail(e.Message);
            }
        Reload();
        return true;
    }
}
