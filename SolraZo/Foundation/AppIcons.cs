/*
 * Loads the light and dark app icon bitmaps from bundled assets on first use and caches them. It
 * hands them out either as a logo matched to the application's theme variant or as a window icon
 * matched to the desktop appearance. Start hooks each window's opening and
 * SystemAppearance.Changed so that window icons are applied again when the desktop switches
 * between light and dark. Its body runs only once per process.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SolraZo.Platform;

namespace SolraZo.Foundation;

// Light and dark variants of the app icon. Window icons follow the system appearance;
// the logo follows the application's theme variant.
public static class AppIcons
{
    const string Assets = "avares://SolraZo/Assets/";

    /// <summary>
    /// Lazy defers reading the asset until an icon is first needed, then keeps the bitmap so each
    /// variant is decoded at most once. The WindowIcon wrappers below reuse these same bitmaps.
    /// </summary>
    static readonly Lazy<Bitmap> s_light = new(() => Load("AppIcon.png"));
    static readonly Lazy<Bitmap> s_dark = new(() => Load("AppIcon-dark.png"));
    static readonly Lazy<WindowIcon> s_lightIcon = new(() => new WindowIcon(s_light.Value));
    static readonly Lazy<WindowIcon> s_darkIcon = new(() => new WindowIcon(s_dark.Value));

    static Bitmap Load(string name)
        => new(AssetLoader.Open(new Uri(Assets + name)));

    public static Bitmap For(bool dark) => dark ? s_dark.Value : s_light.Value;
    public static Bitmap Logo => For(Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark);

    public static WindowIcon WindowIcon => SystemAppearance.IsDark ? s_darkIcon.Value : s_lightIcon.Value;

    // The image refreshes its logo while it is in the visual tree and the theme variant changes.
    public static Image LogoImage(double size)
    {
        var image = new Image
        {
            Width = size,
            Height = size,
            Source = Logo
        };
        // A named local function is needed so that the same delegate can be removed again on
        // detach. Pairing subscribe-on-attach with unsubscribe-on-detach stops the application
        // event from keeping a detached image alive.
        void Refresh(object? sender, EventArgs e) => image.Source = Logo;
        image.AttachedToVisualTree += (_, _) =>
        {
            // The logo is read again on attach because the theme may have changed while the image
            // was detached and not listening.
            image.Source = Logo;
            if (Application.Current is { } application) application.ActualThemeVariantChanged += Refresh;
        };
        image.DetachedFromVisualTree += (_, _) =>
        {
            if (Application.Current is { } application) application.ActualThemeVariantChanged -= Refresh;
        };
        return image;
    }

    public static void Apply(Window window)
    {
        // The bitmap is first loaded here through the Lazy fields, so a missing asset shows up at
        // this point as an IOException.
        try { window.Icon = WindowIcon; }
        catch (IOException) { /* bundled asset missing; WM leaves the default */ }
    }

    public static void Start()
    {
        if (s_started) return;
        s_started = true;
        Window.WindowOpenedEvent.AddClassHandler<Window>(
            static (window, _) => { if (window.ShowInTaskbar || window.Icon is not null) Apply(window); });
        SystemAppearance.Changed += static () =>
        {
            if (Application.Current?.ApplicationLifetime is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime) return;
            foreach (var window in lifetime.Windows)
                if (window.ShowInTaskbar || window.Icon is not null) Apply(window);
        };
    }
    static bool s_started;
}
