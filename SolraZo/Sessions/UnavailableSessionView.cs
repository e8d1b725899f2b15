using System;
using Avalonia.Controls;
using SolraZo.Core.Sessions;
using SolraZo.Resources;

namespace SolraZo.Sessions;

/// <summary>
/// The stand-in for a session whose view can't be made. Starting it reports at once that the
/// session could not start.
/// </summary>
public sealed class UnavailableSessionView : ISessionView
{
    public SessionStatus Status { get; private set; }

    public SessionEnd? End { get; private set; }

    /// <summary>Nothing running, nothing to show.</summary>
    public Control View { get; } = new Panel();

    public event Action? StatusChanged;

    /// <summary>
    /// Start and Reconnect both end the session at once and raise StatusChanged on every call.
    /// </summary>
    public void Start() => Reconnect();

    public void Reconnect()
    {
        Status = SessionStatus.Ended;
        End = new SessionEnd(Strings.Session_CouldNotStart, SignInFailed: false);
        StatusChanged?.Invoke();
    }

    /// <summary>
    /// There is no client to focus or stop.
    /// </summary>
    public void FocusSession()
    {
    }

    public void Close()
    {
    }
}
