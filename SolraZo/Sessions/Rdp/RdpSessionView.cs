/*
 * Shows one RDP connection: each connect reads the connection's .rdp file, builds options from it
 * and the settings, and resolves a jump-host route. A direct route starts the session at once,
 * while a jumped route first opens an SSH tunnel in the background and then points the session at
 * the tunnel's local address. Until a session exists, or when a connect fails before one starts,
 * Status and End come from the view's own fields, which EndWith sets. A counter of attempts lets a
 * late tunnel result from an earlier connect be discarded, and Close stops all later work for
 * good.
 */
using Avalonia.Controls;
using Avalonia.Media;
using SolraZo.Core;
using SolraZo.Core.Connections;
using SolraZo.Core.Rdp;
using SolraZo.Core.Sessions;
using SolraZo.Core.Files;
using SolraZo.Foundation;

namespace SolraZo.Sessions.Rdp;

/// <summary>One RDP connection and the screen the remote desktop is shown on.</summary>
public sealed class RdpSessionView : ISessionView
{
    private readonly Connection _connection;
    private readonly ISessionHost _host;
    private readonly Func<RdpSessionSettings> _settings;
    private readonly RdpCertificateStore _certificates = new(AppInfo.TrustedCertificatesFile);
    private readonly Panel _panel = new() { Background = Brushes.Black };
    private RdpSession? _session;
    private RdpScreen? _screen;
    private SessionStatus _status;
    private SessionEnd? _end;
    private bool _closed;
    /// <summary>
    /// The route and server the current tunnel was opened for; it is reset together with the
    /// tunnel, so SameTunnel cannot match a tunnel that has been disposed.
    /// </summary>
    private (IReadOnlyList<JumpHop> Hops, string Host, int Port) _tunnelFor = ([], "", 0);
    private SshTunnel? _tunnel;
    private CancellationTokenSource? _opening;
    /// <summary>
    /// Raised once for each Connect that gets past the closed check; ThroughTunnelAsync compares it
    /// with the value it started with to spot a newer connect or reconnect.
    /// </summary>
    private int _attempt;

    public RdpSessionView(Connection connection, ISessionHost host, Func<RdpSessionSettings> settings)
    {
        _connection = connection;
        _host = host;
        _settings = settings;
    }

    public Control View => _panel;
    /// <summary>
    /// A live session's status wins, so the fields only matter before a session exists or after a
    /// failure that left none.
    /// </summary>
    public SessionStatus Status => _session?.Status ?? _status;
    public SessionEnd? End => _session?.End ?? _end;
    public event Action? StatusChanged;

    /// <summary>Whether the connection asked for full screen.</summary>
    public bool StartsInFullScreen => _session?.Options.FullScreen ?? false;

    public void Start() => Connect(useSavedPassword: true);

    /// <summary>
    /// After a failed sign-in the saved password is skipped, and the password is asked for instead;
    /// with no End yet the saved one is tried.
    /// </summary>
    public void Reconnect() => Connect(End?.SignInFailed != true);

    public void EnterPassword() => Connect(useSavedPassword: false);

    /// <summary>A switched-to tab takes the keyboard focus back.</summary>
    public void FocusSession()
    {
        if (Status == SessionStatus.Connected) _screen?.Focus();
    }

    public void Close()
    {
        // Once set, Connect returns at once and a tunnel that opens later is disposed, so nothing
        // is shown after Close.
        if (_closed) return;
        _closed = true;
        _screen?.Shutdown();
        _session?.Dispose();
        _panel.Children.Clear();
        CloseTunnel();
    }

    private void CloseTunnel()
    {
        _opening?.Cancel();
        _opening = null;
        _tunnel?.Dispose();
        _tunnel = null;
        _tunnelFor = ([], "", 0);
    }

    private void EndWith(SessionEnd end)
    {
        _status = SessionStatus.Ended;
        _end = end;
        StatusChanged?.Invoke();
    }

    private void Connect(bool useSavedPassword)
    {
        if (_closed) return;
        // Measured before the old screen is shut down, so a reconnect asks for the same device
        // size; the first connect measures the empty panel instead.
        var size = _screen?.DevicePixels() ?? RdpScreen.DevicePixels(_panel);
        _screen?.Shutdown();
        _session?.Dispose();
        _panel.Children.Clear();
        _screen = null;
        _session = null;
        _opening?.Cancel();
        _opening = null;

        // A .rdp file that cannot be read is one failed connection, not a crash.
        int attempt = ++_attempt;
        RdpFile file;
        try { file = RdpFile.Load(_connection.Path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            CloseTunnel();
            EndWith(new SessionEnd(RdpErrors.CouldNotStart, false));
            return;
        }

        var options = RdpOptionsBuilder.From(_connection.Name, _connection.Path, file, _settings(), AppInfo.Home,
            Directory.Exists, RdpLocalKeyboard.WindowsLayout);
        var route = JumpHosts.Resolve(_connection.Path, _connection.Folder, file.String(JumpHosts.RdpKey), AppInfo.Home);
        if (route.Error is { } error)
        {
            CloseTunnel();
            EndWith(new SessionEnd(error, false));
            return;
        }

        if (!route.IsDirect)
        {
            // A desktop gateway is a way in of its own.
            if (options.Gateway.Length > 0)
            {
                CloseTunnel();
                EndWith(new SessionEnd(L.T("Jump_RdpGateway", "A remote desktop with a gateway cannot also go through a jump host."), false));
                return;
            }

            if (!JumpHosts.IsSafeHost(options.Host))
            {
                CloseTunnel();
                EndWith(new SessionEnd(L.T("Jump_BadServer", "This server name cannot be used through a jump host."), false));
                return;
            }

            // The tunnel stays for reconnecting, but a different server or route needs a new one.
            if (_tunnel is { IsAlive: true } live && SameTunnel(route.Hops, options.Host, options.Port))
            {
                // The tunnel is kept between reconnects, so only the address the session dials
                // changes.
                StartSession(options with { ConnectAddress = live.Address }, size, useSavedPassword);
                return;
            }

            CloseTunnel();
            // With no session yet, this is what Status reports while the tunnel opens.
            _status = SessionStatus.Connecting;
            _end = null;
            StatusChanged?.Invoke();
            var cancel = _opening = new CancellationTokenSource();
            _ = ThroughTunnelAsync(attempt, route.Hops, options, size, useSavedPassword, cancel.Token);
            return;
        }
        CloseTunnel();
        StartSession(options, size, useSavedPassword);
    }

    private bool SameTunnel(IReadOnlyList<JumpHop> hops, string host, int port)
    {
        // Hops must match in order by their own equality, the server name ignores case, and the
        // port must be equal.
        return _tunnelFor.Hops.SequenceEqual(hops) && string.Equals(_tunnelFor.Host, host, StringComparison.OrdinalIgnoreCase) && _tunnelFor.Port == port;
    }

    private async Task ThroughTunnelAsync(int attempt, IReadOnlyList<JumpHop> hops, RdpOptions options, (int Width, int Height, int Scale) size,
        bool useSavedPassword, CancellationToken cancel)
    {
        SshTunnel? tunnel = null;
        SessionEnd? failed = null;
        try { tunnel = await SshTunnel.OpenAsync(new TunnelContext(_host, new ProcessToolRunner(), AppInfo.ExecutablePath), options.Name, hops, options.Host, options.Port, cancel); }
        catch (OperationCanceledException) { return; }
        catch (JumpException exception) { failed = new SessionEnd(exception.Cancelled ? null : exception.Message, false); }

        // A result for a closed view or an outdated attempt is disposed rather than used.
        if (_closed || attempt != _attempt)
        {
            tunnel?.Dispose();
            return;
        }

        if (failed != null || tunnel == null)
        {
            // A tunnel that came back null without an exception still ends the session, with no
            // message.
            EndWith(failed ?? new SessionEnd(null, false));
            return;
        }

        _tunnel = tunnel;
        _tunnelFor = (hops, options.Host, options.Port);
        StartSession(options with { ConnectAddress = tunnel.Address }, size, useSavedPassword);
    }

    private void StartSession(RdpOptions options, (int Width, int Height, int Scale) size, bool useSavedPassword)
    {
        // The session's events come back to the UI thread.
        var session = new RdpSession(options, _host, _certificates, Path.Combine(AppInfo.SettingsFolder, "FreeRDP"), post: (Action action) => Avalonia.Threading.Dispatcher.UIThread.Post(action));
        var screen = new RdpScreen(session);
        _session = session;
        _screen = screen;
        _panel.Children.Add(screen);
        session.StatusChanged += () =>
        {
            // Events from a session that has since been replaced are ignored, so an old connection
            // cannot change this tab's status.
            if (!_closed && ReferenceEquals(_session, session)) StatusChanged?.Invoke();
        };

        // Uses the measured size unless the connection asks for full resolution, in which case
        // RdpDesktopSize decides what is requested.
        var (width, height, scale) = RdpDesktopSize.ForStart(size.Width, size.Height, size.Scale, options.FullResolution);
        session.Start(width, height, scale, useSavedPassword);
    }
}
