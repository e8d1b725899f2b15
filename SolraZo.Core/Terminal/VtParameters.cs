namespace SolraZo.Core.Terminal;

/// <summary>The numbers of an escape sequence, up to <see cref="Max"/>.</summary>
/// <remarks>Numbers past <see cref="Max"/> are dropped.</remarks>
public sealed class VtParameters
{
    public const int Max = 32;

    public int Count { get; private set; }

    /// <summary>
    /// A negative value marks a parameter that was left out, which gives the fallback.
    /// </summary>
    public int Get(int index, int fallback = 0)
        => index >= Count || _values[index] < 0 ? fallback : _values[index];

    /// <summary>
    /// Zero also gives the fallback here, so 0 and an omitted value both mean 1 by default.
    /// </summary>
    public int Positive(int index, int fallback = 1)
        => index >= Count || _values[index] <= 0 ? fallback : _values[index];

    public bool IsSub(int index) => index < Count && _sub[index];

    readonly int[] _values = new int[Max];
    readonly bool[] _sub = new bool[Max];
    // Set once a parameter past Max began, so its digits are dropped rather than added to the last.
    bool _full;

    /// <summary>
    /// Only Count and the overflow mark are reset. Start marks each slot as left out before it is
    /// reused.
    /// </summary>
    internal void Clear() { Count = 0; _full = false; }

    /// <remarks>A number past what the terminal keeps is one no screen is wide or tall enough to
    /// act on, and leaving it alone keeps a hostile sequence from building up the value.</remarks>
    internal void Digit(int digit)
    {
        if (_full) return;
        // A digit before any separator opens the first parameter.
        if (Count is 0) Start(false);
        ref var value = ref _values[Count - 1];
        // -1 means no digit yet, so the first digit replaces it. The cap also prevents overflow:
        // 1, 2, 3, 4, 5, 6 gives 99 999, not 123 456.
        value = value < 0 ? digit : Math.Min(value * 10 + digit, 99_999);
    }

    /// <summary>A separator begins a parameter of its own even when the last one was left out.</summary>
    /// <remarks>Sub-parameters are noted alongside, so that attributes taking their own (which
    /// colours are spelled with, among others) can tell them from ones that are not theirs
    /// whatever length they claim.</remarks>
    internal void Start(bool sub)
    {
        if (Count >= Max) { _full = true; return; }
        // A parameter stays left out until a digit arrives, so in "1;;3" the middle one takes the
        // fallback.
        _values[Count] = -1;
        _sub[Count] = sub;
        Count++;
    }
}
