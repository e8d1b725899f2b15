using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Platform;
using SolraZo.Foundation;
using SolraZo.Resources;

namespace SolraZo.Tests.Texts;

/// <summary>The texts and bundled files the windows are built from.</summary>
public class ResourcesTests
{
    /// <summary>A text missing from the embedded table reads as null, and the window shows nothing there.</summary>
    [Fact]
    public void EveryTextOfTheDesignerIsInTheTable()
    {
        var missing = typeof(Strings).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(p => p.PropertyType == typeof(string) && p.GetValue(null) is null)
            .Select(p => p.Name);
        Assert.Empty(missing);
    }

    /// <summary>
    /// Each language the picker offers answers in its own words, and has every English text of the app's
    /// and the core's tables with the same placeholders.
    /// </summary>
    [Fact]
    public void EveryOfferedLanguageHasEveryTextWithItsPlaceholders()
    {
        static string Placeholders(string text) => string.Join(" ", Regex.Matches(text, @"\{\d+(:[^}]*)?\}").Select(m => m.Value).Order());
        foreach (var (code, _) in AppLanguage.Languages.Where(l => l.Code != "en"))
        {
            var culture = CultureInfo.GetCultureInfo(code);
            Assert.NotEqual(Strings.ResourceManager.GetString("Dialog_Cancel", CultureInfo.InvariantCulture), Strings.ResourceManager.GetString("Dialog_Cancel", culture));
            foreach (var manager in new[] { Strings.ResourceManager, Core.Resources.Strings.ResourceManager })
            {
                var translated = manager.GetResourceSet(culture, true, false);
                Assert.True(translated is not null, code);
                foreach (DictionaryEntry english in manager.GetResourceSet(CultureInfo.InvariantCulture, true, false)!)
                    Assert.True(translated.GetString((string)english.Key) is { } text && Placeholders(text) == Placeholders((string)english.Value!), $"{code}: {english.Key}");
            }
        }
    }

    [Fact]
    public Task IconFontsAndAppIconsAreBundled() => Harness.Run(() =>
    {
        foreach (var asset in new[] { "AppIcon.png", "AppIcon-dark.png", "Fonts/FluentSystemIcons-Regular.ttf", "Fonts/FluentSystemIcons-Filled.ttf" })
            Assert.True(AssetLoader.Exists(new Uri("avares://SolraZo/Assets/" + asset)), asset);
    });
}
