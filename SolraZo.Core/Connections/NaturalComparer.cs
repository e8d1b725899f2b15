namespace SolraZo.Core.Connections;

/// <summary>
/// Orders text the way people expect numbers to read: "Server 2" comes before
/// "Server 10", where a plain string comparison puts "Server 10" first.
/// </summary>
public sealed class NaturalComparer : IComparer<string>
{
    public static readonly NaturalComparer Instance = new();

    public int Compare(string? a, string? b)
    {
        // Null compares as the empty string.
        a ??= "";
        b ??= "";
        var culture = System.Globalization.CultureInfo.CurrentCulture.CompareInfo;
        int ia = 0, ib = 0;

        while (ia < a.Length && ib < b.Length)
        {
            if (char.IsAsciiDigit(a[ia]) && char.IsAsciiDigit(b[ib]))
            {
                int startA = ia, startB = ib;
                while (ia < a.Length && char.IsAsciiDigit(a[ia])) ia++;
                while (ib < b.Length && char.IsAsciiDigit(b[ib])) ib++;
                // Longer digit runs are bigger numbers once leading zeros are gone.
                var nA = a.AsSpan(startA, ia - startA).TrimStart('0');
                var nB = b.AsSpan(startB, ib - startB).TrimStart('0');
                // Once leading zeros are gone, a longer run is a bigger number: "010" sorts after
                // "9". "007" and "7" tie here.
                if (nA.Length != nB.Length) return nA.Length.CompareTo(nB.Length);
                // When the lengths are equal, ordinal digit order is numeric order.
                var digits = nA.CompareTo(nB, StringComparison.Ordinal);
                if (digits != 0) return digits;
                continue;
            }

            // Case is for telling equal-looking names apart afterwards, the
            // comparer itself treats "server" and "Server" as the same name.
            int startRunA = ia, startRunB = ib;
            while (ia < a.Length && !char.IsAsciiDigit(a[ia])) ia++;
            while (ib < b.Length && !char.IsAsciiDigit(b[ib])) ib++;
            // Text runs follow the current culture, so the order of non-digit text can differ
            // between cultures.
            int word = culture.Compare(a, startRunA, ia - startRunA, b, startRunB, ib - startRunB,
                System.Globalization.CompareOptions.IgnoreCase);
            if (word != 0) return word;
        }

        // The string with text left sorts last. Ordinal order then breaks every remaining tie, so
        // only identical strings give 0: "Server" sorts before "server" and "x007" before "x7".
        var byLength = (a.Length - ia).CompareTo(b.Length - ib);
        return byLength != 0 ? byLength : string.CompareOrdinal(a, b);
    }
}
