using System.Globalization;
using SolraZo.Core.Domain;

namespace SolraZo.Core.Tests.Texts;

public class BuildTextTests
{
    /// <summary>The line --version prints and the about page shows, with the core's own text.</summary>
    [Fact]
    public void SummaryNamesTheBuildTime()
    {
        var built = new DateTimeOffset(2026, 1, 2, 3, 4, 0, TimeSpan.Zero);
        var info = new BuildInfo("1.2.3", "abcdef", built, null);
        Assert.Equal("1.2.3 · Built " + built.ToString("g", CultureInfo.CurrentCulture) + " · abcdef", info.SummaryText);
    }
}
