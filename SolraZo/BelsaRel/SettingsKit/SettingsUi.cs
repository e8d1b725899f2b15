using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace BelsaRel.SettingsKit;

/// <summary>The building blocks of a settings page: rows in titled groups, with their controls.</summary>
public static class SettingsUi
{
    /// <summary>Muted text is drawn lighter rather than in a colour of its own, so it suits either theme.</summary>
    internal const double MutedOpacity = 0.7;

    /// <summary>A label with an optional line under it, a control to the right, and one more control beneath.</summary>
    public static SettingsRow Row(string? label, string? sub = null, Control? control = null, Control? below = null) =>
        new(label, sub, control, below);

    public static SettingsButton Button(string text, Action? click = null, SettingsButtonKind kind = SettingsButtonKind.Normal,
        bool visible = true)
    {
        var button = new SettingsButton { Text = text, IsVisible = visible, VerticalAlignment = VerticalAlignment.Center };
        // Fluent's accent style.
        if (kind == SettingsButtonKind.Primary) button.Classes.Add("accent");
        if (click is not null) button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Controls side by side.</summary>
    public static Control Buttons(params Control[] controls)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.AddRange(controls);
        return panel;
    }

    /// <summary>An on/off switch; <paramref name="changed"/> hears each flip.</summary>
    public static SettingsSwitch Switch(bool on, Action<bool>? changed = null)
    {
        var toggle = new SettingsSwitch { IsChecked = on };
        if (changed is not null) toggle.IsCheckedChanged += (_, _) => changed(toggle.IsChecked == true);
        return toggle;
    }

    /// <summary>Rows on a card under an optional title, with lines of explanation beneath. Null rows are left out.</summary>
    public static SettingsGroup Group(string? title, IEnumerable<Control?> rows, params string[] footers) =>
        new(title, rows, footers);

    /// <summary>A page: its groups one under another. Null parts are left out.</summary>
    public static Control Page(params Control?[] parts)
    {
        var page = new StackPanel { Spacing = 24 };
        foreach (var part in parts)
            if (part is not null) page.Children.Add(part);
        return page;
    }

    /// <summary>A line of text between groups.</summary>
    public static TextBlock Note(string text, SettingsTone tone) => Text(text, tone, TextWrapping.Wrap);

    /// <summary>A value shown at the right of a row.</summary>
    public static TextBlock Value(string text, SettingsTone tone)
    {
        var value = Text(text, tone, TextWrapping.NoWrap);
        value.VerticalAlignment = VerticalAlignment.Center;
        return value;
    }

    /// <summary>A path or id on its own line, selectable so it can be copied.</summary>
    public static SettingsPathBox PathBox(string path) => new(path);

    public static SettingsTextField TextField(string text) => new(text);

    private static TextBlock Text(string text, SettingsTone tone, TextWrapping wrapping) => new()
    {
        Text = text,
        TextWrapping = wrapping,
        Opacity = tone == SettingsTone.Muted ? MutedOpacity : 1,
    };
}

/// <summary>One row of a group. Label and Sub hide themselves while they are empty.</summary>
public sealed class SettingsRow : Border
{
    internal SettingsRow(string? label, string? sub, Control? control, Control? below)
    {
        Padding = new Thickness(16, 10);
        Label = Line(label, 14, 1);
        Sub = Line(sub, 12, SettingsUi.MutedOpacity);
        Sub.TextWrapping = TextWrapping.Wrap;
        var grid = new Grid { ColumnDefinitions = new("*,Auto"), RowDefinitions = new("Auto,Auto") };
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children = { Label, Sub } };
        grid.Children.Add(text);
        if (control is not null)
        {
            control.Margin = new Thickness(16, 0, 0, 0);
            control.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);
        }
        if (below is not null)
        {
            below.Margin = new Thickness(0, 6, 0, 0);
            Grid.SetRow(below, 1);
            Grid.SetColumnSpan(below, 2);
            grid.Children.Add(below);
        }
        Child = grid;
    }

    public TextBlock Label { get; }
    public TextBlock Sub { get; }

    private static TextBlock Line(string? text, double size, double opacity)
    {
        var line = new TextBlock { Text = text, FontSize = size, Opacity = opacity, IsVisible = !string.IsNullOrEmpty(text) };
        line.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBlock.TextProperty) line.IsVisible = !string.IsNullOrEmpty(line.Text);
        };
        return line;
    }
}

public sealed class SettingsButton : Button
{
    protected override Type StyleKeyOverride => typeof(Button);

    public string Text
    {
        get => Content as string ?? "";
        set => Content = value;
    }
}

/// <summary>Fluent's toggle switch, without the On/Off words beside it.</summary>
public sealed class SettingsSwitch : ToggleSwitch
{
    protected override Type StyleKeyOverride => typeof(ToggleSwitch);

    public SettingsSwitch()
    {
        OnContent = null;
        OffContent = null;
        MinWidth = 0;
        HorizontalAlignment = HorizontalAlignment.Right;
    }
}

/// <summary>A titled card of rows; a row other than the first is set off by a line above it.</summary>
public sealed class SettingsGroup : StackPanel
{
    internal SettingsGroup(string? title, IEnumerable<Control?> rows, string[] footers)
    {
        Spacing = 6;
        if (!string.IsNullOrEmpty(title))
            Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, Margin = new Thickness(2, 0, 0, 2) });
        var list = new StackPanel();
        foreach (var row in rows)
        {
            if (row is null) continue;
            if (row is SettingsRow line && list.Children.Count > 0)
            {
                line.BorderThickness = new Thickness(0, 1, 0, 0);
                line.Paint(Border.BorderBrushProperty, "BelsaRelSettings.Border");
            }
            list.Children.Add(row);
        }
        var card = new Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Child = list };
        card.Paint(Border.BackgroundProperty, "BelsaRelSettings.Surface");
        card.Paint(Border.BorderBrushProperty, "BelsaRelSettings.Border");
        Children.Add(card);
        foreach (var footer in footers)
            if (!string.IsNullOrEmpty(footer))
                Children.Add(new TextBlock
                {
                    Text = footer, FontSize = 12, Opacity = SettingsUi.MutedOpacity, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(2, 0),
                });
    }
}

/// <summary>A path shown whole and selectable.</summary>
public sealed class SettingsPathBox : Border
{
    internal SettingsPathBox(string path)
    {
        Text = new SelectableTextBlock { Text = path, FontSize = 12, Opacity = SettingsUi.MutedOpacity, TextWrapping = TextWrapping.Wrap };
        Child = Text;
    }

    public SelectableTextBlock Text { get; }
}

/// <summary>A text box, with what it holds as Text.</summary>
public sealed class SettingsTextField : Border
{
    internal SettingsTextField(string text)
    {
        Box = new TextBox { Text = text };
        Child = Box;
    }

    public TextBox Box { get; }

    public string Text => Box.Text ?? "";
}
