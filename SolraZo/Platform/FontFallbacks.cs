using System;
using System.Collections.Generic;
using System.Linq;

namespace SolraZo.Platform;

// Font families for Chinese, Japanese and Korean text, from the fonts Linux distributions
// commonly install. Han characters are drawn differently for each of these languages, so the
// families made for the app's language come first; the others still cover the rest. A family
// that isn't installed is passed over by the toolkit.
public static class FontFallbacks
{
    /// <summary>
    /// Noto Sans CJK and Source Han Sans name one family per region. The others are fonts of one
    /// region each; Droid Sans Fallback covers all of them and comes last.
    /// </summary>
    static readonly (string Region, string[] Families)[] Regions =
    [
        ("SC", ["Noto Sans CJK SC", "Source Han Sans SC", "WenQuanYi Micro Hei", "WenQuanYi Zen Hei"]),
        ("TC", ["Noto Sans CJK TC", "Source Han Sans TC"]),
        ("HK", ["Noto Sans CJK HK", "Source Han Sans HK"]),
        ("JP", ["Noto Sans CJK JP", "Source Han Sans JP", "IPAGothic", "VL Gothic"]),
        ("KR", ["Noto Sans CJK KR", "Source Han Sans KR", "NanumGothic", "UnDotum"]),
    ];

    public static IEnumerable<string> Cjk(string cultureName)
    {
        var first = Region(cultureName);
        // OrderBy is stable, so the other regions keep their order.
        return Regions.OrderBy(r => r.Region == first ? 0 : 1).SelectMany(r => r.Families).Append("Droid Sans Fallback");
    }

    /// <summary>
    /// "ja" gives JP and "ko" KR. Chinese is simplified unless the name says traditional or a
    /// region that writes it; any other language gets the simplified order.
    /// </summary>
    static string Region(string cultureName)
    {
        var parts = cultureName.Split('-', '_');
        if (parts[0].Equals("ja", StringComparison.OrdinalIgnoreCase)) return "JP";
        if (parts[0].Equals("ko", StringComparison.OrdinalIgnoreCase)) return "KR";
        if (!parts[0].Equals("zh", StringComparison.OrdinalIgnoreCase)) return "SC";
        bool Has(string part) => parts.Skip(1).Any(p => p.Equals(part, StringComparison.OrdinalIgnoreCase));
        if (Has("HK") || Has("MO")) return "HK";
        return Has("Hant") || Has("TW") ? "TC" : "SC";
    }
}
