namespace SolraZo.Core.Import;

/// <summary>One jump-host hop: user, host and port.</summary>
public sealed record JumpHopText(string User, string Host, int Port)
{
    /// <summary>Reads <c>user@host:port</c>, with an optional <c>ssh://</c> prefix.</summary>
    public static JumpHopText Parse(string text)
    {
        string s = text.Trim();
        if (s.StartsWith("ssh://", StringComparison.OrdinalIgnoreCase))
        {
            s = s["ssh://".Length..].TrimEnd('/');
        }
        string user = "";
        // The last @ separates user from host, so "a@b@h:22" gives user "a@b", host "h" and port
        // 22. Without an @ the user is empty.
        int at = s.LastIndexOf('@');
        if (at >= 0)
        {
            user = s[..at];
            s = s[(at + 1)..];
        }
        (string host, int port) = HostPort.Split(s);
        return new JumpHopText(user, host, port);
    }
}
