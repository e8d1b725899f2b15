using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace BelsaRel.SettingsKit;

/// <summary>The kit's colours, one set for light and one for dark, as resources named "BelsaRelSettings.*".</summary>
public static class SettingsColors
{
    public static IReadOnlyDictionary<string, Color> Palette(bool dark, SettingsAccent accent)
    {
        var surface = dark ? Color.FromRgb(0x2B, 0x2B, 0x2B) : Color.FromRgb(0xFB, 0xFB, 0xFB);
        // A lighter step of the accent reads better on the dark surfaces.
        var shown = dark ? Mix(accent.Color, Colors.White, 0.34) : accent.Color;
        return new Dictionary<string, Color>
        {
            ["BelsaRelSettings.Background"] = dark ? Color.FromRgb(0x20, 0x20, 0x20) : Color.FromRgb(0xF3, 0xF3, 0xF3),
            ["BelsaRelSettings.Surface"] = surface,
            ["BelsaRelSettings.Surface2"] = dark ? Color.FromRgb(0x1C, 0x1C, 0x1C) : Color.FromRgb(0xEB, 0xEB, 0xEB),
            ["BelsaRelSettings.Border"] = dark ? Color.FromRgb(0x3A, 0x3A, 0x3A) : Color.FromRgb(0xE0, 0xE0, 0xE0),
            ["BelsaRelSettings.Text"] = dark ? Colors.White : Color.FromRgb(0x1B, 0x1B, 0x1B),
            ["BelsaRelSettings.SelectedRow"] = Mix(surface, shown, dark ? 0.30 : 0.16),
            ["BelsaRelSettings.Accent"] = shown,
        };
    }

    /// <summary>Puts the palette on <paramref name="root"/> as brushes, one theme dictionary per scheme.</summary>
    public static void Install(StyledElement root, SettingsAccent accent)
    {
        foreach (var dark in new[] { false, true })
        {
            var brushes = new ResourceDictionary();
            foreach (var (key, color) in Palette(dark, accent)) brushes[key] = new SolidColorBrush(color);
            root.Resources.ThemeDictionaries[dark ? ThemeVariant.Dark : ThemeVariant.Light] = brushes;
        }
    }

    /// <summary>The accent when the configuration names none: the app's own, else Fluent's blue.</summary>
    internal static SettingsAccent AppAccent() =>
        Application.Current?.TryGetResource("SystemAccentColor", null, out var value) == true && value is Color color
            ? new SettingsAccent(color) : new SettingsAccent(Color.FromRgb(0x00, 0x67, 0xC0));

    private static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (byte)Math.Round(a.R + (b.R - a.R) * t),
        (byte)Math.Round(a.G + (b.G - a.G) * t),
        (byte)Math.Round(a.B + (b.B - a.B) * t));

    /// <summary>Keeps the property on the resource behind the key, through theme changes.</summary>
    internal static void Paint(this Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));
}
