using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using SolraZo.Foundation;
using SolraZo.Resources;

namespace SolraZo.Views;

/// <summary>
/// The widgets every window builds from, in the Fluent look: cards of rows with dividers,
/// headers and footers around them, buttons, choices, switches and icon glyphs. Colours come
/// from the theme keys in App.axaml through <see cref="Palette.Brush{T}"/>, so they follow the
/// colour mode.
/// </summary>
public static class Ui
{
    /// <summary>For passwords, paths and ids: the first installed of these families wins.</summary>
    public static FontFamily Monospace { get; } = new("Cascadia Mono, DejaVu Sans Mono, Liberation Mono, Noto Sans Mono, monospace");

    /// <summary>What every window of the app shares: the window background of the theme.</summary>
    public static void Prepare(Window window)
    {
        window.Brush(TemplatedControl.BackgroundProperty, Palette.WindowBackground);
    }

    /// <summary>Shows the window, or brings it back from the taskbar and to the front when it already is.</summary>
    public static void Present(Window window)
    {
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        if (!window.IsVisible) window.Show();
        window.Activate();
    }

    /// <summary>A text button; with a symbol the glyph goes before the text, and a primary button takes the accent.</summary>
    public static Button Button(string text, Action click, string? symbol = null, bool primary = false)
    {
        var button = new Button { HorizontalContentAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        if (symbol is null) button.Content = text;
        else
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            content.Children.Add(Icon(symbol, 16));
            content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            button.Content = content;
        }
        if (primary) button.Classes.Add("accent");
        AutomationProperties.SetName(button, text);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Buttons side by side; null entries are left out.</summary>
    public static StackPanel Buttons(params Control?[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var button in buttons)
            if (button is not null) row.Children.Add(button);
        return row;
    }

    /// <summary>Rows in one rounded card, a divider between each; null rows are left out.</summary>
    public static Control Card(params Control?[] rows)
    {
        var stack = new StackPanel();
        foreach (var row in rows)
        {
            if (row is null) continue;
            if (stack.Children.Count > 0)
                stack.Children.Add(new Border { Height = 1 }.Brush(Border.BackgroundProperty, Palette.Divider));
            stack.Children.Add(row);
        }
        return Box(stack, 0);
    }

    /// <summary>
    /// A drop-down of labelled values with <paramref name="current"/> selected. Picking another
    /// calls <paramref name="chosen"/>; a current value that is not listed selects nothing.
    /// </summary>
    public static ComboBox Choice<T>(IEnumerable<(string Label, T Value)> options, T current, Action<T> chosen, double width = 200)
    {
        var box = new ComboBox { MinWidth = width, VerticalAlignment = VerticalAlignment.Center };
        foreach (var (label, value) in options)
        {
            var item = new ComboBoxItem { Content = label, Tag = value };
            AutomationProperties.SetName(item, label.Trim());
            box.Items.Add(item);
            if (box.SelectedItem is null && EqualityComparer<T>.Default.Equals(value, current)) box.SelectedItem = item;
        }
        // Subscribed after the first selection, so building the box reports nothing.
        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedItem is ComboBoxItem { Tag: T value }) chosen(value);
        };
        return box;
    }

    /// <summary>"1 connection" or "12 connections".</summary>
    public static string Connections(int count) =>
        string.Format(CultureInfo.CurrentCulture, IsSingular(count) ? Strings.Main_ConnectionCountOne : Strings.Main_ConnectionCount, N(count));

    /// <summary>A count as the interface language writes it, with its group separators.</summary>
    public static string N(int count) => count.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>Whether a count takes the singular text.</summary>
    public static bool IsSingular(int count) => count == 1;

    /// <summary>Puts plain text on the clipboard of the window holding <paramref name="source"/>.</summary>
    public static async void CopyText(Control source, string text)
    {
        if (TopLevel.GetTopLevel(source)?.Clipboard is not { } clipboard) return;
        try { await clipboard.SetTextAsync(text); }
        catch (Exception error) { App.Log(error); }
    }

    /// <summary>The heading above a card.</summary>
    public static Control Header(string text) => new TextBlock
    {
        Text = text, FontSize = 14, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(2, 24, 0, 8)
    };

    /// <summary>The note under a card.</summary>
    public static Control Footer(string text)
    {
        var footer = Secondary(text);
        footer.Margin = new Thickness(2, 6, 2, 0);
        return footer;
    }

    /// <summary>Empty vertical room.</summary>
    public static Control Spacer(double height) => new Border { Height = height };

    /// <summary>A card row: the label (and a line under it) on the left, the control on the right.</summary>
    public static Control Row(string label, string? sub = null, Control? control = null)
    {
        var row = new DockPanel { MinHeight = 48 };
        if (control is not null)
        {
            control.VerticalAlignment = VerticalAlignment.Center;
            control.Margin = new Thickness(16, 0, 0, 0);
            DockPanel.SetDock(control, Dock.Right);
            row.Children.Add(control);
            // The control is named by the row's label, unless it already has a name.
            if (string.IsNullOrEmpty(AutomationProperties.GetName(control))) AutomationProperties.SetName(control, label);
        }
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
        if (sub is not null) text.Children.Add(Secondary(sub));
        row.Children.Add(text);
        return new Border { Child = row, Padding = new Thickness(16, 8) };
    }

    /// <summary>A card row whose content takes the whole width.</summary>
    public static Control WideRow(Control content) => new Border { Child = content, Padding = new Thickness(16, 8) };

    /// <summary>An on/off switch without the On/Off words; flipping it calls <paramref name="changed"/>.</summary>
    public static ToggleSwitch Switch(bool on, Action<bool> changed)
    {
        var toggle = new ToggleSwitch { IsChecked = on, OnContent = null, OffContent = null, MinWidth = 0 };
        toggle.IsCheckedChanged += (_, _) => changed(toggle.IsChecked == true);
        return toggle;
    }

    /// <summary>A borderless button showing one glyph, named and explained by the tooltip.</summary>
    public static Button GlyphButton(string glyph, string tooltip, Action click)
    {
        var button = new Button
        {
            Content = Icon(glyph, 16),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6),
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(button, tooltip);
        AutomationProperties.SetName(button, tooltip);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>One glyph of the icon font, in the brush behind <paramref name="brushKey"/> when one is given.</summary>
    public static TextBlock Icon(string glyph, double size, string? brushKey = null, double width = double.NaN, bool filled = false)
    {
        var icon = new TextBlock
        {
            Text = glyph,
            FontFamily = filled ? Icons.FilledFont : Icons.Regular,
            FontSize = size,
            Width = width,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        return brushKey is null ? icon : icon.Brush(TextBlock.ForegroundProperty, brushKey);
    }

    /// <summary>Smaller text in the secondary colour, with room above and below.</summary>
    public static TextBlock Secondary(string text, double top = 0, double bottom = 0) => new TextBlock
    {
        Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, bottom)
    }.Brush(TextBlock.ForegroundProperty, Palette.SecondaryText);

    /// <summary>Body text at a given size.</summary>
    public static TextBlock Text(string text, double size, bool wrap) => new()
    {
        Text = text, FontSize = size, TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap
    };

    /// <summary>A semibold heading.</summary>
    public static TextBlock Title(string text, double size = 20) => new()
    {
        Text = text, FontSize = size, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap
    };

    /// <summary>Digits of equal width, so a changing number does not make the text jump.</summary>
    public static void Tabular(TextBlock text) => text.FontFeatures = FontFeatureCollection.Parse("tnum");

    /// <summary>The card frame around any content.</summary>
    public static Border Box(Control content, double padding) => new Border
    {
        Child = content,
        Padding = new Thickness(padding),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8)
    }.Brush(Border.BackgroundProperty, Palette.CardBackground).Brush(Border.BorderBrushProperty, Palette.CardStroke);

    /// <summary>The app icon, following the theme.</summary>
    public static Control Logo(double size) => AppIcons.LogoImage(size);

    /// <summary>A titled page of cards and notes that scrolls when it is taller than its window.</summary>
    public static Control Page(string title, params Control[] content)
    {
        var stack = new StackPanel { Margin = new Thickness(24, 20, 24, 24) };
        stack.Children.Add(Title(title));
        foreach (var control in content)
        {
            if (stack.Children.Count == 1) control.Margin = new Thickness(0, 16, 0, 0);
            stack.Children.Add(control);
        }
        return new ScrollViewer { Content = stack, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }
}
