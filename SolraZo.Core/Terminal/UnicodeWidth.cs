using System.Globalization;
using System.Text;

namespace SolraZo.Core.Terminal;

/// <summary>How many terminal columns a character occupies.</summary>
/// <remarks>Characters that take no room of their own, such as an accent written as a separate
/// character, are reported as such: drawing them as one does would move every character after
/// them.</remarks>
public static class UnicodeWidth
{
    /// <summary>Blocks of wide ranges, from the East Asian Width data.</summary>
    /// <remarks>Pairs are inclusive: begin, end.</remarks>
    static readonly int[] Wide =
    [
        0x1100, 0x115F, 0x231A, 0x231B, 0x2329, 0x232A, 0x23E9, 0x23EC,
        0x23F0, 0x23F0, 0x23F3, 0x23F3, 0x25FD, 0x25FE, 0x2614, 0x2615,
        0x2648, 0x2653, 0x267F, 0x267F, 0x2693, 0x2693, 0x26A1, 0x26A1,
        0x26AA, 0x26AB, 0x26BD, 0x26BE, 0x26C4, 0x26C5, 0x26CE, 0x26CE,
        0x26D4, 0x26D4, 0x26EA, 0x26EA, 0x26F2, 0x26F3, 0x26F5, 0x26F5,
        0x26FA, 0x26FA, 0x26FD, 0x26FD, 0x2705, 0x2705, 0x270A, 0x270B,
        0x2728, 0x2728, 0x274C, 0x274C, 0x274E, 0x274E, 0x2753, 0x2755,
        0x2757, 0x2757, 0x2795, 0x2797, 0x27B0, 0x27B0, 0x27BF, 0x27BF,
        0x2B1B, 0x2B1C, 0x2B50, 0x2B50, 0x2B55, 0x2B55,

        0x2E80, 0x303E, 0x3041, 0x33FF, 0x3400, 0x4DBF, 0x4E00, 0x9FFF,
        0xA000, 0xA4CF, 0xA960, 0xA97F, 0xAC00, 0xD7A3, 0xF900, 0xFAFF,
        0xFE10, 0xFE19, 0xFE30, 0xFE6F, 0xFF00, 0xFF60, 0xFFE0, 0xFFE6,
        0x16FE0, 0x16FE4, 0x17000, 0x18AFF, 0x1B000, 0x1B2FF,
        0x1F004, 0x1F004, 0x1F0CF, 0x1F0CF, 0x1F18E, 0x1F18E, 0x1F191, 0x1F19A,
        0x1F200, 0x1F251, 0x1F300, 0x1F64F, 0x1F680, 0x1F6FF,
        0x1F900, 0x1F9FF, 0x1FA70, 0x1FAFF, 0x20000, 0x3FFFD,
    ];

    /// <summary>The columns <paramref name="codePoint"/> takes: 0 for one that shares a
    /// character's space, 2 for one drawn wide, otherwise 1.</summary>
    public static int Of(int codePoint)
    {
        // Control characters, C0, DEL and C1, take no column.
        if (codePoint is >= 0x7F and < 0xA0
            || codePoint is < 0x20)
            return 0;

        // Below U+0300, where combining marks begin, every remaining character is one column.
        if (codePoint is < 0x300)
            return 1;

        // Zero-width space, zero-width non-joiner and joiner, word joiner and byte order mark take
        // no column.
        if (codePoint is 0x200B or 0x200C or 0x200D or 0x2060 or 0xFEFF)
            return 0;

        // Surrogates and values past U+10FFFF are not runes, and new Rune would throw on them, so
        // they count as one column.
        if (!Rune.IsValid(codePoint))
            return 1;

        var category = Rune.GetUnicodeCategory(new Rune(codePoint));
        // Marks come before the wide check: the wide blocks hold some, such as the kana voicing
        // marks.
        if (category is UnicodeCategory.NonSpacingMark
            or UnicodeCategory.EnclosingMark
            or UnicodeCategory.Format)
            return 0;

        // 0x1100 is the lowest start in Wide, so anything below it skips the search.
        return codePoint >= 0x1100 && IsWide(codePoint) ? 2 : 1;
    }

    /// <summary>
    /// Binary search over pairs: Wide must have even length, be sorted, and have no overlaps.
    /// </summary>
    static bool IsWide(int codePoint)
    {
        var p = 0;
        // q indexes the last pair. Pair i starts at Wide[i * 2]. For 0x2614, the pair
        // 0x2614–0x2615 matches and the width is 2.
        var q = Wide.Length / 2 - 1;
        while (p <= q)
        {
            var i = (p + q) / 2;
            if (codePoint < Wide[i * 2]) q = i - 1;
            else if (codePoint > Wide[i * 2 + 1]) p = i + 1;
            else return true;
        }
        return false;
    }
}
