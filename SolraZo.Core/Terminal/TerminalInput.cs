namespace SolraZo.Core.Terminal;


/// <summary>What the user did in the terminal, in terms its wire encoding needs.</summary>
/// <remarks>
/// A keystroke and a paste are different on the wire: a paste is data and goes to the remote line
/// editor intact, but a keystroke is <b>input</b> and a line editor treats it as a command. Sending
/// a pasted newline as Enter runs a half-typed command, so a paste has to say "this is bytes" and
/// reach <see cref="ITerminalSession.Send"/> as such. Bracketed paste (DECSET 2004) is what makes
/// that survivable.
/// </remarks>
public abstract record TerminalInput
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so Key, Typed and Pasted
    /// are the only inputs there are.
    /// </summary>
    private TerminalInput() { }

    /// <summary>A key, with its modifiers. Encoded in VT100 / xterm terms.</summary>
    public sealed record Key(TerminalKey Pressed, TerminalModifiers Modifiers = TerminalModifiers.None) : TerminalInput
    {
        public override byte[] Encode(TerminalEmulator terminal)
            => TerminalKeys.Encode(Pressed, Modifiers, terminal.ApplicationCursorKeys, terminal.ApplicationKeypad);
    }

    /// <summary>Printable text from the keyboard. Goes down raw: it is what is on the screen.</summary>
    public sealed record Typed(byte[] Bytes) : TerminalInput
    {
        public override byte[] Encode(TerminalEmulator terminal) => Bytes;
    }

    /// <summary>Text from the clipboard. Goes down as a paste, which the remote end must be told about.</summary>
    /// <param name="Text">The clipboard, as it is.</param>
    public sealed record Pasted(string Text) : TerminalInput
    {
        public override byte[] Encode(TerminalEmulator terminal) => TerminalKeys.EncodePaste(Text, terminal.BracketedPaste);

        /// <summary>How many lines the paste is. A single-line paste is indistinguishable from typing.</summary>
        public int Lines => LineCount(Text);
    }

    /// <summary>
    /// Counts lines the way a user sees them: a CRLF pair is one break, and a break at the very end
    /// opens no new line. "" is 0, "a\n" is 1, "a\r\nb" is 2.
    /// </summary>
    public static int LineCount(string text)
    {
        if (text.Length == 0)
            return 0;
        var lines = 1;
        for (var i = 0; i < text.Length; i++)
        {
            // Step onto the \n of a CRLF so the pair is counted once, not twice.
            if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                i++;
            // The bound check keeps a trailing break from adding a line.
            if (text[i] is '\n' or '\r' && i + 1 < text.Length)
                lines++;
        }
        return lines;
    }

    /// <summary>The bytes this input becomes, against the modes the emulator is in right now.</summary>
    /// <remarks>The same key is a different sequence in application cursor mode, and a paste is bracketed only sometimes,
    /// so the encoding has to look at the emulator rather than take bytes already chosen.</remarks>
    public abstract byte[] Encode(TerminalEmulator terminal);
}
