using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using SolraZo.Core.Connections;
using SolraZo.Core.Sessions;
using SolraZo.Foundation;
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
	private static string Save(string root, string name, int port, Action<ConnectionFile>? more = null)
	{
		var folder = Path.Combine(root, "Connections", "Test");
		Directory.CreateDirectory(folder);
		var file = new ConnectionFile { Host = Host, User = User };
		file.SetPort(port);
		more?.Invoke(file);
		var path = Path.Combine(folder, name);
		file.Write(path);
		return path;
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
	private static async Task Until(Func<bool> condition, string? what = null)
	{
		var clock = Stopwatch.StartNew();
		while (!condition())
		{
			if (clock.Elapsed > TimeSpan.FromSeconds(20)) Assert.Fail("Timed out: " + what);
			Dispatcher.UIThread.RunJobs();
			await Task.Delay(50);
		}
	}

	private static Task Shows(TerminalControl terminal, string text) =>
		Until(() => terminal.Terminal.ScreenText().Contains(text), text + " in\n" + terminal.Terminal.ScreenText());

	/// <summary>Types a line as keys would: the text, then Return.</summary>
	private static void Type(MainWindow window, string line)
	{
		window.KeyTextInput(line);
		window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
		window.KeyRelease(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
	}

	/// <summary>Types a command whose answer can only come from the shell, and waits for it.</summary>
	private static async Task Runs(MainWindow window, TerminalControl terminal, string tag)
	{
		Type(window, "echo " + tag + "-$((40+2))");
		await Shows(terminal, tag + "-42");
	}

	[Fact]
	public Task SshWithASavedPasswordSignsIn() => Harness.Run(async () =>
	{
		var root = Harness.NewRoot();
		var path = Save(root, "saved.sshconn", 2222);
		var window = Harness.Window(root);
		await App.Secrets.SetAsync(PasswordKey, Password);
		var (view, terminal) = await Open(window, path);
		await Until(() => view.TakesPartInTypeInAll, "signed in");
		await Runs(window, terminal, "saved");
		window.Close();
	});
}
