using System.Text;

namespace SolraZo.Core.Terminal;

/// <summary>Answers a telnet login and press-Enter to activate prompt.</summary>
/// <remarks>This cannot be the shared askpass helper. ssh fills a prompt by running that helper,
/// but telnet is the whole interaction, and whether the peer asks is a function of its own
/// configuration rather than of what we ask — one whole-program reply sent into a "Press RETURN to
/// begin session" prompt would become part of the session.</remarks>
public sealed class TelnetLogin(string user, string password)
{
    /// <summary>
    /// An empty user or password disarms that answer from the start.
    /// </summary>
    string? _user = user.Length == 0 ? null : user;
    string? _password = string.IsNullOrEmpty(password) ? null : password;
    readonly Lock _gate = new();
    string _tail = "";

    /// <summary>Disarms it, because the user's own typing can land in the label we are watching
    /// for and an answer to it would then go somewhere unasked-for.</summary>
    public void Stop()
    {
        lock (_gate) { _user = null; _password = null; }
    }

    // The prompts a getty or busybox login print; a free-form "Username:" ends with one of these.
    static readonly string[] UserQuestions = ["login:", "username:", "user name:", "user:"];

    /// <summary>The answer to print now, or null.</summary>
    /// <remarks>Matched against the last 80 characters printed, so a prompt split across reads
    /// still counts. Each answer is given once: the password disarms both, so it does not fire a
    /// second time on the next `Password:` the peer prints. Lowered before comparing so a
    /// prompt's casing costs nothing.</remarks>
    public string? Answer(ReadOnlySpan<byte> printed)
    {
        lock (_gate)
        {
            // Once both answers are spent, output is no longer buffered or decoded.
            if (_user is null && _password is null) return null;

            // Example: a tail of "log" plus a read of "in: " gives "login: ", which matches after
            // the trim.
            string all = _tail + Encoding.UTF8.GetString(printed).ToLowerInvariant();
            _tail = all.Length > 80 ? all[^80..] : all;
            // Trim drops the space a prompt usually leaves after its colon.
            string line = _tail.Trim();

            // The password is tested first, so a tail ending in "password:" is never answered with
            // the user name.
            if (_password is { } password && line.EndsWith("password:", StringComparison.Ordinal))
            {
                _user = null;
                _password = null;
                return password;
            }
            if (_user is { } user && UserQuestions.Any(question => line.EndsWith(question, StringComparison.Ordinal)))
            {
                _user = null;
                // Clearing the tail keeps text before the answered prompt from joining later
                // output into a new match.
                _tail = "";
                return user;
            }
            return null;
        }
    }
}
