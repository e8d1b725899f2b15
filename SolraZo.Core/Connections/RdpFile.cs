/*
 * Reads and edits .rdp settings held as "key:type:value" lines, keeping the non-blank lines in
 * their original order. The constructor picks the text encoding from a byte-order mark and splits
 * the text into lines. Lookups, Set and Remove all act on the first line whose key matches
 * case-insensitively. ToBytes writes UTF-8 without a mark, joined with CRLF, and Write stores it
 * through AtomicFile.
 */
using System.Text;

namespace SolraZo.Core.Connections;

public sealed class RdpFile
{
    /// <summary>
    /// Each character splits on its own, so "\r\n" leaves an empty piece between them, which is
    /// dropped as blank.
    /// </summary>
    private static readonly char[] LineEnds =
    [
        '\n', '\r', '\v', '\f', '\u0085', '\u2028', '\u2029',
    ];

    private readonly List<string> _lines = [];

    public RdpFile() { }

    public RdpFile(byte[] data)
    {
        string text;
        // UTF-16 little-endian, UTF-16 big-endian and UTF-8 marks are stripped and honoured. Data
        // without a mark is read as UTF-8.
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
            text = Encoding.Unicode.GetString(data, 2, data.Length - 2);
        else if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
            text = Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
        else if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            text = Encoding.UTF8.GetString(data, 3, data.Length - 3);
        else
            text = Encoding.UTF8.GetString(data);

        foreach (var line in text.Split(LineEnds))
            if (line.Trim(' ', '\t').Length > 0)
                _lines.Add(line);
    }

    public IReadOnlyList<string> Lines => _lines;

    public static RdpFile Load(string path) => new(File.ReadAllBytes(path));

    /// <summary>
    /// Matching on "key:" keeps "full address" from hitting a line such as "full address2:s:x".
    /// </summary>
    private int IndexOf(string key)
    {
        var prefix = key + ":";
        for (var i = 0; i < _lines.Count; i++)
            if (_lines[i].StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    public string String(string key)
    {
        var index = IndexOf(key);
        if (index < 0)
            return "";
        // The limit of three keeps colons inside the value. For example, "full
        // address:s:host:3389" gives "host:3389", while a line with no type part gives "".
        var fields = _lines[index].Split(':', 3);
        return fields.Length == 3 ? fields[2] : "";
    }

    /// <summary>
    /// Only a leading sign is allowed, so " 5" or "1,000" yields null. A missing key also yields
    /// null, because it arrives as "".
    /// </summary>
    public int? Int(string key) =>
        int.TryParse(String(key), System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : null;

    public void Set(string key, string value) => Put(key, key + ":s:" + value);

    public void Set(string key, int value) => Put(key, key + ":i:" + value.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Replacing in place keeps the line's position in the file. A new key is appended at the end.
    /// </summary>
    private void Put(string key, string line)
    {
        var index = IndexOf(key);
        if (index >= 0)
            _lines[index] = line;
        else
            _lines.Add(line);
    }

    /// <summary>
    /// Only the first matching line is removed, so any later duplicate of the key becomes the one
    /// that is read.
    /// </summary>
    public void Remove(string key)
    {
        var index = IndexOf(key);
        if (index >= 0)
            _lines.RemoveAt(index);
    }

    /// <summary>
    /// A file with no lines still produces a single CRLF.
    /// </summary>
    public byte[] ToBytes() => new UTF8Encoding(false).GetBytes(string.Join("\r\n", _lines) + "\r\n");

    public void Write(string path) => AtomicFile.Write(path, ToBytes());
}
