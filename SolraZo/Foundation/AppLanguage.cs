using System.Globalization;
using SolraZo.Foundation;

namespace SolraZo.Foundation;

/// <summary>
/// The app's interface language: read once from the preferences or the environment and
/// handed to every translation owner.
/// </summary>
public static class AppLanguage
{
    /// <summary>The languages the picker offers, as culture code and native name.</summary>
    public static readonly IReadOnlyList<(string Code, string Name)> Languages =
    [
        ("en", "English"),
        ("de", "Deutsch"),
        ("fr", "Français"),
        ("es", "Español"),
        ("it", "Italiano"),
        ("pt-BR", "Português (Brasil)"),
        ("ja", "日本語"),
        ("zh-Hans", "简体中文"),
        ("zh-Hant", "繁體中文"),
        ("ko", "한국어"),
    ];

    /// <summary>
    /// Holds the process UI culture until Apply() runs, and changes only there.
    /// </summary>
    public static CultureInfo Current { get; private set; } = CultureInfo.CurrentUICulture;

    /// <summary>
    /// The culture <see cref="Apply"/> would install: the chosen language, else the one named by
    /// the environment, else the current UI culture.
    /// </summary>
    public static CultureInfo Pending() => Chosen() ?? FromEnvironment() ?? CultureInfo.CurrentUICulture;

    /// <summary>
    /// Applies the effective language to the process-wide UI cultures and to the string
    /// resources of this app and of the Core library.
    /// </summary>
    public static void Apply()
    {
        // Same fallback chain as Pending(), so Pending() predicts what this installs; change both
        // together.
        var c = Chosen() ?? FromEnvironment() ?? CultureInfo.CurrentUICulture;
        Current = c;
        // The default covers threads that have not set their own UI culture. The next line covers
        // the calling thread, which the default does not change if it already has one.
        CultureInfo.DefaultThreadCurrentUICulture = c;
        CultureInfo.CurrentUICulture = c;
        // Each resource class with Culture set looks strings up in that culture rather than the
        // thread's. Both this app's and Core's must be set, or one of them keeps the old language.
        Resources.Strings.Culture = c;
        Core.Resources.Strings.Culture = c;
    }

    private static CultureInfo? Chosen()
    {
        var v = Preferences.Shared.Language;
        // An empty preference means no choice was made, so the environment decides.
        if (string.IsNullOrEmpty(v)) return null;
        // An unknown culture name counts as no choice rather than failing startup.
        try { return CultureInfo.GetCultureInfo(v); }
        catch (CultureNotFoundException) { return null; }
    }

    /// <summary>
    /// The language named by the session's environment: `LANGUAGE` before `LC_ALL`,
    /// `LC_MESSAGES` and `LANG`, in that order. `null` when none of them names a usable culture.
    /// </summary>
    internal static CultureInfo? FromEnvironment()
    {
        // The first variable whose list yields a culture wins; later variables are not read.
        foreach (var key in new[] { "LANGUAGE", "LC_ALL", "LC_MESSAGES", "LANG" })
        {
            var value = Environment.GetEnvironmentVariable(key);
            if (string.IsNullOrEmpty(value)) continue;
            // LANGUAGE is a colon-separated fallback *list* in GTK/glibc.
            foreach (var part in value.Split(':', StringSplitOptions.RemoveEmptyEntries))
                if (FromLocale(part) is { } c) return c;
        }
        return null;
    }

    /// <summary>
    /// Maps one POSIX locale such as `de_DE.UTF-8@euro` to a culture: the encoding suffix and
    /// modifier are stripped, `C`/`POSIX` yield `null`.
    /// </summary>
    internal static CultureInfo? FromLocale(string locale)
    {
        // Keeps the text before the first '.' or '@', e.g. "de_DE.UTF-8@euro" → "de_DE" → "de-DE".
        var culture = locale.Split('.', '@')[0];
        // "C" and "POSIX" name no language, so the caller goes on to the next list entry or
        // variable.
        if (culture is "" or "C" or "POSIX") return null;
        culture = culture.Replace('_', '-');
        // `zh_TW`/`zh_HK`/`zh_MO` → the Traditional spelling, `zh_CN`/`zh_SG`/`zh` → the
        // Simplified one.
        culture = culture switch
        {
            "zh-TW" or "zh-HK" or "zh-MO" => "zh-Hant",
            "zh-CN" or "zh-SG" or "zh" => "zh-Hans",
            _ => culture,
        };
        // An unrecognised name yields null, so the caller tries the next entry.
        try { return CultureInfo.GetCultureInfo(culture); }
        catch (CultureNotFoundException) { return null; }
    }
}
