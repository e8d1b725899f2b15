using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace BelsaRel.SettingsKit;

/// <summary>What a settings window or overlay shows: its sections, its words, the app's About details.</summary>
public sealed class SettingsConfig
{
    public IReadOnlyList<SettingsSection> Sections { get; init; } = [];
    public SettingsTexts Texts { get; init; } = new();
    public SettingsAppInfo App { get; init; } = new();
    /// <summary>The colour selections and focus take; without one the app's accent is used.</summary>
    public SettingsAccent? Accent { get; init; }
    public Action<string> OpenUrl { get; init; } = _ => { };
}

/// <summary>The kit's own words, in the app's language.</summary>
public sealed class SettingsTexts
{
    public string Close { get; init; } = "";
    /// <summary>The heading over the sections.</summary>
    public string Settings { get; init; } = "";
    /// <summary>The accessible name of the section list.</summary>
    public string Sections { get; init; } = "";
    public string Coffee { get; init; } = "";
    /// <summary>{0} is the version.</summary>
    public string VersionFormat { get; init; } = "{0}";
    public string Links { get; init; } = "";
    public string Privacy { get; init; } = "";
    public string PrivacyLabel { get; init; } = "";
    public string PrivacyText { get; init; } = "";
}

/// <summary>The app as the About page shows it.</summary>
public sealed class SettingsAppInfo
{
    public Bitmap? Icon { get; init; }
    public Bitmap? IconDark { get; init; }
    public string Name { get; init; } = "";
    public string Version { get; init; } = "";
    public string Description { get; init; } = "";
    public string? CoffeeUrl { get; init; }
    /// <summary>Read each time the About page is built, so a list filled in place shows its latest items.</summary>
    public IReadOnlyList<SettingsLinkItem> Links { get; init; } = [];
    public SettingsLinkItem? PrivacyPolicy { get; init; }
}

/// <summary>A link on the About page: it opens <c>Url</c>, or runs <c>Action</c> when there is no address.</summary>
public sealed record SettingsLinkItem(string Title, string? Url, Action? Action = null);

/// <summary>One entry in the sidebar; its page is built each time it is shown.</summary>
public sealed class SettingsSection
{
    public SettingsSection(string id, string title, SettingsIcon icon, Func<SettingsContext, Control> page)
    {
        Id = id;
        Title = title;
        Icon = icon;
        Page = page;
    }

    public string Id { get; }
    public string Title { get; }
    public SettingsIcon Icon { get; }
    public Func<SettingsContext, Control> Page { get; }
}

/// <summary>A section's icon: one glyph of an icon font.</summary>
public sealed class SettingsIcon
{
    private SettingsIcon(string glyph, FontFamily font)
    {
        Text = glyph;
        Font = font;
    }

    internal string Text { get; }
    internal FontFamily Font { get; }

    public static SettingsIcon Glyph(string glyph, FontFamily font) => new(glyph, font);
}

/// <summary>What a page builder is handed: the configuration it belongs to.</summary>
public sealed class SettingsContext
{
    internal SettingsContext(SettingsConfig config) => Config = config;

    public SettingsConfig Config { get; }
}

/// <summary>The accent the kit's colours are mixed from.</summary>
public sealed record SettingsAccent(Color Color);

public enum SettingsTone { Muted }

public enum SettingsButtonKind { Normal, Primary }
