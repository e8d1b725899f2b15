/*
 * Converts X keyboard layout names into numeric layout codes, with 0 meaning the layout is not
 * known. FromXkb does the mapping. FromSetxkbmapQuery takes the first layout and variant from
 * query text and hands them to FromXkb. FromXkbSymbols picks the layout and variant of one group
 * out of a symbols string and leaves the mapping to the caller, skipping option-like parts listed
 * in NotLayouts.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SolraZo.Core.Rdp;

public static class RdpKeyboardLayouts
{
    /// <summary>
    /// Both inputs are trimmed and lowercased, so " US " matches "us". Variant tests run in order:
    /// for "us", a variant containing "intl" wins over "dvorak", so "dvorak-intl" gives 0x20409u,
    /// and any other variant gives 0x409u. Unlisted names give 0.
    /// </summary>
    public static uint FromXkb(string layout, string variant = "")
    {
        string xkb = layout.Trim().ToLowerInvariant();
        string kind = variant.Trim().ToLowerInvariant();
        return xkb switch
        {
            "ch" => kind.StartsWith("fr", StringComparison.Ordinal) ? 0x100Cu : 0x807u,
            "us" => kind.Contains("intl", StringComparison.Ordinal) ? 0x20409u : kind.Contains("dvorak", StringComparison.Ordinal) ? 0x10409u : 0x409u,
            "de" or "at" => 0x407u,
            "fr" => 0x40Cu,
            "it" => 0x410u,
            "es" => 0x40Au,
            "latam" => 0x80Au,
            "pt" => 0x816u,
            "br" => 0x416u,
            "gb" => 0x809u,
            "ie" => 0x1809u,
            "nl" => 0x413u,
            "be" => 0x813u,
            "dk" => 0x406u,
            "no" => 0x414u,
            "se" => 0x41Du,
            "fi" => 0x40Bu,
            "pl" => 0x415u,
            "cz" => 0x405u,
            "sk" => 0x41Bu,
            "hu" => 0x40Eu,
            "gr" => 0x408u,
            "tr" => 0x41Fu,
            "ru" => 0x419u,
            "ua" => 0x422u,
            "ca" => 0x1009u,
            "jp" => 0x411u,
            "kr" => 0x412u,
            "au" => 0x409u,
            _ => 0,
        };
    }

    /// <summary>
    /// Splits at '+', '_' or ':' outside parentheses, then records each layout under the group
    /// number that follows it, or under 1. For example, "pc+us+ch(fr):2+inet(evdev)" puts us under
    /// 1 and ch with variant fr under 2. Because group is zero-based, group 1 returns ("ch","fr").
    /// A missing group falls back to group 1, and null means no layout was found.
    /// </summary>
    public static (string Layout, string Variant)? FromXkbSymbols(string symbols, int group)
    {
        List<string> items = new();
        var current = new StringBuilder();
        int depth = 0;
        foreach (char ch in symbols)
        {
            if (ch == '(') depth++;
            else if (ch == ')') depth = Math.Max(0, depth - 1);
            // depth stops separators inside parentheses, such as in a variant, from splitting an
            // item.
            if (depth == 0 && ch is '+' or '_' or ':')
            {
                items.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }
        items.Add(current.ToString());

        var layouts = new Dictionary<int, (string, string)>();
        for (int idx = 0; idx < items.Count; idx++)
        {
            string item = items[idx].Trim();
            string variant = "";
            if (item.Length == 0 || char.IsDigit(item[0]) || item.Contains('/'))
            {
                continue;
            }
            int open = item.IndexOf('(');
            if (open >= 0)
            {
                variant = item[(open + 1)..].TrimEnd(')');
                item = item[..open];
            }
            if (item.Length == 0 || NotLayouts.Contains(item.ToLowerInvariant()))
            {
                continue;
            }
            // A group number is read only from the next item, and TryAdd keeps the first layout
            // seen for each group.
            int number = idx + 1 < items.Count && int.TryParse(items[idx + 1], out int parsed) ? parsed : 1;
            layouts.TryAdd(number, (item, variant));
        }
        return layouts.TryGetValue(group + 1, out var active) ? active
            : layouts.TryGetValue(1, out var first) ? first : null;
    }

    public static uint FromSetxkbmapQuery(string output)
    {
        string layout = "", variant = "";
        foreach (string line in output.Split('\n'))
        {
            int colon = line.IndexOf(':');
            if (colon < 0) continue;
            string field = line[..colon].Trim();
            // Only the first comma-separated entry counts, so "layout: us,de" gives "us".
            string value = line[(colon + 1)..].Split(',')[0].Trim();
            if (field == "layout") layout = value;
            else if (field == "variant") variant = value;
        }
        return layout.Length > 0 ? FromXkb(layout, variant) : 0;
    }

    private static readonly HashSet<string> NotLayouts = new()
    {
        "pc", "inet", "group", "grp", "compose", "level3", "lv3", "lv5", "ctrl",
        "terminate", "srvr", "keypad", "kpdl", "altwin", "capslock", "caps",
        "eurosign", "rupeesign", "nbsp", "shift", "numpad", "japan", "korean",
        "mod", "led", "parens", "apl", "macintosh", "vndr", "evdev", "aliases",
    };
}
