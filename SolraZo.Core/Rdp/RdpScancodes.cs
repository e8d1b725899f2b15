/*
 * Translates key code names such as "KeyA" or "ArrowUp" into RDP scancodes, each a byte plus an
 * extended flag. A name is normalized first, then looked up case-sensitively in a table that Build
 * fills once at type initialization. From returns null for names not in the table. MakesText and
 * IsPause use the same normalization to classify keys, and the public fields give modifier and V
 * scancodes directly.
 */
using System;
using System.Collections.Generic;

namespace SolraZo.Core.Rdp;

public static class RdpScancodes
{
    /// <summary>
    /// These match table entries: LeftControl equals ControlLeft, LeftShift equals ShiftLeft,
    /// RightAlt equals AltRight, and LeftWindows equals MetaLeft.
    /// </summary>
    public static readonly RdpScancode LeftControl = new(0x1D, false);
    public static readonly RdpScancode LeftShift = new(0x2A, false);
    public static readonly RdpScancode LeftAlt = new(0x38, false);
    public static readonly RdpScancode RightAlt = new(0x38, true);
    public static readonly RdpScancode LeftWindows = new(0x5B, true);
    public static readonly RdpScancode RightWindows = new(0x5C, true);
    public static readonly RdpScancode V = new(0x2F, false);

    private static readonly Dictionary<string, RdpScancode> Table = Build();

    public static RdpScancode? From(string code)
    {
        return Table.TryGetValue(Normalize(code), out RdpScancode key) ? key : null;
    }

    /// <summary>
    /// "Pause" has no table entry, so From returns null for it, and this check is how it is
    /// recognized by name.
    /// </summary>
    public static bool IsPause(string code)
    {
        return Normalize(code) == "Pause";
    }

    /// <summary>
    /// Returns true for single letters after normalization, six-character names starting with
    /// "Digit", and the listed punctuation and space keys. "KeyQ" passes, while "NumPad1" and
    /// "Enter" do not.
    /// </summary>
    public static bool MakesText(string code)
    {
        string id = Normalize(code);
        if (id.Length == 1 && id[0] is >= 'A' and <= 'Z')
        {
            return true;
        }
        if (id.StartsWith("Digit", StringComparison.Ordinal) && id.Length == 6)
        {
            return true;
        }
        return id is "Backquote" or "Backslash" or "Semicolon" or "BracketLeft"
            or "BracketRight" or "Comma" or "Equal" or "Minus" or "Quote" or "Slash"
            or "Space" or "IntlBackslash" or "IntlRo" or "Period" or "IntlYen";
    }

    /// <summary>
    /// Turns "KeyA"-style names into the bare letter and rewrites a "Numpad" prefix to the table's
    /// "NumPad", so "Numpad7" becomes "NumPad7". Other names pass through unchanged.
    /// </summary>
    private static string Normalize(string code)
    {
        if (code.Length == 4 && code.StartsWith("Key", StringComparison.Ordinal))
        {
            return code[3..];
        }
        if (code.StartsWith("Numpad", StringComparison.Ordinal))
        {
            return "NumPad" + code[6..];
        }
        return code;
    }

    private static Dictionary<string, RdpScancode> Build()
    {
        Dictionary<string, RdpScancode> table = new(StringComparer.Ordinal);
        // put gives every listed name the same code, while run gives consecutive codes counting up
        // from first.
        void put(byte code, bool extended, params string[] names)
        {
            foreach (string name in names)
            {
                table[name] = new RdpScancode(code, extended);
            }
        }
        void run(byte first, bool extended, params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                table[names[i]] = new RdpScancode((byte)(first + i), extended);
            }
        }

        put(0x01, false, "Escape");
        run(0x02, false, "Digit1", "Digit2", "Digit3", "Digit4", "Digit5", "Digit6",
            "Digit7", "Digit8", "Digit9", "Digit0", "Minus", "Equal", "Backspace", "Tab");
        // As an example of run, Q is 0x10, P is 0x19, and ControlLeft lands on 0x1D, matching the
        // LeftControl field.
        run(0x10, false, "Q", "W", "E", "R", "T", "Y", "U", "I", "O", "P",
            "BracketLeft", "BracketRight", "Enter", "ControlLeft");
        run(0x1E, false, "A", "S", "D", "F", "G", "H", "J", "K", "L", "Semicolon",
            "Quote", "Backquote", "ShiftLeft", "Backslash");
        // V lands on 0x2F, matching the V field, and the run continues through ShiftRight at 0x36
        // to CapsLock at 0x3A.
        run(0x2C, false, "Z", "X", "C", "V", "B", "N", "M", "Comma", "Period", "Slash",
            "ShiftRight", "NumPadMultiply", "AltLeft", "Space", "CapsLock");
        run(0x3B, false, "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10",
            "NumLock", "ScrollLock");
        run(0x47, false, "NumPad7", "NumPad8", "NumPad9", "NumPadSubtract", "NumPad4",
            "NumPad5", "NumPad6", "NumPadAdd", "NumPad1", "NumPad2", "NumPad3",
            "NumPad0", "NumPadDecimal");
        put(0x56, false, "IntlBackslash");
        put(0x57, false, "F11");
        put(0x58, false, "F12");
        put(0x59, false, "NumPadEqual");
        // F13 through F23 take 0x64 to 0x6E, and F24 is set separately at 0x76.
        run(0x64, false, "F13", "F14", "F15", "F16", "F17", "F18", "F19", "F20",
            "F21", "F22", "F23");
        put(0x76, false, "F24");
        put(0x70, false, "KanaMode");
        put(0x71, false, "Lang2");
        put(0x72, false, "Lang1");
        put(0x73, false, "IntlRo");
        put(0x79, false, "Convert");
        put(0x7B, false, "NonConvert");
        put(0x7D, false, "IntlYen");
        put(0x7E, false, "NumPadComma");

        // Extended entries may reuse a plain byte: Home is extended 0x47 while NumPad7 is plain
        // 0x47, so the flag is part of what identifies the key.
        put(0x1C, true, "NumPadEnter");
        put(0x1D, true, "ControlRight");
        put(0x35, true, "NumPadDivide");
        put(0x37, true, "PrintScreen");
        put(0x38, true, "AltRight");
        put(0x47, true, "Home");
        put(0x48, true, "ArrowUp");
        put(0x49, true, "PageUp");
        put(0x4B, true, "ArrowLeft");
        put(0x4D, true, "ArrowRight");
        put(0x4F, true, "End");
        put(0x50, true, "ArrowDown");
        put(0x51, true, "PageDown");
        put(0x52, true, "Insert");
        put(0x53, true, "Delete");
        put(0x5B, true, "MetaLeft");
        put(0x5C, true, "MetaRight");
        put(0x5D, true, "ContextMenu");
        put(0x5E, true, "Power");
        put(0x5F, true, "Sleep");
        put(0x63, true, "WakeUp");
        put(0x10, true, "MediaTrackPrevious");
        put(0x19, true, "MediaTrackNext");
        put(0x20, true, "AudioVolumeMute");
        put(0x22, true, "MediaPlayPause");
        put(0x24, true, "MediaStop");
        put(0x2E, true, "AudioVolumeDown");
        put(0x30, true, "AudioVolumeUp");
        put(0x32, true, "BrowserHome");
        put(0x65, true, "BrowserSearch");
        put(0x66, true, "BrowserFavorites");
        put(0x67, true, "BrowserRefresh");
        put(0x68, true, "BrowserStop");
        put(0x69, true, "BrowserForward");
        put(0x6A, true, "BrowserBack");
        put(0x6C, true, "LaunchMail");
        put(0x6D, true, "MediaSelect");
        put(0x6B, true, "LaunchApp1");
        put(0x21, true, "LaunchApp2");

        return table;
    }
}
