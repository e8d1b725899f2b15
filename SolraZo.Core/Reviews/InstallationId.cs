using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SolraZo.Core.Reviews;

/// <summary>The id one installation is counted and reviewed under, and the web pages that carry it.
///
/// The machine ID is never sent as it is: each product gets its own id derived from it, so two
/// products on one machine can't be matched up. Without a machine ID, the caller's own number
/// stands in.</summary>
public static class InstallationId
{
    const string Site = "https://belsarel.example/";

    /// <summary>The languages the site has pages in besides English, which lives at the root.</summary>
    static readonly string[] SiteLanguages = ["de", "fr", "es", "it", "pt-BR", "ja", "zh-Hans", "zh-Hant", "ko"];

    public static string For(string product, Func<string> fallbackId)
        => FromMachineId(product, ReadMachineId(null)) ?? fallbackId();

    /// <summary>The machine ID from <paramref name="path"/>, or from the system's usual places when it
    /// is null. Null when there is none or it is not 32 hex digits.</summary>
    public static string? ReadMachineId(string? path)
    {
        foreach (var candidate in path is null ? ["/etc/machine-id", "/var/lib/dbus/machine-id"] : new[] { path })
        {
            try
            {
                var id = File.ReadAllText(candidate).Trim();
                if (id.Length == 32 && id.All(char.IsAsciiHexDigit)) return id.ToLowerInvariant();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        return null;
    }

    /// <summary>A GUID for this product on this machine: the machine ID as the key of an HMAC-SHA256
    /// over the product name, cut to 16 bytes and marked as a random (version 4) GUID.</summary>
    public static string? FromMachineId(string product, string? machineId)
    {
        if (machineId is null || machineId.Length != 32 || !machineId.All(char.IsAsciiHexDigit)) return null;
        var hash = HMACSHA256.HashData(Convert.FromHexString(machineId), Encoding.UTF8.GetBytes(product));
        hash[6] = (byte)((hash[6] & 0x0F) | 0x40);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        return new Guid(hash.AsSpan(0, 16), bigEndian: true).ToString("D");
    }

    /// <summary>The site's language for a culture, lower-case, or null for English, the site's root.</summary>
    public static string? SiteLanguage(string cultureName)
    {
        var code = ReviewLanguage.Code(CultureInfo.GetCultureInfo(cultureName), SiteLanguages);
        return code == "en" ? null : code.ToLowerInvariant();
    }

    public static Uri ReviewAddress(string product, string language, string id)
        => new($"{Site}{Prefix(language)}{product}/review?installation={Uri.EscapeDataString(id)}");

    public static Uri IdeaAddress(string product, string language, string id)
        => new($"{Site}{Prefix(language)}{product}/idea?installation={Uri.EscapeDataString(id)}");

    public static Uri CoffeeAddress(string language) => new($"{Site}{Prefix(language)}coffee");

    static string Prefix(string language) => SiteLanguage(language) is { } site ? site + "/" : "";
}
