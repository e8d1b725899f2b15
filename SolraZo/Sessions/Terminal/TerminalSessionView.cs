using SolraZo.Core;
using SolraZo.Core.Connections;
using SolraZo.Core.Files;
using SolraZo.Core.Sessions;
using SolraZo.Core.Terminal;
using SolraZo.Foundation;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace SolraZo.Sessions.Terminal;

/// <summary>
/// One SSH or Telnet session inside a tab. An SSH connection starts the local
/// <c>ssh</c> program (<see cref="SshCommand"/>).
/// </summary>
public sealed class TerminalSessionView : ISessionView
{
	private readonly Connection _connection;
	private readonly ISessionHost _host;
	private readonly string _appExecutable;
	private readonly TerminalControl _terminal;
	private readonly ScrollBar _scrollBar;
	private readonly Grid _view;
	private ITerminalSession? _session;
	private bool _closed;
	private bool _started;
	private bool _ended;
	private bool _updatingScrollBar;

	/// <summary>Tells when the SSH session has signed in.</summary>
	private SignInMarker? _marker;
	private CancellationTokenSource? _markerWatch;
	private bool _signedIn;

	/// <summary>Output arrived from the device. Set on the receive thread.</summary>
	private volatile bool _heard;

	/// <summary>Whether this tab currently takes part.</summary>
	private bool _tookPart;

	/// <summary>The SSH jump end for a device that only speaks Telnet.</summary>
	private SshTunnel? _tunnel;

	private CancellationTokenSource? _opening;

	/// <summary>Numbers connection attempts, so a stale one does not reopen a closed tab.</summary>
	private int _attempt;

	/// <summary>Replaces the SSH client, for the tests. Null in real use.</summary>
	internal static Func<ConnectionFile, string, ITerminalSession?>? SshSessionForTests { get; set; }

	/// <summary>Replaces how a Telnet device is reached through a jump host, for the tests.</summary>
	internal static Func<TunnelContext, TunnelContext>? TunnelForTests { get; set; }

	/// <summary>Follows the Telnet sign-in prompts on the screen.</summary>
	private TelnetSignIn _telnetSignIn = new();

	public TerminalSessionView(Connection connection, ISessionHost host, string appExecutable, double fontSize = 13)
	{
		_connection = connection;
		_host = host;
		_appExecutable = appExecutable;

		// Sizes under 8 fall back to 13; NaN fails the test and falls back too.
		_terminal = new TerminalControl(TerminalEmulator.DefaultScrollback) { FontSize = fontSize >= 8 ? fontSize : 13 };
		_terminal.Input += OnInput;
		// With a group on, the coordinator gets the input and decides where it is shown; otherwise
		// it is shown here at once.
		_terminal.Typed += input =>
		{
			if (Typed is { } typed)
			{
				typed(input);
				return;
			}
			Receive(input);
		};
		_terminal.Resized += (columns, rows) => _session?.Resize(columns, rows);
		_terminal.ViewChanged += UpdateScrollBar;

		// A Telnet device signs in at a name prompt and a password prompt, so
		// the Telnet side reads the visible screen.
		if (connection.Kind == ConnectionKind.Telnet)
		{
			// _heard is set on the receive thread, so the screen is read again only after output
			// arrived. It is cleared before reading, so output landing during the read sets it
			// again.
			_terminal.ViewChanged += () =>
			{
				if (!_heard)
				{
					return;
				}
				_heard = false;
				_telnetSignIn.Heard(SignIn.WhereStopped(_terminal.Terminal));
				UpdateTakesPart();
			};
		}

		_scrollBar = new ScrollBar
		{
			Orientation = Orientation.Vertical,
			Minimum = 0,
			AllowAutoHide = true,
			Margin = new Thickness(8, 0, 0, 0),
			IsVisible = false,
		};
		// _updatingScrollBar is set while UpdateScrollBar moves the bar, so that change is not
		// sent back to the terminal as a scroll.
		_scrollBar.ValueChanged += (_, e) =>
		{
			if (!_updatingScrollBar)
			{
				_terminal.ScrollTo((int)Math.Round(e.NewValue));
			}
		};

		_view = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("*,Auto"),
			Background = Brushes.Black,
		};
		Grid.SetColumn(_scrollBar, 1);
		_view.Children.Add(_terminal);
		_view.Children.Add(_scrollBar);
	}

	public Control View => _view;
	public SessionStatus Status { get; private set; } = SessionStatus.Connecting;
	public SessionEnd? End { get; private set; }
	public event Action? StatusChanged;

	public double FontSize
	{
		get => _terminal.FontSize;
		set => _terminal.FontSize = value;
	}

	/// <summary>
	/// A key pressed or text typed here, for the coordinator to send on to
	/// the other sessions. Null when no group is on.
	/// </summary>
	public Action<TerminalInput>? Typed { get; set; }

	/// <summary>Shows input that came from this group, here or from another session.</summary>
	public void Receive(TerminalInput input, bool here = true)
	{
		// Input from this tab is always shown; input from another tab is shown only while this tab
		// takes part.
		if (_closed || (!here && !TakesPartInTypeInAll))
		{
			return;
		}
		_terminal.Receive(input);
	}

	/// <summary>
	/// Whether this tab should answer when the group is sent somewhere else.
	///
	/// Connecting and closed tabs stay out, and so does one whose device has not answered
	/// the sign-in yet: a key sent in the meantime would go onto its name or password
	/// prompt rather than into its command line.
	/// </summary>
	public bool TakesPartInTypeInAll =>
		!_closed && Status == SessionStatus.Connected && (_connection.Kind != ConnectionKind.Telnet ? _signedIn : !_telnetSignIn.IsAsking);

	/// <summary>Raised when <see cref="TakesPartInTypeInAll"/> changes.</summary>
	public Action? TakesPartChanged { get; set; }

	private void UpdateTakesPart()
	{
		var now = TakesPartInTypeInAll;
		// TakesPartChanged fires only on a real change.
		if (now == _tookPart)
		{
			return;
		}
		_tookPart = now;
		TakesPartChanged?.Invoke();
	}

	/// <summary>
	/// Waits for the SSH session to mark that it has signed in.
	/// </summary>
	/// <remarks>
	/// The wait runs on a background thread, and the tab takes part only once the
	/// mark is there: until then a keystroke sent from another tab could go onto its
	/// sign-in prompt.
	/// </remarks>
	private void WatchSignIn(SignInMarker marker, ITerminalSession session)
	{
		// The token is kept in a local, so clearing _markerWatch later cannot swap the token this
		// wait uses.
		var watch = _markerWatch = new CancellationTokenSource();
		_ = Task.Run(async () =>
		{
			if (!await marker.WaitAsync(TimeSpan.FromMilliseconds(150), watch.Token).ConfigureAwait(false))
			{
				return;
			}

			Dispatcher.UIThread.Post(() =>
			{
				// A reconnect or a close since the wait began makes this result stale.
				if (_session != session || _closed)
				{
					return;
				}
				_signedIn = true;
				UpdateTakesPart();
			});
		});
	}

	/// <summary>Stops watching for the sign-in, for a session that is gone or being closed.</summary>
	private void ForgetSignIn()
	{
		_markerWatch?.Cancel();
		_markerWatch = null;
		_marker?.Dispose();
		_marker = null;
		_signedIn = false;
		// A fresh TelnetSignIn makes a new attempt start at the prompts again.
		_telnetSignIn = new TelnetSignIn();
		_heard = false;
	}

	public void Start()
	{
		if (_started || _closed)
		{
			return;
		}
		_started = true;
		Connect();
	}

	public void Reconnect()
	{
		if (_closed || Status != SessionStatus.Ended)
		{
			return;
		}
		// Starts a new line so the new attempt's output does not join the old text.
		_terminal.Write("\r\n");
		Connect();
	}

	public void FocusSession() => _terminal.Focus(NavigationMethod.Unspecified);

	public void Close()
	{
		if (_closed)
		{
			return;
		}
		// _closed is set first, so events posted later by the session are ignored.
		_closed = true;
		_session?.Dispose();
		_session = null;
		ForgetSignIn();
		CloseTunnel();
		// Runs after _closed is set, so the group learns this tab has left.
		UpdateTakesPart();
		_terminal.Stop();
	}

	private void Connect()
	{
		// The old session, sign-in watch and tunnel go before a new attempt, so one tab never
		// holds two.
		_ended = false;
		_session?.Dispose();
		_session = null;
		ForgetSignIn();
		CloseTunnel();

		// Counted before any async work, so TelnetThroughAsync can tell whether it is still the
		// latest attempt.
		_attempt++;
		ConnectionFile file;
		try
		{
			file = ConnectionFile.Load(_connection.Path);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// An unreadable file falls back to a default file rather than throwing.
			file = new ConnectionFile();
		}

		// A host of only whitespace counts as no host.
		if (file.Host.Trim().Length == 0)
		{
			var notice = L.T("Terminal_NoServer", "This connection has no server yet.");
			_terminal.Write(notice + "\r\n");
			Finish(SessionStatus.Ended, new SessionEnd(notice, false));
			return;
		}

		ITerminalSession? session;
		if (_connection.Kind == ConnectionKind.Telnet)
		{
			var route = JumpHosts.Resolve(_connection.Path, _connection.Folder, file.JumpHost, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
			var routeError = route.Error;
			if (routeError != null)
			{
				EndWithNotice(routeError);
				return;
			}

			var host = file.Host.Trim();
			if (!route.IsDirect && !SshJump.IsSafeHost(host))
			{
				EndWithNotice(L.T("Jump_BadServer", "This server name cannot be used through a jump host."));
				return;
			}

			// Only spaces and tabs are trimmed from the user name.
			var user = file.User.Trim(' ', '\t');
			var login = new TelnetLogin(user, _host.SavedPassword(ConnectionFile.PasswordKey(user, file.Host)));
			// Clamped to a valid port: 0 becomes 1 and 70000 becomes 65535.
			var port = Math.Clamp(file.Port(23), 1, 65535);
			// ESC[2m dims the line and ESC[0m restores normal text.
			_terminal.Write("\u001b[2m" + L.F("Terminal_Connecting", "Connecting to {0}…", host) + "\u001b[0m\r\n");

			if (!route.IsDirect)
			{
				// Telnet has no jump of its own, so it goes through an SSH tunnel.
				Finish(SessionStatus.Connecting, null);
				var opening = _opening = new CancellationTokenSource();
				_ = TelnetThroughAsync(_attempt, route.Hops, host, port, login, opening.Token);
				return;
			}

			session = new TelnetTerminalSession(host, port, login);
		}
		else
		{
			var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
			var sshRoute = JumpHosts.Resolve(_connection.Path, _connection.Folder, file.JumpHost, home);
			var routeError = sshRoute.Error;
			if (routeError != null)
			{
				EndWithNotice(routeError);
				return;
			}
			if (!sshRoute.IsDirect && !SshJump.IsSafeHost(file.Host.Trim()))
			{
				EndWithNotice(L.T("Jump_BadServer", "This server name cannot be used through a jump host."));
				return;
			}
			// With the test hook set, the ssh program is not looked up.
			var ssh = (SshSessionForTests != null ? "ssh" : SshCommand.FindProgram());
			if (ssh == null)
			{
				EndWithNotice(L.T("Terminal_NoSsh", "ssh is not installed on this computer."));
				return;
			}
			// Without a marker, WatchSignIn never runs, so this SSH tab never takes part in a
			// group.
			SignInMarker? marker = SignInMarker.Create(AppInfo.RuntimeFolders);
			try
			{
				session = SshSessionForTests != null
					? SshSessionForTests(file, marker?.Path!)
					: SshTerminalSession.For(file, _connection.Name, _host, ssh, _appExecutable, home, sshRoute.Hops, marker);
			}
			catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or UnauthorizedAccessException or ArgumentException)
			{
				// The marker is not kept on failure, so it is disposed here.
				marker?.Dispose();
				EndWithNotice(ex.Message);
				return;
			}
			_marker = marker;
			if (marker is not null)
			{
				WatchSignIn(marker, session!);
			}
		}

		// Every branch that reaches this line has set session.
		Begin(session!);
	}

	private async Task TelnetThroughAsync(
		int attempt, IReadOnlyList<JumpHop> hops, string device, int port,
		TelnetLogin login, CancellationToken cancel)
	{
		SshTunnel? tunnel = null;
		string? failed = null;

		try
		{
			// An empty executable path is passed as null.
			var context = new TunnelContext(_host, new ProcessToolRunner(), _appExecutable.Length > 0 ? _appExecutable : null);
			if (TunnelForTests is { } reconfigure)
			{
				context = reconfigure(context);
			}
			tunnel = await SshTunnel.OpenAsync(context, _connection.Name, hops, device, port, cancel);
		}
		catch (OperationCanceledException)
		{
			return;
		}
		catch (JumpException ex)
		{
			// A cancelled jump leaves failed null, so only the standard ended line is written.
			failed = ex.Cancelled ? null : ex.Message;
		}

		// The tab closed or a newer attempt began while the tunnel opened: free what came through.
		if (_closed || attempt != _attempt)
		{
			tunnel?.Dispose();
			return;
		}
		if (tunnel is null)
		{
			EndWithNotice(failed);
			return;
		}

		// Kept so CloseTunnel disposes it when the session ends or the tab closes.
		_tunnel = tunnel;
		// Telnet connects to the tunnel's end, not to the device itself.
		Begin(new TelnetTerminalSession(tunnel.Host, tunnel.Port, login));
	}

	private void CloseTunnel()
	{
		_opening?.Cancel();
		_opening = null;
		_tunnel?.Dispose();
		_tunnel = null;
	}

	/// <summary>Starts a session and wires its events, whatever kind it is.</summary>
	private void Begin(ITerminalSession session)
	{
		_session = session;
		session.Output += data =>
		{
			// Output from a replaced session does not mark the screen as heard.
			if (_session == session)
			{
				_heard = true;
			}
			_terminal.Enqueue(data);
		};
		// Session events come from other threads, so they are posted to the UI thread and ignored
		// for a replaced session or a closed tab.
		session.Connected += () => Dispatcher.UIThread.Post(() =>
		{
			if (_session == session && !_closed)
			{
				Finish(SessionStatus.Connected, null);
			}
		});
		session.Ended += end => Dispatcher.UIThread.Post(() =>
		{
			if (_session == session && !_closed)
			{
				OnEnded(end);
			}
		});
		// Connecting is set before Start; Connected is posted, so the Connected status always comes after it.
		Finish(SessionStatus.Connecting, null);
		session.Start(_terminal.Terminal.Columns, _terminal.Terminal.Rows);
	}

	private void OnEnded(TerminalSessionEnd end)
	{
		_session?.Dispose();
		_session = null;
		ForgetSignIn();
		CloseTunnel();
		// Queued device output is flushed first, so the end notice follows it.
		_terminal.Flush();
		// A clean exit ends quietly, with no notice.
		if (end.ExitCode == 0)
		{
			Finish(SessionStatus.Ended, new SessionEnd(null, false));
			return;
		}
		EndWithNotice(end.Error);
	}

	/// <summary>
	/// Writes why a session ended, in dim type, where the tab itself says so,
	/// so a group with other tabs still online does not hide the reason.
	/// </summary>
	private void EndWithNotice(string? reason)
	{
		// _ended makes OnInput treat Return as a reconnect.
		_ended = true;
		if (!string.IsNullOrEmpty(reason))
		{
			_terminal.Write("\r\n" + reason.ReplaceLineEndings("\r\n"));
		}
		var line = L.T("Terminal_EndedNotice", "[Session ended. Press Return to connect again, or close the tab.]");
		// ESC[0m first clears any style the device left on.
		_terminal.Write("\r\n\u001b[0m\u001b[2m" + line + "\u001b[0m\r\n");
		Finish(SessionStatus.Ended, new SessionEnd(L.T("Terminal_SessionEnded", "Session ended"), false));
	}

	private void Finish(SessionStatus status, SessionEnd? end)
	{
		Status = status;
		End = end;
		// A closed tab raises no StatusChanged, but group membership is still updated.
		if (!_closed)
		{
			StatusChanged?.Invoke();
		}
		UpdateTakesPart();
	}

	private void OnInput(byte[] data)
	{
		if (_closed)
		{
			return;
		}
		// "Press Return to connect again".
		if (_ended)
		{
			// Any chunk holding CR or LF reconnects; other keys are dropped while ended.
			if (data.Contains((byte)'\r') || data.Contains((byte)'\n'))
			{
				Reconnect();
			}
			return;
		}
		// Input typed while connecting is dropped.
		if (Status == SessionStatus.Connected)
		{
			_session?.Send(data);
		}
	}

	private void UpdateScrollBar()
	{
		_updatingScrollBar = true;
		var scrollback = _terminal.ScrollMaximum;
		_scrollBar.IsVisible = scrollback > 0;
		_scrollBar.Maximum = scrollback;
		_scrollBar.ViewportSize = _terminal.Terminal.Rows;
		// A page scrolls one row less than the screen so a line stays in view: 24 rows gives 23,
		// and a 1-row screen still gives 1.
		_scrollBar.LargeChange = Math.Max(1, _terminal.Terminal.Rows - 1);
		_scrollBar.SmallChange = 1;
		_scrollBar.Value = _terminal.ScrollValue;
		_updatingScrollBar = false;
	}
}
