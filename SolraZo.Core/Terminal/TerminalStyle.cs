/*
 * Text attributes as single-bit flags in a ushort, so any combination fits in one value.
 */
namespace SolraZo.Core.Terminal;

[Flags]
public enum TerminalStyle : ushort
{
    None = 0,
    Bold = 0b1,
    Dim = 0b10,
    Italic = 0b100,
    Underline = 0b1000,
    Blink = 0b10000,
    Inverse = 0b100000,
    Hidden = 0b1000000,
    Strikethrough = 0b10000000,
}
