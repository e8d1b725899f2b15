/*
 * Exercises the settings overlay of a headless MainWindow. The helpers open the overlay on a
 * section, find a SettingsRow by its label text, find the control inside that row and set it as a
 * user would. Each test then checks the effect where it lands: Preferences.Shared and its saved
 * file, the theme, the clipboard, the secrets store, connection files on disk, or an owned dialog
 * window. FolderPicker.Answer is set before the click that opens a picker. Harness.Settle runs
 * between steps whose effects arrive through the UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using BelsaRel.SettingsKit;
using BelsaRel.SettingsSync;
using SolraZo.Core.Connections;
using SolraZo.Foundation;
using SolraZo.Resources;
using SolraZo.Views;

namespace SolraZo.Tests.Settings;

/// <summary>The settings overlay as the main window builds it, one job a test.</summary>
public class SettingsPanelTests
{
    /// <summary>
    /// Opens a harness window, on the given root folder if one is passed, goes straight to the
    /// section and settles, so the page is built before the test looks into it.
    /// </summary>
    private static MainWindow Open(SettingsSection section, string? root = null)
    {
        var window = Harness.Window(root);
        window.Settings.Open(section);
        Harness.Settle();
        return window;
    }

    private static Control Page(MainWindow window) => window.Settings.Host.View;

    /// <summary>
    /// Returns the first row whose label text matches, and throws when the page has no such row.
    /// </summary>
    private static SettingsRow Row(MainWindow window, string label) =>
        Page(window).GetLogicalDescendants().OfType<SettingsRow>().First(r => r.Label.Text == label);

    /// <summary>
    /// With no filter, returns the first T found in the logical tree under root.
    /// </summary>
    private static T In<T>(Control root, Func<T, bool>? which = null) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().First(which ?? (_ => true));

    /// <summary>
    /// Matches a button by its automation name or, for a text button, by its content.
    /// </summary>
    private static Button Named(Control root, string name) =>
        In<Button>(root, b => AutomationProperties.GetName(b) == name || b.Content as string == name);

    /// <summary>
    /// Raises Click directly, so it also reaches buttons a user could not click, such as the
    /// restart row's button while that row is hidden.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Selects the ComboBoxItem whose Tag equals the value, because the items carry the stored
    /// values as tags while showing translated text.
    /// </summary>
    private static void Choose<T>(SettingsRow row, T value) =>
        In<ComboBox>(row).SelectedItem = In<ComboBoxItem>(row, i => Equals(i.Tag, value));

    /// <summary>
    /// Harness.Until with an empty message.
    /// </summary>
    private static Task Until(Func<bool> done) => Harness.Until(done, "", 10);

    [Fact]
    public Task CtrlCommaOpensSettingsAndEachSectionShowsItsPage() => Harness.Run(() =>
    {
        var window = Harness.Window();
        Harness.Settle();
        // Ctrl+comma opens the overlay, which disables the window's content beneath it.
        window.KeyPressQwerty(PhysicalKey.Comma, RawInputModifiers.Control);
        Assert.True(window.Settings.Host.IsOpen);
        Assert.False(window.Settings.Host.Content.IsEnabled);
        // Pairs each section with a text that only its page shows.
        foreach (var (section, text) in new[]
        {
            (SettingsSection.General, Strings.Settings_Appearance),
            (SettingsSection.Connections, Strings.Settings_NewConnections),
            (SettingsSection.Sessions, Strings.Settings_TextSize),
            (SettingsSection.Users, Strings.Editor_User),
            (SettingsSection.About, Strings.About_ThisBuild),
        })
        {
            window.Settings.Open(section);
            // A section's page Id is its enum name.
            Assert.Equal(section.ToString(), window.Settings.Host.View.Current.Id);
            Assert.Contains(Page(window).GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == text);
        }
        Harness.Settle();
        // Escape closes the overlay and enables the content again.
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.False(window.Settings.Host.IsOpen);
        Assert.True(window.Settings.Host.Content.IsEnabled);
    });

    [Fact]
    public Task AppearanceFollowsTheChoice() => Harness.Run(() =>
    {
        var window = Open(SettingsSection.General);
        // The "system" choice maps to ThemeVariant.Default.
        foreach (var (choice, variant) in new[] { ("dark", ThemeVariant.Dark), ("light", ThemeVariant.Light), ("system", ThemeVariant.Default) })
        {
            Choose(Row(window, Strings.Settings_Appearance), choice);
            Assert.Equal(choice, Preferences.Shared.Appearance);
            Assert.Equal(variant, Application.Current!.RequestedThemeVariant);
        }
    });

    [Fact]
    public Task ALanguageIsKeptAndOffersARestart() => Harness.Run(() =>
    {
        var window = Open(SettingsSection.General);
        // The restart row is found by its note text and is visible only while a language is
        // stored.
        var restart = Row(window, Strings.Settings_LanguageRestartNote);
        Assert.False(restart.IsVisible);
        Choose(Row(window, Strings.Settings_Language), "de");
        Assert.Equal("de", Preferences.Shared.Language);
        Assert.True(restart.IsVisible);
        // Choosing this item stores null, which hides the restart row again.
        Choose(Row(window, Strings.Settings_Language), "");
        Assert.Null(Preferences.Shared.Language);
        Assert.False(restart.IsVisible);
        // Click reaches the button even though its row is hidden, and the restart sets
        // App.IsQuitting.
        Click(In<Button>(restart));
        Assert.True(App.IsQuitting);
    });

    [Fact]
    public Task SyncTurnsOnSyncsNowAndTurnsOffWithAnotherComputer() => Harness.Run(async () =>
    {
        var root = Harness.NewRoot();
        var cloud = Directory.CreateDirectory(Path.Combine(root, "cloud")).FullName;
        // The other computer: its own settings folder, syncing with the same folder first.
        var other = new Preferences { Appearance = "dark" };
        // The other computer's engine uses the same app id and its own folder under root, is named
        // "other", and runs its actions inline through a => a().
        using var there = new SettingsSyncEngine(AppSettingsSync.AppId, "1", Path.Combine(root, "other"),
            AppSettingsSync.Settings(other), a => a(), null) { Machine = "other" };
        // Answering first with UseFolderSettings puts the other computer's dark appearance into
        // the shared folder, so the local side has a value to adopt.
        there.Answer(cloud, FolderAnswer.UseFolderSettings);

        var window = Harness.Window(root);
        // Sync starts after the window exists and before the toggle, so the toggle drives a
        // running AppSettingsSync.
        AppSettingsSync.Start();
        window.Settings.Open(SettingsSection.General);
        Harness.Settle();
        // Preloads the folder the picker will return when the toggle asks for one.
        FolderPicker.Answer(window, cloud);
        In<SettingsSwitch>(Row(window, SettingsSyncTexts.Toggle)).IsChecked = true;
        Harness.Settle();
        // Turning sync on opens one owned dialog. Choosing its folder-settings button adopts the
        // folder's dark appearance.
        Click(Named(Assert.Single(window.OwnedWindows), SettingsSyncTexts.UseFolderSettings));
        await Until(() => Preferences.Shared.Appearance == "dark");
        Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);
        Assert.True(AppSettingsSync.Engine!.Enabled);

        // A change made on the other computer arrives only after both sides sync: there pushes it,
        // and the page's Sync now pulls it.
        other.NewFullScreen = true;
        there.SyncNow();
        Click(Named(Page(window), SettingsSyncTexts.SyncNow));
        await Until(() => Preferences.Shared.NewFullScreen);

        // With sync off, a change pushed by the other computer followed by a local SyncNow leaves
        // Sound as it was.
        In<SettingsSwitch>(Row(window, SettingsSyncTexts.Toggle)).IsChecked = false;
        await Until(() => !AppSettingsSync.Engine.Enabled);
        other.Sound = false;
        there.SyncNow();
        AppSettingsSync.Engine.SyncNow();
        Harness.Settle();
        Assert.True(Preferences.Shared.Sound);
        // Puts the appearance back to system and applies it, because Preferences.Shared and the
        // theme are shared state.
        Preferences.Shared.Appearance = "system";
        App.ApplyAppearance();
    });

    [Fact]
    public Task CountingSwitchesOffAndTheIdIsCopied() => Harness.Run(async () =>
    {
        var window = Open(SettingsSection.General);
        // Switching counting off stores the choice and shows the note that the id needs counting.
        In<SettingsSwitch>(Row(window, Strings.InstallCount_Toggle)).IsChecked = false;
        Assert.False(Preferences.Shared.CountInstallation);
        Assert.True(In<TextBlock>(Page(window), t => t.Text == Strings.InstallCount_NeedsCounting).IsVisible);

        var copy = In<SettingsButton>(Row(window, Strings.InstallCount_IdLabel));
        // Clicking copy puts the install id on the clipboard and changes the button's text to say
        // it was copied.
        Click(copy);
        Harness.Settle();
        Assert.Equal(Strings.InstallCount_Copied, copy.Text);
        Assert.Equal(AppInstallCount.Id, await window.Clipboard!.TryGetTextAsync());
    });

    [Fact]
    public Task NewConnectionsTakeTheDefaults() => Harness.Run(() =>
    {
        var root = Harness.NewRoot();
        var window = Open(SettingsSection.Connections, root);
        // Sets the defaults for new connections. Each change is stored in Preferences.Shared,
        // which the next step reads.
        Choose(Row(window, Strings.Editor_User), "EXAMPLE\\alex");
        Choose(Row(window, Strings.Editor_Folder), "Connections/Lab");
        In<SettingsSwitch>(Row(window, Strings.Editor_FullScreen)).IsChecked = true;
        In<SettingsSwitch>(Row(window, Strings.Editor_Clipboard)).IsChecked = false;

        // Creates a connection the way the app does, with those defaults. The new .rdp file must
        // be the only one in Connections/Lab for Single to pass.
        App.Store!.CreateConnection(Preferences.Shared.DefaultFolder, ConnectionKind.Rdp, Preferences.Shared.NewConnection);
        var text = File.ReadAllText(Directory.GetFiles(Path.Combine(root, "Connections", "Lab"), "*.rdp").Single());
        Assert.Contains("username:s:EXAMPLE\\alex", text);
        // The full-screen switch writes screen mode id 2, and the clipboard switch, when off,
        // writes redirectclipboard 0.
        Assert.Contains("screen mode id:i:2", text);
        Assert.Contains("redirectclipboard:i:0", text);
    });

    [Fact]
    public Task RdpSessionSwitchesAreKept() => Harness.Run(() =>
    {
        var window = Open(SettingsSection.Sessions);
        foreach (var label in new[] { Strings.Settings_UnicodeInput, Strings.Settings_FullResolution, Strings.Settings_PlaySound })
            In<SettingsSwitch>(Row(window, label)).IsChecked = false;
        // Each switch saves the preferences file at once, as JSON with camelCase keys.
        var saved = File.ReadAllText(Preferences.Shared.FilePath);
        Assert.Contains("\"unicodeInput\": false", saved);
        Assert.Contains("\"fullResolution\": false", saved);
        Assert.Contains("\"sound\": false", saved);
    });

    /// <summary>On GNOME, a gsettings that never answers holds the Sessions page up for a couple of seconds at most; the Super key choice then stays local.</summary>
    [Fact]
    public Task AGsettingsThatNeverAnswersDoesNotHoldUpTheSessionsPage() => Harness.Run(() =>
    {
        var folder = Harness.NewRoot();
        var script = Path.Combine(folder, "gsettings");
        // A gsettings script that sleeps 20 seconds goes first on PATH, and XDG_CURRENT_DESKTOP is
        // set to GNOME so the Sessions page consults it.
        File.WriteAllText(script, "#!/bin/sh\nexec sleep 20\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var (path, desktop) = (Environment.GetEnvironmentVariable("PATH"), Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP"));
        Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
        Environment.SetEnvironmentVariable("XDG_CURRENT_DESKTOP", "GNOME");
        var clock = System.Diagnostics.Stopwatch.StartNew();
        MainWindow window;
        try { window = Open(SettingsSection.Sessions); }
        finally
        {
            // Both variables are restored before any assert, even when opening the page throws.
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("XDG_CURRENT_DESKTOP", desktop);
        }
        // Ten seconds is well under the script's 20, so a pass shows the page stopped waiting. The
        // Super key text still shows afterwards.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), clock.Elapsed.ToString());
        Assert.Contains(Page(window).GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.Contains(Strings.Settings_SuperKeyGnome) == true);
    });

    [Fact]
    public Task TerminalTextSizeIsKept() => Harness.Run(() =>
    {
        var window = Open(SettingsSection.Sessions);
        var row = Row(window, Strings.Settings_TextSize);
        // Setting Value alone stores the size and updates the value shown in the row.
        In<NumericUpDown>(row).Value = 16;
        Assert.Equal(16, Preferences.Shared.TerminalTextSize);
        Assert.Contains(row.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == string.Format(Strings.Settings_TextSizeValue, 16));
    });

    [Fact]
    public Task TheSharedFolderIsPicked() => Harness.Run(async () =>
    {
        var root = Harness.NewRoot();
        var window = Open(SettingsSection.Sessions, root);
        // The picker returns root, which the page then stores and shows.
        FolderPicker.Answer(window, root);
        Click(Named(Row(window, Strings.Editor_Folder), Strings.Settings_Change));
        await Until(() => Preferences.Shared.SharedFolder == root);
        Assert.Contains(Page(window).GetLogicalDescendants().OfType<SelectableTextBlock>(), t => t.Text == root);
    });

    [Fact]
    public Task RenamingAUserRewritesItsConnectionsAndMovesItsPassword() => Harness.Run(async () =>
    {
        var root = Harness.NewRoot();
        var window = Open(SettingsSection.Users, root);
        var password = In<TextBox>(Row(window, Strings.Editor_Password));
        password.Text = "s3cret";
        // Enter commits the password, which is stored under the user's name as its secrets key.
        password.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter, Source = password });
        await Until(() => App.Secrets.Has("EXAMPLE\\alex"));

        var name = Row(window, Strings.Editor_Name);
        In<TextBox>(name).Text = "EXAMPLE\\sam";
        // Rename asks for confirmation in an owned dialog, and that dialog's own Rename button
        // confirms.
        Click(Named(name, Strings.Main_Rename));
        Harness.Settle();
        Click(Named(Assert.Single(window.OwnedWindows), Strings.Main_Rename));
        await Until(() => App.Secrets.Has("EXAMPLE\\sam"));
        Assert.False(App.Secrets.Has("EXAMPLE\\alex"));
        Assert.Equal("s3cret", await App.Secrets.GetAsync("EXAMPLE\\sam"));
        // Every connection file in Connections/Office must name the new user.
        foreach (var file in Directory.GetFiles(Path.Combine(root, "Connections", "Office"), "*.rdp"))
            Assert.Contains("username:s:EXAMPLE\\sam", File.ReadAllText(file));
        // The page's user selection follows the rename to the new name.
        Assert.Equal("EXAMPLE\\sam", (In<ComboBox>(Row(window, Strings.Editor_User)).SelectedItem as ComboBoxItem)?.Tag);
    });

    [Fact]
    public Task AboutShowsTheAppAndItsLinks() => Harness.Run(() =>
    {
        var window = Open(SettingsSection.About);
        var texts = Page(window).GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains(AppInfo.DisplayName, texts);
        Assert.Contains(string.Format(Strings.About_Version, AppInfo.Version), texts);
        // The tooltip of the What's new button is its web page address.
        Assert.Equal(AppInfo.WebPage("whats-new"), ToolTip.GetTip(Named(Page(window), Strings.Update_WhatsNew)));
        Click(Named(Page(window), Strings.About_Acknowledgements));
        // Acknowledgements opens as the window's only owned window.
        Assert.Equal(Strings.About_Acknowledgements, Assert.Single(window.OwnedWindows).Title);
    });
}
