namespace SolraZo.Core.Sessions;

/// <summary>How a session ended, and whether it was because signing in failed.</summary>
public sealed record SessionEnd(string? Message, bool SignInFailed = false);

/// <summary>
/// What a sign-in dialog is asked. UserEditable says whether the user name may be changed;
/// UserOptional says the entry may come back empty.
/// </summary>
public sealed record SignInRequest(
    string Server,
    string User,
    bool UserEditable = true,
    bool Gateway = false,
    bool UserOptional = false);

/// <summary>What a completed dialog hands the connect step.</summary>
public sealed record SignInAnswer(string User, string Password, bool Remember);

/// <summary>A prompt for a secret on a connection, and whether remembering the answer is offered.</summary>
public sealed record SecretRequest(string Connection, string Prompt, bool OfferRemember);

/// <summary>
/// The reply to a SecretRequest. Text is nullable, so no answer can be told apart from an empty
/// one.
/// </summary>
public sealed record SecretAnswer(string? Text, bool Remember);
