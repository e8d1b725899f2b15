/*
 * Turns an openssh config file into SSH import entries. Read seeds an unconditional leading block,
 * and Parse fills one shared block list by reading lines through Split and recursing into Include
 * targets from Included. Read then gathers the concrete Host names. For each name it merges the
 * options of every non-Match block that applies, using Matches and Glob, and builds one entry from
 * them.
 */
using System.Text.RegularExpressions;
using SolraZo.Core.Connections;

namespace SolraZo.Core.Import;

/// <summary>
/// `openssh` config (`~/.ssh/config` and `Include`s) into import candidates.
/// Only concrete `Host` blocks are proposed (wildcard blocks carry the
/// defaults every `Host` block inherits), with openssh's option semantics:
/// the first value per keyword wins, blocks contribute in file order, and
/// Match blocks are skipped (their predicates need a live session).
/// </summary>
public static partial class SshConfigFile
{
    /// <summary>
    /// The separator must be '=' or whitespace, so a HostName line never counts as a Host line.
    /// </summary>
    [GeneratedRegex(@"^\s*Host(\s*=\s*|\s+)\S", RegexOptions.IgnoreCase)]
    private static partial Regex HostLine();

    /// Whether any line opens an openssh Host block.
    public static bool Recognizes(string text) => text.Split('\n').Any(line => HostLine().IsMatch(line));

    /// <summary>
    /// Patterns is empty for the leading block and for Match blocks. Options is a mutable list that
    /// Parse appends to while reading.
    /// </summary>
    private sealed record Block(string[] Patterns, bool IsMatch, List<(string Key, string Value)> Options);

    public static List<ImportEntry> Read(string path, string home)
    {
        // Options written before the first Host line land in this pattern-less block, so they
        // apply to every host.
        var blocks = new List<Block> { new([], false, []) };
        Parse(path, home, blocks, 0);
        // Candidates: the concrete patterns of Host blocks.
        var hosts = new List<string>();
        // Wildcard and negated patterns are skipped. Duplicates are compared case-insensitively,
        // so "Web" and "web" yield one entry under the first spelling.
        foreach (var block in blocks.Where(b => !b.IsMatch))
            foreach (var pattern in block.Patterns)
                if (pattern.IndexOfAny(['*', '?', '!']) < 0 && !hosts.Contains(pattern, StringComparer.OrdinalIgnoreCase))
                    hosts.Add(pattern);

        var entries = new List<ImportEntry>();
        foreach (var host in hosts)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var block in blocks)
            {
                // A block with no patterns applies to every host, including a Host line whose
                // arguments were all empty strings.
                if (block.IsMatch || !(block.Patterns.Length == 0 || Matches(block.Patterns, host)))
                    continue;
                foreach (var option in block.Options)
                    values.TryAdd(option.Key, option.Value);
            }

            var hostName = values.TryGetValue("hostname", out var h) ? Expand(h, host, home) : host;
            // NumberStyles.None rejects signs and spaces. "2222" gives 2222, while "22", "+80",
            // "0" and unparsable text all give 0.
            var port = values.TryGetValue("port", out var p)
                && int.TryParse(p, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
                && parsed is > 0 and < 65536 && parsed != 22
                    ? parsed : 0;
            // With home "/home/a" and host "web", "%d/.ssh/id_%h" expands to "/home/a/.ssh/id_web"
            // before the home prefix is abbreviated.
            var identity = values.TryGetValue("identityfile", out var id) && !id.Equals("none", StringComparison.OrdinalIgnoreCase)
                ? ConnectionFile.AbbreviateHome(Expand(id, host, home), home) : "";
            // ProxyJump "none" marks the entry as direct and leaves it no hops. Any other value is
            // split on commas into hop names.
            var directOnly = values.TryGetValue("proxyjump", out var jump) && jump.Trim().Equals("none", StringComparison.OrdinalIgnoreCase);
            entries.Add(new ImportEntry
            {
                Name = host,
                Kind = ConnectionKind.Ssh,
                SourceType = "Host",
                Format = ImportFormat.SshConfig,
                Host = hostName,
                Port = port,
                User = values.GetValueOrDefault("user") ?? "",
                IdentityFile = identity,
                ProxyJump = jump is null || directOnly ? [] : jump.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                DirectOnly = directOnly,
            });
        }
        return entries;
    }

    /// Openssh substitutions: %%, %h, %d.
    private static string Expand(string value, string host, string home)
    {
        var result = new System.Text.StringBuilder();
        for (var i = 0; i < value.Length; i++)
        {
            // A lone '%' at the end of the value is copied unchanged.
            if (value[i] != '%' || i + 1 >= value.Length)
            {
                result.Append(value[i]);
                continue;
            }
            var c = value[++i];
            // Unknown tokens keep their percent sign, so "%r" stays "%r".
            result.Append(c switch { '%' => "%", 'h' => host, 'd' => home, _ => "%" + c });
        }
        return result.ToString();
    }

    private static bool Matches(string[] patterns, string name)
    {
        var matched = false;
        foreach (var pattern in patterns)
        {
            // A negated pattern that matches rejects the name wherever it stands in the list. With
            // ["*.lan", "!db.lan"], "db.lan" fails and "web.lan" passes. A list made only of
            // negations never matches.
            var negated = pattern.StartsWith('!');
            if (Glob(negated ? pattern[1..] : pattern).IsMatch(name))
            {
                if (negated)
                    return false;
                matched = true;
            }
        }
        return matched;
    }

    /// openssh `match_pattern`: `*` any run, `?` one char, case-insensitive.
    private static Regex Glob(string pattern) => new(
        "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// `keyword [=] arguments`. Double quotes group arguments the way
    /// openssh does; `#` starts a comment only at a token boundary.
    private static (string Keyword, List<string> Arguments)? Split(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith('#'))
            return null;
        var cut = 0;
        // The keyword ends at whitespace or '='. "Port=22", "Port = 22" and "Port 22" all give
        // keyword "Port" and the argument "22".
        while (cut < line.Length && !char.IsWhiteSpace(line[cut]) && line[cut] != '=')
            cut++;
        var keyword = line[..cut];
        var rest = line[cut..].TrimStart();
        if (rest.StartsWith('='))
            rest = rest[1..];

        var arguments = new List<string>();
        var current = new System.Text.StringBuilder();
        var quoted = false;
        // had records a quote inside the current token, so `""` still yields an empty argument.
        var had = false;
        foreach (var c in rest)
        {
            if (c == '"')
            {
                quoted = !quoted;
                had = true;
                continue;
            }
            // '#' begins a comment only at the start of an unquoted token, so "a#b" stays one
            // argument.
            if (!quoted && c == '#' && current.Length == 0 && !had)
                break;
            if (!quoted && char.IsWhiteSpace(c))
            {
                if (current.Length > 0 || had)
                    arguments.Add(current.ToString());
                current.Clear();
                had = false;
                continue;
            }
            current.Append(c);
        }
        if (current.Length > 0 || had)
            arguments.Add(current.ToString());
        // A line that starts with '=' has an empty keyword and is ignored.
        return keyword.Length == 0 ? null : (keyword, arguments);
    }

    private static void Parse(string path, string home, List<Block> blocks, int depth)
    {
        // Nesting deeper than eight Includes is dropped, which also ends Include cycles.
        if (depth > 8)
            return;
        string[] lines;
        try
        {
            // Oversized or unreadable files contribute nothing, and no error is reported.
            if (new FileInfo(path).Length > ImportSet.MaxFileSize)
                return;
            lines = File.ReadAllLines(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException or ArgumentException)
        {
            return;
        }
        foreach (var line in lines)
        {
            if (Split(line) is not var (keyword, arguments))
                continue;
            // Empty-string arguments are removed from the Host patterns.
            if (keyword.Equals("Host", StringComparison.OrdinalIgnoreCase))
                blocks.Add(new Block([.. arguments.Where(a => a.Length > 0)], false, []));
            else if (keyword.Equals("Match", StringComparison.OrdinalIgnoreCase))
                blocks.Add(new Block([], true, []));
            else if (keyword.Equals("Include", StringComparison.OrdinalIgnoreCase))
            {
                // Included files may open their own blocks. The reopened copy of the outer block
                // comes after them, so its later options rank below theirs for hosts that match
                // both.
                var outer = blocks[^1];
                foreach (var argument in arguments)
                    foreach (var included in Included(argument, home))
                        Parse(included, home, blocks, depth + 1);
                // Options after the Include still belong to the block it stands in.
                if (!ReferenceEquals(blocks[^1], outer))
                    blocks.Add(outer with { Options = [] });
            }
            else if (arguments.Count > 0)
                blocks[^1].Options.Add((keyword.ToLowerInvariant(), arguments[0]));
        }
    }

    /// Includes resolve against `~`; relative ones sit in the user's `.ssh`.
    private static IEnumerable<string> Included(string argument, string home)
    {
        var path = argument.StartsWith("~/", StringComparison.Ordinal)
            ? Path.Combine(home, argument[2..])
            : Path.IsPathRooted(argument) ? argument : Path.Combine(home, ".ssh", argument);
        var folder = Path.GetDirectoryName(path);
        var name = Path.GetFileName(path);
        if (folder is null || name.Length == 0)
            return [];
        // Without wildcards, a missing file is skipped silently.
        if (name.IndexOfAny(['*', '?']) < 0)
            return File.Exists(path) ? [path] : [];
        try
        {
            // Only the file-name part may hold wildcards. Sorting ordinally makes included files
            // parse in a stable order.
            return Directory.EnumerateFiles(folder, name).Order(StringComparer.Ordinal).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException)
        {
            return [];
        }
    }
}
