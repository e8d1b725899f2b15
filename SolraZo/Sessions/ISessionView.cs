using System;
using Avalonia.Controls;
using SolraZo.Core.Sessions;

namespace SolraZo.Sessions;

/// <summary>
/// A session of any kind as the window sees it: the control it shows in its tab, how it stands,
/// and the few things the window asks of it.
/// </summary>
public interface ISessionView
{
    Control View { get; }

    SessionStatus Status { get; }

    /// <summary>How the session ended; null while it has not.</summary>
    SessionEnd? End { get; }

    event Action? StatusChanged;

    /// <summary>Starts connecting. The manager calls it once, after the view exists.</summary>
    void Start();

    /// <summary>Connects again after the session ended.</summary>
    void Reconnect();

    /// <summary>Gives the keyboard to the session, for a tab brought to the front.</summary>
    void FocusSession();

    /// <summary>Ends the session for good; the tab is going away.</summary>
    void Close();
}
