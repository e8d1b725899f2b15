using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia;
using SolraZo.Core.Connections;
using SolraZo.Core.Sessions;
using SolraZo.Foundation;
using SolraZo.Resources;
using SolraZo.Sessions;
using SolraZo.Sessions.Terminal;
using SolraZo.Views;

namespace SolraZo.Tests.Terminal;

/// <summary>
/// The SSH and Telnet jobs, through the main window, against the servers of .ci/servers/ssh.sh
/// (127.0.0.1:2222, jump host 2223) and telnet.sh (2323), signed in as szuser / szpass.
/// </summary>
public class TerminalTests
{
	private const string User = "szuser", Password = "szpass", Host = "127.0.0.1";
	private const string KeyFile = "/var/lib/solrazo-ci/ssh/id_ed25519";
	private static readonly string PasswordKey = ConnectionFile.PasswordKey(User, Host);

	/// <summary>A connection file in the test's location, before the window loads the location.</summary>
	private static string Save(string root, string name, int port, Action<ConnectionFile>? more = null) => Person.Save(root, name, Host, port, User, more);

	/// <summary>Where the running test's windows begin in <see cref="Harness.Opened"/>.</summary>
	private static int s_first;

	/// <summary>The main window on a new root; dialogs another test left open are not this test's.</summary>
	private static MainWindow Start(string root)
	{
		s_first = Harness.Opened.Count;
		return Harness.Window(root);
	}

	/// <summary>Ends the test's sessions, so no ssh outlives it, and its window.</summary>
	private static void Close(MainWindow window)
	{
		App.Sessions!.CloseAll();
		window.Close();
	}

	/// <summary>Opens the connection as a double click would and waits until its terminal is on screen.</summary>
	private static async Task<(TerminalSessionView View, TerminalControl Terminal)> Open(MainWindow window, string path)
	{
		window.Connect([App.Store!.Connection(path)!]);
		var view = (TerminalSessionView)App.Sessions!.Find(path)!.View;
		var terminal = ((Grid)view.View).Children.OfType<TerminalControl>().Single();
		await Until(() => terminal.IsVisible && terminal.Bounds.Width > 0);
		terminal.Focus();
		return (view, terminal);
	}

	/// <summary>Runs the UI thread's work until the condition holds, or fails after 20 seconds.</summary>
	private static Task Until(Func<bool> condition, string? what = null) => Harness.Until(condition, () => what + Screens(), 20);

	/// <summary>What every terminal shows, for a failure to tell why.</summary>
	private static string Screens() => string.Concat(App.Sessions!.Sessions.Select(s => s.View.View).OfType<Grid>()
		.SelectMany(g => g.Children.OfType<TerminalControl>()).Select(t => "\n---\n" + t.Terminal.ScreenText()));

	private static Task Shows(TerminalControl terminal, string text) =>
		Until(() => terminal.Terminal.ScreenText().Contains(text), text);

	/// <summary>Types a line as keys would: the text, then Return.</summary>
	private static void Type(TerminalControl terminal, string line)
	{
		terminal.Focus();
		TopLevel.GetTopLevel(terminal)!.KeyTextInput(line);
		Press(terminal, Key.Enter);
	}

	/// <summary>Types a command whose answer can only come from the shell, and waits for it.</summary>
	private static async Task Runs(TerminalControl terminal, string tag)
	{
		Type(terminal, "echo " + tag + "-$((40+2))");
		await Shows(terminal, tag + "-42");
	}

	/// <summary>The dialogs that are up.</summary>
	private static T[] Dialogs<T>() where T : Window => Harness.Opened.Skip(s_first).OfType<T>().Where(w => w.IsVisible).ToArray();

	/// <summary>Clicks the button with this text, as a click would.</summary>
	private static void Click(Window dialog, string text) =>
		dialog.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, text)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

	/// <summary>What a message dialog says.</summary>
	private static string Says(Window dialog) =>
		string.Join("\n", dialog.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));

	/// <summary>Accepts every host key question that is up; returns how many there were.</summary>
	private static int AcceptHostKeys()
	{
		var questions = Dialogs<MessageDialog>();
		foreach (var question in questions) Click(question, Strings.Main_Connect);
		return questions.Length;
	}

	/// <summary>Makes ssh meet these fixture servers as new hosts again.</summary>
	private static void ForgetHostKeys(params int[] ports)
	{
		foreach (var port in ports)
			Process.Start("ssh-keygen", ["-R", $"[{Host}]:{port}"])!.WaitForExit();
	}

	/// <summary>A jump host signing in with the fixture's key, referenced from a connection in the same location.</summary>
	private static string Jump(string root) =>
		JumpHosts.Reference(Path.Combine(root, "Connections"), Save(root, "jump.sshconn", 2223, f => f.IdentityFile = KeyFile));

	/// <summary>A key on the terminal, which takes the keyboard back first, as it would from a click: a dialog had it last.</summary>
	private static void Press(TerminalControl terminal, Key key, RawInputModifiers modifiers = RawInputModifiers.None)
	{
		terminal.Focus();
		var top = TopLevel.GetTopLevel(terminal)!;
		top.KeyPress(key, modifiers, PhysicalKey.None, null);
		top.KeyRelease(key, modifiers, PhysicalKey.None, null);
	}

	/// <summary>ssh is not left in the bare POSIX locale by an inherited LC_ALL=C, which would override LANG.</summary>
	[Fact]
	public void SshGetsAUtf8LocaleUnderABareLcAll()
	{
		var environment = Core.Terminal.SshCommand.Environment([new("LC_ALL", "C")], null);
		Assert.False(environment.ContainsKey("LC_ALL"));
		Assert.Equal("C.UTF-8", environment["LANG"]);
	}

	/// <summary>A combining mark from a wide block (the kana voicing mark) shares its character's two cells.</summary>
	[Fact]
	public void AMarkFromAWideBlockTakesNoColumn()
	{
		var terminal = new Core.Terminal.TerminalEmulator();
		terminal.Feed("\u304B\u3099x");
		Assert.Equal(3, terminal.CursorX);
	}

	[Fact]
	public Task SshAsksThePasswordThroughTheAppsOwnAskpass() => Harness.Run(async () =>
	{
		var root = Harness.NewRoot();
		var path = Save(root, "asked.sshconn", 2222);
		var window = Start(root);
		var (_, terminal) = await Open(window, path);
		// ssh runs this app as its askpass, which hands the prompt to the window's dialog.
		await Until(() => Dialogs<InputDialog>().Length == 1, "password dialog");
		var dialog = Dialogs<InputDialog>()[0];
		dialog.GetLogicalDescendants().OfType<TextBox>().Single(b => b.PasswordChar != '\0').Text = Password;
		Click(dialog, Strings.Main_Connect);
		await Runs(terminal, "asked");
		// Remember was ticked, so the password is kept for the next time.
		Assert.Equal(Password, await App.Secrets.GetAsync(PasswordKey));
		Close(window);
	});

	[Fact]
	public Task SshWithASavedPasswordSignsIn() => Harness.Run(async () =>
	{
		var root = Harness.NewRoot();
		var path = Save(root, "saved.sshconn", 2222);
		var window = Start(root);
		await App.Secrets.SetAsync(PasswordKey, Password);
		var (view, terminal) = await Open(window, path);
		await Until(() => view.TakesPartInTypeInAll, "signed in");
		await Runs(terminal, "saved");
		Assert.Empty(Dialogs<Window>().Where(w => w is not MainWindow));
		Close(window);
	});

	[Fact]
	public Task SshWithAKeyFileSignsIn() => Harness.Run(async () =>
	{
		var root = Harness.NewRoot();
		var path = Save(root, "key.sshconn", 2222, f => f.IdentityFile = KeyFile);
		var window = Start(root);
		var (_, terminal) = await Open(window, path);
		await Runs(terminal, "key");
		Assert.Empty(Dialogs<Window>().Where(w => w is not MainWindow));
		Close(window);
	});

	[Fact]
	public Task SshForwardsAPort() => Harness.Run(async () =>
	{
		var root = Harness.NewRoot();
		var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
		listener.Start();
		var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		// The local port leads, through the server, to the jump host's sshd.
		var path = Save(root, "forward.sshconn", 2222, f => f.Forwards = PortForwardList.Empty.Add(new PortForward(PortForwardType.Local, port, Host, 2223)));
		var window = Start(root);
		await App.Secrets.SetAsync(PasswordKey, Password);
		var (view, terminal) = await Open(window, path);
		await Until(() => view.TakesPartInTypeInAll, "signed in");
		using var client = new TcpClient();
		await client.ConnectAsync(Host, port);
		var banner = new byte[64];
		var read = await client.GetStream().ReadAsync(banner);
		Assert.StartsWith("SSH-2.0-", System.Text.Encoding.ASCII.GetString(banner, 0, read));
		Close(window);
	});

	[Fact]
	public Task SshThroughAJumpHostAsksAboutNewHostKeys() => Harness.Run(async () =>
	{
		ForgetHostKeys(2222, 2223);
		var root = Harness.NewRoot();
		var reference = Jump(root);
		var path = Save(root, "behind.sshconn", 2222, f => f.JumpHost = reference);
		var window = Start(root);
		await App.Secrets.SetAsync(PasswordKey, Password);
		var (view, terminal) = await Open(window, path);
		var asked = 0;
		// Each host ssh meets for the first time is asked about: the jump host, then the server.
		await Until(() => (asked += AcceptHostKeys()) >= 0 && view.TakesPartInTypeInAll, "signed in through the jump host");
		Assert.Equal(2, asked);
		await Runs(terminal, "jumped");
		Close(window);
	});

	[Fact]
	public Task RefusingANewHostKeyEndsTheSession() => Harness.Run(async () =>
	{
		ForgetHostKeys(2223);
		var root = Harness.NewRoot();
		var reference = Jump(root);
		var path = Save(root, "refused.sshconn", 2222, f => f.JumpHost = reference);
		var window = Start(root);
		var (view, terminal) = await Open(window, path);
		await Until(() => Dialogs<MessageDialog>().Length == 1, "host key question");
		var question = Dialogs<MessageDialog>()[0];
		Assert.Contains($"[{Host}]:2223", Says(question));
		Click(question, Strings.Common_Cancel);
		await Shows(terminal, Strings.Terminal_EndedNotice);
		Assert.Equal(SessionStatus.Ended, view.Status);
		Close(window);
	});

	[Fact]
	public Task TelnetTypesTheSavedPasswordAtItsLogin() => Harness.Run(async () =>
	{
		var root = Harness.NewRoot();
		var path = Save(root, "device.telnetconn", 2323);
		var window = Start(root);
		await App.Secrets.SetAsync(PasswordKey, Password);
		var (view, terminal) = await Open(window, path);
		// The login and password prompts were answered; the shell's prompt names the user.
		await Shows(terminal, User + "@");
		Assert.True(view.TakesPartInTypeInAll);
		await Runs(terminal, "telnet");
		Close(window);
	});

	[Fact]
	public Task TelnetThroughAJumpHostGoesThroughAnSshTunnel() => Harness.Run(async () =>
	{
		var root = Harness.NewRoot();
		var reference = Jump(root);
		var path = Save(root, "tunnelled.telnetconn", 2323, f => f.JumpHost = reference);
		var window = Start(root);
		await App.Secrets.SetAsync(PasswordKey, Password);
		var (_, terminal) = await Open(window, path);
		await Until(() => AcceptHostKeys() >= 0 && terminal.Terminal.ScreenText().Contains(User + "@"), "past the login");
		await Runs(terminal, "tunnelled");
		Close(window);
	});

	[Fact]
	public Task TypingCopyAndPaste() => Harness.Run(async () =>
	{
		var root = Harness.NewRoot();
		var path = Save(root, "clipboard.sshconn", 2222);
		var window = Start(root);
		await App.Secrets.SetAsync(PasswordKey, Password);
		var (_, terminal) = await Open(window, path);
		await Runs(terminal, "typed");
		// Ctrl+Shift+A and Ctrl+Shift+C: Select All, Copy.
		Press(terminal, Key.A, RawInputModifiers.Control | RawInputModifiers.Shift);
		Press(terminal, Key.C, RawInputModifiers.Control | RawInputModifiers.Shift);
		Harness.Settle();
		Assert.Contains("typed-42", await window.Clipboard!.TryGetTextAsync());
		await window.Clipboard!.SetTextAsync("echo pasted-$((1+1))");
		// Ctrl+Shift+V: Paste, then Return.
		Press(terminal, Key.V, RawInputModifiers.Control | RawInputModifiers.Shift);
		Press(terminal, Key.Enter);
		await Shows(terminal, "pasted-2");
		Close(window);
	});

	[Fact]
	public Task ScrollingAndResizing() => Harness.Run(async () =>
	{
		var root = Harness.NewRoot();
		var path = Save(root, "scroll.sshconn", 2222);
		var window = Start(root);
		await App.Secrets.SetAsync(PasswordKey, Password);
		var (view, terminal) = await Open(window, path);
		var bar = ((Grid)view.View).Children.OfType<ScrollBar>().Single();
		Type(terminal, "seq -f n%g 300");
		await Shows(terminal, "n300");
		Assert.True(bar.IsVisible);
		Assert.Equal(bar.Maximum, bar.Value);
		// The wheel scrolls back into what has gone off the top; the bar follows.
		window.MouseWheel(terminal.TranslatePoint(new Point(20, 20), window)!.Value, new Vector(0, 10));
		Assert.Equal(bar.Maximum - 30, bar.Value);
		// The new size reaches the server: stty reports the columns and rows the control has now.
		var columns = terminal.Terminal.Columns;
		window.Width -= 200;
		await Until(() => terminal.Terminal.Columns < columns, "narrower");
		Type(terminal, "stty size");
		await Shows(terminal, terminal.Terminal.Rows + " " + terminal.Terminal.Columns);
		// Typing brought the view back to the bottom.
		Assert.Equal(bar.Maximum, bar.Value);
		Close(window);
	});

	[Fact]
	public Task TypeInAllReachesEverySignedInTerminal() => Harness.Run(async () =>
	{
		var root = Harness.NewRoot();
		var first = Save(root, "first.sshconn", 2222);
		var second = Save(root, "second.sshconn", 2222);
		var window = Start(root);
		await App.Secrets.SetAsync(PasswordKey, Password);
		var (one, oneTerminal) = await Open(window, first);
		var (two, twoTerminal) = await Open(window, second);
		await Until(() => one.TakesPartInTypeInAll && two.TakesPartInTypeInAll, "both signed in");
		window.TurnOnTypeInAll(App.Sessions!.Sessions);
		Harness.Settle();
		Type(twoTerminal, "echo all-$((40+2))");
		await Shows(oneTerminal, "all-42");
		await Shows(twoTerminal, "all-42");
		Close(window);
	});

	[Fact]
	public Task AnEndedSessionConnectsAgainOnReturn() => Harness.Run(async () =>
	{
		var root = Harness.NewRoot();
		var path = Save(root, "again.sshconn", 2222);
		var window = Start(root);
		await App.Secrets.SetAsync(PasswordKey, Password);
		var (view, terminal) = await Open(window, path);
		await Until(() => view.TakesPartInTypeInAll, "signed in");
		Type(terminal, "exit 3");
		await Shows(terminal, Strings.Terminal_EndedNotice);
		Assert.Equal(SessionStatus.Ended, view.Status);
		Press(terminal, Key.Enter);
		await Until(() => view.TakesPartInTypeInAll, "signed in again");
		await Runs(terminal, "again");
		Close(window);
	});

	[Fact]
	public Task TheTextSizeSettingSetsTheTerminalFont() => Harness.Run(async () =>
	{
		var root = Harness.NewRoot();
		var small = Save(root, "small.telnetconn", 2323);
		var large = Save(root, "large.telnetconn", 2323);
		var window = Start(root);
		Preferences.Shared.TerminalTextSize = 10;
		var (_, smallTerminal) = await Open(window, small);
		Preferences.Shared.TerminalTextSize = 20;
		var (_, largeTerminal) = await Open(window, large);
		Assert.Equal(20, largeTerminal.FontSize);
		// The same space holds fewer, larger cells.
		Assert.True(largeTerminal.Terminal.Columns < smallTerminal.Terminal.Columns);
		Close(window);
	});
}
