/*
 * Decides at startup which of several modes the process runs in: answering an ssh password prompt,
 * printing the version, a diagnostic report, a self-test, or the normal desktop app. Startup flags
 * are checked in a fixed order, and the first one that matches returns before the session bus is
 * touched. For the desktop app, Main turns the flags into one command string and tries to claim
 * the single instance over the session bus. If another process already holds it, the command is
 * handed to that process and this one exits. Otherwise the command and bus state are stored on App
 * and the Avalonia app is built and started. Diagnose and SelfTest write plain-text reports and
 * never open a window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SolraZo.Core;
using SolraZo.Core.Connections;
using SolraZo.Core.Domain;
using SolraZo.Core.Reviews;
using SolraZo.Core.Secrets;
using SolraZo.Core.Sessions;
using SolraZo.Foundation;
using SolraZo.Platform;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
namespace SolraZo;

static class Program
{
	[STAThread]
	public static int Main(string[] args)
	{
		// The app also starts itself back up as a password helper: ssh calls it back through
		// this very program, which must answer without the toolkit.
		if (Askpass.AnswerIfAsked(args, Console.Out) is {} answered)
			return answered;
		NixOS.EnsureLibraryPath(args);
		if (args.Contains("--version"))
		{
			Console.WriteLine("BelsaRel Connect " + BuildInfo.Current.SummaryText);
			return 0;
		}
		if (args.Contains("--diagnose"))
			return Diagnose.Run(Console.Out);
		// The report path is the argument right after the flag unless that argument starts with
		// "--". For example, "--self-test out.txt" writes out.txt, while "--self-test --x" falls
		// back to a file in the temp folder.
		var selfTest = Array.IndexOf(args, "--self-test");
		if (selfTest >= 0)
		{
			var path = selfTest + 1 < args.Length && !args[selfTest + 1].StartsWith("--", StringComparison.Ordinal) ? args[selfTest + 1] : Path.Combine(Path.GetTempPath(), "solrazo-selftest.txt");
			// The language is applied before the checks run, so the resource-text check looks at
			// strings in the chosen language.
			AppLanguage.Apply();
			var code = SelfTest.Run(path);
			// The report is echoed back from the file itself; "No report" appears when writing the
			// file failed.
			Console.WriteLine(File.Exists(path) ? File.ReadAllText(path) : "No report");
			return code;
		}
		var uiTesting = Array.IndexOf(args, "--ui-testing");
		var isTesting = uiTesting >= 0;
		if (isTesting)
		{
			// The default root is per process, so parallel test runs get separate settings
			// folders.
			var root = uiTesting + 1 < args.Length && !args[uiTesting + 1].StartsWith("--", StringComparison.Ordinal)
				? args[uiTesting + 1]
				: Path.Combine(Path.GetTempPath(), "solrazo-uitest-" + Environment.ProcessId);
			// Preferences is pointed at the test folder here, before the app starts, so a test run
			// does not use the user's own settings.
			Preferences.UseFolder(Path.Combine(root, "settings"));
			App.UiTestingRoot = root;
		}
		// Saved passwords live in the session bus's keyring; without that bus the app still
		// opens, but it has neither a single instance nor the means to keep a password.
		bool hasBus;
		// Only whether the connection succeeds matters here; hasBus carries that result to the
		// single-instance and App steps below.
		try { Bus.ConnectAsync().GetAwaiter().GetResult(); hasBus = true; }
		catch (Exception error)
		{
			Console.Error.WriteLine("No D-Bus session bus (" + error.Message + "): no single instance, no saved passwords.");
			hasBus = false;
		}
		// Flags are checked in a fixed priority: --quit, then --review, then --settings, then the
		// default "show". For example, "--settings network" gives "settings network", and
		// "--settings" followed by nothing or by another flag gives "settings General".
		var command = args.Contains("--quit") ? "quit"
			: args.Contains("--review") ? "review"
			: Array.IndexOf(args, "--settings") is var setting and not -1
				? "settings " + (setting + 1 < args.Length && !args[setting + 1].StartsWith("--", StringComparison.Ordinal) ? args[setting + 1] : SettingsSection.General.ToString())
				: "show";
		// UI testing runs its own instance and bypasses the single-instance handover.
		if (hasBus && !isTesting)
		{
			SingleInstance? instance;
			try
			{
				// Commands sent later by other processes reach the running App; before App.Current
				// exists, the null-conditional call drops them.
				instance = SingleInstance.TryClaimAsync((message) => App.Current?.HandleCommand(message)).GetAwaiter().GetResult();
			}
			catch (Exception error)
			{
				Console.Error.WriteLine(error.Message);
				instance = null;
			}
			// A null instance means another process holds the name or claiming failed; in both
			// cases the command is forwarded, and the exit code is 0 if the send works and 1 if it
			// throws.
			if (instance == null)
			{
				try
				{
					SingleInstance.SendAsync(command).GetAwaiter().GetResult();
				}
				catch (Exception error)
				{
					Console.Error.WriteLine(error.Message);
					return 1;
				}
				return 0;
			}
		}
		// A quit request that reaches this point had no running instance to forward to, so the
		// process exits without building a window.
		if (command == "quit")
			return 0;
		App.StartCommand = command;
		App.HasBus = hasBus;
		// With OnExplicitShutdown, closing the last window does not end the process; it ends only
		// when shutdown is requested explicitly.
		return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
	}

	public static AppBuilder BuildAvaloniaApp()
	{
		var fonts = new FontManagerOptions();
		// Each family that FontFallbacks.Cjk gives for the language about to be applied becomes a
		// fallback used only for the listed code point ranges, so text outside them keeps the
		// default fonts.
		fonts.FontFallbacks = [.. FontFallbacks.Cjk(AppLanguage.Pending().Name).Select(family => new FontFallback
		{
			FontFamily = new(family),
			UnicodeRange = UnicodeRange.Parse("U+1100-11FF, U+2E80-9FFF, U+A960-A97F, U+AC00-D7AF, U+F900-FAFF, U+FE30-FE4F, U+FF00-FFEF, U+20000-2FA1F"),
		})];
		// WmClass is the class name X11 window managers see on this app's windows.
		return AppBuilder.Configure<App>()
			.UsePlatformDetect().With(fonts)
			.With(new X11PlatformOptions { WmClass = "com.belsarel.SolraZoConnections" })
			.LogToTrace();
	}
}

/// <summary>Everything needed to find out why the app won't start or look right: where it keeps
/// its settings and files, which connections it sees, which D-Bus session and password keyring it
/// reaches, and how it's built.</summary>
public static class Diagnose
{
	/// <summary>
	/// Each fact goes on its own line so the output can be pasted into a report; the method returns
	/// 0 after writing every line.
	/// </summary>
	public static int Run(TextWriter output)
	{
		output.WriteLine("BelsaRel Connect " + BuildInfo.Current.SummaryText);
		output.WriteLine("app id: com.belsarel.SolraZoConnections");
		output.WriteLine("package: solrazo, update feed: remote-linux, product: remote");
		output.WriteLine("executable: " + AppInfo.ExecutablePath);
		var settingsFile = Path.Combine(AppInfo.UserSettingsFolder, "settings.json");
		output.WriteLine("settings folder: " + AppInfo.UserSettingsFolder + " (" + State(AppInfo.UserSettingsFolder) + ")");
		output.WriteLine("settings.json: " + SettingsState(settingsFile));
		// Locations are listed only when settings.json exists, because the shared preferences are
		// what supply them.
		if (File.Exists(settingsFile))
			foreach (var location in Preferences.Shared.Locations)
				output.WriteLine("location: " + location.Name + " | " + location.Path + " | " + LocationState(location.Path));
		output.WriteLine("data folder: " + AppInfo.LocalDataFolder + " (" + State(AppInfo.LocalDataFolder) + ")");
		output.WriteLine("cache folder: " + AppInfo.CacheFolder + " (" + State(AppInfo.CacheFolder) + ")");
		// When no machine ID can be read, the installation line says the number saved in
		// installation.json is used in its place.
		var installation = InstallationId.FromMachineId("remote", InstallationId.ReadMachineId(null));
		output.WriteLine(installation != null
			? "installation: " + installation
			: "installation: no machine ID (installation.json's number stands in)");
		output.WriteLine("secret service: " + SecretsState());
		return 0;
	}

	static string State(string folder) => Directory.Exists(folder) ? "exists" : "missing";

	/// <summary>
	/// The file is parsed only to prove it is valid JSON and is then disposed; the location count
	/// comes from Preferences.Shared, not from this parse. Only I/O, access and JSON errors are
	/// turned into "unreadable"; other exceptions pass through.
	/// </summary>
	static string SettingsState(string path)
	{
		if (!File.Exists(path))
			return "none";
		try
		{
			JsonDocument.Parse(File.ReadAllText(path)).Dispose();
			return "read, " + Preferences.Shared.Locations.Count + " location(s)";
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{
			return "unreadable (" + ex.Message + ")";
		}
	}

	static string LocationState(string folder)
	{
		if (!Directory.Exists(folder))
			return "missing";
		try
		{
			// Enumeration is lazy and skips inaccessible entries, so any remaining read error
			// surfaces inside Count, within the try. A file counts when its name ends with any
			// connection extension, ignoring case.
			var names = Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true });
			return "exists, " + names.Count(name => Remote.ConnectionExtensions.Any(extension => name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))) + " connection file(s)";
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return "unreadable (" + ex.Message + ")";
		}
	}

	/// <summary>
	/// The bus is checked first so that a missing bus is reported with its own error message before
	/// SecretService is asked.
	/// </summary>
	static string SecretsState()
	{
		try
		{
			Bus.ConnectAsync().GetAwaiter().GetResult();
		}
		catch (Exception error)
		{
			return "no session bus (" + error.Message + ")";
		}
		var secrets = SecretService.ConnectAsync().GetAwaiter().GetResult();
		if (!secrets.IsAvailable)
			return "not available";
		return $"{secrets.Count} saved password(s) under service \"SolraZo Connections\"";
	}
}

/// <summary>
/// `--self-test` writes its report to a file, so a failure shows up as a failed exit code.
/// </summary>
public static class SelfTest
{
	/// <summary>Verifies the rules the rest of the app relies on, without touching the windowing
	/// system: text, files and resources must behave the same whatever the system is.</summary>
	public static int Run(string report)
	{
		var lines = new List<string>();
		var failed = 0;
		// An exception thrown by a test counts as a failure, and its type and message line is
		// written just before that test's FAIL line.
		void check(string name, Func<bool> test)
		{
			bool ok;
			try { ok = test(); }
			catch (Exception error) { ok = false; lines.Add("      " + error.GetType().Name + ": " + error.Message); }
			lines.Add((ok ? "ok  " : "FAIL") + "  " + name);
			if (!ok) failed++;
		}
		// All files the checks create go under this per-process folder, which the finally block
		// removes; failures to delete it are ignored.
		var root = Path.Combine(Path.GetTempPath(), "solrazo-selftest-" + Environment.ProcessId);
		try
		{
			Directory.CreateDirectory(root);
			check("an .rdp file keeps its unknown lines", () =>
			{
				// The bytes include a CRLF line ending and a key the parser does not model, and
				// the test passes only if the output matches byte for byte.
				var source = System.Text.Encoding.UTF8.GetBytes("full address:s:server1.example.com\r\nwinposstr:s:0,1,0,0,800,600\r\nusername:s:alex\r\n");
				return new RdpFile(source).ToBytes().AsSpan().SequenceEqual(source);
			});
			check("a JSON connection keeps its unknown keys", () =>
			{
				var file = new ConnectionFile(System.Text.Encoding.UTF8.GetBytes("{\"host\":\"a.example.com\",\"note\":\"x\"}")) { User = "root" };
				// The expected text pins both the formatting and the key order: the kept "note"
				// key stays in place and "user" is added after it.
				return System.Text.Encoding.UTF8.GetString(file.ToBytes()) == "{\n  \"host\" : \"a.example.com\",\n  \"note\" : \"x\",\n  \"user\" : \"root\"\n}";
			});
			check("the store creates, renames, moves and deletes files", () =>
			{
				using var store = new ConnectionStore([new SolraZo.Core.Connections.Location("Test", Path.Combine(root, "location"))], new HomeTrash(Path.Combine(root, "trash")));
				store.AddLocation(Path.Combine(root, "location"));
				var folder = store.CreateFolder("Test");
				var id = folder is null ? null : store.CreateConnection(folder, ConnectionKind.Ssh);
				if (id is null || store.Connection(id) is not { } connection) return false;
				// Saving the draft named "switch" must produce switch.sshconn at the top of the
				// location; deleting it must move it under trash/files.
				var saved = store.Save(store.Draft(connection) with { Name = "switch", Host = "192.0.2.1", Folder = "Test" }, connection);
				if (saved is null || !File.Exists(Path.Combine(root, "location", "switch.sshconn"))) return false;
				store.Delete([saved]);
				return !File.Exists(saved) && File.Exists(Path.Combine(root, "trash", "files", "switch.sshconn"));
			});
			check("the askpass helper answers a password prompt once", () =>
			{
				using var server = new AskpassServer("secret", 1, Path.Combine(root, "ask"));
				var first = new StringWriter();
				var again = new StringWriter();
				// All three calls must hold: the first prompt gets "secret" with exit code 0, a
				// repeat of the same prompt is refused, and a passphrase prompt is refused.
				return Askpass.Answer(server.SocketPath, "alex@host's password:", first) is 0 && first.ToString().Trim() == "secret"
					&& Askpass.Answer(server.SocketPath, "alex@host's password:", again) is not 0
					&& Askpass.Answer(server.SocketPath, "Enter passphrase for key:", new StringWriter()) is not 0;
			});
			check("passwords are kept by key without regard to case", () =>
			{
				var store = new MemorySecretStore(true);
				store.Set("Admin@Switch.example.com", "x");
				return store.Has("admin@switch.example.com") && store.Get("ADMIN@switch.example.com") == "x";
			});
			check("the app's texts are there in its language", () =>
				!string.IsNullOrEmpty(Resources.Strings.Main_Connect) && !string.IsNullOrEmpty(Resources.Strings.Update_MenuCheck));
		}
		finally
		{
			try { Directory.Delete(root, true); }
			catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
		}
		// The summary is always the last line. A failed report write is ignored, but the exit code
		// still reflects the failed-check count.
		lines.Add(failed == 0 ? "Self-test passed" : "Self-test failed: " + failed);
		try { File.WriteAllLines(report, lines); }
		catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
		return failed == 0 ? 0 : 1;
	}
}
