namespace SolraZo.Core.Terminal;

/// <summary>
/// Values combine as bits, e.g. Shift | Control is 5.
/// </summary>
[Flags]
public enum TerminalModifiers
{
    None = 0,
    Shift = 1,
    Alt = 2,
    Control = 4,
}

public enum TerminalKey
{
    Up, Down, Right, Left, Home, End, Insert, Delete, PageUp, PageDown,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    Backspace, Tab, Enter, Escape, KeypadEnter,
}

/// <summary>
/// One bit per attribute. Eight of the sixteen bits are used.
/// </summary>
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
