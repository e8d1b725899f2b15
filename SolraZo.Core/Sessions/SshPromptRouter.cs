using SolraZo.Core.Connections;

namespace SolraZo.Core.Sessions;

/// <summary>
/// Decides from the prompt text ssh prints what kind of question it is asking.
/// </summary>
public sealed class SshPromptRouter
{
    public SshPromptRouter(ISessionHost host, string connection, IReadOnlyList<JumpHop> hops, string? serverKey = null, string? serverPassword = null, bool askForServer = true)
    {
        _host = host;
        _name = connection;
        _hops = hops;
        _serverKey = serverKey;
        _serverPassword = serverPassword;
        _askForServer = askForServer;
        _triedSaved = new HashSet<string>();
    }

    /// <summary>True while an answer is being awaited.</summary>
    public bool IsAsking => Volatile.Read(ref _asking) > 0;

    public bool Cancelled => _cancelled;

    /// <summary>
    /// The message ssh gets back on its stdin, or null when there is no answer.
    /// </summary>
    public async Task<string?> AnswerAsync(string prompt, CancellationToken cancel)
    {
        // Once one question has been refused, every later prompt gets null without the person
        // being asked.
        if (_cancelled) return null;
        // This is a counter rather than a flag, so overlapping prompts keep IsAsking true until
        // the last one ends.
        Interlocked.Increment(ref _asking);
        try { return await AnswerCoreAsync(prompt).ConfigureAwait(false); }
        finally { Interlocked.Decrement(ref _asking); }
    }

    /// <summary>
    /// ssh names a host on a non-default port as "[host]:port", so both forms are matched.
    /// </summary>
    private JumpHop? HopFor(string server) => _hops.FirstOrDefault(hop => string.Equals(hop.Host, server, StringComparison.OrdinalIgnoreCase) ||
                                                                          string.Equals("[" + hop.Host + "]:" + hop.Port, server, StringComparison.OrdinalIgnoreCase));

    private async Task<string?> AnswerCoreAsync(string prompt)
    {
        if (SshPrompts.IsHostKeyQuestion(prompt))
        {
            var question = SshPrompts.ParseHostKey(_name, prompt);
            var hop = HopFor(question.Host);
            if (hop is not null) question = question with { Connection = hop.Name };
            // Rejecting a host key cancels the router, so later prompts are not asked.
            return await _host.AskHostKeyAsync(question).ConfigureAwait(false) ? "yes" : Refused();
        }

        var password = Askpass.IsPasswordPrompt(prompt);
        var who = SshPrompts.Who(prompt);
        // A key exists only when the prompt names a user and host, so saved passwords apply only
        // to such prompts.
        var key = who is { } logon ? ConnectionFile.PasswordKey(logon.User, logon.Host) : null;
        // The name the logon is shown in, which for a jump host is the name the person gave rather
        // than whatever address ssh resolved it to.
        var shown = _name;
        if (password && key is not null)
        {
            if (key == _serverKey)
            {
                // The given server password is sent only once. If ssh asks again, it was refused.
                if (!string.IsNullOrEmpty(_serverPassword) && !_serverPasswordUsed) { _serverPasswordUsed = true; return _serverPassword; }
                // This returns null without cancelling, so later prompts are still answered.
                if (!_askForServer) return null;
                // The given password was already used or there is none, so the person is asked instead.
            }
            else
            {
                if (_hops.FirstOrDefault(hop => hop.PasswordKey == key) is { } hop) shown = hop.Name;
                // Add fails on the second prompt for the same key. That means the saved password
                // was refused, so the person is asked.
                if (_triedSaved.Add(key))
                {
                    if (_host.SavedPassword(key) is { Length: > 0 } saved) return saved;
                    // No saved password, so the person is asked once and can choose to remember it.
                }
            }
        }
        // Remembering is offered only for a password prompt that has a key to save it under.
        var answer = await _host.AskSecretAsync(new SecretRequest(shown, prompt.Trim(), password && key is not null)).ConfigureAwait(false);
        if (answer is null) return Refused();
        // An empty answer is never saved.
        if (password && key is not null && answer.Remember && answer.Text.Length > 0) _host.SavePassword(key, answer.Text);
        return answer.Text;
    }

    private string? Refused()
    {
        _cancelled = true;
        return null;
    }

    private readonly ISessionHost _host;
    private readonly string _name;

    /// <summary>The jump hops, each with its own login name and password key.</summary>
    private readonly IReadOnlyList<JumpHop> _hops;
    private readonly string? _serverKey;
    private readonly string? _serverPassword;
    private readonly bool _askForServer;

    /// <summary>Keys already answered from the password store, so a refused saved password is asked again.</summary>
    private readonly HashSet<string> _triedSaved;
    private bool _serverPasswordUsed;
    private volatile bool _cancelled;
    private int _asking;
}
