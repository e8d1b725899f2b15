using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Reactive;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace SolraZo.Foundation;

/// The Fluent theme resources the UI leans on, by their Avalonia names. Every brush here is
/// bound dynamically, so the whole window follows the colour mode instead of freezing at the
/// value it started with.
public static class Palette
{
    /// <summary>
    /// These are resource keys, not brushes. Pass them to Brush so the value is looked up on the
    /// control and follows theme changes.
    /// </summary>
    public const string WindowBackground = "WindowBackgroundBrush";
    public const string SidebarBackground = "SidebarBackgroundBrush";
    public const string PrimaryText = "TextFillColorPrimaryBrush";
    public const string SecondaryText = "TextFillColorSecondaryBrush";
    public const string TertiaryText = "TextFillColorTertiaryBrush";
    public const string CardBackground = "CardBackgroundFillColorDefaultBrush";
    public const string CardStroke = "CardStrokeColorDefaultBrush";
    public const string Divider = "DividerStrokeColorDefaultBrush";
    public const string SubtleFill = "SubtleFillColorSecondaryBrush";
    public const string Success = "SystemFillColorSuccessBrush";
    public const string Caution = "SystemFillColorCautionBrush";
    public const string Critical = "SystemFillColorCriticalBrush";
    public const string AttentionBackground = "SystemFillColorAttentionBackgroundBrush";
    public const string SuccessBackground = "SystemFillColorSuccessBackgroundBrush";
    public const string CautionBackground = "SystemFillColorCautionBackgroundBrush";
    public const string CriticalBackground = "SystemFillColorCriticalBackgroundBrush";
    public const string AccentText = "AccentTextFillColorPrimaryBrush";
    public const string AccentFill = "AccentFillColorDefaultBrush";

    /// Keeps the control's brush following the theme: re-resolved whenever the resource
    /// behind the key changes.
    public static T Brush<T>(this T control, AvaloniaProperty property, string key) where T : Control
    {
        // The identity selector passes the resource through unchanged. The binding replaces any
        // value set on the property earlier and re-resolves when the key's resource changes.
        control.Bind(property, control.GetResourceObservable(key, r => r));
        // Returns the control so calls chain, e.g. new
        // TextBlock().Brush(TextBlock.ForegroundProperty, Palette.PrimaryText).
        return control;
    }
    /// True when the app is running the dark variant, including when it follows the system.
    public static bool IsDark =>
        Application.Current?.ActualThemeVariant == ThemeVariant.Dark;

    /// The user's system accent as a colour, for the swatches that illustrate it.
    public static Color AccentColor =>
        Application.Current?.TryGetResource("SystemAccentColor", Application.Current.ActualThemeVariant, out var color) == true && color is Color accent
            ? accent
            : Color.FromRgb(0, 103, 192);
}
