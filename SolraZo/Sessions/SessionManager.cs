using System;
using System.Collections.Generic;
using System.Linq;
using SolraZo.Core.Connections;
using SolraZo.Core.Sessions;

namespace SolraZo.Sessions;

/// <summary>One session the app has open: a connection and whatever view is showing it.</summary>
public sealed class OpenSession(Connection connection, ISessionView view)
{
    /// <remarks>
    /// Not init-only: when a file is renamed, the connection under this session, and with it the key
    /// <see cref="SessionManager.Find"/> looks it up by, has to follow.
    /// </remarks>
    public Connection Connection { get; internal set; } = connection;

    /// <summary>
    /// Path follows Connection, so Rekey changes what Find matches.
    /// </summary>
    public string Path => Connection.Path;

    public ISessionView View { get; } = view;

    /// <remarks>
    /// Not every view is ready the moment it exists, so the manager starts each one once,
    /// after it has been created, instead of in the constructor.
    /// </remarks>
    internal bool Started { get; set; }
}

/// <summary>
/// The app's open sessions and which one is showing.
///
/// Each session has its own connection and view, the window showing the active one. A connection
/// already open comes to the front instead of opening a second copy of itself.
/// </summary>
public sealed class SessionManager
{
    private readonly Func<Connection, ISessionHost, ISessionView> _create;
    private readonly ISessionHost _host;
    private readonly List<OpenSession> _sessions;

    public SessionManager(Func<Connection, ISessionHost, ISessionView> create, ISessionHost host)
    {
        _create = create;
        _host = host;
        _sessions = [];
    }

    public IReadOnlyList<OpenSession> Sessions => _sessions;

    /// <summary>The one on screen right now, null when nothing is open.</summary>
    public OpenSession? Active { get; private set; }

    /// <summary>Raised when the set of sessions or which is active changes.</summary>
    public event Action? Changed;

    /// <summary>The open session for a connection, if there is one.</summary>
    public OpenSession? Find(string path) => _sessions.FirstOrDefault(s => s.Path == path);

    /// <summary>
    /// How an open session stands: <c>null</c> when nothing is open for the connection or its
    /// session is disconnected.
    /// </summary>
    public SessionStatus? Status(string path) => Find(path)?.View.Status is { } status and not SessionStatus.Ended ? status : null;

    public int OpenCount => _sessions.Count;

    /// <summary>
    /// Shows the connection's session, opening one first when there isn't one.
    ///
    /// Creating the view doesn't start the connection: the caller finishes whatever setup it has
    /// (passing the password, for one) and then calls <see cref="StartIfNeeded"/>, so a dialog
    /// that comes up first is on screen before there's anything for it to lose.
    /// </summary>
    public OpenSession Open(Connection connection)
    {
        // A second open of the same path reuses the view and raises Changed only if the active
        // session moved.
        var existing = Find(connection.Path);
        if (existing is not null)
        {
            Activate(existing);
            return existing;
        }

        var session = new OpenSession(connection, _create(connection, _host));
        // The handler is never removed; OnStatusChanged ignores sessions no longer in the list.
        session.View.StatusChanged += () => OnStatusChanged(session);
        _sessions.Add(session);

        // The new session becomes active, and a single Changed covers both the add and the
        // activation.
        Active = session;
        Changed?.Invoke();
        return session;
    }

    /// <summary>Starts the session's client once, if the session is still open.</summary>
    public void StartIfNeeded(OpenSession session)
    {
        // A session that was closed before starting never starts.
        if (session.Started || !_sessions.Contains(session))
            return;
        // The flag is set before Start, so a StatusChanged raised inside Start can't lead to a
        // second start.
        session.Started = true;
        session.View.Start();
    }

    /// <summary>
    /// A session that disconnected with an end but no message goes away on its own. One with a
    /// message stays, so the user can read it.
    /// </summary>
    private void OnStatusChanged(OpenSession session)
    {
        // Status changes from a closed view, including one raised during its own Close, are
        // dropped.
        if (!_sessions.Contains(session))
            return;
        // A disconnect with no End at all keeps the session and only raises Changed.
        if (session.View.Status == SessionStatus.Ended &&
            session.View.End is { Message: null })
            Close(session);
        else
            Changed?.Invoke();
    }

    /// <summary>The session that's on screen moves to this one. No-op when it already is.</summary>
    public void Activate(OpenSession session)
    {
        if (Active == session)
            return;
        Active = session;
        Changed?.Invoke();
    }

    /// <summary>
    /// Takes a session out of the set and disconnects it.
    ///
    /// Closing the session that's on screen leaves no session active.
    /// </summary>
    public void Close(OpenSession session)
    {
        var at = _sessions.IndexOf(session);
        if (at < 0)
            return;
        // The session is removed before View.Close, so a StatusChanged raised there doesn't close
        // it a second time.
        _sessions.RemoveAt(at);

        // No other session is activated in its place.
        if (Active == session)
            Active = null;

        // A view that throws while closing is logged; the session stays removed and Changed still
        // fires.
        try
        {
            session.View.Close();
        }
        catch (Exception e)
        {
            App.Log(e);
        }

        Changed?.Invoke();
    }

    /// <summary>Disconnects whatever is open for a connection. No-op when nothing is.</summary>
    public void Disconnect(string path)
    {
        var s = Find(path);
        if (s is not null)
            Close(s);
    }

    /// <summary>Closes every session, the window is going away.</summary>
    public void CloseAll()
    {
        // Close modifies the collection, so snapshot it first.
        foreach (var s in _sessions.ToList())
            Close(s);
    }

    /// <summary>
    /// The session still has the connection it was opened with, under its old path. Move it to the
    /// connection it's become, so a rename doesn't make it invisible and able to be opened twice.
    /// </summary>
    public void Rekey(string oldPath, Connection renamed)
    {
        var session = Find(oldPath);
        if (session is null)
            return;

        // Changed is raised so anything showing sessions by path picks up the new one.
        session.Connection = renamed;
        Changed?.Invoke();
    }
}
