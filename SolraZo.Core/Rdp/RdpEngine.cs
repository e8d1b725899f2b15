namespace SolraZo.Core.Rdp;

using System;

/// <summary>Everything known about one session before it is opened.</summary>
/// <param name="RdpFilePath">File loaded with session settings, if any.</param>
/// <param name="Host">Machine to connect to.</param>
/// <param name="User">Sign-in name, after any remembered domain is removed.</param>
/// <param name="Password">The saved password.</param>
/// <param name="ConfigFolder">Where the engine keeps its own settings, kept separate per
/// server so resize prompts and settings prompts are not shared between them.</param>
/// <param name="Width">Display size.</param>
/// <param name="Height">Display size.</param>
/// <param name="ScalePercent">Display scale, in percent.</param>
/// <param name="KeyboardLayout">Client keyboard layout identifier.</param>
/// <param name="DynamicResolution">Ask for a new size when the window is resized.</param>
/// <param name="Clipboard">Share the clipboard.</param>
/// <param name="Sound">Play sound on this machine rather than the remote one.</param>
/// <param name="DriveName">If set, a local folder is attached under this name.</param>
/// <param name="DrivePath">Folder shared with the session.</param>
/// <param name="GatewayUser">Sign-in used at the gateway, after any remembered domain is removed.</param>
/// <param name="GatewayPassword">Password used only for a gateway.</param>
public sealed record RdpEngineConfig
{
    /// <summary>File loaded with session settings, if any.</summary>
    public string RdpFilePath { get; init; } = "";

    /// <summary>Machine to connect to.</summary>
    public string Host { get; init; } = "";

    /// <summary>Sign-in name, after any remembered domain is removed.</summary>
    public string User { get { return field; } init => field = value; } = "";

    /// <summary>The saved password.</summary>
    public string Password { get { return field; } init => field = value; } = "";

    /// <summary>
    /// Where the engine keeps its own settings, kept separate per
    /// server so resize prompts and settings prompts are not shared between them.
    /// </summary>
    public string ConfigFolder { get { return field; } init => field = value; } = "";

    /// <summary>Display size.</summary>
    public int Width { get; init; }

    /// <summary>Display size.</summary>
    public int Height { get; init; }

    /// <summary>Display scale, in percent.</summary>
    public int ScalePercent { get { return field; } init => field = value; } = 100;

    /// <summary>Client keyboard layout identifier.</summary>
    public uint KeyboardLayout { get; init; }

    /// <summary>Ask for a new size when the window is resized.</summary>
    public bool DynamicResolution { get; init; }

    /// <summary>Share the clipboard.</summary>
    public bool Clipboard { get; init; }

    /// <summary>Play sound on this machine rather than the remote one.</summary>
    public bool Sound { get; init; }

    /// <summary>If set, a local folder is attached under this name.</summary>
    public string DriveName { get { return field; } init => field = value; } = "";

    /// <summary>Folder shared with the session.</summary>
    public string DrivePath { get { return field; } init => field = value; } = "";

    /// <summary>
    /// Sign-in used at the gateway, after any remembered domain is removed.
    ///
    /// Allowed to differ from the account used at the host, so the one machine that allows
    /// remote sign-in does not have to stand in for the whole network.
    /// </summary>
    public string GatewayUser { get { return field; } init => field = value; } = "";

    /// <summary>Password used only for a gateway.</summary>
    public string GatewayPassword { get { return field; } init => field = value; } = "";
}

/// <summary>The sign-in the server asked for, already separated into its parts.</summary>
public sealed record RdpCredentials(string User, string Domain, string Password);

/// <summary>Words for why a connection failed.
///
/// This is the point of the program: the messages the engine itself gives back are
/// unreadable codes, and the person is the one closest to it.
///
/// The informational codes are last for a reason. Most sessions end with one of them, so
/// reaching them means the specific answer did not apply, and calling one of those codes
/// a failure is how a deliberate sign-out ended up announced as an error.</summary>
public static class RdpErrors
{
    /// <summary>Reason the program could not be started.</summary>
    public static string EngineMissing
    {
        get
        {
            return L.T("Rdp_EngineMissing", "The remote desktop engine is missing from this installation.");
        }
    }

    /// <summary>Reason the program could not be started.</summary>
    public static string CouldNotStart
    {
        get
        {
            return L.T("Rdp_CouldNotStart", "The session could not be started.");
        }
    }

    /// <summary>The message to show, and whether it is a sign-in failure.</summary>
    public static (string Text, bool IsLoginFailure) Describe(uint error, string name, uint info, string infoText, string host, bool wasConnected)
    {
        // Upper-cased once so matching ignores case. Has matches substrings, so order matters:
        // CONNECT_FAILED is also inside TLS_CONNECT_FAILED and ERRINFO_CONNECT_FAILED, which are
        // why those are handled first.
        var n = name.ToUpperInvariant();
        bool Has(params string[] parts) => Array.Exists(parts, part => n.Contains(part, StringComparison.Ordinal));

        // Only this branch and the expired-password branch set IsLoginFailure. Locked, disabled
        // and expired accounts do not.
        if (Has("LOGON_FAILURE", "AUTHENTICATION_FAILED", "WRONG_PASSWORD"))
        {
            return (L.T("Rdp_SignInFailed", "Sign-in failed. Check the user name and password."), true);
        }
        if (Has("ACCOUNT_LOCKED_OUT"))
        {
            return (L.T("Rdp_AccountLockedOut", "This account is locked out."), false);
        }
        if (Has("ACCOUNT_DISABLED"))
        {
            return (L.T("Rdp_AccountDisabled", "This account is disabled."), false);
        }
        if (Has("ACCOUNT_EXPIRED"))
        {
            return (L.T("Rdp_AccountExpired", "This account has expired."), false);
        }
        if (Has("PASSWORD_EXPIRED", "PASSWORD_CERTAINLY_EXPIRED", "PASSWORD_MUST_CHANGE"))
        {
            return (L.T("Rdp_PasswordExpired", "The password has expired and must be changed first."), true);
        }
        // ACCESS_DENIED matches any name that contains it, so every such name is reported as the
        // account not being allowed.
        if (Has("ACCOUNT_RESTRICTION", "LOGON_TYPE_NOT_GRANTED", "INSUFFICIENT_PRIVILEGES", "ACCESS_DENIED"))
        {
            return (NotAllowed(host), false);
        }
        if (Has("CONNECT_CANCELLED"))
        {
            // A null Text means there is no message: the connection was cancelled, not failed.
            return (null, false);
        }
        if (Has("DNS_ERROR", "DNS_NAME_NOT_FOUND"))
        {
            return (L.F("Rdp_ServerNotFound", "The server \"{0}\" could not be found.", host), false);
        }

        // TLS_CONNECT_FAILED is the same failure the engine reports once the listener has
        // already gone, so it has to be checked before that case claims it: the host
        // refusing the connection reads as "Unreachable" when it was not.
        if (Has("TLS_CONNECT_FAILED", "SECURITY_NEGO"))
        {
            return (L.F("Rdp_NoSecureConnection", "A secure connection to {0} could not be set up.", host), false);
        }

        // ERRINFO_CONNECT_FAILED is the engine's word for a sideband the host has already
        // declined, which is exactly what a sign-in the host no longer accepts produces.
        // Taking it for network trouble told somebody leaving a session that the host could
        // not be reached, when it was answering fine.
        if (!name.StartsWith("ERRINFO_", StringComparison.OrdinalIgnoreCase) &&
            Has("CONNECT_FAILED", "CONNECT_TRANSPORT_FAILED", "TIMEOUT", "ACTIVATION_TIMEOUT", "CONNECT_UNDEFINED"))
        {
            // The same transport failure reads as a lost connection after the session was up, and
            // as unreachable before it.
            return (wasConnected
                ? Lost(host)
                : L.F("Rdp_Unreachable", "{0} cannot be reached. Check the network or VPN.", host), false);
        }

        // The info code is consulted only when no name rule above matched. Codes not listed here,
        // such as 8 or 10, fall through to the checks below.
        switch (info)
        {
            // Sign-out and disconnect are the only ways out that ask for nothing: the
            // session ended where it was meant to, and saying so would teach people to
            // dismiss messages that matter. Opening has not ended anything yet.
            case 1:
            case 2:
            case 11:
            case 12:
                return (wasConnected ? null : L.F("Rdp_ClosedConnection", "{0} closed the connection.", host), false);
            case 3:
                return (L.T("Rdp_EndedIdle", "The session ended because it was idle for too long."), false);
            case 4:
                return (L.T("Rdp_EndedTimeLimit", "The session ended because its time limit was reached."), false);
            case 5:
                return (L.T("Rdp_EndedReplaced", "Disconnected because someone else connected to this session."), false);
            case 6:
                return (L.T("Rdp_ServerOutOfMemory", "The server is running out of memory."), false);
            case 7:
                return (L.T("Rdp_ServerRefused", "The server refused the connection."), false);
            case 9:
                return (NotAllowed(host), false);
        }

        // Nothing at all, which is what a deliberate sign-out gives back: the session did
        // not fail, it ended without saying why.
        if (error == 0 && info == 0)
        {
            // After a session was up, nothing to report. Before it, the host closing with no code
            // is still worth saying.
            return (wasConnected ? null : L.F("Rdp_ClosedConnection", "{0} closed the connection.", host), false);
        }

        // The engine's own text is shown as given when it has one.
        if (infoText.Length > 0)
        {
            return (infoText, false);
        }
        if (wasConnected)
        {
            return (Lost(host), false);
        }
        // Without a name, the error is shown in lowercase hex with no prefix: 131084 appears as
        // "2000c".
        var code = name.Length == 0 ? error.ToString("x", System.Globalization.CultureInfo.InvariantCulture) : name;
        return (L.F("Rdp_ConnectionFailed", "The connection to {0} failed. ({1})", host, code), false);
    }

    /// <summary>
    /// Shared by the access-denied names and info code 9 so both read the same.
    /// </summary>
    private static string NotAllowed(string host)
    {
        return L.F("Rdp_NotAllowed", "This account is not allowed to sign in to {0} remotely.", host);
    }

    /// <summary>
    /// Used both for transport failures and for unexplained endings once the session had been
    /// connected.
    /// </summary>
    private static string Lost(string host)
    {
        return L.F("Rdp_Lost", "The connection to {0} was lost.", host);
    }
}
