using System.Text;

namespace SolraZo.Core.Terminal;

/// <summary>What the terminal shows, as text rather than cells.</summary>
public static class TerminalText
{
    /// <summary>The text between two points, in either order.</summary>
    public static string Copy(TerminalEmulator terminal, TerminalPoint start, TerminalPoint end)
    {
        // Swapped so that a drag upward copies the same text as a drag downward.
        if (end < start) (start, end) = (end, start);

        var text = new StringBuilder();
        // Lines above FirstLine are no longer held, so copying starts at the first one still kept.
        for (var line = Math.Max(start.Line, terminal.FirstLine); line <= end.Line; line++)
        {
            var row = terminal.Line(line);
            // No line means nothing further is held, so the copy stops there.
            if (row is null) break;

            var from = line == start.Line ? start.Column : 0;
            // end.Column is inclusive, hence the +1. int.MaxValue asks for the rest of the line.
            var to = line == end.Line ? end.Column + 1 : int.MaxValue;

            // A selection started on the wide half of a character takes the
            // character with it rather than a half of it.
            if (from > 0 && from < row.Cells.Length && row.Cells[from].Width == 0)
                from--;

            text.Append(row.Text(from, to));

            // No line break after the last line selected.
            if (line >= end.Line) break;

            // A wrap that the selection stopped short of is cut off: joining
            // the rows would copy text the reader did not select.
            if (!row.Wrapped || to < row.UsedLength) text.Append('\n');
        }
        // Blank rows at the end of the selection would otherwise leave a tail of empty lines.
        return text.ToString().TrimEnd('\n');
    }

    /// <summary>Every line still held.</summary>
    public static (TerminalPoint, TerminalPoint) All(TerminalEmulator terminal)
        => (new(terminal.FirstLine, 0),
            new(terminal.ScreenTop + terminal.Rows - 1, terminal.Columns - 1));

    /// <summary>The run of cells a double click takes: dotted names and
    /// addresses read as one word, as the devices' own output is mostly.</summary>
    public static (int From, int To) WordAt(TerminalLine line, int column)
    {
        var cells = line.Cells;
        if (cells.Length is 0) return (0, 0);

        column = Math.Clamp(column, 0, cells.Length - 1);
        // A click on the second half of a wide character counts as a click on the character
        // itself.
        if (cells[column].Width == 0 && column > 0) column--;

        var from = column;
        var to = column;
        if (IsWordCell(cells[column]))
        {
            while (from > 0 && (cells[from - 1].Width == 0 || IsWordCell(cells[from - 1]))) from--;
            while (to + 1 < cells.Length && (cells[to + 1].Width == 0 || IsWordCell(cells[to + 1]))) to++;
        }
        else if (cells[column].Width == 2 && column + 1 < cells.Length)
        {
            to = column + 1;
        }
        return (from, to);
    }

    static bool IsWordCell(TerminalCell cell)
    {
        // A cell with code 0 never joins a word.
        if (cell.Code is 0) return false;
        // Wide characters all count as word characters, so a run of them selects as one word.
        if (cell.Code > 127) return Rune.IsLetterOrDigit(new Rune(cell.Code)) || cell.Width == 2;
        var c = (char)cell.Code;
        return char.IsAsciiLetterOrDigit(c) || "-_./~@:%+#=?&".Contains(c);
    }
}
