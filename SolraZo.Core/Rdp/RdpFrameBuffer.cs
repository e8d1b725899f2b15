/*
 * Keeps one RGBA frame in unmanaged memory, 4 bytes per pixel with rows packed at width times 4,
 * and tracks which rectangles changed since the last copy out. Reset allocates the frame and marks
 * all of it dirty. Update copies decoded rectangles in and records them. Flush copies only the
 * recorded rectangles to a caller's surface and empties the list. Every public member of the frame
 * buffer takes one lock, so Update and Flush never interleave. Before Reset, or after Clear or
 * Dispose, there is no buffer, and Update and Flush return false.
 */
using System.Runtime.InteropServices;

namespace SolraZo.Core.Rdp;

/// <summary>
/// Right and Bottom are exclusive edges: (2,3,4,5) covers columns 2 to 5 and rows 3 to 7, so Right
/// is 6 and Bottom is 8.
/// </summary>
public readonly record struct RdpRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;

    public bool Contains(RdpRect other) => other.X >= X && other.Y >= Y && other.Right <= Right && other.Bottom <= Bottom;
    public RdpRect Union(RdpRect other)
    {
        int left = Math.Min(X, other.X), top = Math.Min(Y, other.Y);
        // The result is the bounding box, for example (0,0,10,10) with (20,5,5,10) gives left 0,
        // top 0, right max(10,25)=25 and bottom max(10,15)=15, so (0,0,25,15).
        return new(left, top, Math.Max(Right, other.Right) - left, Math.Max(Bottom, other.Bottom) - top);
    }
}

/// <summary>
/// The owned picture.
/// Mutations are atomic with dirty-state consumption, so a UI cannot observe a partially updated frame and then miss the region.
/// </summary>
public sealed class RdpFrameBuffer : IDisposable
{
    /// <summary>
    /// Once the list would hold more than this many rectangles, AddDirty collapses it into a single
    /// bounding box.
    /// </summary>
    internal const int MaximumDirty = 32;
    private readonly object _gate = new();
    private readonly List<RdpRect> _dirty = [];
    private unsafe byte* _pixels;
    private int _width;
    private int _height;
    private bool _disposed;

    public unsafe (int Width, int Height) Size
    {
        get { lock (_gate) return (_width, _height); }
    }

    public unsafe int Stride
    {
        get { lock (_gate) return _width * 4; }
    }

    public unsafe void Reset(int width, int height)
    {
        // Sizes outside 1 to 16384 are ignored silently, leaving the current frame as it was.
        if (width <= 0 || height <= 0 || width > 16384 || height > 16384)
        {
            return;
        }

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // The old frame is freed before the new all-zero one is allocated, and the whole new
            // frame becomes the only dirty rectangle.
            NativeMemory.Free(_pixels);
            _pixels = (byte*)NativeMemory.AllocZeroed((nuint)width * (nuint)height * 4);
            _width = width;
            _height = height;
            _dirty.Clear();
            _dirty.Add(new(0, 0, width, height));
        }
    }

    /// <summary>
    /// Unlike Dispose, this leaves the object usable, because a later Reset allocates again.
    /// </summary>
    public unsafe void Clear()
    {
        lock (_gate)
        {
            NativeMemory.Free(_pixels);
            _pixels = null;
            _width = _height = 0;
            _dirty.Clear();
        }
    }

    /// <summary>Copies already decoded RGBA pixels into the owned buffer.</summary>
    public unsafe bool Update(nint source, int stride, int width, int height, int x, int y, int w, int h)
    {
        lock (_gate)
        {
            // The decoded source must have exactly the buffer's size, and on a mismatch nothing is
            // copied or marked dirty.
            if (_pixels == null || source == 0 || width != _width || height != _height)
            {
                return false;
            }
            if (x < 0 || y < 0 || w <= 0 || h <= 0 || x + w > width || y + h > height || stride < width * 4)
            {
                return false;
            }

            // Source rows advance by the given stride, which may include padding, while owned rows
            // are packed; for a 1920-wide frame, x 10 and y 2 start at byte (2*1920+10)*4 = 15400.
            byte* from = (byte*)source + (long)y * stride + x * 4L;
            byte* to = _pixels + (y * _width + x) * 4L;
            nuint bytes = (nuint)w * 4;
            for (int line = 0; line < h; line++)
            {
                Buffer.MemoryCopy(from, to, bytes, bytes);
                from += stride;
                to += _width * 4;
            }

            AddDirty(new(x, y, w, h));
            return true;
        }
    }

    public unsafe void Invalidate()
    {
        lock (_gate)
        {
            // Replaces all pending rectangles with the whole frame, or leaves none when there is
            // no buffer.
            _dirty.Clear();
            if (_pixels != null)
            {
                _dirty.Add(new(0, 0, _width, _height));
            }
        }
    }

    /// <summary>Writes every dirty row into memory with another stride and clears the list under the same lock.</summary>
    public unsafe bool Flush(nint destination, int destinationStride, int width, int height, List<RdpRect> copied)
    {
        // The output list is emptied even when the call fails; on failure the dirty list is kept,
        // so a later successful Flush still copies those regions.
        copied.Clear();
        lock (_gate)
        {
            if (_pixels == null || destination == 0 || width != _width || height != _height || destinationStride < width * 4)
            {
                return false;
            }

            foreach (RdpRect rect in _dirty)
            {
                byte* from = _pixels + (rect.Y * _width + rect.X) * 4L;
                byte* to = (byte*)destination + (long)rect.Y * destinationStride + rect.X * 4L;
                nuint bytes = (nuint)rect.Width * 4;
                for (int line = 0; line < rect.Height; line++)
                {
                    Buffer.MemoryCopy(from, to, bytes, bytes);
                    from += _width * 4;
                    to += destinationStride;
                }
                copied.Add(rect);
            }

            _dirty.Clear();
            return true;
        }
    }

    internal IReadOnlyList<RdpRect> Dirty
    {
        // Returns a copy, so the caller's list does not change with later updates.
        get { lock (_gate) return [.. _dirty]; }
    }

    /// <summary>
    /// Runs only from Update, inside its lock.
    /// </summary>
    private void AddDirty(RdpRect rect)
    {
        // A wholly represented region needs no second rectangle, and an enclosing one replaces smaller pieces.
        for (int i = 0; i < _dirty.Count; i++)
        {
            if (_dirty[i].Contains(rect))
            {
                return;
            }
            if (rect.Contains(_dirty[i]))
            {
                // The index is stepped back so the element that shifts into slot i is still
                // checked.
                _dirty.RemoveAt(i--);
            }
        }
        _dirty.Add(rect);
        if (_dirty.Count <= MaximumDirty)
        {
            return;
        }

        // With 33 entries, all are merged into one: (0,0,10,10) and (100,50,5,5) alone would give
        // (0,0,105,55), so a flush may copy unchanged pixels but misses none.
        RdpRect united = _dirty[0];
        for (int i = 1; i < _dirty.Count; i++)
        {
            united = united.Union(_dirty[i]);
        }
        _dirty.Clear();
        _dirty.Add(united);
    }

    public unsafe void Dispose()
    {
        lock (_gate)
        {
            // This flag makes any later Reset a no-op, which Clear does not do.
            _disposed = true;
            NativeMemory.Free(_pixels);
            _pixels = null;
            _width = _height = 0;
            _dirty.Clear();
        }
    }
}
