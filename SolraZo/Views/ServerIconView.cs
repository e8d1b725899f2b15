using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using SolraZo.Core.Connections;
using SolraZo.Core.Sessions;
using SolraZo.Foundation;

namespace SolraZo.Views;

/// <summary>The round server mark: the kind's symbol drawn in its colors on a rounded, theme-aware square.
/// Consumers set <see cref="Kind"/> and optionally <see cref="Status"/>, which adds the dot in the
/// bottom-right corner.</summary>
public sealed class ServerIconView : Control
{
    public static readonly StyledProperty<ServerKind> KindProperty =
        AvaloniaProperty.Register<ServerIconView, ServerKind>(nameof(Kind), ServerKind.Server);

    public static readonly StyledProperty<SessionStatus?> StatusProperty =
        AvaloniaProperty.Register<ServerIconView, SessionStatus?>(nameof(Status));

    /// <summary>Dot color for a connected session.</summary>
    public static readonly Color ConnectedColor = Color.FromRgb(0x34, 0xC7, 0x59);
    /// <summary>Dot color for a connecting session.</summary>
    public static readonly Color ConnectingColor = Color.FromRgb(0xFF, 0x95, 0x00);

    static ServerIconView()
    {
        AffectsRender<ServerIconView>(KindProperty, StatusProperty);
    }

    public ServerIconView(ServerKind kind, double size = 30)
    {
        Kind = kind;
        Width = Height = size;
        // Colours are chosen during Render from the palette, so a theme switch must force a
        // redraw.
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();
    }

    public ServerKind Kind
    {
        get => GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public SessionStatus? Status
    {
        get => GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    /// <summary>
    /// Expects components from 0 to 1; the default opacity gives alpha 255.
    /// </summary>
    private static Color Rgb((double R, double G, double B) c, double opacity = 1)
        => Color.FromArgb((byte)Math.Round(opacity * 255), (byte)Math.Round(c.R * 255), (byte)Math.Round(c.G * 255), (byte)Math.Round(c.B * 255));

    private static LinearGradientBrush Vertical(Color top, Color bottom) => new()
    {
        StartPoint = new RelativePoint(0.5, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(0.5, 1, RelativeUnit.Relative),
        GradientStops = { new GradientStop(top, 0), new GradientStop(bottom, 1) },
    };

    public override void Render(DrawingContext context)
    {
        // Only the top-left square of the smaller side is drawn; a zero or negative size draws
        // nothing.
        double size = Math.Min(Bounds.Width, Bounds.Height);
        if (size <= 0) return;

        bool dark = Foundation.Palette.IsDark;
        // Inset by half a pixel so the rim stroke, centred on the edge, stays inside the bounds;
        // size 30 gives a 29×29 square starting at 0.5.
        var rect = new Rect(0.5, 0.5, size - 1, size - 1);
        double r = size * 0.27; // squircle radius (42 of 156).

        // The squircle fill: a vertical gradient whose stops depend on the appearance.
        LinearGradientBrush fill = dark
            ? Vertical(Rgb((0.24, 0.25, 0.27)), Rgb((0.13, 0.14, 0.16)))
            : Vertical(Rgb((0.99, 0.98, 0.965)), Rgb((0.93, 0.918, 0.89)));
        // Rim stroke: light at the top fading to a faint dark at the bottom.
        LinearGradientBrush rim = Vertical(
            Color.FromArgb((byte)(dark ? 56 : 230), 255, 255, 255),
            Color.FromArgb((byte)(dark ? 77 : 20), 0, 0, 0));

        // The rim is at least 0.5 wide: size 30 gives 0.5 and size 90 gives 1.5.
        var rimPen = new Pen(rim, Math.Max(0.5, size / 60));
        context.DrawRectangle(fill, rimPen, rect, r, r);

        (var bright, var dim) = ServerKinds.Colors(Kind);
        var symbolFont = new Typeface(Icons.FilledFont);
        var glyphText = new FormattedText(RemoteIcons.Symbol(Kind), System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, symbolFont, size * 0.56, Vertical(Rgb(bright), Rgb(dim)));

        var glyph = new Point((size - glyphText.Width) / 2, (size - glyphText.Height) / 2);
        context.DrawText(glyphText, glyph);

        // A null status, or any other status, draws no dot.
        if (Status is SessionStatus.Connected or SessionStatus.Connecting)
        {
            // The status dot sits at the bottom-right corner on a slightly larger edge disc.
            double dot = Math.Max(7.0, size * 0.30);
            // The +1 pushes the dot past the corner. At size 30 the dot is 9 wide and centred at
            // (26.5, 26.5), and the edge disc of radius 6 reaches 32.5, beyond the 30-pixel
            // bounds.
            var center = new Point(size - dot / 2 + 1, size - dot / 2 + 1);
            var edgeColor = dark ? Color.FromRgb(0x20, 0x20, 0x20) : Colors.White;
            context.DrawEllipse(new SolidColorBrush(edgeColor), null, center, dot / 2 + 1.5, dot / 2 + 1.5);
            context.DrawEllipse(new SolidColorBrush(Status == SessionStatus.Connected ? ConnectedColor : ConnectingColor), null, center, dot / 2, dot / 2);
        }
    }

    private void OnActualThemeVariantChanged(object? sender, EventArgs e) => InvalidateVisual();
}
