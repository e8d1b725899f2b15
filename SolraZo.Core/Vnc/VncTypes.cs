using System.IO.Compression;

namespace SolraZo.Core.Vnc;

/// <summary>The remote cursor: its pixels in the frame's layout (B, G, R, alpha), its size and the point that clicks.</summary>
public sealed record VncCursor(byte[] Pixels, int Width, int Height, int HotX, int HotY);

/// <summary>Why a VNC connection stopped, with the server's or the system's own words when there are any.</summary>
public sealed class VncException(VncFailure failure, string? detail = null) : Exception(detail ?? failure.ToString())
{
    public VncFailure Failure { get; } = failure;
    public string? Detail { get; } = detail;
}

/// <summary>
/// One zlib stream for the whole connection: every rectangle's data continues the stream the earlier
/// ones began, so the inflater keeps its state between calls.
/// </summary>
public sealed class VncInflater : IDisposable
{
    readonly Feed _feed = new();
    readonly ZLibStream _zlib;
    byte[] _output = [];

    public VncInflater() => _zlib = new ZLibStream(_feed, CompressionMode.Decompress);

    /// <summary>All that <paramref name="input"/> inflates to; the segment is valid until the next call.</summary>
    public ArraySegment<byte> Inflate(byte[] input, int expectedSize)
    {
        _feed.Set(input);
        if (_output.Length < expectedSize) _output = new byte[expectedSize];
        int count = 0;
        try
        {
            while (true)
            {
                if (count == _output.Length) Array.Resize(ref _output, _output.Length * 2 + 1024);
                int read = _zlib.Read(_output, count, _output.Length - count);
                if (read == 0) break;
                count += read;
            }
        }
        catch (InvalidDataException e) { throw new VncException(VncFailure.Lost, e.Message); }
        return new ArraySegment<byte>(_output, 0, count);
    }

    public void Dispose() => _zlib.Dispose();

    /// <summary>Hands the inflater one rectangle's bytes, then reports the end until the next.</summary>
    sealed class Feed : Stream
    {
        byte[] _data = [];
        int _position;

        public void Set(byte[] data) { _data = data; _position = 0; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = Math.Min(count, _data.Length - _position);
            Buffer.BlockCopy(_data, _position, buffer, offset, n);
            _position += n;
            return n;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
