/*
 * Builds the About settings page from the configuration. A header puts the theme-following icon
 * beside the app's name, version, description and an optional coffee button, and below it come a
 * group of link rows and a privacy group. Link rows open their address through config.OpenUrl, or
 * run their action when they have none. SettingsWeb composes page addresses on the maker's site
 * and leaves the language out for English or an empty language.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace BelsaRel.SettingsKit;

/// <summary>The About page: the app's icon, name and version, the coffee button, its links and the privacy note.</summary>
public static class SettingsAbout
{
    public static Control Page(SettingsContext context)
    {
        var config = context.Config;
        var app = config.App;
        var icon = new Image { Width = 64, Height = 64, VerticalAlignment = VerticalAlignment.Top };
        // The icon follows the theme, as the window icons do.
        void ShowIcon() => icon.Source = icon.ActualThemeVariant == ThemeVariant.Dark ? app.IconDark ?? app.Icon : app.Icon;
        icon.ActualThemeVariantChanged += (_, _) => ShowIcon();
        // Called once now as well, since the handler above runs only on later theme changes.
        ShowIcon();
        var details = new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new TextBlock { Text = app.Name, FontSize = 22, FontWeight = FontWeight.SemiBold },
                SettingsUi.Note(string.Format(config.Texts.VersionFormat, app.Version), SettingsTone.Muted),
                new TextBlock { Text = app.Description, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) },
            },
        };
        if (!string.IsNullOrEmpty(app.CoffeeUrl))
        {
            // The local holds the address already checked as non-empty for the click handler.
            var url = app.CoffeeUrl;
            var coffee = SettingsUi.Button(config.Texts.Coffee, () => config.OpenUrl(url));
            coffee.HorizontalAlignment = HorizontalAlignment.Left;
            coffee.Margin = new Thickness(0, 10, 0, 0);
            details.Children.Add(coffee);
        }
        var header = new DockPanel();
        // The icon is docked left; details, added last, fills the remaining width because a
        // DockPanel's last child fills by default.
        DockPanel.SetDock(icon, Dock.Left);
        details.Margin = new Thickness(16, 0, 0, 0);
        header.Children.Add(icon);
        header.Children.Add(details);

        var page = new StackPanel { Spacing = 24, Children = { header } };
        page.Children.Add(SettingsUi.Group(config.Texts.Links, app.Links.Select(link => Link(link, config))));
        var privacy = new List<Control?> { SettingsUi.Row(config.Texts.PrivacyLabel, config.Texts.PrivacyText) };
        // Without a policy the privacy group holds only the note row.
        if (app.PrivacyPolicy is { } policy) privacy.Add(Link(policy, config));
        page.Children.Add(SettingsUi.Group(config.Texts.Privacy, privacy));
        return page;
    }

    /// <summary>A row that opens the link's address, or runs its action when it has none.</summary>
    private static Control Link(SettingsLinkItem link, SettingsConfig config)
    {
        var open = SettingsUi.Button("\u2197", () =>
        {
            // Url wins over Action; when both are null, clicking does nothing.
            if (link.Url is { } url) config.OpenUrl(url);
            else link.Action?.Invoke();
        });
        // The button shows only an arrow glyph, so screen readers get the link title as its name.
        Avalonia.Automation.AutomationProperties.SetName(open, link.Title);
        if (link.Url is { } address) ToolTip.SetTip(open, address);
        return SettingsUi.Row(link.Title, null, open);
    }
}

/// <summary>Pages of the maker's site.</summary>
public static class SettingsWeb
{
    private const string Site = "https://belsarel.example/";

    /// <summary>A page of the site in <paramref name="language"/>; English pages have no language in the path.</summary>
    public static string Page(string path, string language)
    {
        // For example, "de-DE" gives the prefix "de-de/" and the path "de-de/support", while
        // "en-GB" or "" gives just "support".
        var prefix = string.IsNullOrEmpty(language) || language.StartsWith("en", StringComparison.OrdinalIgnoreCase)
            ? "" : language.ToLowerInvariant() + "/";
        return Site + prefix + path;
    }

    public static SettingsLinkItem Support(string title, string language) => new(title, Page("support", language));
}
