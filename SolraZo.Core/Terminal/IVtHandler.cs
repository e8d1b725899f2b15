namespace SolraZo.Core.Terminal;

/// <summary>
/// Receives parsed terminal output as one call per printed character or control sequence.
/// </summary>
public interface IVtHandler
{
    /// <summary>
    /// Takes a code point rather than a byte, so a multibyte character arrives whole.
    /// </summary>
    void Print(int codePoint);

    /// <summary>A C0 or C1 control (BEL, BS, LF, CR, HT, SO, SI…).</summary>
    void Execute(byte control);

    /// <summary>ESC intermediates final, e.g. ESC M, ESC 7, ESC ( B.</summary>
    void Escape(ReadOnlySpan<byte> intermediates, byte final);

    /// <summary>CSI [prefix] params [intermediates] final.</summary>
    void Csi(VtParameters parameters, byte prefix, ReadOnlySpan<byte> intermediates, byte final);

    /// <summary>OSC text, with the terminator already removed.</summary>
    void Osc(string text);
}
