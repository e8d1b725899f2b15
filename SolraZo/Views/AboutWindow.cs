using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolraZo.Core.Domain;
using SolraZo.Foundation;
using SolraZo.Platform;
using SolraZo.Resources;
using static SolraZo.Views.Ui;

namespace SolraZo.Views;

public sealed class AboutWindow : Window
{
	/// <summary>
	/// Holds the open window; the Closed handler sets it back to null, so the next ShowSingle
	/// builds a fresh one.
	/// </summary>
	static AboutWindow? s_shared;

	public static void ShowSingle() => Present(s_shared ??= new());

	AboutWindow()
	{
		Prepare(this);
		Title = Strings.About_WindowTitle;
		// Width is fixed at 440 and height follows the content, so longer translated text grows
		// the window downward.
		SizeToContent = SizeToContent.Height;
		Width = 440;
		CanResize = false;
		CanMinimize = false;
		CanMaximize = false;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		Content = new AboutView(compact: false);
		Closed += (_, _) => s_shared = null;
	}
}

public sealed class AboutView : StackPanel
{
	public AboutView(bool compact)
	{
		// Compact mode uses a smaller top margin (20 vs 28), logo (96 vs 112) and title (24 vs
		// 28).
		Margin = new(32, compact ? 20 : 28, 32, 24);
		var head = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
		var logo = Logo(compact ? 96 : 112);
		logo.HorizontalAlignment = HorizontalAlignment.Center;
		head.Children.Add(logo);
		head.Children.Add(new TextBlock { Text = "BelsaRel Connect", FontSize = compact ? 24 : 28, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 8, 0, 0) });
		var version = Secondary(string.Format(Strings.About_Version, BuildInfo.Current.Version), 0, 2);
		version.HorizontalAlignment = HorizontalAlignment.Center;
		version.FontSize = 13;
		head.Children.Add(version);
		var tagline = Secondary(Strings.About_Tagline, 0, 14);
		tagline.TextAlignment = TextAlignment.Center;
		tagline.FontSize = 13;
		tagline.MaxWidth = 340;
		head.Children.Add(tagline);
		Children.Add(head);

		var features = new StackPanel
		{
			Margin = new(0, 18, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 360,
		};
		// Each icon and text pair becomes one row; the fixed 26-wide icon column keeps the texts
		// aligned.
		foreach (var (icon, text) in new[] {
			("\uF419", Strings.About_FeatureFolders),
			(RemoteIcons.WindowMultiple, Strings.About_FeatureTabs),
			("\uF379", Strings.About_FeatureFiles),
			("\uF191", Strings.About_FeatureChanges),
			("\uE790", Strings.About_FeaturePasswords),
			("\uF2F0", Strings.Linux_AboutOpenSource),
		})
		{
			var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 3, 0, 3) };
			var glyph = Icon(icon, 14, "AccentTextFillColorPrimaryBrush");
			glyph.Width = 26;
			row.Children.Add(glyph);
			row.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 320 });
			features.Children.Add(row);
		}
		Children.Add(features);

		// In compact mode, null is passed in the Settings button's place. When no main window
		// exists, the Settings click does nothing because of the null-conditional call.
		var buttons = Buttons(
			Ui.Button(Strings.Update_WhatsNew, () => FileManager.Open(AppInfo.WebPage("whats-new"))),
			Ui.Button(Strings.Help_Website, () => FileManager.Open(AppInfo.WebPage("help"))),
			compact ? null : Ui.Button(Strings.About_Settings, () => App.Window?.Settings.Open()));
		buttons.HorizontalAlignment = HorizontalAlignment.Center;
		buttons.Margin = new(0, 20, 0, 0);
		Children.Add(buttons);
		var copyright = Secondary(AppInfo.Copyright, 0, 18);
		copyright.HorizontalAlignment = HorizontalAlignment.Center;
		Children.Add(copyright);
		var license = Secondary(Strings.Linux_AboutLicense, 0, 2);
		license.HorizontalAlignment = HorizontalAlignment.Center;
		license.TextAlignment = TextAlignment.Center;
		Children.Add(license);
		var madeIn = Secondary(Strings.About_MadeIn, 0, 2);
		madeIn.HorizontalAlignment = HorizontalAlignment.Center;
		Children.Add(madeIn);

		// Compact mode appends the acknowledgements card and build details below the rest.
		if (compact)
			AddDetails();
	}

	/// <summary>
	/// The dialog is modal to the given owner and is centred over it.
	/// </summary>
	internal static void ShowAcknowledgements(Window owner)
	{
		var window = new Window { Title = Strings.About_Acknowledgements, Width = 510, Height = 440, WindowStartupLocation = WindowStartupLocation.CenterOwner };
		Prepare(window);
		window.Content = Acknowledgements();
		window.ShowDialog(owner);
	}

	static Control Acknowledgements()
	{
		var rows = new System.Collections.Generic.List<Control>();
		// Every row gets a website button that opens its address; only the FreeRDP row puts a
		// purpose text before its license.
		foreach (var (name, license, address) in new (string name, string license, string address)[]
		{
			("FreeRDP", "Apache License 2.0", "https://www.freerdp.com"),
			("Avalonia", "MIT License", "https://avaloniaui.net"),
			(".NET", "MIT License", "https://dotnet.microsoft.com"),
			("Tmds.DBus.Protocol", "MIT License", "https://github.com/tmds/Tmds.DBus"),
			("Bouncy Castle", "MIT License", "https://www.bouncycastle.org"),
			("Fluent System Icons", "MIT License", "https://github.com/microsoft/fluentui-system-icons"),
		})
			rows.Add(Row(name, name == "FreeRDP" ? Strings.About_FreeRdpPurpose + " · " + license : license,
				Ui.Button(Strings.About_Website, () => FileManager.Open(address))));
		return Page(Strings.About_Acknowledgements, Card([.. rows]),
			Footer(Strings.About_AcknowledgementsText));
	}

	void AddDetails()
	{
		Children.Add(Acknowledgements());
		Children.Add(BuildDetails());
	}

	/// <summary>Which build this is and where it's running from: the bit of the app's About box
	/// that makes the next problem report checkable.</summary>
	internal static Control BuildDetails()
	{
		var info = BuildInfo.Current;
		return BelsaRel.SettingsKit.SettingsUi.Group(Strings.About_ThisBuild, [
			BelsaRel.SettingsKit.SettingsUi.Row(Strings.About_Built, info.BuiltAt?.ToString("g", System.Globalization.CultureInfo.CurrentCulture) ?? Strings.About_Unknown),
			info.SourceRevision is { } revision ? BelsaRel.SettingsKit.SettingsUi.Row(Strings.About_Revision, revision) : null,
			info.ExecutablePath is { } path ? BelsaRel.SettingsKit.SettingsUi.Row(Strings.About_Path, path) : null]);
	}
}
