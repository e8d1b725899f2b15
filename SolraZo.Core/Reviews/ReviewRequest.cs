using System.Text.Json;

namespace SolraZo.Core.Reviews;

/// <summary>A review as it travels: the cleaned draft with the installation, version, system and
/// language it came from.</summary>
public sealed record ReviewRequest(int Rating, string Name, string Text, Guid Installation, string Version, string Os, string Language)
{
    public static ReviewRequest For(ReviewDraft draft, Guid installation, string version, string os, string language)
        => new(draft.Rating, draft.CleanName, draft.CleanText, installation, version, os, language);

    public string ToJson() => JsonSerializer.Serialize(this, JsonSerializerOptions.Web);
}
