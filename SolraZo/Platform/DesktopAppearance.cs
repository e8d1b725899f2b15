namespace SolraZo.Platform;

/// <summary>The rules behind <see cref="SystemAppearance"/>: what the portal's and KDE's settings mean for light or dark.</summary>
public static class DesktopAppearance
{
    /// <summary>Breeze's window text, in its dark and light colour schemes.</summary>
    public static readonly (byte, byte, byte) BreezeDarkText = (252, 252, 252);
    public static readonly (byte, byte, byte) BreezeLightText = (35, 38, 41);

    /// <summary>XDG_CURRENT_DESKTOP is a colon-separated list, e.g. "KDE" or "ubuntu:KDE".</summary>
    public static bool IsKde(string? xdgCurrentDesktop) =>
        (xdgCurrentDesktop ?? "").Split(':').Any(d => d.Equals("KDE", StringComparison.OrdinalIgnoreCase));

    /// <summary>The portal's color-scheme: 1 prefers dark, 2 prefers light, 0 (no preference) and anything else say nothing.</summary>
    public static bool? FromColorScheme(long value) => value switch { 1 => true, 2 => false, _ => null };

    /// <summary>Dark when the colour scheme's window background is dark; null when kdeglobals has none.</summary>
    public static bool? IsDarkFromKdeGlobals(KdeConfig kdeglobals) =>
        kdeglobals.Color("Colors:Window", "BackgroundNormal") is { } background ? IsDarkColor(background) : null;

    /// <summary>
    /// The panel's text colour: the Plasma style's own window text when the style brings colours,
    /// otherwise the colour scheme's (Breeze follows the scheme), otherwise Breeze's.
    /// </summary>
    public static (byte, byte, byte) PanelForeground(KdeConfig? plasmaStyle, KdeConfig? kdeglobals, bool dark) =>
        plasmaStyle?.Color("Colors:Window", "ForegroundNormal")
        ?? kdeglobals?.Color("Colors:Window", "ForegroundNormal")
        ?? (dark ? BreezeDarkText : BreezeLightText);

    /// <summary>The Plasma style's folder name from plasmarc; "default" is Breeze.</summary>
    public static string PlasmaStyle(KdeConfig plasmarc) => plasmarc.Get("Theme", "name") is { Length: > 0 } name ? name : "default";

    // Relative luminance below the midpoint, with the sRGB channel weights.
    static bool IsDarkColor((byte R, byte G, byte B) c) => 0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B < 128;
}
