namespace SolraZo.Core.Terminal;

// Follows a bare telnet or serial login from screen to screen. IsAsking stays
// true while the screen still ends at the name or password question, also
// once the remote has echoed part of the answer after it.
public sealed class TelnetSignIn
{
    /// <summary>
    /// True before anything has been heard.
    /// </summary>
    public bool IsAsking { get; private set; } = true;

    // The phase a login must stay in once it has begun: the question it opened
    // with, for as long as that question is still what the screen ends with.
    private string? _asking;

    public void Heard(string screen)
    {
        string last = SignIn.LastLine(screen);
        // A blank screen leaves the state unchanged.
        if (last.Length == 0)
            return;
        // An echoed answer still counts as asking. With _asking at "login:", a screen ending in
        // "login: root" stays asking.
        if (_asking != null && last.StartsWith(_asking, StringComparison.Ordinal))
        {
            IsAsking = true;
            return;
        }
        _asking = SignIn.EndsWithPrompt(last) ? last : null;
        IsAsking = _asking is not null;
    }
}
