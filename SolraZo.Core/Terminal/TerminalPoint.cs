namespace SolraZo.Core.Terminal;

/// <summary>A place in what the terminal has written, which holds on as what
/// has been written is overwritten from above.</summary>
/// <remarks>Column is an index into the line's cells, so a line that draws two
/// columns for one character takes two indices for it.</remarks>
public readonly record struct TerminalPoint(long Line, int Column) : IComparable<TerminalPoint>
{
    /// <summary>
    /// Orders by line, then column, so (5, 79) comes before (6, 0).
    /// </summary>
    public int CompareTo(TerminalPoint other)
        => Line != other.Line ? Line.CompareTo(other.Line) : Column.CompareTo(other.Column);

    /// <summary>
    /// All four operators follow CompareTo, so they agree with it and with the member-wise
    /// equality.
    /// </summary>
    public static bool operator <(TerminalPoint a, TerminalPoint b) => a.CompareTo(b) < 0;
    public static bool operator >(TerminalPoint a, TerminalPoint b) => a.CompareTo(b) > 0;
    public static bool operator <=(TerminalPoint a, TerminalPoint b) => a.CompareTo(b) <= 0;
    public static bool operator >=(TerminalPoint a, TerminalPoint b) => a.CompareTo(b) >= 0;
}
