/*
 * Moves files and folders into a freedesktop-style trash, which keeps the entries under "files"
 * and a matching ".trashinfo" record under "info". Move resolves the path and reserves a free name
 * by creating the record exclusively. It then moves the entry under that name, falling back to
 * copy-and-delete when a plain move is impossible. If the move throws, the reserved record is
 * deleted again so no record is left pointing at nothing. The trash folder comes from the
 * constructor or, by default, from the user's data directory.
 */
using System.Text;

namespace SolraZo.Core.Connections;

public interface ITrash
{
    void Move(string path);
}

public sealed class HomeTrash(string? trashFolder = null) : ITrash
{
    /// <summary>
    /// XDG_DATA_HOME counts only when it is non-empty and absolute. A relative value such as "data"
    /// is ignored and "~/.local/share/Trash" is used instead.
    /// </summary>
    private readonly string _trash = trashFolder ?? Path.Combine(
        Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg && Path.IsPathRooted(xdg)
            ? xdg
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share"),
        "Trash");

    public void Move(string path)
    {
        // The full path is stored in the record's Path line, so a relative argument is made
        // absolute first.
        path = Path.GetFullPath(path);
        var isDirectory = Directory.Exists(path);
        if (!isDirectory && !File.Exists(path))
            throw new FileNotFoundException(null, path);

        var files = Path.Combine(_trash, "files");
        var info = Path.Combine(_trash, "info");
        Directory.CreateDirectory(files);
        Directory.CreateDirectory(info);

        // Claim a name atomically so two entries never land on one trashinfo.
        var name = Path.GetFileName(path.TrimEnd('/'));
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        var candidate = name;
        string infoPath;
        // Candidates are the plain name first, then "stem 2.ext", "stem 3.ext", and so on. For
        // example, "report.txt" becomes "report 2.txt" on the second try.
        for (var n = 2; ; n++)
        {
            infoPath = Path.Combine(info, candidate + ".trashinfo");
            try
            {
                // CreateNew throws if a record with this name already exists. The filter below
                // then moves on to the next candidate, while IOExceptions that leave no file at
                // infoPath propagate.
                using var claim = new FileStream(infoPath, FileMode.CreateNew, FileAccess.Write);
                // DeletionDate is local time with no zone suffix, formatted with the invariant
                // culture so the digits never depend on the user's locale.
                var record = "[Trash Info]\nPath=" + Escape(path) +
                    "\nDeletionDate=" + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss",
                        System.Globalization.CultureInfo.InvariantCulture) + "\n";
                claim.Write(Encoding.UTF8.GetBytes(record));
                // An entry can sit in "files" without a record, so owning the record alone does
                // not prove the name is free.
                if (!File.Exists(Path.Combine(files, candidate)) && !Directory.Exists(Path.Combine(files, candidate)))
                    break;
                // Otherwise the record just written would describe that other entry, so it goes.
                claim.Dispose();
                File.Delete(infoPath);
            }
            catch (IOException) when (File.Exists(infoPath))
            {
            }
            candidate = $"{stem} {n}{extension}";
        }

        var destination = Path.Combine(files, candidate);
        try
        {
            if (isDirectory)
                MoveFolder(path, destination);
            else
                MoveFile(path, destination);
        }
        catch
        {
            // The record was written before the move, so it is removed when the move fails. The
            // original exception is then rethrown unchanged.
            try { File.Delete(infoPath); } catch (IOException) { }
            throw;
        }
    }

    private static void MoveFile(string from, string to)
    {
        try
        {
            File.Move(from, to);
        }
        catch (IOException) when (File.Exists(from) && !File.Exists(to))
        {
            // Cross-device: copy then remove the original.
            File.Copy(from, to);
            File.Delete(from);
        }
    }

    private static void MoveFolder(string from, string to)
    {
        try
        {
            Directory.Move(from, to);
        }
        catch (IOException) when (Directory.Exists(from) && !Directory.Exists(to))
        {
            Copy(from, to);
            Directory.Delete(from, recursive: true);
        }
    }

    /// <summary>
    /// Recreates the tree one level at a time, copying files and then recursing into each
    /// subfolder. File.Copy does not overwrite, so an existing target file throws.
    /// </summary>
    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (var directory in Directory.GetDirectories(from))
            Copy(directory, Path.Combine(to, Path.GetFileName(directory)));
    }

    /// <summary>
    /// Percent-encodes each path segment but keeps the slashes. For example, "/home/a b/x" becomes
    /// "/home/a%20b/x", and the empty first segment preserves the leading slash.
    /// </summary>
    private static string Escape(string path) => string.Join("/",
        path.Split('/').Select(Uri.EscapeDataString));
}
