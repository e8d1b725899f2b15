using System.Text.RegularExpressions;

namespace SolraZo.Core.Terminal;

// Reads a terminal's output for a sign-in question: a bare telnet or serial
// console opens at a name prompt and waits for the operator to speak first.
public static partial class SignIn
{
    // ECMA-48 escapes: control sequences, operating system commands and
    // two-character escapes. Callers strip before measuring.
    [GeneratedRegex(@"\x1b(?:\[[0-?]*[ -/]*[@-~]|\][^\x07\x1b]*(?:\x07|\x1b\\)?|[ -/]*[0-~])")]
    private static partial Regex Escapes();

    // Line endings that ask for a name or a secret, compared in lower case.
    public static readonly IReadOnlyList<string> Prompts =
        ["login:", "username:", "user name:", "user:", "password:", "passcode:", "passphrase:"];

    // The last non-blank line, trimmed, with escape sequences removed.
    public static string LastLine(string text) =>
        Escapes().Replace(text, "").Split('\n', '\r').Select(line => line.Trim()).LastOrDefault(line => line.Length > 0) ?? "";

    /// <summary>
    /// Only text before the cursor counts, so a prompt the cursor waits after is the last line. The
    /// clamp keeps CursorY within the screen.
    /// </summary>
    public static string WhereStopped(TerminalEmulator terminal)
    {
        var text = new System.Text.StringBuilder();
        int cursor = Math.Clamp(terminal.CursorY, 0, terminal.Rows - 1);
        for (int y = 0; y < cursor; y++)
            text.Append(terminal.ScreenLine(y).Text()).Append('\n');
        text.Append(terminal.ScreenLine(cursor).Text(0, terminal.CursorX));
        string beforeCursor = text.ToString();

        // With nothing but blanks before the cursor, the whole screen is read
        // instead.
        return LastLine(beforeCursor).Length > 0 ? beforeCursor : terminal.ScreenText();
    }

    // Whether the last line ends with one of the prompts, ignoring case.
    public static bool EndsWithPrompt(string text)
    {
        // Lower-cased and trimmed, so "Login:" and "PASSWORD: " both match.
        string last = LastLine(text).ToLowerInvariant();
        return Prompts.Any(prompt => last.EndsWith(prompt, StringComparison.Ordinal));
    }
}
