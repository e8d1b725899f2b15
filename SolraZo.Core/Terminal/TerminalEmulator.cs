/*
 * Turns a byte stream into terminal screen state. Feed hands bytes to a VtParser built over this
 * object, and the parser calls back into Print, Execute, Escape, Csi and Osc. Those callbacks
 * change the active Buffer, which is either the main or the alternate screen. Each buffer keeps
 * its own lines, cursor, pending-wrap flag, margins and saved cursor. When rows scroll off the top
 * of the main screen they move into a ring-buffer Scrollback, and _screenTop advances so every
 * line keeps a stable number that Line can look up. Replies to queries go out through Response,
 * and Resize reflows the main screen together with its scrollback.
 */
using System.Globalization;
using System.Text;

namespace SolraZo.Core.Terminal;

/// <summary>
/// The terminal state: interprets the byte stream produced by the parser and
/// maintains the screen, the scrollback and all terminal modes.
///
/// Everything that can change an observable result bumps <see cref="Revision"/> so that
/// renderers and snapshots can tell whether a refresh is needed without diffing.
/// </summary>
public sealed class TerminalEmulator : IVtHandler
{
    /// <summary>
    /// Default scrollback capacity in lines. A capacity of 0 turns scrollback off, because
    /// Scrollback.Add then returns at once and ScrollUp never advances _screenTop.
    /// </summary>
    public const int DefaultScrollback = 10000;

    private readonly VtParser _parser;
    private readonly Scrollback _scrollback;
    private readonly Buffer _main = new();
    private readonly Buffer _alternate = new();
    /// <summary>
    /// The active buffer; it is always either _main or _alternate. Handler methods read it once
    /// into a local, and IsAlternateScreen compares it by reference.
    /// </summary>
    private Buffer _buffer;
    /// <summary>
    /// One flag per column, where true marks a tab stop. Its length must match Columns, so
    /// ResetTabs and Resize rebuild it whenever the width changes.
    /// </summary>
    private bool[] _tabs = [];
    /// <summary>
    /// Absolute number of screen row 0. It goes up once for each line that ScrollUp pushes into
    /// scrollback, and it keeps going up after the ring starts overwriting, so FirstLine moves
    /// forward as old lines are dropped.
    /// </summary>
    private long _screenTop;
    private TerminalAttributes _attributes;
    /// <summary>
    /// Index into _lineDrawing: SO sets it to 1 (G1) and SI sets it to 0 (G0).
    /// </summary>
    private int _shift;
    /// <summary>
    /// Code point of the last printed character with non-zero width, after any line-drawing
    /// mapping; REP repeats it, and 0 means there is nothing to repeat.
    /// </summary>
    private int _lastPrinted;
    private bool _origin;
    private bool _insert;
    private bool _newLineMode;
    /// <summary>
    /// Whether G0 (index 0) and G1 (index 1) are set to the DEC line-drawing set, which happens
    /// when the designating escape ends in '0'.
    /// </summary>
    private bool[] _lineDrawing = new bool[2];

    /// <summary>
    /// One char for each code point from 0x60 to 0x7E (31 entries), indexed by code point minus
    /// 0x60; for example 'q' (0x71) gives index 17, which is '─'.
    /// </summary>
    private static readonly string LineDrawingSet = "◆▒␉␌␍␊°±␤␋┘┐┌└┼⎺⎻─⎼⎽├┤┴┬│≤≥π≠£·";

    /// <summary>
    /// Clamps the size to at least one column and row, and a negative scrollback to 0. Both buffers
    /// start with Rows blank lines and full-screen margins, with the main buffer active. The parser
    /// is created over this instance, so its callbacks land in the IVtHandler members below.
    /// </summary>
    public TerminalEmulator(int columns = 80, int rows = 24, int scrollback = DefaultScrollback)
    {
        Columns = Math.Max(1, columns);
        Rows = Math.Max(1, rows);
        _scrollback = new Scrollback(Math.Max(0, scrollback));
        _parser = new VtParser(this);
        _buffer = _main;
        foreach (Buffer b in (Buffer[])[_main, _alternate])
        {
            for (int i = 0; i < Rows; i++)
                b.Lines.Add(new TerminalLine(Columns));
            b.Bottom = Rows - 1;
        }
        ResetTabs();
    }

    public int Columns { get; private set; }
    public int Rows { get; private set; }

    /// <summary>
    /// The cursor reported is the one of the active buffer; switching screens swaps cursors because
    /// each Buffer stores its own X and Y.
    /// </summary>
    public int CursorX => _buffer.X;
    public int CursorY => _buffer.Y;
    /// <summary>
    /// The DECSCUSR parameter as received; nothing else interprets it here.
    /// </summary>
    public int CursorStyle { get; private set; }
    public bool CursorVisible { get; private set; } = true;

    public bool IsAlternateScreen => _buffer == _alternate;
    public bool ApplicationCursorKeys { get; private set; }
    public bool ApplicationKeypad { get; private set; }
    public bool BracketedPaste { get; private set; }
    public bool FocusReporting { get; private set; }
    public bool ReverseVideo { get; private set; }
    public bool AutoWrap { get; private set; } = true;
    public string Title { get; private set; } = "";

    /// <summary>
    /// Increases once per non-empty Feed and once per Resize that changes the size, whether or not
    /// any cell actually changed.
    /// </summary>
    public long Revision { get; private set; }
    public int ScrollbackCount => _scrollback.Count;

    /// <summary>Number of the line at the top of the screen. Line numbers grow downwards.</summary>
    public long ScreenTop => _screenTop;
    /// <summary>Number of the oldest line still available.</summary>
    public long FirstLine => _screenTop - _scrollback.Count;

    /// <summary>
    /// Raised with ASCII-encoded replies to device queries (status, cursor position, attributes,
    /// mode reports, window size); the host is expected to write them back to the application.
    /// </summary>
    public event Action<byte[]>? Response;
    public event Action<string>? TitleChanged;
    public event Action? Bell;

    /// <summary>Reads a line by its number, whether it is still on screen or taken back from the scrollback.</summary>
    public TerminalLine? Line(long number)
    {
        long offset = number - _screenTop;
        if (offset >= 0)
            return offset < Rows ? _buffer.Lines[(int)offset] : null;
        // The alternate screen is not continuous with the scrollback, so lines above it are
        // reported as absent.
        if (IsAlternateScreen)
            return null;
        offset += _scrollback.Count;
        return offset < 0 ? null : _scrollback[(int)offset];
    }

    /// <summary>
    /// The row is not range checked; a value outside 0..Rows-1 throws from the list indexer.
    /// </summary>
    public TerminalLine ScreenLine(int row) => _buffer.Lines[row];

    /// <summary>The plain text of the visible screen, for tests and logging.</summary>
    public string ScreenText()
    {
        // Trailing rows whose text is empty are dropped, so a mostly blank screen returns only its
        // used part; blank rows between text lines stay.
        var rows = _buffer.Lines.Select(l => l.Text()).ToList();
        while (rows.Count > 0 && rows[^1].Length == 0)
            rows.RemoveAt(rows.Count - 1);
        return string.Join('\n', rows);
    }

    public void Feed(ReadOnlySpan<byte> data)
    {
        // Empty input returns early, so Revision does not move.
        if (data.IsEmpty)
            return;
        _parser.Feed(data);
        // Bumped once after the whole span is parsed, not once per sequence.
        Revision++;
    }

    /// <summary>
    /// The string is encoded as UTF-8 and decoding is left to the parser, so both overloads go
    /// through the same path.
    /// </summary>
    public void Feed(string text) => Feed(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Replies built in this class contain only ASCII, which is why ASCII encoding is used.
    /// </summary>
    private void Respond(string text) => Response?.Invoke(Encoding.ASCII.GetBytes(text));


                                                                  // ------------------------------------------------------------------
                                                                  // IVtHandler: text
                                                                  // ------------------------------------------------------------------

    void IVtHandler.Print(int codePoint)
    {
        // Mapping applies only when the currently shifted set (G0 or G1) is line drawing. Mapped
        // characters fall outside 0x60..0x7E, so a REP of one is never mapped twice.
        if (codePoint is >= 0x60 and <= 0x7E && _lineDrawing[_shift])
            codePoint = LineDrawingSet[codePoint - 0x60];

        // Width 0 characters do not move the cursor and are attached to the previous cell as
        // marks.
        int width = UnicodeWidth.Of(codePoint);
        Buffer b = _buffer;

        if (width == 0)
        {
            AddMark(codePoint);
            return;
        }
        // A wide character cannot fit on a one-column screen, so it is dropped, and it does not
        // become _lastPrinted.
        if (width == 2 && Columns < 2)
            return;
        _lastPrinted = codePoint;

        // The wrap is deferred: writing the last column only sets PendingWrap, and the move to the
        // next line happens here when the next printable arrives. With AutoWrap off, the new
        // character overwrites the last column instead.
        if (b.PendingWrap)
        {
            b.PendingWrap = false;
            if (AutoWrap)
                WrapToNextLine();
        }
        // A wide character cannot be split across lines. The last column is blanked as padding and
        // the character wraps, or is dropped when AutoWrap is off. ReflowMain recognises this
        // padding and leaves it out.
        if (width == 2 && b.X == Columns - 1)
        {
            if (!AutoWrap)
                return;
            SetCell(b.Lines[b.Y], b.X, TerminalCell.Blank(_attributes));
            WrapToNextLine();
        }

        TerminalLine line = b.Lines[b.Y];
        // Insert mode opens exactly width cells at the cursor first, pushing the rest of the line
        // right.
        if (_insert)
            InsertCells(line, b.X, width);

        SetCell(line, b.X, new TerminalCell { Code = codePoint, Width = (byte)width, Attributes = _attributes });
        // The right half is a Width 0 continuation cell. keepPair stops SetCell from blanking the
        // lead cell just written at X, which the normal cleanup would do on finding an old
        // continuation at X + 1.
        if (width == 2)
            SetCell(line, b.X + 1, new TerminalCell { Width = 0, Attributes = _attributes }, keepPair: true);

        // Reaching the right edge leaves the cursor on the last column with a wrap pending.
        // Example with 80 columns: width 1 at X 79, or width 2 at X 78, both give 80 ≥ 80, so X
        // becomes 79 and PendingWrap follows AutoWrap.
        if (b.X + width >= Columns)
        {
            b.X = Columns - 1;
            b.PendingWrap = AutoWrap;
        }
        else
        {
            b.X += width;
        }
    }

    private void WrapToNextLine()
    {
        // Marking the line Wrapped is what lets ReflowMain rejoin it with the following line.
        // Index then moves down, or scrolls when on the bottom margin.
        _buffer.Lines[_buffer.Y].Wrapped = true;
        _buffer.X = 0;
        Index();
    }

    /// <summary>Attaches a combining character to the preceding cell.</summary>
    private void AddMark(int codePoint)
    {
        Buffer b = _buffer;
        // With a wrap pending the cursor still sits on the last written cell; otherwise that cell
        // is one to the left. At column 0 with nothing pending there is no previous cell and the
        // mark is dropped.
        int x = b.PendingWrap ? b.X : b.X - 1;
        if (x < 0)
            return;
        TerminalCell[] cells = b.Lines[b.Y].Cells;
        // A mark aimed at a wide character's continuation goes to its lead cell.
        if (cells[x].Width == 0 && x > 0)
            x--;
        // Marks are never attached to an empty cell.
        if (cells[x].Code == 0)
            return;
        // Once a cell's Marks string reaches 16 UTF-16 units, further marks are dropped.
        if (cells[x].Marks is { Length: >= 16 })
            return;
        cells[x].Marks += char.ConvertFromUtf32(codePoint);
    }

    /// <summary>
    /// Overwriting either half of a wide character blanks the other half, so no orphan halves are
    /// left; the blank keeps the old cell's attributes. With keepPair, only a wide lead found at x
    /// has its trailing half cleared.
    /// </summary>
    private void SetCell(TerminalLine line, int x, TerminalCell cell, bool keepPair = false)
    {
        TerminalCell[] c = line.Cells;
        if (!keepPair)
        {
            if (c[x].Width == 0 && x > 0)
                c[x - 1] = TerminalCell.Blank(c[x - 1].Attributes);
            if (c[x].Width == 2 && x + 1 < c.Length)
                c[x + 1] = TerminalCell.Blank(c[x + 1].Attributes);
        }
        else if (c[x].Width == 2 && x + 1 < c.Length)
        {
            c[x + 1] = TerminalCell.Blank(c[x + 1].Attributes);
        }
        c[x] = cell;
    }

    /// <summary>
    /// Blanks the half-open range [from, to), clamped to the line, using the current attributes. A
    /// wide character cut by either edge is blanked whole. Example: erasing from 5 when cell 5 is
    /// the right half of a character at 4 also blanks cell 4.
    /// </summary>
    private void Erase(TerminalLine line, int from, int to)
    {
        TerminalCell[] c = line.Cells;
        from = Math.Max(0, from);
        to = Math.Min(c.Length, to);
        if (from >= to)
            return;
        if (c[from].Width == 0 && from > 0)
            c[from - 1] = TerminalCell.Blank(c[from - 1].Attributes);
        if (c[to - 1].Width == 2 && to < c.Length)
            c[to] = TerminalCell.Blank(c[to].Attributes);
        Array.Fill(c, TerminalCell.Blank(_attributes), from, to - from);
    }

    /// <summary>
    /// Opens count blank cells at x and shifts the rest right. Cells pushed past the right edge are
    /// lost, and count is limited to the space left. Shifting assumes the line is Columns wide.
    /// </summary>
    private void InsertCells(TerminalLine line, int x, int count)
    {
        TerminalCell[] c = line.Cells;
        count = Math.Min(count, Columns - x);
        if (count <= 0)
            return;
        // Inserting inside a wide character splits it, so both halves are blanked before shifting.
        if (c[x].Width == 0 && x > 0)
        {
            c[x - 1] = TerminalCell.Blank(c[x - 1].Attributes);
            c[x] = TerminalCell.Blank(c[x].Attributes);
        }
        Array.Copy(c, x, c, x + count, Columns - x - count);
        Array.Fill(c, TerminalCell.Blank(_attributes), x, count);
        // If a wide lead ends up in the last column, its right half has been pushed off, so the
        // lead is blanked.
        if (c[Columns - 1].Width == 2)
            c[Columns - 1] = TerminalCell.Blank(c[Columns - 1].Attributes);
    }

    /// <summary>
    /// Removes count cells at x, shifts the rest left, and fills the right end with blanks in the
    /// current attributes. Example: 10 columns, x 2, count 3; cells 5..9 move to 2..6 and 7..9
    /// become blank.
    /// </summary>
    private void DeleteCells(TerminalLine line, int x, int count)
    {
        TerminalCell[] c = line.Cells;
        count = Math.Min(count, Columns - x);
        if (count <= 0)
            return;
        if (c[x].Width == 0 && x > 0)
            c[x - 1] = TerminalCell.Blank(c[x - 1].Attributes);
        Array.Copy(c, x + count, c, x, Columns - x - count);
        Array.Fill(c, TerminalCell.Blank(_attributes), Columns - count, count);
        // A continuation shifted into x has lost its lead, so it is blanked.
        if (c[x].Width == 0)
            c[x] = TerminalCell.Blank(c[x].Attributes);
    }

    // ------------------------------------------------------------------
    // IVtHandler: control characters
    // ------------------------------------------------------------------

    void IVtHandler.Execute(byte control)
    {
        // C0 controls not listed here are ignored.
        Buffer b = _buffer;
        switch (control)
        {
            case 0x07: Bell?.Invoke(); break;
            // Backspace clears a pending wrap first, so at the right edge it moves from the last
            // column to the one before it.
            case 0x08:                                          // BS
                b.PendingWrap = false;
                if (b.X > 0)
                    b.X--;
                break;
            case 0x09: Tab(1); break;
            // LF, VT and FF all move down one line; with new-line mode (LNM) set they also return
            // to column 0.
            case 0x0A or 0x0B or 0x0C:                          // LF, VT, FF
                b.PendingWrap = false;
                Index();
                if (_newLineMode)
                    b.X = 0;
                break;
            case 0x0D:                                          // CR
                b.PendingWrap = false;
                b.X = 0;
                break;
            case 0x0E: _shift = 1; break;                        // SO
            case 0x0F: _shift = 0; break;                        // SI
        }
    }

    /// <summary>
    /// Each step moves at least one column and then on to the next stop, or to the last column if
    /// no stop remains. Example with default stops: from X 3, two tabs land on 16.
    /// </summary>
    private void Tab(int count)
    {
        Buffer b = _buffer;
        while (count > 0 && b.X < Columns - 1)
        {
            b.X++;
            while (b.X < Columns - 1 && !_tabs[b.X])
                b.X++;
            count--;
        }
    }

    /// <summary>
    /// Column 0 acts as a stop when moving back, so the loop always ends.
    /// </summary>
    private void BackTab(int count)
    {
        Buffer b = _buffer;
        b.PendingWrap = false;
        while (count > 0 && b.X > 0)
        {
            b.X--;
            while (b.X > 0 && !_tabs[b.X])
                b.X--;
            count--;
        }
    }

    /// <summary>
    /// Default stops every eight columns starting at 8; 80 columns gives 8, 16, …, 72.
    /// </summary>
    private void ResetTabs()
    {
        _tabs = new bool[Columns];
        for (int i = 8; i < Columns; i += 8)
            _tabs[i] = true;
    }

    // ------------------------------------------------------------------
    // Cursor, scrolling
    // ------------------------------------------------------------------

    private void Index()
    {
        // On the bottom margin the region scrolls. Between the margin and the last row the cursor
        // only moves down. On the last row outside the region nothing happens.
        Buffer b = _buffer;
        if (b.Y == b.Bottom)
            ScrollUp(1);
        else if (b.Y < Rows - 1)
            b.Y++;
    }

    /// <summary>
    /// Mirror of Index: on the top margin the region scrolls down, otherwise the cursor moves up
    /// unless it is on row 0.
    /// </summary>
    private void ReverseIndex()
    {
        Buffer b = _buffer;
        if (b.Y == b.Top)
            ScrollDown(1);
        else if (b.Y > 0)
            b.Y--;
    }

    private void ScrollUp(int count) => ScrollUp(_buffer.Top, _buffer.Bottom, count);

    /// <summary>
    /// Removing at top and inserting at bottom keeps the list at Rows entries. Only the main
    /// buffer, with a region starting at row 0 and a non-zero capacity, sends lines to scrollback
    /// and advances _screenTop; all other scrolled-out lines are discarded. New lines take the
    /// current attributes.
    /// </summary>
    private void ScrollUp(int top, int bottom, int count)
    {
        Buffer b = _buffer;
        count = Math.Min(count, bottom - top + 1);
        for (int i = 0; i < count; i++)
        {
            TerminalLine line = b.Lines[top];
            b.Lines.RemoveAt(top);
            if (b == _main && top == 0 && _scrollback.Capacity > 0)
            {
                _scrollback.Add(line);
                _screenTop++;
            }
            b.Lines.Insert(bottom, new TerminalLine(Columns, _attributes));
        }
    }

    private void ScrollDown(int count) => ScrollDown(_buffer.Top, _buffer.Bottom, count);

    /// <summary>
    /// Lines pushed past the bottom margin are discarded, and blank lines in the current attributes
    /// are inserted at top.
    /// </summary>
    private void ScrollDown(int top, int bottom, int count)
    {
        Buffer b = _buffer;
        count = Math.Min(count, bottom - top + 1);
        for (int i = 0; i < count; i++)
        {
            b.Lines.RemoveAt(bottom);
            b.Lines.Insert(top, new TerminalLine(Columns, _attributes));
        }
        // The row above the region can no longer continue into what is now a fresh blank line, so
        // its Wrapped flag is cleared.
        if (top > 0)
            b.Lines[top - 1].Wrapped = false;
    }

    // ------------------------------------------------------------------
    // Escape sequences
    // ------------------------------------------------------------------

    void IVtHandler.Escape(ReadOnlySpan<byte> intermediates, byte final)
    {
        // A single intermediate byte is a charset designation or DECALN. For '(' and ')', any
        // final other than '0' selects plain text for G0 or G1. Sequences with more intermediates
        // are ignored.
        Buffer b = _buffer;
        if (intermediates.Length == 1)
        {
            switch ((char)intermediates[0])
            {
                case '(': _lineDrawing[0] = final == '0'; break;
                case ')': _lineDrawing[1] = final == '0'; break;
                case '#' when final == '8':                  // DECALN
                    foreach (TerminalLine l in b.Lines)
                    {
                        // DECALN fills every cell of the active screen with 'E' in default
                        // attributes and unwraps each line; the cursor does not move.
                        Array.Fill(l.Cells, new TerminalCell { Code = 'E', Width = 1 });
                        l.Wrapped = false;
                    }
                    break;
            }
            return;
        }
        if (intermediates.Length > 0)
            return;

        switch ((char)final)
        {
            // DECSC, DECRC, IND, NEL, HTS, RI, keypad application and numeric modes, and full
            // reset (RIS).
            case '7': SaveCursor(); break;
            case '8': RestoreCursor(); break;
            case 'D': b.PendingWrap = false; Index(); break;
            case 'E': b.PendingWrap = false; b.X = 0; Index(); break;
            case 'H': _tabs[b.X] = true; break;
            case 'M': b.PendingWrap = false; ReverseIndex(); break;
            case '=': ApplicationKeypad = true; break;
            case '>': ApplicationKeypad = false; break;
            case 'c': Reset(); break;
        }
    }

    /// <summary>
    /// Saves into the active buffer, so each screen has its own saved cursor. The charset array is
    /// copied so later designations cannot change the saved state.
    /// </summary>
    private void SaveCursor()
    {
        Buffer b = _buffer;
        b.Saved = new SavedCursor(b.X, b.Y, b.PendingWrap, _attributes, _origin,
            _lineDrawing.ToArray(), _shift);
    }

    private void RestoreCursor()
    {
        Buffer b = _buffer;
        SavedCursor? s = b.Saved;
        // With nothing saved, the cursor goes home, attributes reset to default and origin mode
        // turns off; charset state is left as it is.
        if (s is null)
        {
            b.X = b.Y = 0;
            b.PendingWrap = false;
            _attributes = default;
            _origin = false;
            return;
        }
        // The saved position is clamped again here.
        b.X = Math.Min(s.X, Columns - 1);
        b.Y = Math.Min(s.Y, Rows - 1);
        // A pending wrap only makes sense when the cursor sits at the right margin.
        b.PendingWrap = s.PendingWrap && b.X == Columns - 1;
        _attributes = s.Attributes;
        _origin = s.Origin;
        // Copied again so a later designation cannot alter the saved record, which allows
        // restoring more than once.
        _lineDrawing = s.LineDrawing.ToArray();
        _shift = s.Shift;
    }

    private void Reset()
    {
        // A full reset: SoftReset, a return to the main screen, both screens blanked in default
        // attributes with the cursor home, and default tab stops. The scrollback and title are not
        // touched here.
        SoftReset();
        if (IsAlternateScreen)
            _buffer = _main;
        foreach (Buffer b in (Buffer[])[_main, _alternate])
        {
            foreach (TerminalLine l in b.Lines)
            {
                Array.Fill(l.Cells, TerminalCell.Blank(default));
                l.Wrapped = false;
            }
            b.X = b.Y = 0;
        }
        ResetTabs();
        ReverseVideo = false;
        BracketedPaste = false;
        FocusReporting = false;
    }

    /// <summary>
    /// Resets modes and charset state and clears margins and saved cursors in both buffers, but
    /// leaves cell contents and the cursor position alone.
    /// </summary>
    private void SoftReset()
    {
        _attributes = default;
        _origin = false;
        _insert = false;
        _newLineMode = false;
        AutoWrap = true;
        CursorVisible = true;
        CursorStyle = 0;
        ApplicationCursorKeys = false;
        ApplicationKeypad = false;
        _lineDrawing = new bool[2];
        _shift = 0;
        foreach (Buffer b in (Buffer[])[_main, _alternate])
        {
            b.Top = 0;
            b.Bottom = Rows - 1;
            b.PendingWrap = false;
            b.Saved = null;
        }
    }

    // ------------------------------------------------------------------
    // CSI sequences
    // ------------------------------------------------------------------

    void IVtHandler.Csi(VtParameters p, byte prefix, ReadOnlySpan<byte> intermediates, byte final)
    {
        // Dispatch order matters: sequences with intermediates first, then the '?' and '>'
        // prefixes; any other prefix is ignored before the plain sequences are handled.
        Buffer b = _buffer;
        char c = (char)final;

        if (intermediates.Length > 0)
        {
            // Only one intermediate byte is understood; longer sequences are dropped.
            if (intermediates.Length != 1)
                return;
            switch ((char)intermediates[0])
            {
                case ' ' when c == 'q' && prefix == 0:     // DECSCUSR
                    CursorStyle = p.Get(0, 0);
                    break;
                case '!' when c == 'p' && prefix == 0:     // DECSTR
                    SoftReset();
                    break;
                // DECRQM reply: 1 means set, 2 means reset, 0 means unknown. Example: asking for
                // private mode 25 while the cursor shows returns ESC[?25;1$y. Only ANSI modes 4
                // and 20 get a non-zero answer.
                case '$' when c == 'p':                     // DECRQM
                    switch ((char)prefix)
                    {
                        case '?': Respond($"\x1b[?{p.Get(0, 0)};{PrivateModeState(p.Get(0, 0))}$y"); break;
                        case '\0':
                            Respond($"\x1b[{p.Get(0, 0)};{(p.Get(0, 0) switch { 4 => _insert ? 1 : 2, 20 => _newLineMode ? 1 : 2, _ => 0 })}$y");
                            break;
                    }
                    break;
            }
            return;
        }

        // DEC private sequences: h and l set or reset every listed mode in turn. The '?' forms of
        // J and K erase like the plain forms, and DSR 6 answers with a '?' in the reply.
        if (prefix == '?')
        {
            switch (c)
            {
                case 'h': for (int i = 0; i < p.Count; i++) SetPrivateMode(p.Get(i), true); break;
                case 'l': for (int i = 0; i < p.Count; i++) SetPrivateMode(p.Get(i), false); break;
                case 'n' when p.Get(0) == 6: Respond($"\x1b[?{ReportedRow()};{b.X + 1}R"); break;
                case 'J': EraseDisplay(p.Get(0)); break;
                case 'K': EraseLine(p.Get(0)); break;
            }
            return;
        }

        if (prefix == '>')
        {
            // The secondary device attributes reply is a fixed string.
            if (c == 'c' && p.Get(0) == 0)
                Respond("\x1b[>0;276;0c");
            return;
        }

        if (prefix != 0)
            return;

        switch (c)
        {
            // Cursor up and down use MoveRows and stay inside the scrolling region. Left and right
            // clamp to the whole screen width, and all of these clear a pending wrap.
            case 'A': MoveRows(-p.Positive(0)); break;
            case 'B' or 'e': MoveRows(p.Positive(0)); break;
            case 'C' or 'a': MoveTo(b.X + p.Positive(0), b.Y); break;
            case 'D': MoveTo(b.X - p.Positive(0), b.Y); break;
            case 'E': MoveRows(p.Positive(0)); b.X = 0; break;
            case 'F': MoveRows(-p.Positive(0)); b.X = 0; break;
            case 'G' or '`': MoveTo(p.Positive(0) - 1, b.Y); break;
            // Parameters are 1-based and converted to 0-based; Position applies origin mode to the
            // row only.
            case 'H' or 'f': Position(p.Positive(0) - 1, p.Positive(1) - 1); break;
            case 'I': b.PendingWrap = false; Tab(p.Positive(0)); break;
            case 'J': EraseDisplay(p.Get(0)); break;
            case 'K': EraseLine(p.Get(0)); break;
            case 'L': InsertLines(p.Positive(0)); break;
            case 'M': DeleteLines(p.Positive(0)); break;
            case 'P': b.PendingWrap = false; DeleteCells(b.Lines[b.Y], b.X, p.Positive(0)); break;
            case 'S': ScrollUp(p.Positive(0)); break;
            case 'T': ScrollDown(p.Positive(0)); break;
            case 'X': b.PendingWrap = false; Erase(b.Lines[b.Y], b.X, b.X + p.Positive(0)); break;
            case 'Z': BackTab(p.Positive(0)); break;
            case '@': b.PendingWrap = false; InsertCells(b.Lines[b.Y], b.X, p.Positive(0)); break;
            // REP goes through Print, so wrapping, insert mode and attributes apply to every copy.
            // The count is capped at Columns × Rows (1920 on 80×24) so that the work stays
            // bounded.
            case 'b':                                       // REP
                if (_lastPrinted != 0)
                    for (int i = Math.Min(p.Positive(0), Columns * Rows); i > 0; i--)
                        ((IVtHandler)this).Print(_lastPrinted);
                break;
            case 'c' when p.Get(0) == 0:                    // DA
                // A VT100 with advanced video option.
                Respond("\x1b[?1;2c");
                break;
            // VPA changes only the row, through Position, so origin mode applies while the column
            // stays.
            case 'd': Position(p.Positive(0) - 1, b.X, rowOnly: true); break;
            // TBC: 0 clears the stop at the cursor column, 3 clears all stops; other values are
            // ignored.
            case 'g':                                       // TBC
                if (p.Get(0) == 0)
                    _tabs[b.X] = false;
                else if (p.Get(0) == 3)
                    Array.Clear(_tabs);
                break;
            case 'h': for (int i = 0; i < p.Count; i++) SetMode(p.Get(i), true); break;
            case 'l': for (int i = 0; i < p.Count; i++) SetMode(p.Get(i), false); break;
            case 'm': SelectGraphics(p); break;
            // DSR 5 always reports OK; DSR 6 reports the 1-based cursor position, with the row
            // from ReportedRow.
            case 'n':
                if (p.Get(0) == 5)
                    Respond("\x1b[0n");
                else if (p.Get(0) == 6)
                    Respond($"\x1b[{ReportedRow()};{b.X + 1}R");
                break;
            case 'r':
                {
                    // DECSTBM: the bottom is capped at Rows, and a region smaller than two lines
                    // is ignored. Example on 24 rows: CSI 5;10 r gives Top 4 and Bottom 9, then
                    // the cursor homes, to row 4 if origin mode is on.
                    int top = p.Positive(0) - 1;
                    int bottom = Math.Min(p.Positive(1, Rows), Rows) - 1;
                    if (top >= bottom)
                        break;
                    b.Top = top;
                    b.Bottom = bottom;
                    Position(0, 0);
                    break;
                }
            case 's': SaveCursor(); break;                  // SCOSC, aliases DECSLRM without DECLRMM
            case 'u': RestoreCursor(); break;                // SCORC
            // Window manipulation 18 reports the text area as rows and columns.
            case 't' when p.Get(0) == 18:
                Respond($"\x1b[8;{Rows};{Columns}t");
                break;
        }
    }

    /// <summary>
    /// Row number for reports. With origin mode set the numbering is relative to the
    /// top margin.
    /// </summary>
    private int ReportedRow()
    {
        // Example: Y 7 with Top 4 reports row 4 when origin mode is on, and row 8 when it is off.
        Buffer b = _buffer;
        return b.Y - (_origin ? b.Top : 0) + 1;
    }

    /// <summary>
    /// All absolute and relative moves end here. It clamps to the whole screen and always drops a
    /// pending wrap.
    /// </summary>
    private void MoveTo(int x, int y)
    {
        Buffer b = _buffer;
        b.PendingWrap = false;
        b.X = Math.Clamp(x, 0, Columns - 1);
        b.Y = Math.Clamp(y, 0, Rows - 1);
    }

    /// <summary>Vertical movement is confined to the scrolling region, if the cursor starts inside it.</summary>
    private void MoveRows(int delta)
    {
        Buffer b = _buffer;
        // Each limit applies only on the side where the cursor is not already outside the region.
        // Example: region 5..10; from row 2, moving down 20 stops at 10, and from row 12, moving
        // up 20 stops at 5.
        int top = b.Y >= b.Top ? b.Top : 0;
        int bottom = b.Y <= b.Bottom ? b.Bottom : Rows - 1;
        MoveTo(b.X, Math.Clamp(b.Y + delta, top, bottom));
    }

    private void Position(int row, int column, bool rowOnly = false)
    {
        Buffer b = _buffer;
        // In origin mode the row counts from the top margin and is clamped into the region; the
        // column is never affected.
        if (_origin)
            row = Math.Clamp(row + b.Top, b.Top, b.Bottom);
        MoveTo(rowOnly ? b.X : column, row);
    }

    private void EraseDisplay(int mode)
    {
        Buffer b = _buffer;
        b.PendingWrap = false;
        switch (mode)
        {
            // From the cursor to the end of the screen. The cursor line loses its Wrapped flag
            // because its tail is gone.
            case 0:
                Erase(b.Lines[b.Y], b.X, Columns);
                b.Lines[b.Y].Wrapped = false;
                for (int y = b.Y + 1; y < Rows; y++)
                    ClearLine(b.Lines[y]);
                break;
            // Mode 1 erases from the top of the screen up to and including the cursor cell.
            case 1:
                for (int y = 0; y < b.Y; y++)
                    ClearLine(b.Lines[y]);
                Erase(b.Lines[b.Y], 0, b.X + 1);
                break;
            case 2:
                foreach (TerminalLine l in b.Lines)
                    ClearLine(l);
                break;
            // Mode 3 clears only the scrollback and leaves the screen as it is. On the alternate
            // screen it does nothing. _screenTop is unchanged, so FirstLine then equals ScreenTop.
            case 3:                                        // clear scrollback (xterm)
                if (b == _main)
                    _scrollback.Clear();
                break;
        }
    }

    /// <summary>
    /// Blanks with the current attributes and unwraps, so a cleared line never joins the next one
    /// during reflow.
    /// </summary>
    private void ClearLine(TerminalLine line)
    {
        Array.Fill(line.Cells, TerminalCell.Blank(_attributes));
        line.Wrapped = false;
    }

    private void EraseLine(int mode)
    {
        Buffer b = _buffer;
        b.PendingWrap = false;
        TerminalLine line = b.Lines[b.Y];
        switch (mode)
        {
            // Mode 0 erases to the end of the line and unwraps it; mode 1 erases from the start
            // through the cursor column; mode 2 erases the whole line.
            case 0: Erase(line, b.X, Columns); line.Wrapped = false; break;
            case 1: Erase(line, 0, b.X + 1); break;
            case 2: ClearLine(line); break;
        }
    }

    /// <summary>IL: opens blank lines at the cursor. Lines below fall off at the bottom margin.</summary>
    private void InsertLines(int count)
    {
        Buffer b = _buffer;
        // Ignored when the cursor is outside the scrolling region. Otherwise the part of the
        // region from the cursor down scrolls down, which also unwraps the row above, and the
        // cursor returns to column 0.
        if (b.Y < b.Top || b.Y > b.Bottom)
            return;
        b.PendingWrap = false;
        ScrollDown(b.Y, b.Bottom, count);
        b.X = 0;
    }

    /// <summary>DL: removes lines at the cursor. Blank lines appear at the bottom margin.</summary>
    private void DeleteLines(int count)
    {
        Buffer b = _buffer;
        if (b.Y < b.Top || b.Y > b.Bottom)
            return;
        b.PendingWrap = false;
        // Count is limited to the rows from the cursor to the bottom margin. Each removal at Y is
        // paired with an insert at Bottom, so rows below the region stay where they are.
        count = Math.Min(count, b.Bottom - b.Y + 1);
        for (int i = 0; i < count; i++)
        {
            b.Lines.RemoveAt(b.Y);
            b.Lines.Insert(b.Bottom, new TerminalLine(Columns, _attributes));
        }
        // A wrap into the line above refers to content which is gone.
        if (b.Y > 0)
            b.Lines[b.Y - 1].Wrapped = false;
        b.X = 0;
    }

    /// <summary>
    /// Only insert mode (4) and new-line mode (20) are supported; other ANSI modes are ignored.
    /// </summary>
    private void SetMode(int mode, bool on)
    {
        switch (mode)
        {
            case 4: _insert = on; break;                    // IRM
            case 20: _newLineMode = on; break;              // LNM
        }
    }

    // ------------------------------------------------------------------
    // DEC private modes
    // ------------------------------------------------------------------

    private void SetPrivateMode(int mode, bool on)
    {
        switch (mode)
        {
            case 1: ApplicationCursorKeys = on; break;      // DECCKM
            case 5: ReverseVideo = on; break;               // DECSCNM
            // Switching origin mode homes the cursor through Position, so with origin on the
            // cursor ends up on the top margin.
            case 6: _origin = on; Position(0, 0); break;    // DECOM, homes the cursor when switching
            case 7: AutoWrap = on; if (!on) _buffer.PendingWrap = false; break;   // DECAWM
            case 25: CursorVisible = on; break;             // DECTCEM
            case 66: ApplicationKeypad = on; break;         // DECNKM
            // Mode 47 switches screens without clearing. Mode 1047 clears the alternate screen
            // when leaving it. Mode 1048 only saves or restores the cursor.
            case 47: UseAlternate(on, clear: false); break;
            case 1047: UseAlternate(on, clear: !on); break;
            case 1048: if (on) SaveCursor(); else RestoreCursor(); break;
            // 1049 saves the main cursor only when coming from the main screen, so setting it
            // twice does not overwrite it, then enters a cleared alternate screen. Leaving
            // restores the main cursor only if the alternate screen was actually active.
            case 1049:
                if (on)
                {
                    if (!IsAlternateScreen)
                        SaveCursor();
                    UseAlternate(true, clear: true);
                }
                else
                {
                    bool wasAlternate = IsAlternateScreen;
                    UseAlternate(false, clear: false);
                    if (wasAlternate)
                        RestoreCursor();
                }
                break;
            case 1004: FocusReporting = on; break;
            case 2004: BracketedPaste = on; break;
        }
    }

    /// <summary>
    /// Maps a mode to its DECRPM code: 1 for set, 2 for reset, 0 for a mode this class does not
    /// report, such as 1048.
    /// </summary>
    private int PrivateModeState(int mode) => PrivateModeValue(mode) switch
    {
        true => 1,
        false => 2,
        null => 0,
    };

    private bool? PrivateModeValue(int mode) => mode switch
    {
        1 => ApplicationCursorKeys,
        5 => ReverseVideo,
        6 => _origin,
        7 => AutoWrap,
        25 => CursorVisible,
        66 => ApplicationKeypad,
        47 or 1047 or 1049 => IsAlternateScreen,
        1004 => FocusReporting,
        2004 => BracketedPaste,
        _ => null,
    };

    // ------------------------------------------------------------------
    // Screen buffers
    // ------------------------------------------------------------------

    private void UseAlternate(bool on, bool clear)
    {
        // Without a change of screen, the only effect is clearing the alternate screen when it is
        // entered again with clear set.
        if (on == IsAlternateScreen)
        {
            if (on && clear)
                foreach (TerminalLine l in _alternate.Lines)
                    ClearLine(l);
            return;
        }
        if (on)
        {
            // The alternate screen inherits the main cursor position but not its pending wrap. The
            // main buffer is left untouched while the alternate one is active, because all writes
            // go to _buffer.
            _alternate.X = _main.X;
            _alternate.Y = _main.Y;
            _alternate.PendingWrap = false;
            _buffer = _alternate;
            if (clear)
                foreach (TerminalLine l in _alternate.Lines)
                    ClearLine(l);
        }
        else
        {
            // Clearing on exit leaves the alternate screen blank for the next entry.
            if (clear)
                foreach (TerminalLine l in _alternate.Lines)
                    ClearLine(l);
            _buffer = _main;
        }
    }

    // ------------------------------------------------------------------
    // SGR
    // ------------------------------------------------------------------

    private void SelectGraphics(VtParameters p)
    {
        // An SGR with no parameters resets everything. Otherwise changes build up in local copies,
        // and _attributes is replaced once at the end.
        if (p.Count == 0)
        {
            _attributes = default;
            return;
        }
        TerminalColor fg = _attributes.Foreground, bg = _attributes.Background;
        TerminalStyle style = _attributes.Style;

        for (int i = 0; i < p.Count; i++)
        {
            int param = p.Get(i, 0);
            switch (param)
            {
                case 0: fg = default; bg = default; style = TerminalStyle.None; break;
                case 1: style |= TerminalStyle.Bold; break;
                case 2: style |= TerminalStyle.Dim; break;
                case 3: style |= TerminalStyle.Italic; break;
                // 4:0 turns underline off; any other 4, including forms with sub-parameters, turns
                // it on, and the loop below skips those sub-parameters.
                case 4:
                    if (p.IsSub(i + 1) && p.Get(i + 1) == 0)
                        style &= ~TerminalStyle.Underline;
                    else
                        style |= TerminalStyle.Underline;
                    break;
                case 5 or 6: style |= TerminalStyle.Blink; break;
                case 7: style |= TerminalStyle.Inverse; break;
                case 8: style |= TerminalStyle.Hidden; break;
                case 9: style |= TerminalStyle.Strikethrough; break;
                case 21: style |= TerminalStyle.Underline; break;
                case 22: style &= ~(TerminalStyle.Bold | TerminalStyle.Dim); break;
                case 23: style &= ~TerminalStyle.Italic; break;
                case 24: style &= ~TerminalStyle.Underline; break;
                case 25: style &= ~TerminalStyle.Blink; break;
                case 27: style &= ~TerminalStyle.Inverse; break;
                case 28: style &= ~TerminalStyle.Hidden; break;
                case 29: style &= ~TerminalStyle.Strikethrough; break;
                // Basic colours map to indexes 0–7 and bright colours to 8–15; for example 91
                // becomes 9 and 104 becomes 12.
                case >= 30 and <= 37: fg = TerminalColor.Indexed(param - 30); break;
                // ExtendedColor moves i past its arguments. A null result leaves the colour
                // unchanged.
                case 38: if (ExtendedColor(p, ref i) is { } foreground) fg = foreground; break;
                case 39: fg = default; break;
                case >= 40 and <= 47: bg = TerminalColor.Indexed(param - 40); break;
                case 48: if (ExtendedColor(p, ref i) is { } background) bg = background; break;
                case 49: bg = default; break;
                // Underline colour is parsed only so that its arguments are consumed and not read
                // as separate SGR codes.
                case 58: ExtendedColor(p, ref i); break;   // underline colour, not rendered
                case >= 90 and <= 97: fg = TerminalColor.Indexed(param - 90 + 8); break;
                case >= 100 and <= 107: bg = TerminalColor.Indexed(param - 100 + 8); break;
            }
            // Skip any colon-separated sub-parameters left over.
            while (p.IsSub(i + 1))
                i++;
        }
        _attributes = new TerminalAttributes(fg, bg, style);
    }

    /// <summary>
    /// Consumes a 256-colour or RGB introducer, in either the colon or the semicolon form.
    /// </summary>
    private static TerminalColor? ExtendedColor(VtParameters p, ref int i)
    {
        // The colon form ends at the last sub-parameter, and i is left there. Example:
        // 38:2::10:20:30 has five sub-parameters (2, empty, 10, 20, 30), so the colour starts at
        // start + 2 and gives red 10; 38:2:10:20:30 has four and starts at start + 1.
        if (p.IsSub(i + 1))
        {
            // Colon form: 38:5:n or 38:2::r:g:b.
            int start = i + 1, end = start;
            while (p.IsSub(end))
                end++;
            int count = end - start;
            i = end - 1;
            int mode = p.Get(start);
            if (mode == 5 && count >= 2)
                return TerminalColor.Indexed(p.Get(start + 1));
            if (mode == 2 && count >= 4)
            {
                // Either 38:2:r:g:b or 38:2:cs:r:g:b where cs is usually empty.
                int c = count >= 5 ? start + 2 : start + 1;
                return TerminalColor.Rgb(p.Get(c), p.Get(c + 1), p.Get(c + 2));
            }
            return null;
        }

        // Semicolon form: 38;5;n consumes two more parameters and 38;2;r;g;b consumes four, each
        // only if enough remain.
        int semicolonMode = p.Get(i + 1, -1);
        if (semicolonMode == 5 && i + 2 < p.Count)
        {
            i += 2;
            return TerminalColor.Indexed(p.Get(i));
        }
        if (semicolonMode == 2 && i + 4 < p.Count)
        {
            i += 4;
            return TerminalColor.Rgb(p.Get(i - 2), p.Get(i - 1), p.Get(i));
        }
        // An unknown or incomplete form sets i to the end, so the SGR loop stops and any remaining
        // parameters are ignored.
        i = p.Count;
        return null;
    }

    void IVtHandler.Osc(string text)
    {
        // Expects "number;data". NumberStyles.None accepts digits only, with no sign or spaces, so
        // anything else is dropped. Only commands 0 and 2 are handled, and both set the title; for
        // example "2;vim" sets Title to "vim".
        int separator = text.IndexOf(';');
        if (separator < 0)
            return;
        if (!int.TryParse(text.AsSpan(0, separator), NumberStyles.None, CultureInfo.InvariantCulture, out int command))
            return;
        string data = text.Substring(separator + 1);

        switch (command)
        {
            case 0 or 2:
                Title = data;
                TitleChanged?.Invoke(data);
                break;
        }
    }

    // ------------------------------------------------------------------
    // Resize
    // ------------------------------------------------------------------

    /// <summary>
    /// Resizes both buffers. The main buffer reflows: wrapped lines are re-joined and
    /// re-broken at the new width so that nothing is lost when the window shrinks or
    /// grows.
    /// </summary>
    public void Resize(int columns, int rows)
    {
        // A call with an unchanged size returns before Revision is bumped.
        columns = Math.Max(1, columns);
        rows = Math.Max(1, rows);
        if (columns == Columns && rows == Rows)
            return;

        // Both helpers run while Columns and Rows still hold the old size, which ReflowMain reads,
        // so the properties are updated only afterwards.
        ReflowMain(columns, rows);
        ResizePlain(_alternate, columns, rows);

        bool[] tabs = new bool[columns];
        // Existing stops are kept for surviving columns; added columns get the default stop every
        // eight columns.
        for (int i = 0; i < columns; i++)
            tabs[i] = i < Columns ? _tabs[i] : i % 8 == 0 && i > 0;
        _tabs = tabs;

        Columns = columns;
        Rows = rows;
        foreach (Buffer b in (Buffer[])[_main, _alternate])
        {
            // Margins return to the full screen. Saved cursors are clamped into the new size and
            // lose their pending wrap.
            b.Top = 0;
            b.Bottom = rows - 1;
            if (b.Saved is { } s)
                b.Saved = s with { X = Math.Min(s.X, columns - 1), Y = Math.Min(s.Y, rows - 1), PendingWrap = false };
        }
        Revision++;
    }

    /// <summary>
    /// The alternate screen never contains wrapped lines, so it is resized by a plain
    /// column truncation/extension per line and a row adjustment from the top.
    /// </summary>
    private static void ResizePlain(Buffer b, int columns, int rows)
    {
        foreach (TerminalLine l in b.Lines)
            l.SetWidth(columns);
        // When rows shrink, the top line is dropped while the cursor would fall off, and the
        // bottom line otherwise. Example: 24 → 20 rows with Y 22 removes three top lines and one
        // bottom line, leaving Y at 19.
        while (b.Lines.Count > rows)
        {
            if (b.Y >= rows)
            {
                b.Lines.RemoveAt(0);
                b.Y--;
            }
            else
                b.Lines.RemoveAt(b.Lines.Count - 1);
        }
        while (b.Lines.Count < rows)
            b.Lines.Add(new TerminalLine(columns));
        b.X = Math.Min(b.X, columns - 1);
        b.Y = Math.Clamp(b.Y, 0, rows - 1);
        b.PendingWrap = false;
    }

    private void ReflowMain(int columns, int rows)
    {
        Buffer b = _main;
        // Scrollback (oldest first) and the screen are joined into one list, so a paragraph that
        // wrapped across the scroll boundary reflows as one unit. cursorLine is the cursor's index
        // in that list.
        var all = new List<TerminalLine>(_scrollback.Count + b.Lines.Count);
        for (int i = 0; i < _scrollback.Count; i++)
            all.Add(_scrollback[i]);
        int cursorLine = all.Count + b.Y;
        all.AddRange(b.Lines);
        // Trailing blank rows of the screen are not real content.
        int last = all.Count - 1;
        // Blank lines after the cursor are cut off; blank lines at or above the cursor stay.
        while (last > cursorLine && all[last].UsedLength == 0)
            last--;

        int newCursorLine;
        int newCursorX;
        bool newPending;
        List<TerminalLine> result;

        // With an unchanged width no rejoining is needed; the lines are kept as they are and only
        // redistributed.
        if (columns == Columns)
        {
            result = all.GetRange(0, last + 1);
            newCursorLine = cursorLine;
            newCursorX = b.X;
            newPending = b.PendingWrap;
        }
        else
        {
            result = new List<TerminalLine>(last + 1);
            newCursorLine = cursorLine;
            newCursorX = b.X;
            newPending = b.PendingWrap;
            var logical = new List<TerminalCell>(Columns * 2);
            int i = 0;
            while (i <= last)
            {
                logical.Clear();
                int cursorIndex = -1;
                int j = i;
                // j moves to the last physical line of a logical line: the first one not marked
                // Wrapped, or the last kept line.
                while (j < last && all[j].Wrapped)
                    j++;
                for (int k = i; k <= j; k++)
                {
                    TerminalLine line = all[k];
                    int used = line.UsedLength;
                    // Don't include a blank cell that was only left because a wide
                    // character continued on the next line.
                    if (k < j)
                    {
                        // Lines that continue onto the next take their full width, so spaces at a
                        // wrap point are kept. The one exception is a blank last cell left before
                        // a wide character that wrapped, as Print does.
                        used = line.Cells.Length;
                        if (used > 0)
                        {
                            TerminalCell lastCell = line.Cells[used - 1];
                            if (lastCell.Code == 0 && lastCell.Width == 1)
                            {
                                TerminalCell[] next = all[k + 1].Cells;
                                if (next is { Length: >= 1 } && next[0].Width == 2)
                                    used--;
                            }
                        }
                    }
                    if (k == cursorLine)
                    {
                        // A pending wrap puts the cursor one past the last column. On the final
                        // line of the run, the used length grows to reach the cursor, so spaces
                        // typed before it survive.
                        int cursorCol = b.X + (b.PendingWrap ? 1 : 0);
                        if (k == j)
                            used = Math.Max(used, Math.Min(cursorCol, line.Cells.Length));
                        cursorIndex = logical.Count + Math.Min(cursorCol, used);
                    }
                    for (int m = 0; m < used; m++)
                        logical.Add(line.Cells[m]);
                }
                i = j + 1;
                // A cursor on a continuation cell is moved to that character's lead cell.
                if (cursorIndex >= 0 && cursorIndex < logical.Count && logical[cursorIndex].Width == 0 && cursorIndex > 0)
                    cursorIndex--;

                TerminalCell[] cells = NewCells(columns);
                int x = 0;
                for (int m = 0; m < logical.Count; m++)
                {
                    TerminalCell cell = logical[m];
                    // Continuation cells are skipped because they are recreated next to each lead
                    // as it is placed.
                    if (cell.Width == 0)
                        continue;
                    if (cell.Width == 2 && columns < 2)
                        cell = TerminalCell.Blank(cell.Attributes);
                    // A cell that does not fit starts a new physical line, and the full one is
                    // emitted as Wrapped, so a later reflow can join them again.
                    if (x + cell.Width > columns)
                    {
                        result.Add(new TerminalLine(cells) { Wrapped = true });
                        cells = NewCells(columns);
                        x = 0;
                    }
                    if (m == cursorIndex)
                    {
                        newCursorLine = result.Count;
                        newCursorX = x;
                        newPending = false;
                    }
                    cells[x] = cell;
                    if (cell.Width == 2)
                        cells[x + 1] = new TerminalCell { Width = 0, Attributes = cell.Attributes };
                    x += cell.Width;
                }
                // A cursor past the last cell is placed right after it. Example: 10 columns, X 9
                // with a wrap pending gives index 10 in a run of 10 cells; at width 5 the cells
                // fill two lines, x ends at 5, and the cursor becomes column 4 with a wrap
                // pending.
                if (cursorIndex >= logical.Count)
                {
                    newCursorLine = result.Count;
                    newPending = x >= columns;
                    newCursorX = newPending ? columns - 1 : x;
                }
                result.Add(new TerminalLine(cells));
            }
        }

        // Distribute the result back into scrollback and screen.
        int extra = Math.Max(0, result.Count - rows);
        int split = Math.Min(Math.Max(0, extra), newCursorLine);
        _scrollback.Clear();
        // If split exceeds the capacity, only the newest Capacity lines are kept.
        for (int i = Math.Max(0, split - _scrollback.Capacity); i < split; i++)
            _scrollback.Add(result[i]);
        b.Lines = result.GetRange(split, Math.Min(rows, result.Count - split));
        while (b.Lines.Count < rows)
            b.Lines.Add(new TerminalLine(columns));

        b.Y = newCursorLine - split;
        b.X = Math.Min(newCursorX, columns - 1);
        b.PendingWrap = newPending && AutoWrap;
        // Line numbering restarts with the oldest scrollback line at 0, so numbers obtained from
        // Line before a resize no longer refer to the same lines.
        _screenTop = _scrollback.Count;
    }

    /// <summary>
    /// Blank cells in default attributes, used for rows rebuilt by reflow.
    /// </summary>
    private static TerminalCell[] NewCells(int columns)
    {
        var cells = new TerminalCell[columns];
        Array.Fill(cells, TerminalCell.Blank(default));
        return cells;
    }

    // ------------------------------------------------------------------
    // State classes
    // ------------------------------------------------------------------

    private sealed record SavedCursor(int X, int Y, bool PendingWrap, TerminalAttributes Attributes,
        bool Origin, bool[] LineDrawing, int Shift);

    /// <summary>
    /// State for one screen. Lines holds exactly Rows entries, because scroll and line operations
    /// pair every removal with an insertion and Resize refills to the new height. Top and Bottom
    /// are inclusive 0-based margins.
    /// </summary>
    private sealed class Buffer
    {
        public List<TerminalLine> Lines = new();
        public int X, Y;
        public bool PendingWrap;
        public int Top, Bottom;
        public SavedCursor? Saved;
    }

    /// <summary>Fixed capacity ring buffer which discards the oldest line when full.</summary>
    private sealed class Scrollback
    {
        /// <summary>
        /// Ring of lines where index 0 is the oldest. Storage starts at min(capacity, 256) and
        /// doubles until it reaches capacity; with 10000 it grows 256, 512, …, 8192, then 10000.
        /// Once Count equals capacity, each Add overwrites the oldest line at _start and moves
        /// _start on.
        /// </summary>
        private readonly int capacity;
        private TerminalLine[] _lines;
        private int _start;

        public Scrollback(int capacity)
        {
            this.capacity = capacity;
            _lines = new TerminalLine[Math.Min(this.capacity, 256)];
        }

        public int Capacity => capacity;
        public int Count { get; private set; }

        /// <summary>
        /// Maps a logical index through _start; it is not checked against Count.
        /// </summary>
        public TerminalLine this[int index] => _lines[(_start + index) % _lines.Length];

        public void Add(TerminalLine line)
        {
            if (capacity == 0)
                return;
            // This check comes before growth. When capacity is below 256 the array is already full
            // size, so this branch is taken as soon as the ring fills.
            if (Count == capacity)
            {
                _lines[_start] = line;
                _start = (_start + 1) % _lines.Length;
                return;
            }
            if (Count == _lines.Length)
            {
                var grown = new TerminalLine[Math.Min(capacity, _lines.Length * 2)];
                for (int i = 0; i < Count; i++)
                    grown[i] = this[i];
                _lines = grown;
                _start = 0;
            }
            _lines[(_start + Count) % _lines.Length] = line;
            Count++;
        }

        public void Clear()
        {
            // The array keeps its grown size, but its references are cleared and the ring starts
            // empty again.
            Array.Clear(_lines);
            _start = 0;
            Count = 0;
        }
    }
}
