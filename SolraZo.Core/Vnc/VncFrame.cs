using System.Runtime.InteropServices;

namespace SolraZo.Core.Vnc;

/// <summary>
/// The remote screen, guarded by <see cref="Sync"/> so that a reading never
/// takes hold of a screen that is being overwritten.
/// </summary>
public sealed class VncFrame
{
    /// <summary>Locked while a screen is read out.</summary>
    public object Sync { get; } = new();
    /// <summary>The pixels, one word a pixel: blue in the low byte, then green, red and opaque.</summary>
    public byte[] Pixels { get; private set; } = [];
    public int Width { get; private set; }
    public int Height { get; private set; }
    /// <summary>Counts the times the screen was reset or cleared.</summary>
    public int Generation { get; private set; }

    /// <summary>
    /// Sets an opaque black screen and marks all of it as changed. Generation tells readers the
    /// size may have changed.
    /// </summary>
    internal void Reset(int width, int height)
    {
        lock (Sync)
        {
            Width = width;
            Height = height;
            // Computed in long so the size cannot overflow int before the allocation.
            Pixels = new byte[(long)width * height * 4];
            MemoryMarshal.Cast<byte, uint>(Pixels.AsSpan()).Fill(0xFF000000);
            Generation++;
            _minX = 0; _minY = 0; _maxX = width; _maxY = height;
        }
    }

    internal void Clear()
    {
        lock (Sync)
        {
            Width = 0;
            Height = 0;
            Pixels = [];
            Generation++;
            _minX = _minY = int.MaxValue;
            _maxX = _maxY = 0;
        }
    }

    internal void Update(byte[] screen, int width, int height, int x, int y, int w, int h)
    {
        lock (Sync)
        {
            // Updates sized for another screen are dropped, which happens when a reset came in
            // between.
            if (width != Width || height != Height || w <= 0 || h <= 0) return;
            var from = MemoryMarshal.Cast<byte, uint>(screen);
            var to = MemoryMarshal.Cast<byte, uint>(Pixels.AsSpan());
            for (int line = y; line < y + h; line++)
            {
                int at = line * width + x;
                // Alpha is forced to opaque.
                for (int column = at; column < at + w; column++) to[column] = from[column] | 0xFF000000;
            }
            _minX = Math.Min(_minX, x);
            _minY = Math.Min(_minY, y);
            _maxX = Math.Max(_maxX, x + w);
            _maxY = Math.Max(_maxY, y + h);
        }
    }

    private int _minX = int.MaxValue, _minY = int.MaxValue, _maxX, _maxY;

    /// <summary>The bound of what changed since it was last asked, reset.</summary>
    public bool TakeDirty(out int x, out int y, out int width, out int height)
    {
        lock (Sync)
        {
            // When nothing changed since the last call, the min stays at int.MaxValue and the size
            // comes out negative.
            x = _minX; y = _minY; width = _maxX - _minX; height = _maxY - _minY;
            _minX = _minY = int.MaxValue;
            _maxX = _maxY = 0;
            if (width > 0 && height > 0) return true;
            x = y = width = height = 0;
            return false;
        }
    }
}
