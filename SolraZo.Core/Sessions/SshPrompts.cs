using System.Text.RegularExpressions;

namespace SolraZo.Core.Sessions;

/// <summary>
/// The questions ssh asks, with the authenticity question being the one that must not be answered
/// without the person asked.
/// </summary>
public static partial class SshPrompts
{
    /// <summary>
    /// ssh printing "The authenticity of host 'name (address)' can't be established." followed by
    /// "<c>... key fingerprint is</c> <c>SHA256:...</c>." and "Are you sure you want to continue
    /// connecting (yes/no/[fingerprint])?".
    /// </summary>
    public static bool IsHostKeyQuestion(string prompt) => prompt.Contains("continue connecting", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The host named in the question.
    /// </summary>
    [GeneratedRegex("host '(?<host>[^']+)'")]
    private static partial Regex HostPattern();

    /// <summary>
    /// The colon after "is" is optional. The key type is the word just before "key fingerprint is".
    /// </summary>
    [GeneratedRegex(@"(?<type>[A-Za-z0-9-]+) key fingerprint is:?\s+(?<fingerprint>\S+)")]
    private static partial Regex FingerprintPattern();

    /// <summary>
    /// The question out of ssh's own output, with the host named without ssh's address beside it,
    /// and the key type and fingerprint when ssh printed them.
    /// </summary>
    public static HostKeyQuestion ParseHostKey(string connection, string prompt)
    {
        // Line endings become spaces so a pattern can match across ssh's lines.
        var text = prompt.ReplaceLineEndings(" ");
        var host = HostPattern().Match(text) is { Success: true } hostMatch ? hostMatch.Groups["host"].Value : "";
        // This drops the " (address)" ssh writes after the name. The > 0 check keeps a name that
        // would otherwise come out empty.
        var addressAt = host.IndexOf(" (", StringComparison.Ordinal);
        if (addressAt > 0) host = host[..addressAt];
        var fingerprintMatch = FingerprintPattern().Match(text);
        // \S+ also takes the sentence's closing period, so it is trimmed here.
        var fingerprint = fingerprintMatch.Success ? fingerprintMatch.Groups["fingerprint"].Value.TrimEnd('.') : "";
        return new HostKeyQuestion(connection, host, fingerprintMatch.Success ? fingerprintMatch.Groups["type"].Value : "", fingerprint, prompt.Trim());
    }

    /// <summary>
    /// Matches "user@host's password:" at the start of the prompt.
    /// </summary>
    [GeneratedRegex(@"^(?<user>[^@\s()]+)@(?<host>[^\s']+)'s password:", RegexOptions.IgnoreCase)]
    private static partial Regex PasswordPattern();

    /// <summary>
    /// Keyboard-interactive prompts begin with "(user@host) ".
    /// </summary>
    [GeneratedRegex(@"^\((?<user>[^@\s()]+)@(?<host>[^\s)]+)\)\s")]
    private static partial Regex KeyboardPattern();

    /// <summary>
    /// Whose login an OpenSSH password or keyboard-interactive question is for, from the names OpenSSH
    /// writes in it, or null when the prompt names nobody.
    /// </summary>
    public static (string User, string Host)? Who(string prompt)
    {
        var text = prompt.Trim();
        var match = PasswordPattern().Match(text);
        if (!match.Success) match = KeyboardPattern().Match(text);
        return match.Success ? (match.Groups["user"].Value, match.Groups["host"].Value) : null;
    }
}
