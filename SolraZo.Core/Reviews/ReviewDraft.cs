using System.Globalization;
using System.Text.RegularExpressions;

namespace SolraZo.Core.Reviews;

/// <summary>How long the parts of a review may be, counted in characters as a person sees them.</summary>
public static class ReviewLimits
{
    public const int NameLength = 200;
    public const int MinTextLength = 20;
    public const int MaxTextLength = 800;

    public static int Length(string text) => new StringInfo(text).LengthInTextElements;

    /// <summary>The text cut to at most <paramref name="length"/> characters, never inside one.</summary>
    public static string Cut(string text, int length)
    {
        var info = new StringInfo(text);
        return info.LengthInTextElements <= length ? text : info.SubstringByTextElements(0, length);
    }
}

/// <summary>A review as written: a rating of 1 to 5 stars, a name and the text.</summary>
public sealed partial record ReviewDraft(int Rating, string Name, string Text)
{
    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex BlankLines();

    public static string CollapseWhitespace(string text) => Whitespace().Replace(text, " ").Trim();

    public string CleanName => CollapseWhitespace(Name);

    /// <summary>The text trimmed, with plain line ends and at most one empty line in a row.</summary>
    public string CleanText => BlankLines().Replace(Text.Replace("\r\n", "\n").Replace('\r', '\n').Trim(), "\n\n");

    public ReviewField? FirstProblem()
    {
        if (Rating is < 1 or > 5) return ReviewField.Rating;
        if (ReviewLimits.Length(CleanName) is 0 or > ReviewLimits.NameLength) return ReviewField.Name;
        if (ReviewLimits.Length(CleanText) is < ReviewLimits.MinTextLength or > ReviewLimits.MaxTextLength) return ReviewField.Text;
        return null;
    }
}
