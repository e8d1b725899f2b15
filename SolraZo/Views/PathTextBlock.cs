using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Automation;

namespace SolraZo.Views;

/// <summary>
/// A read-only path field that shows as much as it can: <c>Documents/Proj…/folder/file.rdp</c>.
/// Keep the start and the end, drop the middle. Full path in a tooltip.
/// Enough width, no ellipsis at all.
/// </summary>
internal sealed class PathTextBlock : Decorator
{
    private readonly TextBlock _text = new() { FontFamily = Ui.Monospace, FontSize = 13 };
    private string _path = "";

    public PathTextBlock() => Child = _text;

    public string Path
    {
        get => _path;
        set
        {
            // A null path becomes empty, and an empty path clears the tooltip.
            _path = value ?? "";
            ToolTip.SetTip(this, _path.Length > 0 ? _path : null);
            AutomationProperties.SetName(this, _path);
            _text.Text = _path;
            InvalidateMeasure();
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // The text is swapped before the base measure so the child is measured with the shortened
        // string. It is set only when it differs, because every set invalidates measure again.
        var shown = Fit(availableSize.Width);
        if (_text.Text != shown)
            _text.Text = shown;
        return base.MeasureOverride(availableSize);
    }

    /// <summary>
    /// The longest path that still fits. Binary search on a middle cut: keep a third of the kept
    /// characters from the start and the rest from the end, joined with an ellipsis.
    /// </summary>
    private string Fit(double width)
    {
        // An unbounded width, or a path under 8 characters, is always shown whole.
        if (double.IsInfinity(width) || _path.Length < 8 || WidthOf(_path) <= width)
            return _path;

        // keep ranges from 0, just the ellipsis, to one less than the full length. Rounding mid up
        // keeps the search moving when hi is lo + 1.
        int lo = 0, hi = _path.Length - 1;
        while (lo < hi)
        {
            var mid = (lo + hi + 1) / 2;
            if (WidthOf(Shortened(mid)) <= width)
                lo = mid;
            else
                hi = mid - 1;
        }
        // When not even one kept character fits, this is the lone ellipsis.
        return Shortened(lo);
    }

    private string Shortened(int keep)
    {
        // keep 9 gives 3 characters from the start and 6 from the end.
        var front = keep / 3;
        var back = keep - front;
        return string.Concat(_path.AsSpan(0, front), "…", _path.AsSpan(_path.Length - back));
    }

    private double WidthOf(string text) =>
        new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(_text.FontFamily, _text.FontStyle, _text.FontWeight, _text.FontStretch),
            _text.FontSize, null).WidthIncludingTrailingWhitespace;
}
