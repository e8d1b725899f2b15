/*
 * Runs one VNC session in a black panel. Connect loads the connection file and picks a password.
 * When the route has jump hosts, it opens an SSH tunnel first, then starts a VncClient and shows
 * its VncScreen. Each Connect begins with Stop, which raises _attempt and tears down the previous
 * client, screen and tunnel. Client callbacks are posted to the UI thread and run only while their
 * attempt is current and the view is open. A sign-in refusal when no password was tried leads to a
 * prompt through the host and a new Connect with the answer.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using SolraZo.Core.Connections;
using SolraZo.Core.Files;
using SolraZo.Core.Sessions;
using SolraZo.Core.Vnc;
using SolraZo.Foundation;
using SolraZo.Resources;

namespace SolraZo.Sessions.Vnc;

/// <summary>
/// One VNC connection. It signs in with the saved password, or asks for one through the session
/// host when the server wants a password it doesn't have.
/// </summary>
public sealed class VncSessionView : ISessionView
{
    private readonly Connection _connection;
    private readonly ISessionHost _host;
    private readonly Panel _panel = new() { Background = Brushes.Black };
    private VncClient? _client;
    private VncScreen? _screen;
    private SshTunnel? _tunnel;
    /// <summary>
    /// Set while a tunnel opens, so Stop can cancel it.
    /// </summary>
    private CancellationTokenSource? _opening;
    private SessionStatus _status;
    private SessionEnd? _end;
    private bool _closed;
    /// <summary>Raised by each attempt, so events of an older client are dropped.</summary>
    private int _attempt;

    public VncSessionView(Connection connection, ISessionHost host)
    {
        _connection = connection;
        _host = host;
    }

    public Control View => _panel;
    public SessionStatus Status => _status;
    public SessionEnd? End => _end;
    public event Action? StatusChanged;

    public void Start() => Connect(null);

    /// <summary>After a failed sign-in the saved password is not tried again: the person is asked.</summary>
    public void Reconnect()
    {
        if (_end?.SignInFailed == true) EnterPassword();
        else Connect(null);
    }

    public void EnterPassword() => _ = AskAndConnectAsync();

    public void FocusSession()
    {
        // Focus goes to the screen only once connected.
        if (_status == SessionStatus.Connected) _screen?.Focus();
    }

    public void Close()
    {
        if (_closed) return;
        _closed = true;
        Stop();
    }

    private void Stop()
    {
        // Raised first, so every pending callback and tunnel result of the old client becomes
        // stale.
        _attempt++;
        _opening?.Cancel();
        _opening = null;
        _screen?.Shutdown();
        _client?.Stop();
        _panel.Children.Clear();
        _screen = null;
        _client = null;
        _tunnel?.Dispose();
        _tunnel = null;
    }

    private void SetStatus(SessionStatus status, SessionEnd? end = null)
    {
        _status = status;
        _end = end;
        StatusChanged?.Invoke();
    }

    private async Task AskAndConnectAsync()
    {
        if (_closed) return;
        // The user may be left empty.
        var answer = await _host.AskSignInAsync(new SignInRequest(_connection.Name, _connection.User, UserOptional: true));
        if (_closed) return;
        if (answer is null)
        {
            // A dismissed prompt ends the session marked as a sign-in failure.
            SetStatus(SessionStatus.Ended, new SessionEnd(Strings.Vnc_SignInFailed, true));
            return;
        }
        Connect(answer);
    }

    /// <summary>Connects with the given answer, or with the saved password when there is none.</summary>
    private async void Connect(SignInAnswer? answer)
    {
        if (_closed) return;
        Stop();
        // Captured after Stop has raised the counter, so it identifies this attempt.
        int attempt = _attempt;
        SetStatus(SessionStatus.Connecting);

        ConnectionFile file;
        try { file = ConnectionFile.Load(_connection.Path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            SetStatus(SessionStatus.Ended, new SessionEnd(Strings.Session_CouldNotStart));
            return;
        }
        // A host that is empty after trimming ends the session.
        string server = file.Host.Trim();
        // Uses the VNC default port when the file gives none.
        int port = file.Port(ConnectionKinds.DefaultPort(ConnectionKind.Vnc));
        // The answer's user takes precedence over the file's.
        string user = answer?.User ?? file.User;
        if (server.Length == 0)
        {
            SetStatus(SessionStatus.Ended, new SessionEnd(Strings.Vnc_NoServer));
            return;
        }
        // An answer to remember is kept under the key the saved password is looked up by.
        if (answer is { Remember: true, Password.Length: > 0 })
            _host.SavePassword(ConnectionFile.PasswordKey(user, server), answer.Password);
        // Falls back to the saved password under the same key, then to empty. An empty password is
        // what lets a later sign-in refusal prompt.
        string password = answer?.Password ?? _host.SavedPassword(ConnectionFile.PasswordKey(user, server)) ?? "";

        var route = JumpHosts.Resolve(_connection.Path, _connection.Folder, file.JumpHost, AppInfo.Home);
        if (route.Error is { } error)
        {
            SetStatus(SessionStatus.Ended, new SessionEnd(error));
            return;
        }
        if (!route.IsDirect)
        {
            // The host must pass IsSafeHost before it is given to the tunnel.
            if (!SshJump.IsSafeHost(server))
            {
                SetStatus(SessionStatus.Ended, new SessionEnd(Strings.Jump_BadServer));
                return;
            }
            var cancel = _opening = new CancellationTokenSource();
            SshTunnel tunnel;
            try { tunnel = await SshTunnel.OpenAsync(new TunnelContext(_host, new ProcessToolRunner(), AppInfo.ExecutablePath), _connection.Name, route.Hops, server, port, cancel.Token); }
            catch (OperationCanceledException) { return; }
            catch (JumpException e)
            {
                // Only the current attempt reports the failure; a cancelled jump shows no text.
                if (attempt == _attempt) SetStatus(SessionStatus.Ended, new SessionEnd(e.Cancelled ? null : e.Message));
                return;
            }
            // A newer attempt or a Close came while the tunnel opened, so this one is unused.
            if (_closed || attempt != _attempt)
            {
                tunnel.Dispose();
                return;
            }
            // From here the client connects to the tunnel's end instead of the server.
            _tunnel = tunnel;
            (server, port) = (_tunnel.Host, _tunnel.Port);
        }

        var client = new VncClient(new VncFrame());
        var screen = new VncScreen(client);
        _client = client;
        _screen = screen;
        _panel.Children.Add(screen);
        // Every client event goes through Post, so a callback of a stopped or replaced client does
        // nothing.
        void Post(Action action) => Dispatcher.UIThread.Post(() => { if (!_closed && attempt == _attempt) action(); });
        client.Connected = (_, _, _) => Post(() =>
        {
            SetStatus(SessionStatus.Connected);
            screen.Refresh();
            screen.Focus();
        });
        client.Resized = (_, _) => Post(screen.Refresh);
        client.Updated = () => Post(screen.Refresh);
        client.CursorChanged = cursor => Post(() => screen.SetCursor(cursor));
        client.ClipboardReceived = text => Post(() => screen.ClipboardFromServer(text));
        // noPassword is true only when there was neither an answer nor a saved password.
        client.Ended = failure => Post(() => Ended(failure, answer is null && password.Length == 0));
        client.Start(server, port, user, password);
    }

    /// <summary>
    /// A server that wants a password nobody gave is asked for one; any other failure ends the
    /// session with its text.
    /// </summary>
    private void Ended(VncException? failure, bool noPassword)
    {
        // Shuts down the screen and tunnel; the client itself isn't stopped here.
        _screen?.Shutdown();
        _tunnel?.Dispose();
        _tunnel = null;
        // Prompts only for a sign-in failure without Detail when no password was tried.
        if (failure?.Failure == VncFailure.SignIn && failure.Detail is null && noPassword)
        {
            EnterPassword();
            return;
        }
        // A failure with Detail "user" asks for a user name. Sign-in endings are flagged so
        // Reconnect prompts, and a null failure falls to the lost-connection text.
        SetStatus(SessionStatus.Ended, failure?.Failure switch
        {
            VncFailure.SignIn => new SessionEnd(failure.Detail == "user" ? Strings.Vnc_NeedsUser : Strings.Vnc_SignInFailed, true),
            VncFailure.Unreachable => new SessionEnd(Strings.Vnc_Unreachable),
            VncFailure.Unsupported => new SessionEnd(Strings.Vnc_Unsupported),
            _ => new SessionEnd(Strings.Vnc_Lost),
        });
    }
}
