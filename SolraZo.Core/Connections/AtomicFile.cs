/*
 * Replaces a file's contents by first writing a hidden, uniquely named temporary file in the same
 * folder and then moving it over the target.
 */
namespace SolraZo.Core.Connections;

public static class AtomicFile
{
    public static void Write(string path, byte[] data)
    {
        var temp = Path.Combine(Path.GetDirectoryName(path)!,
            "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        try
        {
            File.WriteAllBytes(temp, data);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // The temporary file is still present only when the write or the move failed, and a
            // delete error there is swallowed.
            if (File.Exists(temp))
            {
                try { File.Delete(temp); } catch (IOException) { }
            }
        }
    }
}
