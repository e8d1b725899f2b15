/*
 * Runs one VNC session on its own background thread. The thread either opens a TCP connection to
 * the first address that answers or takes a stream it is given. It then does the RFB version and
 * sign-in exchange and reads server messages in a loop until the connection fails or Stop closes
 * it. Rectangles are decoded into the private _screen buffer; after each update message the
 * bounding box of the changed rectangles is copied into Frame, Updated fires, and the next
 * incremental request is sent. Reading happens only on the session thread, the Send methods may
 * run on any thread and are serialised by _sendLock, and Stop shares the stream and socket with
 * the session thread under _socketLock.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

namespace SolraZo.Core.Vnc;

/// <summary>
/// A VNC session. Connects, signs in and keeps the remote screen in its
/// <see cref="Frame"/>. RFB 3.3, 3.7 and 3.8 and the sign-in 30 of Apple
/// Remote Desktop are understood. The sending methods may be called from any
/// thread.
/// </summary>
public sealed class VncClient
{
    /// <summary>
    /// Applies to each resolved address in turn, so a host with three unreachable addresses can
    /// take up to thirty seconds before failing.
    /// </summary>
    internal static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Set on the socket so that a stalled write fails instead of blocking a caller that holds
    /// _sendLock indefinitely.
    /// </summary>
    internal static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(5);

    public VncClient(VncFrame frame) => Frame = frame;

    public VncFrame Frame { get; }
    /// <summary>
    /// The callbacks run on the session thread; each defaults to a no-op so the code invokes them
    /// without null checks.
    /// </summary>
    public Action<int, int, string> Connected { get; set; } = (_, _, _) => { };
    public Action<int, int> Resized { get; set; } = (_, _) => { };
    public Action Updated { get; set; } = () => { };
    public Action<VncCursor?> CursorChanged { get; set; } = _ => { };
    public Action<string> ClipboardReceived { get; set; } = _ => { };
    public Action<VncException?> Ended { get; set; } = _ => { };
    public bool IsAppleServer => _appleServer;

    public void Start(string host, int port, string user, string password)
        => StartThread(() => Connect(host, port), user, password);

    /// <summary>
    /// Runs the session over a stream that is already open.
    /// </summary>
    public void Start(Stream stream, string user, string password)
        => StartThread(() => { lock (_socketLock) _stream = stream; }, user, password);

    private void StartThread(Action connect, string user, string password)
    {
        // The whole session runs on this thread with a 1 MiB stack (1 << 20). It is a background
        // thread, so it does not keep the process alive.
        new Thread(() =>
        {
            VncException? failure = null;
            try
            {
                connect();
                Handshake(user, password);
                Run();
            }
            catch (VncException caught) { failure = caught; }
            catch (Exception caught) { failure = new VncException(VncFailure.Lost, caught.Message); }
            // Takes the lock that Stop uses, so a concurrent Stop and this cleanup never dispose
            // the stream halfway through each other.
            lock (_socketLock)
            {
                try { _stream?.Dispose(); } catch { }
                try { _socket?.Dispose(); } catch { }
            }
            _zrle.Dispose();
            _zlib.Dispose();
            // A Stop forces the blocking read to fail, which would otherwise surface as Lost; this
            // replaces that failure so callers see Stopped.
            if (_stopped) failure = new VncException(VncFailure.Stopped);
            Ended(failure);
        }, 1 << 20)
        { Name = "VNC session", IsBackground = true }.Start();
    }

    /// <summary>
    /// May be called from any thread and more than once. Cancelling aborts a pending connect, and
    /// shutting down and disposing the socket makes the session thread's blocking Read throw, which
    /// ends Run.
    /// </summary>
    public void Stop()
    {
        lock (_socketLock)
        {
            _stopped = true;
            try { _cancel.Cancel(); } catch { }
            try { _socket?.Shutdown(SocketShutdown.Both); } catch { }
            try { _stream?.Dispose(); } catch { }
            try { _socket?.Dispose(); } catch { }
        }
    }

    // ---- connecting and reading ----

    private void Connect(string host, int port)
    {
        // A failed lookup and an empty result both report Unreachable with the same reason.
        IPAddress[] addresses;
        try { addresses = Dns.GetHostAddresses(host); }
        catch (Exception)
        {
            throw new VncException(VncFailure.Unreachable, "not found");
        }
        if (addresses.Length == 0) throw new VncException(VncFailure.Unreachable, "not found");
        // Holds the reason from the last address tried, which becomes the message when every
        // address fails.
        string reason = "no address";
        foreach (IPAddress address in addresses)
        {
            // Checked between addresses so that a Stop during a slow connect ends the loop early.
            if (_stopped) throw new VncException(VncFailure.Stopped);
            var socket = new Socket(
                address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                // Linked to _cancel, so either Stop or the ten second timeout cancels this single
                // attempt.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cancel.Token);
                timeout.CancelAfter(ConnectTimeout);
                socket.ConnectAsync(new IPEndPoint(address, port), timeout.Token)
                    .AsTask().GetAwaiter().GetResult();
                socket.NoDelay = true;
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                socket.SendTimeout = (int)SendTimeout.TotalMilliseconds;
                lock (_socketLock)
                {
                    // Stop may have run while connecting and found no socket to close, so the flag
                    // is checked again under the lock before the socket is published.
                    if (_stopped) { socket.Dispose(); throw new VncException(VncFailure.Stopped); }
                    _socket = socket;
                    // The stream does not own the socket because the socket is disposed
                    // separately, both here and in Stop.
                    _stream = new NetworkStream(socket, ownsSocket: false);
                }
                return;
            }
            catch (OperationCanceledException)
            {
                socket.Dispose();
                // A cancellation caused by Stop ends the session; one caused only by the timeout
                // moves on to the next address.
                if (_stopped) throw new VncException(VncFailure.Stopped);
                reason = "timed out";
            }
            catch (SocketException caught)
            {
                socket.Dispose();
                reason = caught.Message;
            }
        }
        throw new VncException(VncFailure.Unreachable, reason);
    }

    /// <summary>
    /// Serialises writes from the session thread and from callers on other threads so that messages
    /// never interleave. Write failures are swallowed, so a caller never sees them, and ending the
    /// session is left to the reading side.
    /// </summary>
    private void Send(byte[] bytes)
    {
        lock (_sendLock)
        {
            Stream? stream = _stream;
            // After Stop, or before a stream exists, every send is silently dropped.
            if (stream is null || _stopped) return;
            try { stream.Write(bytes, 0, bytes.Length); }
            catch (Exception caught) when
                (caught is IOException or ObjectDisposedException or SocketException or NotSupportedException) { }
        }
    }

    /// <summary>
    /// Input buffer read only by the session thread; bytes from _inputStart up to _inputEnd are
    /// received but not yet consumed.
    /// </summary>
    private byte[] _input = new byte[64 * 1024];
    private int _inputStart;
    private int _inputEnd;

    /// <summary>
    /// Refills the input buffer from the stream (the overload with a rectangle paints pixels
    /// instead). It is only called once the buffer is drained, so the reset hands the whole 64 KiB
    /// to each read.
    /// </summary>
    private void Fill()
    {
        if (_inputStart == _inputEnd) { _inputStart = 0; _inputEnd = 0; }
        int read;
        try { read = _stream!.Read(_input, _inputEnd, _input.Length - _inputEnd); }
        catch (Exception caught) when (caught is IOException or ObjectDisposedException or SocketException)
        { throw new VncException(VncFailure.Lost, caught.Message); }
        // A read of zero bytes means the server closed the connection.
        if (read <= 0) throw new VncException(VncFailure.Lost);
        _inputEnd += read;
    }

    private byte[] Read(int count)
    {
        byte[] bytes = new byte[count];
        Read(bytes, 0, count);
        return bytes;
    }

    /// <summary>
    /// Copies exactly count bytes, taking what is buffered first and refilling as often as needed,
    /// so a 200 KiB raw rectangle arrives through several 64 KiB reads.
    /// </summary>
    private void Read(byte[] target, int offset, int count)
    {
        int filled = 0;
        while (filled < count)
        {
            if (_inputStart == _inputEnd) Fill();
            int span = Math.Min(count - filled, _inputEnd - _inputStart);
            Buffer.BlockCopy(_input, _inputStart, target, offset + filled, span);
            _inputStart += span;
            filled += span;
        }
    }

    /// <summary>
    /// U8, U16 and U32 read unsigned big-endian values, the byte order of RFB. U32 can come out
    /// negative for values of 0x80000000 and above, which the callers' length checks reject.
    /// </summary>
    private int U8()
    {
        if (_inputStart == _inputEnd) Fill();
        return _input[_inputStart++];
    }

    private int U16() => U8() << 8 | U8();
    private int U32() => U8() << 24 | U8() << 16 | U8() << 8 | U8();

    private string Text(int count)
    {
        // Server text is limited to under 1 MiB before any buffer is allocated for it.
        if (count < 0 || count >= 1 << 20) throw new VncException(VncFailure.Lost, "bad text length");
        return Encoding.UTF8.GetString(Read(count));
    }

    /// <summary>
    /// Big-endian encoders for the outgoing messages; Be16 keeps only the low 16 bits.
    /// </summary>
    private static byte[] Be16(int v) => [(byte)(v >> 8), (byte)v];
    private static byte[] Be32(int v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    // ---- handshake ----

    private void Handshake(string user, string password)
    {
        // The server opens with 12 bytes such as "RFB 003.008\n"; the three digits at offset 8 are
        // the minor version, and NumberStyles.None rejects signs and spaces.
        byte[] version = Read(12);
        string text = Encoding.Latin1.GetString(version);
        if (!text.StartsWith("RFB ", StringComparison.Ordinal) ||
            !int.TryParse(text.AsSpan(8, 3), NumberStyles.None, CultureInfo.InvariantCulture, out int minor))
            throw new VncException(VncFailure.Unsupported, "not a VNC server");
        // A minor version of 889 marks the server as Apple's and is handled as 3.8. Minors 7 and 8
        // are spoken as given, and any other minor below 7 falls back to 3.3: for example 5 gives
        // speak 3 and 889 gives speak 8.
        _appleServer = minor == 889;
        int speak = minor >= 8 ? 8 : minor == 7 ? 7 : 3;
        Send(Encoding.ASCII.GetBytes($"RFB 003.00{speak}\n"));

        int[] offered;
        if (speak == 3)
        {
            // Version 3.3: the server chooses the sign-in and states the result.
            int chosen = U32();
            // A chosen method of zero in 3.3, or an empty list in later versions, means refusal,
            // followed by a length-prefixed reason.
            if (chosen == 0) throw new VncException(VncFailure.SignIn, Text(U32()));
            offered = [chosen];
        }
        else
        {
            int count = U8();
            if (count == 0) throw new VncException(VncFailure.SignIn, Text(U32()));
            offered = Read(count).Select(b => (int)b).ToArray();
        }
        int method;
        // Sign-in 30 is preferred only when a user name is given. Otherwise the order is 2, then
        // 1. If 30 is the only method offered and no user name was given, the error names the
        // missing user.
        if (offered.Contains(30) && user.Length > 0) method = 30;
        else if (offered.Contains(2)) method = 2;
        else if (offered.Contains(1)) method = 1;
        else if (offered.Contains(30)) throw new VncException(VncFailure.SignIn, "user");
        else throw new VncException(VncFailure.Unsupported,
            "sign-in method [" + string.Join(", ", offered) + "]");
        // Only 3.7 and 3.8 send the chosen method back; in 3.3 the server has already chosen it.
        if (speak != 3) Send([(byte)method]);

        switch (method)
        {
            case 2:
                if (password.Length == 0) throw new VncException(VncFailure.SignIn);
                // The server sends a 16 byte challenge, and the reply is that challenge encrypted
                // with the password.
                Send(VncCrypto.VncResponse(Read(16), password));
                break;
            case 30:
                if (password.Length == 0) throw new VncException(VncFailure.SignIn);
                // Sign-in 30 sends a 16-bit generator, a key length, and then the prime and the
                // server's public key, both key length bytes long; the length is bounded before
                // anything is allocated.
                int generator = U16();
                int keyLength = U16();
                if (keyLength is < 16 or > 1024) throw new VncException(VncFailure.Unsupported, "key size");
                byte[] prime = Read(keyLength);
                byte[] serverKey = Read(keyLength);
                byte[] response = VncCrypto.AppleResponse(
                    generator, prime, serverKey, user, password)
                    ?? throw new VncException(VncFailure.Unsupported, "encryption");
                Send(response);
                break;
        }
        // The result word follows every method except 1 (none), which has one only in 3.8. A
        // reason follows a failed result only in 3.8; if reading the reason fails, the sign-in
        // error is still raised.
        if (method != 1 || speak == 8)
        {
            int result = U32();
            if (result != 0)
            {
                string? reason = null;
                if (speak == 8) try { reason = Text(U32()); } catch (VncException) { }
                throw new VncException(VncFailure.SignIn, reason);
            }
        }

        Send([1]); // shared: other viewers stay connected
        _width = U16();
        _height = U16();
        // Skips the server's own pixel format, since the client sets its own right after.
        Read(16);
        string name = Text(U32());
        if (_width <= 0 || _height <= 0 || _width > 16384 || _height > 16384)
            throw new VncException(VncFailure.Unsupported, "screen size");

        // 32 bit pixels, little-endian, the same red, green and blue order as
        // the screen buffer, 24 significant bits.
        Send([0, 0, 0, 0, 32, 24, 0, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0, 0, 0, 0]);
        // Encodings in order of preference. FramebufferUpdate treats the last two values as cursor
        // shape and screen resize rather than pixel data.
        int[] encodings = [16, 6, 5, 1, 0, unchecked((int)0xFFFFFF11), unchecked((int)0xFFFFFF21)];
        var message = new List<byte> { 2, 0 };
        message.AddRange(Be16(encodings.Length));
        foreach (int encoding in encodings) message.AddRange(Be32(encoding));
        Send([.. message]);

        // The decode buffer uses 4 bytes a pixel at the screen's width. It is written only on the
        // session thread, while Frame receives copies under its own lock.
        _screen = new byte[_width * _height * 4];
        Frame.Reset(_width, _height);
        Connected(_width, _height, name);
        RequestUpdate(incremental: false);
    }

    /// <summary>
    /// Always asks for the whole screen; once the first full request is made, incremental requests
    /// make the server send only what changed.
    /// </summary>
    private void RequestUpdate(bool incremental)
    {
        var message = new List<byte> { 3, incremental ? (byte)1 : (byte)0, 0, 0, 0, 0 };
        message.AddRange(Be16(_width));
        message.AddRange(Be16(_height));
        Send([.. message]);
    }

    // ---- the update loop ----

    private void Run()
    {
        // Each server message starts with a type byte. An unknown type cannot be skipped because
        // its length is unknown, so it ends the session.
        while (true)
        {
            int type = U8();
            switch (type)
            {
                case 0:
                    FramebufferUpdate();
                    // The next request is sent only after an update is fully processed, so at most
                    // one update request is outstanding.
                    RequestUpdate(incremental: true);
                    break;
                case 1: // set color map: never sent for a 32 bit pixel format
                    Read(3);
                    // The skipped three bytes are padding and the first colour; each entry is
                    // three 16-bit values.
                    Read(U16() * 6);
                    break;
                case 2: // bell
                    break;
                case 3:
                    Read(3);
                    int length = U32();
                    // Cut text is limited to under 8 MiB and decoded as Latin-1, one character a
                    // byte.
                    if (length is < 0 or >= 1 << 23) throw new VncException(VncFailure.Lost, "bad clipboard length");
                    ClipboardReceived(Encoding.Latin1.GetString(Read(length)));
                    break;
                default:
                    throw new VncException(VncFailure.Lost, $"unknown message {type}");
            }
        }
    }

    /// <summary>
    /// Applies all rectangles of one update message, then copies only their combined bounding box
    /// into Frame and calls Updated once.
    /// </summary>
    private void FramebufferUpdate()
    {
        // Padding byte.
        U8();
        int rectangles = U16();
        int left = int.MaxValue, top = int.MaxValue, right = 0, bottom = 0;
        for (int index = 0; index < rectangles; index++)
        {
            int x = U16(), y = U16(), width = U16(), height = U16();
            int encoding = U32();
            if (encoding == unchecked((int)0xFFFFFF21))
            {
                if (width <= 0 || height <= 0 || width > 16384 || height > 16384)
                    throw new VncException(VncFailure.Unsupported, "screen size");
                _width = width;
                _height = height;
                _screen = new byte[width * height * 4];
                Frame.Reset(width, height);
                Resized(width, height);
                // After a resize the rectangles collected so far refer to the old screen and are
                // dropped; Frame.Reset has already marked the whole new screen as changed.
                left = top = int.MaxValue;
                right = bottom = 0;
            }
            else if (encoding == unchecked((int)0xFFFFFF11))
            {
                Cursor(width, height, x, y);
            }
            else
            {
                // The values are 16-bit, so these sums cannot overflow. An empty rectangle is
                // accepted but neither decoded nor counted in the bounding box.
                if (x + width > _width || y + height > _height)
                    throw new VncException(VncFailure.Lost, "update outside the screen");
                if (width > 0 && height > 0)
                {
                    switch (encoding)
                    {
                        case 0: Raw(x, y, width, height); break;
                        case 1: CopyRect(x, y, width, height); break;
                        case 5: Hextile(x, y, width, height); break;
                        case 6: ZlibRect(x, y, width, height); break;
                        case 16: ZrleRect(x, y, width, height); break;
                        default: throw new VncException(VncFailure.Unsupported, $"encoding {encoding}");
                    }
                    left = Math.Min(left, x);
                    top = Math.Min(top, y);
                    right = Math.Max(right, x + width);
                    bottom = Math.Max(bottom, y + height);
                }
            }
        }
        // Example: rectangles at (0,0,10,10) and (50,20,5,5) give left 0, top 0, right 55 and
        // bottom 25, so a 55 by 25 area is copied.
        if (right > left && bottom > top)
        {
            Frame.Update(_screen, _width, _height, left, top, right - left, bottom - top);
            Updated();
        }
    }

    /// <summary>
    /// Copies each row of w pixels from the stream straight to its place in _screen, whose row
    /// stride is _width pixels.
    /// </summary>
    private void Raw(int x, int y, int w, int h)
    {
        for (int row = 0; row < h; row++) Read(_screen, ((y + row) * _width + x) * 4, w * 4);
    }

    private void CopyRect(int x, int y, int w, int h)
    {
        int fromX = U16(), fromY = U16();
        if (fromX + w > _width || fromY + h > _height)
            throw new VncException(VncFailure.Lost, "copy outside the screen");
        // The source overlaps the target, so it is copied a row at a time in
        // the order in which nothing is read after it has been overwritten.
        for (int index = 0; index < h; index++)
        {
            // When moving down (fromY < y) the rows are copied bottom first. Example: fromY 0, y
            // 10 and h 20 copy rows 19 down to 0, so source rows 10 to 19 are read before they are
            // overwritten.
            int row = fromY < y ? h - 1 - index : index;
            Buffer.BlockCopy(_screen, ((fromY + row) * _width + fromX) * 4,
                _screen, ((y + row) * _width + x) * 4, w * 4);
        }
    }

    // One pixel word: blue in the low byte, then green, red and opaque above.
    private static uint Pixel(byte b, byte g, byte r) => (uint)(b | g << 8 | r << 16) | 0xFF000000u;

    /// <summary>
    /// Paints a solid rectangle of one pixel word; this is a different method from the
    /// parameterless Fill that reads the stream.
    /// </summary>
    private void Fill(int x, int y, int w, int h, uint pixel)
    {
        var span = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(_screen.AsSpan());
        for (int line = y; line < y + h; line++) span.Slice(line * _width + x, w).Fill(pixel);
    }

    /// <summary>
    /// Decodes 16 by 16 tiles left to right and top to bottom, with the last tiles in a row or
    /// column cut to what remains. Flag bits: 1 raw tile, 2 new background, 4 new foreground, 8
    /// subrectangles follow, 16 each subrectangle has its own colour.
    /// </summary>
    private void Hextile(int x, int y, int w, int h)
    {
        // Declared outside the tile loop because a tile without flag 2 or 4 keeps the colours of
        // the tile before it.
        uint background = Pixel(0, 0, 0), foreground = Pixel(0, 0, 0);
        byte[] pixel = new byte[4];
        for (int tileY = y; tileY < y + h; tileY += 16)
            for (int tileX = x; tileX < x + w; tileX += 16)
            {
                // Example: a 40 pixel wide rectangle gives tile widths 16, 16 and 8.
                int width = Math.Min(16, x + w - tileX), height = Math.Min(16, y + h - tileY);
                int flags = U8();
                if ((flags & 1) != 0) { Raw(tileX, tileY, width, height); continue; }
                if ((flags & 2) != 0) { Read(pixel, 0, 4); background = Pixel(pixel[0], pixel[1], pixel[2]); }
                if ((flags & 4) != 0) { Read(pixel, 0, 4); foreground = Pixel(pixel[0], pixel[1], pixel[2]); }
                Fill(tileX, tileY, width, height, background);
                if ((flags & 8) != 0)
                {
                    int count = U8();
                    bool colored = (flags & 16) != 0;
                    // A coloured subrectangle takes six bytes (a four byte pixel, then position
                    // and size), and a plain one takes two.
                    byte[] values = Read(count * (colored ? 6 : 2));
                    int at = 0;
                    for (int index = 0; index < count; index++)
                    {
                        uint colour = foreground;
                        if (colored) { colour = Pixel(values[at], values[at + 1], values[at + 2]); at += 4; }
                        // The position byte holds x in its high nibble and y in its low one, and
                        // the size byte holds width - 1 and height - 1. For example 0x3A and 0x21
                        // give a 3 by 2 subrectangle at (3, 10).
                        int positionX = values[at] >> 4, positionY = values[at] & 15;
                        int subWidth = (values[at + 1] >> 4) + 1, subHeight = (values[at + 1] & 15) + 1;
                        at += 2;
                        if (positionX + subWidth > width || positionY + subHeight > height)
                            throw new VncException(VncFailure.Lost, "bad hextile");
                        Fill(tileX + positionX, tileY + positionY, subWidth, subHeight, colour);
                    }
                }
            }
    }

    /// <summary>
    /// Inflates one four-byte-a-pixel block of w by h pixels, then copies it row by row to the
    /// screen's stride.
    /// </summary>
    private void ZlibRect(int x, int y, int w, int h)
    {
        int length = U32();
        if (length is < 0 or >= 1 << 26) throw new VncException(VncFailure.Lost, "bad zlib length");
        var data = _zlib.Inflate(Read(length), w * h * 4);
        if (data.Count < w * h * 4) throw new VncException(VncFailure.Lost, "short zlib data");
        for (int row = 0; row < h; row++)
            Buffer.BlockCopy(data.Array!, row * w * 4, _screen, ((y + row) * _width + x) * 4, w * 4);
    }

    /// <summary>
    /// ZRLE carries 64 by 64 tiles whose pixels take three bytes (blue, green, red) in the inflated
    /// data. Subencodings: 0 raw, 1 solid, 2 to 16 packed palette, 128 plain runs, 130 to 255
    /// palette runs; every other value is rejected.
    /// </summary>
    private void ZrleRect(int x, int y, int w, int h)
    {
        int length = U32();
        if (length is < 0 or >= 1 << 26) throw new VncException(VncFailure.Lost, "bad ZRLE length");
        var inflated = _zrle.Inflate(Read(length), w * h * 3 + 64);
        byte[] data = inflated.Array!;
        int end = inflated.Count;
        int pos = 0;

        // NextByte, NextPixel and RunLength read the inflated data and raise an error instead of
        // reading past the end.
        int NextByte()
        {
            if (pos >= end) throw new VncException(VncFailure.Lost, "short ZRLE data");
            return data[pos++];
        }
        uint NextPixel()
        {
            if (pos + 3 > end) throw new VncException(VncFailure.Lost, "short ZRLE data");
            pos += 3;
            return Pixel(data[pos - 3], data[pos - 2], data[pos - 1]);
        }
        // A run length is one plus the sum of its bytes, continuing while a byte is 255; the bytes
        // 255 and 10 give 266.
        int RunLength()
        {
            int length = 1, more;
            do { more = NextByte(); length += more; } while (more == 255);
            return length;
        }

        // Holds up to 127 colours, the most that palette RLE (255 - 128) can declare.
        uint[] palette = new uint[127];
        for (int tileY = y; tileY < y + h; tileY += 64)
            for (int tileX = x; tileX < x + w; tileX += 64)
            {
                int width = Math.Min(64, x + w - tileX), height = Math.Min(64, y + h - tileY);
                // Maps a pixel's index within the tile to its place in the screen: with a tile 64
                // wide, i = 130 is row 2, column 2 of the tile.
                int Index(int i) => (tileY + i / width) * _width + tileX + i % width;
                int subencoding = NextByte();
                int count = width * height;
                var span = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(_screen.AsSpan());
                if (subencoding == 0)
                {
                    for (int i = 0; i < count; i++) span[Index(i)] = NextPixel();
                }
                else if (subencoding == 1)
                {
                    Fill(tileX, tileY, width, height, NextPixel());
                }
                else if (subencoding <= 16) // packed palettes
                {
                    for (int i = 0; i < subencoding; i++) palette[i] = NextPixel();
                    // Two colours take one bit a pixel, three or four take two bits, and up to 16
                    // take four bits.
                    int bits = subencoding == 2 ? 1 : subencoding <= 4 ? 2 : 4;
                    for (int cellY = 0; cellY < height; cellY++)
                    {
                        int current = 0, available = 0;
                        for (int cellX = 0; cellX < width; cellX++)
                        {
                            // Indices are read from the high bits down, and each row starts with a
                            // fresh byte. With two bits and a width of 5, a row uses two bytes and
                            // the last six bits are unused.
                            if (available == 0) { current = NextByte(); available = 8; }
                            available -= bits;
                            int value = (current >> available) & ((1 << bits) - 1);
                            if (value >= subencoding) throw new VncException(VncFailure.Lost, "bad ZRLE palette");
                            span[Index(cellY * width + cellX)] = palette[value];
                        }
                    }
                }
                else if (subencoding == 128) // plain RLE
                {
                    int at = 0;
                    while (at < count)
                    {
                        uint pixel = NextPixel();
                        int run = RunLength();
                        if (at + run > count) throw new VncException(VncFailure.Lost, "bad ZRLE run");
                        for (int i = at; i < at + run; i++) span[Index(i)] = pixel;
                        at += run;
                    }
                }
                else if (subencoding >= 130) // palette RLE
                {
                    int colors = subencoding - 128;
                    for (int i = 0; i < colors; i++) palette[i] = NextPixel();
                    int at = 0;
                    while (at < count)
                    {
                        int value = NextByte();
                        int index = value & 127;
                        if (index >= colors) throw new VncException(VncFailure.Lost, "bad ZRLE palette");
                        // The high bit of the byte marks a run; without it the colour covers a
                        // single pixel.
                        int run = (value & 128) != 0 ? RunLength() : 1;
                        if (at + run > count) throw new VncException(VncFailure.Lost, "bad ZRLE run");
                        for (int i = at; i < at + run; i++) span[Index(i)] = palette[index];
                        at += run;
                    }
                }
                else
                {
                    throw new VncException(VncFailure.Lost, "bad ZRLE tile");
                }
            }
    }

    /// <summary>
    /// Decodes the cursor shape: w by h four-byte pixels, then a mask of one bit a pixel, where
    /// each row is padded to whole bytes.
    /// </summary>
    private void Cursor(int w, int h, int hotX, int hotY)
    {
        if (w > 512 || h > 512) throw new VncException(VncFailure.Lost, "bad cursor size");
        // Both parts are read before the empty check so that the stream stays in step; an empty
        // cursor reads no bytes and hides the cursor.
        byte[] pixels = Read(w * h * 4);
        int mask = (w + 7) / 8;
        byte[] bits = Read(mask * h);
        if (w <= 0 || h <= 0) { CursorChanged(null); return; }
        // The mask holds one bit a pixel: only the pixel is shown when it is
        // set, and transparent otherwise.
        for (int row = 0; row < h; row++)
            for (int column = 0; column < w; column++)
            {
                bool shown = (bits[row * mask + column / 8] & (0x80 >> column % 8)) != 0;
                // The fourth byte of each pixel becomes its alpha. The mask is read from the most
                // significant bit, so column 9 of a 10 wide cursor is bit 0x40 of the row's second
                // byte.
                pixels[(row * w + column) * 4 + 3] = shown ? (byte)255 : (byte)0;
            }
        CursorChanged(new VncCursor(pixels, w, h, hotX, hotY));
    }

    // ---- what the controller sends ----

    public void SendPointer(int x, int y, int buttons)
    {
        // A pointer message carries the button mask in one byte and coordinates limited to the
        // 16-bit range.
        var message = new List<byte> { 5, (byte)buttons };
        message.AddRange(Be16(Math.Clamp(x, 0, 65535)));
        message.AddRange(Be16(Math.Clamp(y, 0, 65535)));
        Send([.. message]);
    }

    /// <summary>
    /// A key message carries a down flag, two padding bytes and the keysym.
    /// </summary>
    public void SendKey(uint keysym, bool down)
    {
        var message = new List<byte> { 4, down ? (byte)1 : (byte)0, 0, 0 };
        message.AddRange(Be32((int)keysym));
        Send([.. message]);
    }

    public void SendClipboard(string text)
    {
        // Latin-1: one byte a character, unrepresentable characters as '?'.
        var bytes = new List<byte>(text.Length);
        foreach (var rune in text.EnumerateRunes()) bytes.Add(rune.Value < 256 ? (byte)rune.Value : (byte)'?');
        // Characters above 255, including any pair of surrogates, become a single '?' each. Empty
        // text and text of 1 MiB or more are not sent.
        if (bytes.Count == 0 || bytes.Count >= 1 << 20) return;
        var message = new List<byte> { 6, 0, 0, 0 };
        message.AddRange(Be32(bytes.Count));
        message.AddRange(bytes);
        Send([.. message]);
    }

    private byte[] _screen = [];
    private int _width;
    private int _height;
    /// <summary>
    /// Written on the session thread and read through IsAppleServer from other threads.
    /// </summary>
    private volatile bool _appleServer;

    private readonly object _socketLock = new();
    private readonly object _sendLock = new();
    private readonly CancellationTokenSource _cancel = new();
    /// <summary>
    /// Read without a lock in Send and Connect, and set under _socketLock by Stop.
    /// </summary>
    private volatile bool _stopped;
    private Stream? _stream;
    private Socket? _socket;
    private readonly VncInflater _zrle = new();
    private readonly VncInflater _zlib = new();
}
