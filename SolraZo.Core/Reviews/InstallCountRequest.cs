using System.Text.Json;

namespace SolraZo.Core.Reviews;

/// <summary>What one day's count says: which installation, of which product on which platform,
/// at which version, on which system.</summary>
public sealed record InstallCountRequest(string Id, string Product, string Platform, string Version, string Os)
{
    public static InstallCountRequest From(string id, string product, string platform, string version, string os)
        => new(id, product, platform, version, os);

    public string ToJson() => JsonSerializer.Serialize(this, JsonSerializerOptions.Web);
}
