using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia.Platform;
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

    [Fact]
    public Task IconFontsAndAppIconsAreBundled() => Harness.Run(() =>
    {
        foreach (var asset in new[] { "AppIcon.png", "AppIcon-dark.png", "Fonts/FluentSystemIcons-Regular.ttf", "Fonts/FluentSystemIcons-Filled.ttf" })
            Assert.True(AssetLoader.Exists(new Uri("avares://SolraZo/Assets/" + asset)), asset);
    });
}
