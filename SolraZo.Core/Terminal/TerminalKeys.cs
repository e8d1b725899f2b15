namespace SolraZo.Core.Terminal;

using System.Text;

/// <summary>Which key the user pressed, in terms a TUI cares about rather than the host's.</summary>
public enum TerminalKey
{
    None,

    Up, Down, Left, Right,
    Home, End, PageUp, PageDown,
    Insert, Delete,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,

    Enter, KeypadEnter, Backspace, Tab, Escape,
}

/// <summary>What came with the key. None of these are a keystroke on the wire: a modified key is a different sequence.</summary>
[Flags]
public enum TerminalModifiers
{
    None = 0,
    Shift = 1,
    Alt = 2,
    Control = 4,
}

/// <summary>
/// The bytes a key is, in the terms a terminal speaks.
/// </summary>
/// <remarks>
/// <para>A terminal is not handed a keycode. It is handed the byte sequence the screen's program
/// asked for, and it decodes that back into a key. So deciding which sequence a given keypress
/// becomes is half of running a TUI at all -- get the arrows wrong and every program that draws a
/// menu, a list or a cursor is broken in a way that looks like the program's fault.</para>
/// <para>The sequences below are xterm's.</para>
/// </remarks>
public static class TerminalKeys
{
    /// <param name="applicationCursor"><c>DECCKM</c>: arrows and <c>Home</c>/<c>End</c> are
    /// <c>ESC O</c>, not <c>ESC [</c>.</param>
    /// <param name="applicationKeypad"><c>DECKPAM</c>: the numeric keypad is sent as its own keys
    /// rather than as the digits on it.</param>
    public static byte[] Encode(TerminalKey key, TerminalModifiers modifiers = TerminalModifiers.None,
                                bool applicationCursor = false, bool applicationKeypad = false)
    {
        // xterm's modifier parameter is 1 + shift(1) + alt(2) + ctrl(4).
        var held = 1 + (int)modifiers;

        // Unmodified, DECCKM picks SS3 or CSI. Once a modifier is held, the sequence is always CSI
        // 1;held whatever the mode. Ctrl-Up is held 1+4=5, giving ESC [1;5A.
        string Cursor(char letter) => held <= 1
            ? applicationCursor ? "\x1bO" + letter : "\x1b[" + letter
            : "\x1b[1;" + held + letter;
        // F1 to F4 are ESC O even outside application cursor mode. Shift-F1 is held 2, giving ESC
        // [1;2P.
        string Function(char letter) => held <= 1 ? "\x1bO" + letter : "\x1b[1;" + held + letter;
        // Shift+Ctrl-Delete is held 1+1+4=6, giving ESC [3;6~.
        string Tilde(int number) => held <= 1 ? "\x1b[" + number + "~" : "\x1b[" + number + ";" + held + "~";

        // Alt is ESC before the ordinary bytes.
        string Alt(string plain) => modifiers.HasFlag(TerminalModifiers.Alt) ? "\x1b" + plain : plain;

        // For cursor, tilde and function keys, Alt travels in the held parameter, not as an ESC
        // prefix. A key with no entry, such as None, yields no bytes.
        var sequence = key switch
        {
            TerminalKey.Up => Cursor('A'),
            TerminalKey.Down => Cursor('B'),
            TerminalKey.Right => Cursor('C'),
            TerminalKey.Left => Cursor('D'),
            TerminalKey.Home => Cursor('H'),
            TerminalKey.End => Cursor('F'),

            TerminalKey.Insert => Tilde(2),
            TerminalKey.Delete => Tilde(3),
            TerminalKey.PageUp => Tilde(5),
            TerminalKey.PageDown => Tilde(6),

            TerminalKey.F1 => Function('P'),
            TerminalKey.F2 => Function('Q'),
            TerminalKey.F3 => Function('R'),
            TerminalKey.F4 => Function('S'),
            TerminalKey.F5 => Tilde(15),
            TerminalKey.F6 => Tilde(17),
            TerminalKey.F7 => Tilde(18),
            TerminalKey.F8 => Tilde(19),
            TerminalKey.F9 => Tilde(20),
            TerminalKey.F10 => Tilde(21),
            // 22 is skipped: xterm's F11 is [23~.
            TerminalKey.F11 => Tilde(23),
            TerminalKey.F12 => Tilde(24),

            // Backspace is 0x7f, not 0x08; ctrl-Backspace is 0x08, so nothing is lost by the swap.
            TerminalKey.Backspace => Alt(modifiers.HasFlag(TerminalModifiers.Control) ? "\b" : "\x7f"),
            TerminalKey.Tab => modifiers.HasFlag(TerminalModifiers.Shift) ? "\x1b[Z" : Alt("\t"),
            TerminalKey.Enter => Alt("\r"),
            // In application keypad mode Enter on the keypad is ESC O M.
            TerminalKey.KeypadEnter => applicationKeypad && modifiers == TerminalModifiers.None ? "\x1bOM" : Alt("\r"),
            TerminalKey.Escape => Alt("\x1b"),
            _ => "",
        };

        // ASCII: these sequences are all 7-bit.
        return Encoding.ASCII.GetBytes(sequence);
    }

    /// <summary>Printable text, exactly as it is on screen, with Alt handled the way xterm handles Alt-as-Meta.</summary>
    public static byte[] EncodeText(string text, bool alt = false)
        => Encoding.UTF8.GetBytes(alt ? "\x1b" + text : text);

    /// <summary>Control-<c>X</c>, for the letters and the few punctuation marks that have one.</summary>
    /// <returns>Null when the character has no control form.</returns>
    public static byte[]? EncodeControl(char character, bool alt = false)
    {
        // Lower case maps like upper case: 'c' and 'C' are both 0x03, and '[' is 0x1b. The digits
        // follow xterm's Ctrl-digit table, so Ctrl-2 is NUL and Ctrl-8 is DEL.
        var value = character switch
        {
            >= 'a' and <= 'z' => character - 'a' + 1,
            >= '@' and <= '_' => character - '@',
            ' ' or '2' => 0x00,
            '3' => 0x1b,
            '4' => 0x1c,
            '5' => 0x1d,
            '6' or '~' => 0x1e,
            '7' or '/' => 0x1f,
            '8' or '?' => 0x7f,
            _ => -1,
        };
        // Alt prefixes ESC, so Alt-Ctrl-C is 1b 03.
        return value < 0 ? null : alt ? [0x1b, (byte)value] : [(byte)value];
    }

    /// <summary>What a paste becomes. Always UTF-8, or a path with an accent in it is mojibake downstream.</summary>
    /// <param name="bracketed">
    /// Whether the remote end asked for the paste to be bracketed. Bracketing exists because the
    /// paste otherwise arrives as ordinary keystrokes, where a newline is <i>Enter</i> and runs a
    /// half-typed command. A program that has not asked for it gets the paste raw.
    /// </param>
    public static byte[] EncodePaste(string text, bool bracketed)
    {
        // A clipboard's line break is the platform's. A program typing one means Enter.
        text = text.Replace("\r\n", "\r").Replace('\n', '\r');
        // CRLF is replaced before lone LF, or one break would become two CRs. "a\r\nb\n" becomes
        // "a\rb\r" whether bracketed or not.
        if (!bracketed)
            return Encoding.UTF8.GetBytes(text);

        // A paste cannot be allowed to escape its own brackets: one containing ESC [201~ would end
        // the paste early and have the rest run as typed keys.
        text = text.Replace("\x1b[201~", "").Replace("\x1b", "");
        // The markers are added after every ESC is stripped, so they are the only ESC bytes in a
        // bracketed paste.
        return Encoding.UTF8.GetBytes("\x1b[200~" + text + "\x1b[201~");
    }
}
