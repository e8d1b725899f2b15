using System.Globalization;

namespace SolraZo.Core;

/// <summary>
/// The texts the core shows. The app sets Lookup to its own string table; a key it has no text for
/// gives the English text written at the call.
/// </summary>
public static class L
{
    public static Func<string, string?>? Lookup { get; set; }

    public static string T(string key, string fallback) => Lookup?.Invoke(key) is { Length: > 0 } text ? text : fallback;

    public static string F(string key, string format, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(key, format), args);
}
