namespace SolraZo.Core.Terminal;

/// <summary>One colour, independent of any widget. An enum is not enough: a cell written by an
/// escape may be the default, one of sixteen named colours, one of the 256-colour palette, or a
/// truecolour pair of channels, and collapsing 256 and truecolour into one type would lose which
/// one the user asked for, which matters once there is a colour-scheme setting to compare against.</summary>
public readonly record struct TerminalColor
{
    public static TerminalColor Default => default;
    /// <summary>
    /// The tag lives in the top byte, so Indexed(0) stays distinct from the all-zero Default. The
    /// index is masked, so 256 becomes 0.
    /// </summary>
    public static TerminalColor Indexed(int index) => new((uint)(IndexedTag | (index & 0xff)));
    /// <summary>
    /// Each channel keeps its low 8 bits. Example: Rgb(255, 128, 0) stores 0x02FF8000.
    /// </summary>
    public static TerminalColor Rgb(int red, int green, int blue) => new((uint)(RgbTag | ((red & 0xff) << 16) | ((green & 0xff) << 8) | (blue & 0xff)));

    const uint IndexedTag = 0x0100_0000, RgbTag = 0x0200_0000;
    readonly uint _value;
    TerminalColor(uint value) { _value = value; }

    public bool IsDefault => _value == 0;
    public bool IsIndexed => (_value & 0xff00_0000u) == IndexedTag;
    public bool IsRgb => (_value & 0xff00_0000u) == RgbTag;
    /// <summary>
    /// These read the low bytes without checking the tag, so they mean something only after
    /// IsIndexed or IsRgb.
    /// </summary>
    public int Index => (int)(_value & 0xff);
    public byte Red => (byte)(_value >> 16);
    public byte Green => (byte)(_value >> 8);
    public byte Blue => (byte)_value;
}

public readonly record struct TerminalAttributes(TerminalColor Foreground, TerminalColor Background, TerminalStyle Style)
{
    /// <summary>
    /// True when any bit of the given style is set, not all of them.
    /// </summary>
    public bool Has(TerminalStyle style) => (Style & style) != 0;
}

/// <summary>One cell. `Code` is a UTF-32 scalar rather than a C# char so that a character outside
/// the BMP — an emoji the remote side printed — lands in one cell instead of being split in two.
/// `Marks` carries combining marks, ZWJ and VS16 that clustered with it: putting a bare, orphaned
/// combining mark in a cell of its own makes every toolkit drop it, while one cell holding the
/// whole grapheme renders and is found the way the user selected it.</summary>
public struct TerminalCell
{
    public int Code;
    /// <summary>The marks following the scalar; none is `null`, not an empty string.</summary>
    public string? Marks;
    public byte Width;
    public TerminalAttributes Attributes;

    public readonly bool IsEmpty => Code == 0;
    public readonly string Text => Code == 0 ? "" : (Marks is null ? char.ConvertFromUtf32(Code) : char.ConvertFromUtf32(Code) + Marks);

    /// <summary>
    /// A blank keeps only the current background; foreground and style reset.
    /// </summary>
    public static TerminalCell Blank(TerminalAttributes current) => new() { Width = 1, Attributes = new(TerminalColor.Default, current.Background, TerminalStyle.None) };
}

/// <summary>One row of cells, at the width it was last set to.</summary>
public sealed class TerminalLine
{
    public TerminalCell[] Cells;
    /// <summary>Whether this row continues the previous one because the text reached the right
    /// margin, rather than beginning on its own line. This is what makes reflow possible: without
    /// it, soft wrap and a hard newline are indistinguishable, and resizing could not rejoin a
    /// paragraph that was wrapped at the width it was written at.</summary>
    public bool Wrapped;

    public TerminalLine(int columns, TerminalAttributes attributes = default)
    {
        Cells = new TerminalCell[columns];
        Array.Fill(Cells, TerminalCell.Blank(attributes));
    }
    public TerminalLine(TerminalCell[] cells) { Cells = cells; }

    public int UsedLength
    {
        get
        {
            int i = Cells.Length;
            while (i > 0 && Cells[i - 1].Code == 0 && Cells[i - 1].Width != 0) i--;
            return i;
        }
    }

    /// <summary>Padding on growth, and when shrink severs a wide glyph's width cell: its first
    /// cell would otherwise carry a width the next row then overwrites as width-0, and repeated
    /// resizing splits the pair for good.</summary>
    public void SetWidth(int columns)
    {
        if (columns == Cells.Length) return;
        int old = Cells.Length;
        // Resize keeps the leading cells and drops the rest; a negative width throws.
        Array.Resize(ref Cells, columns);
        // Added cells use default attributes, not the row's.
        for (int i = old; i < columns; i++) Cells[i] = TerminalCell.Blank(default);
        // Example: shrinking to 10 columns with a width-2 cell at index 9 blanks that cell,
        // keeping its attributes.
        if (columns < old && columns > 0 && Cells[columns - 1].Width == 2)
            Cells[columns - 1] = TerminalCell.Blank(Cells[columns - 1].Attributes);
    }

    /// <summary>Plain text of a column range, for selection copy and tests.</summary>
    public string Text(int from = 0, int to = int.MaxValue)
    {
        // Trailing blanks past UsedLength are never copied, and a negative start is treated as 0.
        to = Math.Min(to, UsedLength);
        var sb = new System.Text.StringBuilder();
        for (int x = Math.Max(0, from); x < to; x++)
        {
            ref var c = ref Cells[x];
            if (c.Width == 0) continue;                      // right half of a wide glyph
            if (c.Code == 0) sb.Append(' ');                 // blank under attributes is still space
            else sb.Append(c.Text);
        }
        return sb.ToString();
    }
}
