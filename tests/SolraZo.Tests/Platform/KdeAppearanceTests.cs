using System.IO;
using SolraZo.Platform;

namespace SolraZo.Tests.Platform;

/// <summary>Light or dark, and the panel's text colour, from KDE's own config files.</summary>
public class KdeAppearanceTests
{
    [Fact]
    public void TheUsersKdeglobalsOverridesTheSystemsColourScheme()
    {
        var root = Harness.NewRoot();
        // A system-wide Breeze Dark, as in /etc/xdg, and a user's Breeze (light) over it.
        var system = Path.Combine(root, "system-kdeglobals");
        var user = Path.Combine(root, "user-kdeglobals");
        File.WriteAllText(system, "[General]\nColorScheme=BreezeDark\n\n[Colors:Window]\nBackgroundNormal=32,35,38\nForegroundNormal=252,252,252\n");
        File.WriteAllText(user, "# user settings\n[Colors:Window]\nBackgroundNormal=239,240,241\nForegroundNormal=35,38,41\n");

        var dark = KdeConfig.Load([system, Path.Combine(root, "missing")]);
        Assert.True(DesktopAppearance.IsDarkFromKdeGlobals(dark));
        Assert.Equal(((byte)252, (byte)252, (byte)252), DesktopAppearance.PanelForeground(null, dark, true));

        var light = KdeConfig.Load([system, user]);
        Assert.False(DesktopAppearance.IsDarkFromKdeGlobals(light));
        // No colours anywhere: the portal or the platform theme decides.
        Assert.Null(DesktopAppearance.IsDarkFromKdeGlobals(KdeConfig.Load([Path.Combine(root, "missing")])));
    }
}
