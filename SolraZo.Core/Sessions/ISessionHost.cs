namespace SolraZo.Core.Sessions;

/// <summary>
/// What a transport needs from the person: saved passwords and the questions only the person can
/// answer.
/// </summary>
public interface ISessionHost
{
    /// <summary>The remembered password for a login, or null, which means ask.</summary>
    string? SavedPassword(string key);

    /// <summary>
    /// SshPromptRouter calls this only with a non-empty password, and only after the person chose
    /// to remember it.
    /// </summary>
    void SavePassword(string key, string password);

    /// <summary>
    /// The sign-in details for a connection that has been asked for, or null when asking was cancelled.
    /// </summary>
    Task<SignInAnswer?> AskSignInAsync(SignInRequest request);

    /// <summary>
    /// Whether the certificate of a secure connection should be accepted.
    /// </summary>
    Task<CertificateTrust> AskCertificateAsync(CertificateQuestion question);

    /// <summary>
    /// The password for an SSH login, when ssh asked one instead of reading a key.
    ///
    /// Returns the text typed, or null when asking was cancelled. It defaults to none being asked, so
    /// an implementation is allowed never to ask and the connection simply fails.
    /// </summary>
    Task<SecretAnswer?> AskSecretAsync(SecretRequest request) => Task.FromResult<SecretAnswer?>(null);

    /// <summary>
    /// Whether ssh may connect to a host it has never recorded.
    ///
    /// Returns false, its default, when the host is not asked, so nothing is added to known_hosts
    /// without someone there.
    /// </summary>
    Task<bool> AskHostKeyAsync(HostKeyQuestion question) => Task.FromResult(false);
}
