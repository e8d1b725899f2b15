namespace SolraZo.Core.Terminal;

/// <summary>Option negotiation for a telnet stream: the part of the protocol that shares the data
/// channel with the keystrokes instead of carrying them.</summary>
/// <remarks>Without it a peer that follows the protocol stalls — it asks whether we will echo or
/// suppress go-ahead and sits there silent until an answer arrives, which is why those are the
/// options that matter. Refusing everything makes a telnetd that ignores negotiation still work,
/// which is most of them. Kept as a byte machine rather than a socket so it is testable, and
/// resumable across reads, because a command can arrive split anywhere.</remarks>
public sealed class TelnetProtocol
{
    /// <summary>
    /// Telnet command and option byte values; Iac starts every command in the data stream.
    /// </summary>
    const byte Iac = 255, Dont = 254, Do = 253, Wont = 252, Will = 251, Sb = 250, Se = 240;
    const byte Echo = 1, SuppressGoAhead = 3, TerminalType = 24, WindowSizeOption = 31;

    enum State { Text, Command, Option, Sub, SubCommand }
    /// <summary>
    /// The state and the pending verb outlive a call, so a command split between reads resumes
    /// where it stopped.
    /// </summary>
    State _state;
    byte _verb;
    public bool SendsWindowSize { get; private set; }

    /// <summary>The text to show, and the bytes to write back unchanged.</summary>
    public (byte[] Text, byte[] Reply) Consume(ReadOnlySpan<byte> input, int columns, int rows)
    {
        // The shown text can never be longer than the input, so this capacity is never exceeded.
        var text = new List<byte>(input.Length);
        var reply = new List<byte>();

        foreach (byte b in input)
        {
            switch (_state)
            {
                case State.Text:
                    if (b == Iac) _state = State.Command;
                    else text.Add(b);
                    break;

                case State.Command:
                    switch (b)
                    {
                        case Iac: text.Add(Iac); _state = State.Text; break;   // IAC IAC is a data 0xFF
                        // The verb is kept because its option byte may come in the next read.
                        case Will or Wont or Do or Dont: _verb = b; _state = State.Option; break;
                        case Sb: _sub.Clear(); _state = State.Sub; break;
                        // NOP, EC, EL, GA, DM, BRK … carry nothing we draw.
                        default: _state = State.Text; break;
                    }
                    break;

                case State.Option:
                    // Any option byte completes the command, whatever the verb.
                    _state = State.Text;
                    switch (_verb)
                    {
                        case Will:   // the peer says it will do this itself
                            // Echo: the server draws each character back; doing it locally too
                            // doubles the screen. Suppress go-ahead only affects half-duplex
                            // terminals. Both are the peer's business and want acceptance.
                            bool wantsSelf = b is Echo or SuppressGoAhead;
                            // Example: IAC WILL ECHO (255 251 1) is answered 255 253 1; any other
                            // option offered gets DONT.
                            reply.AddRange([Iac, wantsSelf ? Do : Dont, b]);
                            break;

                        case Do:     // the peer asks whether we will do it
                            // Terminal type is only agreed to here; the name itself goes out when
                            // the server asks for it by subnegotiation.
                            if (b is SuppressGoAhead or TerminalType)
                                reply.AddRange([Iac, Will, b]);
                            else if (b == WindowSizeOption)
                            {
                                // Nothing here ever resets this, once the peer has asked for
                                // window sizes.
                                SendsWindowSize = true;
                                reply.AddRange([Iac, Will, b]);
                                // The current size follows the WILL at once, so the peer has a
                                // size before any resize.
                                reply.AddRange(WindowSize(columns, rows));
                            }
                            else
                                reply.AddRange([Iac, Wont, b]);
                            break;

                        // The remaining two verbs report our own WILL/WONT coming back as
                        // acknowledgements. Nothing is pending, so there is nothing to answer.
                        default:
                            break;
                    }
                    break;

                case State.Sub:
                    if (b == Iac) _state = State.SubCommand;
                    else { _sub.Add(b); _state = State.Sub; }
                    break;

                case State.SubCommand:
                    // Any other byte after IAC, including a doubled IAC, is kept as one data byte.
                    if (b == Se)
                    {
                        // RFC 1091: the server asking our terminal type is answered with it, so
                        // this is the one subnegotiation worth sending.
                        if (_sub.Count >= 2 && _sub[0] == TerminalType && _sub[1] == 1)
                        {
                            reply.AddRange([Iac, Sb, TerminalType, 0]);
                            reply.AddRange("xterm"u8);
                            reply.AddRange([Iac, Se]);
                        }
                        _state = State.Text;
                    }
                    else { _sub.Add(b); _state = State.Sub; }
                    break;
            }
        }
        return (text.ToArray(), reply.ToArray());
    }

    /// <summary>
    /// Subnegotiation bytes also persist across reads, until the closing IAC SE.
    /// </summary>
    readonly List<byte> _sub = [];

    /// <summary>What a typed byte must become before it crosses the wire, because IAC introduces
    /// a command: a literal 0xFF in the stream has to be written twice or the peer reads it as
    /// one. A carriage return is followed by a NUL, so the peer reads it as a bare CR rather than
    /// the start of a line ending.</summary>
    public static byte[] Escape(ReadOnlySpan<byte> bytes)
    {
        var result = new List<byte>(bytes.Length + 4);
        foreach (byte b in bytes)
        {
            result.Add(b);
            if (b == Iac) result.Add(Iac);
            else if (b == 13) result.Add(0);
        }
        return result.ToArray();
    }

    /// <summary>The window-size subnegotiation (NAWS): columns then rows, two bytes each, a 0xFF
    /// byte written twice so it does not end the subnegotiation.</summary>
    public static byte[] WindowSize(int columns, int rows)
    {
        var result = new List<byte> { Iac, Sb, WindowSizeOption };
        foreach (int value in new[] { columns, rows })
        {
            // Each value is clamped to 16 bits, and a negative one becomes 0. Example: 300 columns
            // and 24 rows give 1 44 0 24.
            int clamped = Math.Clamp(value, 0, 0xffff);
            foreach (byte half in new[] { (byte)(clamped >> 8), (byte)(clamped & 0xff) })
            {
                result.Add(half);
                // Example: 255 columns give 0 255 255.
                if (half == Iac) result.Add(Iac);
            }
        }
        result.AddRange([Iac, Se]);   // SE
        return result.ToArray();
    }
}
