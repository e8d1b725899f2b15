namespace SolraZo.Core.Terminal;

using System.Buffers;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>A DEC virtual terminal parser: bytes in, events out, nothing stored.</summary>
///
/// <remarks>
/// <para>
/// Text is decoded as UTF-8. Control characters are below 0x80, so they are handled the same
/// either way.
/// </para>
/// <para>
/// OSC strings are kept and handed over whole. DCS, SOS, PM and APC strings are swallowed up to
/// their terminator, so they can neither leak their tail into the grid nor end early.
/// </para>
/// </remarks>
public sealed class VtParser
{
    /// <summary>The states the parser can be in when the next byte arrives.</summary>
    private enum State
    {
        Ground,
        Escape,
        Csi,

        /// <summary>Inside an OSC string, which is kept.</summary>
        Osc,

        /// <summary>Inside a string the engine does not act on, which is thrown away.</summary>
        Swallow,
    }

    /// <summary>
    /// Bytes past this cap are dropped, but the string still runs to its terminator. That bounds
    /// memory without ending the OSC early.
    /// </summary>
    private const int MaxOscLength = 4096;

    private IVtHandler _handler;
    private State _state;
    private readonly VtParameters _parameters = new();
    /// <summary>
    /// Holds at most four intermediates. Collect marks a fifth as broken rather than writing past
    /// the end.
    /// </summary>
    private readonly byte[] _intermediates = new byte[4];
    private int _intermediateCount;
    private byte _prefix;
    /// <summary>
    /// A broken CSI is still consumed up to its final byte and returns to Ground, but it is never
    /// dispatched.
    /// </summary>
    private bool _csiBroken;

    /// <summary>True once the ESC that may open the ST has been seen inside a string.</summary>
    private bool _stringEscape;
    private readonly List<byte> _osc = new();

    /// <summary>Continuation octets still expected of a sequence that has not finished.</summary>
    private int _utfNeeded;

    /// <summary>The code point being assembled, and the smallest one its length is allowed to have.</summary>
    private int _utfCode, _utfLowest;

    public VtParser(IVtHandler handler) => _handler = handler;

    public void Feed(ReadOnlySpan<byte> data)
    {
        foreach (var b in data)
        {
            Feed(b);
        }
    }

    private void Feed(byte b)
    {
        switch (_state)
        {
            case State.Ground:
                Ground(b);
                return;
            case State.Escape:
                EscapeByte(b);
                return;
            case State.Csi:
                CsiByte(b);
                return;
            case State.Osc:
                // Only ever entered from EscapeByte, which recognizes nothing that starts one
                // with an intermediate, so the sequence is identified by its payload.
                StringByte(b, osc: true);
                return;
            case State.Swallow:
                StringByte(b, osc: false);
                return;
            default:
                return;
        }
    }

    private void Ground(byte b)
    {
        if (_utfNeeded > 0)
        {
            // Only 10xxxxxx continues a sequence.
            if ((b & 0xc0) != 0x80)
            {
                // A continuation octet that never arrived does not swallow the byte that
                // follows, which may be the start of the text that matters.
                _utfNeeded = 0;
                _handler.Print(0xfffd);
                // Fall through and read the byte on its own terms.
            }
            else
            {
                // Each continuation adds six bits. For E2 82 AC: 0x2, then (0x2 << 6) | 0x02 =
                // 0x82, then (0x82 << 6) | 0x2c = 0x20ac.
                _utfCode = (_utfCode << 6) | (b & 0x3f);
                if (--_utfNeeded > 0)
                {
                    return;
                }

                // The lowest bound rejects overlong forms, so E0 80 80 gives 0, which is under
                // 0x800. The other checks reject values past U+10FFFF and UTF-16 surrogates.
                var ok = _utfCode >= _utfLowest && _utfCode <= 0x10ffff
                         && _utfCode is < 0xd800 or > 0xdfff;
                if (!ok)
                {
                    _handler.Print(0xfffd);
                    return;
                }

                // C1 control code points encoded as UTF-8 are dropped rather than drawn.
                if (_utfCode < 0xa0)
                {
                    return;
                }

                _handler.Print(_utfCode);
                return;
            }
        }

        if (b < 0x20)
        {
            Control(b);
            return;
        }

        if (b < 0x7f)
        {
            _handler.Print(b);
            return;
        }

        if (b == 0x7f)
        {
            // DEL draws nothing.
            return;
        }

        // 0xc0 and 0xc1 are left out because they can only start overlong two-byte forms.
        if (b is >= 0xc2 and <= 0xdf)
        {
            _utfNeeded = 1;
            _utfCode = b & 0x1f;
            _utfLowest = 0x80;
            return;
        }

        if (b is >= 0xe0 and <= 0xef)
        {
            _utfNeeded = 2;
            _utfCode = b & 0x0f;
            _utfLowest = 0x800;
            return;
        }

        // Lead bytes above 0xf4 could only encode values past U+10FFFF.
        if (b is >= 0xf0 and <= 0xf4)
        {
            _utfNeeded = 3;
            _utfCode = b & 0x07;
            _utfLowest = 0x10000;
            return;
        }

        // Not UTF-8: a lone 0x80..0xc1 or 0xf5..0xff.
        _handler.Print(0xfffd);
    }

    private void Control(byte b)
    {
        if (b == 0x1b)
        {
            EnterEscape();
            return;
        }

        // CAN and SUB abort a sequence.
        bool abort = b == 0x18 || b == 0x1a;
        if (abort)
        {
            _state = State.Ground;
            return;
        }

        _handler.Execute(b);
    }

    /// <summary>
    /// Intermediates reset at every ESC. CsiByte relies on this, because a CSI is only entered with
    /// none collected.
    /// </summary>
    private void EnterEscape()
    {
        _state = State.Escape;
        _intermediateCount = 0;
    }

    private void EscapeByte(byte b)
    {
        if (b < 0x20)
        {
            Control(b);
            return;
        }

        // 0x20..0x2f are intermediates.
        if (b < 0x30)
        {
            Collect(b);
            return;
        }

        // DEL or any 8-bit byte cancels the escape without dispatching it.
        if (b >= 0x7f)
        {
            _state = State.Ground;
            return;
        }

        if (_intermediateCount == 0)
        {
            switch (b)
            {
                case (byte)'[':
                    _state = State.Csi;
                    _parameters.Clear();
                    _prefix = 0;
                    _csiBroken = false;
                    return;
                case (byte)']':
                    _state = State.Osc;
                    _osc.Clear();
                    _stringEscape = false;
                    return;
                // DCS, SOS, PM and APC are recognized only to be swallowed up to their end.
                case (byte)'P':
                case (byte)'X':
                case (byte)'^':
                case (byte)'_':
                    _state = State.Swallow;
                    _stringEscape = false;
                    return;
            }
        }

        _state = State.Ground;
        _handler.Escape(_intermediates.AsSpan(0, _intermediateCount), b);
    }

    private void Collect(byte b)
    {
        if (_intermediateCount < _intermediates.Length)
        {
            _intermediates[_intermediateCount++] = b;
            return;
        }

        _csiBroken = true;
    }

    private void CsiByte(byte b)
    {
        if (b < 0x20)
        {
            Control(b);
            return;
        }

        if (b is >= (byte)'0' and <= (byte)'9')
        {
            // Digits after an intermediate cannot be valid, so the sequence is marked broken and
            // read on to its final byte.
            if (_intermediateCount > 0)
            {
                _csiBroken = true;
                return;
            }

            _parameters.Digit(b - (byte)'0');
            return;
        }

        if (b is (byte)':' or (byte)';')
        {
            if (_intermediateCount > 0)
            {
                _csiBroken = true;
                return;
            }

            if (_parameters.Count == 0)
            {
                // A separator before any digit implies an empty first parameter.
                _parameters.Start(false);
            }

            // The flag records whether this parameter was opened by a colon rather than a
            // semicolon.
            _parameters.Start(b == ':');
            return;
        }

        if (b is >= (byte)'<' and <= (byte)'?')
        {
            // Private parameter bytes are only accepted before anything else in the sequence.
            if (_parameters.Count == 0 && _intermediateCount == 0 && _prefix == 0)
            {
                _prefix = b;
            }
            else
            {
                _csiBroken = true;
            }

            return;
        }

        // Bytes 0x20..0x2f after the parameters are intermediates.
        if (b <= 0x2f)
        {
            Collect(b);
            return;
        }

        // 0x40..0x7e is the final byte. Bytes from 0x7f up fall through and are ignored, and the
        // parser stays in the CSI.
        if (b <= 0x7e)
        {
            _state = State.Ground;
            if (!_csiBroken)
            {
                _handler.Csi(_parameters, _prefix, _intermediates.AsSpan(0, _intermediateCount), b);
            }

            return;
        }
    }

    private void StringByte(byte b, bool osc)
    {
        if (_stringEscape)
        {
            _stringEscape = false;
            EndString(osc);

            // ST is ESC followed by backslash. Anything else after an ESC ends the string and
            // still has its meaning.
            if (b == '\\')
            {
                return;
            }

            // The byte after the ESC is read as if it followed a fresh ESC, so ESC [ inside a
            // string starts a CSI at once.
            EnterEscape();
            EscapeByte(b);
            return;
        }

        switch (b)
        {
            case 0x1b:
                _stringEscape = true;
                return;
            // BEL ends only an OSC. Inside a swallowed string it is dropped like any other byte.
            case 0x07 when osc:
                EndString(osc);
                return;
            // CAN or SUB abandons the string, and no Osc call is made.
            case 0x18:
            case 0x1a:
                _state = State.Ground;
                return;
            default:
                // Control bytes are never stored.
                if (osc && b >= 0x20 && _osc.Count < MaxOscLength)
                {
                    _osc.Add(b);
                }

                return;
        }
    }

    private void EndString(bool osc)
    {
        _state = State.Ground;
        if (osc)
        {
            // Invalid UTF-8, including a character cut off by the length cap, becomes U+FFFD here
            // and raises no error.
            _handler.Osc(Encoding.UTF8.GetString(CollectionsMarshal.AsSpan(_osc)));
        }
    }
}
