/*
 * Builds and runs the settings overlay for one main window. Open lays the shared settings host
 * over the window's content, disables that content and subscribes to store and review events. Each
 * section gives the frame a builder: Page runs it, records it and wraps the result in one
 * ContentControl, and Refresh reruns the recorded builder into that same control. The page
 * builders read Preferences.Shared and App.Store, write changes back from their callbacks, and
 * call Refresh when the lists they show change. Closing the host undoes Open: it re-enables the
 * content, drops the handlers, gives focus back and clears the page state.
 */
using SolraZo.Foundation;
using SolraZo.Core.Connections;
using BelsaRel.SettingsKit;
using Avalonia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using Strings = SolraZo.Resources.Strings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Automation;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using SolraZo.Platform;
using SolraZo.Core.Secrets;

namespace SolraZo.Views;

/// <summary>The app's settings in the shared settings frame, one per window.</summary>
internal sealed partial class SettingsPanel
{
    /// <summary>
    /// Owner of the overlay; its focus manager, storage provider and dialogs are used throughout.
    /// </summary>
    private readonly MainWindow _window;

    internal SettingsHost Host { get; }

    /// <summary>
    /// Section most recently built by Page; reopening without a section starts here, and the change
    /// handlers check it to decide whether the visible page needs a rebuild.
    /// </summary>
    private SettingsSection _last;
    /// <summary>
    /// Control that had focus when settings opened; it gets focus back on close.
    /// </summary>
    private Control? _opener;

    /// <summary>The content column showing the current section's page; refreshed in place when
    /// the content underneath changes, so a switch keeps the dialog and its scroll position.</summary>
    private ContentControl? _page;
    /// <summary>
    /// Builder of the section currently shown, rerun by Refresh; null before the first Page and
    /// after close.
    /// </summary>
    private Func<Control>? _build;

    /// <summary>
    /// User chosen on the Users page, kept across rebuilds and reset when it is no longer listed.
    /// </summary>
    private string _user = "";

    /// <summary>
    /// The Closed handler is attached once here, while Open runs on every opening, so all cleanup
    /// per opening lives in that handler.
    /// </summary>
    public SettingsPanel(MainWindow window, Control content)
    {
        _window = window;
        Host = new SettingsHost(content) { BlurBehind = false };
        Host.Closed += (_, _) =>
        {
            // Undoes the disabling done in Open.
            Host.Content.IsEnabled = true;
            // Open subscribes on every opening, so without these removals each later opening would
            // add another handler and one change would rebuild the page several times.
            App.Store.Changed -= StoreChanged;
            App.Store.LocationsChanged -= StoreChanged;
            ReviewWindow.SentChanged -= ReviewChanged;
            // Focus is returned only when the old control can still take it, for example not when
            // it was hidden or disabled meanwhile.
            if (_opener is { IsEffectivelyVisible: true, IsEffectivelyEnabled: true })
                _opener.Focus();
            _opener = null;
            // With these cleared, Refresh does nothing until the next Page call.
            _page = null;
            _build = null;
        };
    }

    /// <summary>Opens settings on a section, or just moves to it when already open.</summary>
    public void Open(SettingsSection? section = null)
    {
        // Runs in both branches, whether or not the host is already open.
        Ui.Present(_window);
        if (Host.IsOpen)
        {
            // When already open, a null section leaves the current page showing, and no handler is
            // subscribed a second time.
            if (section is { } open) Host.View.Show(open.ToString());
            return;
        }
        // Read before Host.Open, which moves focus into the overlay.
        _opener = _window.FocusManager?.GetFocusedElement() as Control;
        // A fresh configuration is built on each opening; with no section given it falls back to
        // _last, so reopening after viewing Users lands on Users.
        Host.Open(Config(), (section ?? _last).ToString());
        // The content stays disabled until Closed re-enables it.
        Host.Content.IsEnabled = false;
        App.Store.Changed += StoreChanged;
        App.Store.LocationsChanged += StoreChanged;
        ReviewWindow.SentChanged += ReviewChanged;
    }

    /// <summary>Keeps the open pages current when the store changes underneath:
    /// General lists the locations, Connections and Users show the store.</summary>
    private void StoreChanged()
    {
        // Only pages that show store data are rebuilt, and not while a TextBox has focus, since
        // rebuilding would replace the box being typed in along with its text.
        if (_last is SettingsSection.General or SettingsSection.Connections or SettingsSection.Users
            && _window.FocusManager?.GetFocusedElement() is not TextBox)
            Refresh();
    }

    private void ReviewChanged()
    {
        // The sent state shows on General through ReviewRow and on About by leaving out the review
        // link.
        if (_last is SettingsSection.General or SettingsSection.About)
            Refresh();
    }

    /// <summary>
    /// Called when the frame shows a section; records the section and builder so Refresh and the
    /// change handlers can act on it.
    /// </summary>
    private Control Page(SettingsSection section, Func<Control> build)
    {
        _last = section;
        _build = build;
        // The wrapper stays in place across refreshes; only its Content is swapped.
        var page = new ContentControl { Content = build(), HorizontalContentAlignment = HorizontalAlignment.Stretch };
        _page = page;
        return page;
    }

    private void Refresh()
    {
        // Does nothing before any page is built or after close.
        if (_page is not null && _build is not null) _page.Content = _build();
    }

    private SettingsConfig Config()
    {
        // The same list instance goes to App.Links and is refilled on every About build, so the
        // frame sees the current items.
        var links = new List<SettingsLinkItem>();
        // Read once per opening; the links built from it keep that language until settings reopen.
        var language = AppInstallCount.Language;
        // The site links follow the app's language.
        BelsaRel.SettingsKit.SettingsSection Section(SettingsSection section, string glyph, Func<Control> build)
            => new(section.ToString(), SectionTitle(section),
                SettingsIcon.Glyph(glyph, Icons.Regular), _ => Page(section, build));
        // Section ids are the enum names, which is what Open passes to Host.Open and
        // Host.View.Show.
        return new SettingsConfig
        {
            Sections =
            [
                Section(SettingsSection.General, "\uF6AA", GeneralPage),
                Section(SettingsSection.Connections, RemoteIcons.Desktop, ConnectionsPage),
                Section(SettingsSection.Sessions, RemoteIcons.WindowMultiple, SessionsPage),
                Section(SettingsSection.Users, RemoteIcons.People, UsersPage),
                new BelsaRel.SettingsKit.SettingsSection(SettingsSection.About.ToString(), Strings.Settings_About,
                    SettingsIcon.Glyph("\uF4A4", Icons.Regular), ctx => Page(SettingsSection.About, () =>
                    {
                        // AboutView's building blocks read their shared state on this build.
                        links.Clear();
                        // Filled before SettingsAbout.Page runs, so that page reads the items for
                        // this build.
                        links.Add(new("belsarel.com", SettingsWeb.Page("", language)));
                        links.Add(new(Strings.Update_WhatsNew, AppInfo.WebPage("whats-new")));
                        links.Add(SettingsWeb.Support(Strings.Settings_Support, language));
                        // Once a review is sent the item is left out.
                        if (!ReviewWindow.IsSent) links.Add(new(Strings.Review_Command,
                            null, ReviewWindow.ShowSingle));
                        links.Add(new(Strings.Coffee_Link, AppInstallCount.CoffeeAddress.OriginalString));
                        links.Add(new(Strings.Settings_Help, AppInfo.WebPage("help")));
                        links.Add(new(Strings.About_Acknowledgements,
                            null, () => AboutView.ShowAcknowledgements(_window)));
                        // The cast needs the returned page to be a StackPanel; the details block
                        // is appended after its own content.
                        var page = SettingsAbout.Page(ctx);
                        ((StackPanel)page).Children.Add(AboutView.BuildDetails());
                        return page;
                    })),
            ],
            Texts = new()
            {
                Close = Strings.Main_Close,
                Settings = Strings.Settings_WindowTitle,
                Sections = Strings.Settings_Sections,
                Coffee = Strings.Coffee_Link,
                VersionFormat = Strings.About_Version, Links = Strings.Settings_Links,
                Privacy = Strings.Settings_Privacy, PrivacyLabel = Strings.About_FeaturePasswords,
                PrivacyText = Strings.Settings_PrivacyText,
            },
            App = new()
            {
                Icon = AppIcons.For(false), IconDark = AppIcons.For(true),
                Name = "BelsaRel Connect",
                Version = AppInfo.Version,
                Description = Strings.About_Tagline,
                CoffeeUrl = AppInstallCount.CoffeeAddress.OriginalString,
                Links = links,
                PrivacyPolicy = new(Strings.Settings_PrivacyPolicy,
                    SettingsWeb.Page("privacy", language)),
            },
            OpenUrl = FileManager.Open,
        };
    }

    /// <summary>
    /// Builds the General page from Preferences.Shared and the store's locations.
    /// </summary>
    private Control GeneralPage()
    {
        var p = Preferences.Shared;
        var appearanceRow = SettingsUi.Row(Strings.Settings_Appearance, null,
            Ui.Choice(new[]
            {
                (Strings.Appearance_System, "system"),
                (Strings.Appearance_Light, "light"),
                (Strings.Appearance_Dark, "dark"),
            }, p.Appearance, chosen =>
            {
                // Saved first, then applied at once to the running app.
                p.Appearance = chosen;
                App.ApplyAppearance();
            }, width: 200));
        // The interface language applies on the next launch; the row says so once changed,
        // with a button that starts a fresh process for it.
        var startedWith = p.Language ?? "";
        // The empty code stands for the system language and is stored as null at the choice.
        var languageChoices = new List<(string, string)> { (Strings.Settings_LanguageWindows, "") };
        languageChoices.AddRange(AppLanguage.Languages.Select(l => (l.Name, l.Code)));
        var restart = SettingsUi.Row(Strings.Settings_LanguageRestartNote, null,
            SettingsUi.Button(Strings.Settings_LanguageRestart, App.Restart));
        // Hidden at first because the choice starts at the language read on this build.
        restart.IsVisible = false;
        var languageRow = SettingsUi.Row(Strings.Settings_Language, null,
            Ui.Choice(languageChoices, startedWith, chosen =>
            {
                p.Language = chosen.Length > 0 ? chosen : null;
                // Compared with the value read when the page was built, so choosing back the
                // starting language hides the restart row again.
                restart.IsVisible = chosen != startedWith;
            }, width: 200));
        var needsCounting = SettingsUi.Note(Strings.InstallCount_NeedsCounting, SettingsTone.Muted);
        // Shown only while counting is off; the switch below keeps it in step.
        needsCounting.IsVisible = !p.CountInstallation;
        // Each row opens its folder or removes the saved location; Add Location below picks a
        // new one.
        var locationRows = new List<Control>();
        // One row per saved location; when the store raises LocationsChanged, StoreChanged
        // rebuilds this list.
        foreach (var location in App.Store.Locations)
        {
            // Captured per row, so each click removes or opens its own location.
            var name = location.Name;
            var path = location.Path;
            locationRows.Add(SettingsUi.Row(name, null,
            SettingsUi.Buttons(
                SettingsUi.Button(Strings.Main_ShowInFileManager, () => FileManager.OpenFolder(path)),
                SettingsUi.Button(Strings.Remove_Button, () => App.Store.RemoveLocation(name))),
            SettingsUi.PathBox(ConnectionFile.AbbreviateHome(path, AppInfo.Home))));
        }
        // The Add Location button always comes after the saved locations.
        locationRows.Add(SettingsUi.Row(null, null,
            SettingsUi.Button(Strings.Main_AddLocation, () => AddLocation())));
        // The sync group gets Refresh so it can rebuild this page after its own changes.
        return SettingsUi.Page(
            SettingsUi.Group(null, [appearanceRow, languageRow, restart]),
            SettingsSyncGroup.Build(_window, Refresh),
            SettingsUi.Group(Strings.Settings_Locations, locationRows,
                Strings.Settings_LocationsFooter),
            SettingsUi.Group(Strings.Settings_Review, [ReviewRow()]),
            SettingsUi.Group(Strings.Update_Section,
                [
                    SettingsUi.Row(Strings.Update_CheckAutomatically, null,
                        SettingsUi.Switch(p.CheckForUpdates, on => p.CheckForUpdates = on)),
                    UpdateStatusRow(),
                ], Strings.Update_Note),
            // The install count, its Id row with the copy button, and the idea and web
            // review links.
            SettingsUi.Group(null,
                [
                    SettingsUi.Row(Strings.InstallCount_Toggle, Strings.InstallCount_Footer,
                        SettingsUi.Switch(p.CountInstallation, on =>
                        {
                            p.CountInstallation = on;
                            needsCounting.IsVisible = !on;
                            // Called after the preference is saved.
                            AppInstallCount.SwitchChanged();
                        })),
                    InstallationIdRow(),
                    SettingsUi.Row(null, null, null,
                        SettingsUi.Buttons(
                            SettingsUi.Button(Strings.Ideas_Suggest,
                                () => FileManager.Open(AppInstallCount.IdeaAddress.OriginalString)),
                            SettingsUi.Button(Strings.InstallCount_WebReview,
                                () => FileManager.Open(AppInstallCount.ReviewAddress.OriginalString)))),
                ], Strings.InstallCount_IdFooter),
            needsCounting);
    }

    /// <summary>
    /// Picks a single folder; a cancelled picker or a folder with no local path leaves everything
    /// as it was.
    /// </summary>
    private async void AddLocation()
    {
        var picked = (await _window.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = Strings.Location_ChooseText, AllowMultiple = false }))
            .FirstOrDefault();
        var path = picked?.TryGetLocalPath();
        if (path is null) return;
        // A location added here shows expanded.
        var added = App.Store.AddLocation(path);
        // AddLocation returns null when nothing was added; otherwise the new entry joins
        // ExpandedFolders, deduplicated and sorted, e.g. [b] plus a gives [a, b].
        if (added is not null)
            Preferences.Shared.ExpandedFolders = [.. Preferences.Shared.ExpandedFolders.Append(added).Distinct().Order()];
        // Rebuilds even when nothing was added.
        Refresh();
    }

    /// <summary>
    /// Builds the page of defaults for new connections.
    /// </summary>
    private Control ConnectionsPage()
    {
        var p = Preferences.Shared;
        // "Other user…" makes any name the default user, the lists update on build.
        var userChoices = new List<(string Label, string Value)> { (Strings.Editor_None, "") };
        userChoices.AddRange(App.Store.Users(p.DefaultUser).Select(u => (u, u)));
        var userRow = SettingsUi.Row(Strings.Editor_User, null,
            SettingsUi.Buttons(
                Ui.Choice(userChoices, p.DefaultUser, chosen => p.DefaultUser = chosen, width: 240),
                SettingsUi.Button(Strings.Editor_OtherUser, async () =>
                {
                    var name = await InputDialog.TextAsync(_window, Strings.Editor_OtherUserTitle,
                        Strings.Editor_OtherUserText, Strings.Common_Use, "", Strings.Editor_UserPlaceholder);
                    // Null means the dialog was cancelled; the default stays unchanged.
                    if (name is null) return;
                    p.DefaultUser = name;
                    // Rebuilt so the user choice lists and shows the typed name.
                    Refresh();
                })));
        // Saved folders, plus the default one when it is not among them.
        var folderChoices = new List<(string Label, string Value)> { (Strings.Editor_None, "") };
        // A default folder that the store no longer has is still listed, so the choice can show
        // the current value.
        if (p.DefaultFolder.Length > 0 && !App.Store.Folders.Contains(p.DefaultFolder))
            folderChoices.Add((p.DefaultFolder, p.DefaultFolder));
        // Indented four spaces per depth level, so a folder at depth 2 shows eight spaces before
        // its name; the value stays the full folder key.
        folderChoices.AddRange(App.Store.Folders.Select(f => (new string(' ', ConnectionStore.Depth(f) * 4)
            + ConnectionStore.NameOf(f), f)));
        var folderRow = SettingsUi.Row(Strings.Editor_Folder, null,
            Ui.Choice(folderChoices, p.DefaultFolder, chosen => p.DefaultFolder = chosen, width: 240));
        return SettingsUi.Page(
            SettingsUi.Group(Strings.Settings_NewConnections, [userRow, folderRow],
                Strings.Settings_NewConnectionsFooter),
            SettingsUi.Group(Strings.Settings_DisplayNew, [
                SettingsUi.Row(Strings.Editor_FullScreen, null,
                    SettingsUi.Switch(p.NewFullScreen, on => p.NewFullScreen = on)),
                SettingsUi.Row(Strings.Editor_FitResolution, null,
                    SettingsUi.Switch(p.NewDynamicResolution, on => p.NewDynamicResolution = on)),
            ]),
            SettingsUi.Group(Strings.Settings_SharingNew, [
                SettingsUi.Row(Strings.Editor_Clipboard, null,
                    SettingsUi.Switch(p.NewClipboard, on => p.NewClipboard = on)),
                SettingsUi.Row(Strings.Editor_SharedFolder, null,
                    SettingsUi.Switch(p.NewDrives, on => p.NewDrives = on)),
            ]));
    }

    /// <summary>
    /// Builds the Sessions page; each control writes its preference as soon as it changes.
    /// </summary>
    private Control SessionsPage()
    {
        var p = Preferences.Shared;
        // The terminal text size, updated live as it changes.
        var size = new NumericUpDown
        {
            Minimum = 9, Maximum = 24, Increment = 1, Value = (decimal)p.TerminalTextSize,
            FormatString = "0", Width = 130, ParsingNumberStyle = NumberStyles.Integer,
        };
        // Shows the integer part of the stored size.
        var sizeText = Ui.Secondary(string.Format(Strings.Settings_TextSizeValue,
            (int)p.TerminalTextSize));
        sizeText.VerticalAlignment = VerticalAlignment.Center;
        sizeText.Margin = new Thickness(0, 0, 10, 0);
        // A cleared box yields a null Value, which is ignored and leaves the preference and label
        // unchanged.
        size.ValueChanged += (_, _) =>
        {
            if (size.Value is not { } value) return;
            p.TerminalTextSize = (double)value;
            sizeText.Text = string.Format(Strings.Settings_TextSizeValue, (int)p.TerminalTextSize);
        };
        // Where the Super key goes: off and greyed out when the desktop always takes it.
        var reach = SuperKey.Detect();
        // When the desktop always takes the key, local is shown even if the preference says
        // server; the stored value changes only when a choice is made.
        var superKey = Ui.Choice(new[]
            {
                (Strings.Settings_SuperKeyLocal, false),
                (Strings.Settings_SuperKeyServer, true),
            }, p.SuperKeyToServer && reach is not SuperKey.Reach.No, toServer => p.SuperKeyToServer = toServer, width: 200);
        // Disabled in exactly the case where the selection is forced to local.
        superKey.IsEnabled = reach is not SuperKey.Reach.No;
        // AlsoLocal and No each append one more sentence to the footer; other cases use it alone.
        var superKeyFooter = reach switch
        {
            SuperKey.Reach.AlsoLocal => Strings.Settings_SuperKeyFooter + " " + Strings.Settings_SuperKeyPlasma,
            SuperKey.Reach.No => Strings.Settings_SuperKeyFooter + " " + Strings.Settings_SuperKeyGnome,
            _ => Strings.Settings_SuperKeyFooter,
        };
        // The shared folder row with its Change button and its path underneath,
        // like the Locations rows.
        var shared = p.SharedFolder;
        // An unset shared folder shows the None text instead of a path.
        var sharedText = shared is not null
            ? ConnectionFile.AbbreviateHome(shared, AppInfo.Home) : Strings.Editor_None;
        // The Change button opens the picker, which calls Refresh so the path shown underneath
        // follows.
        return SettingsUi.Page(
            SettingsUi.Group(Strings.Settings_Keyboard,
                [SettingsUi.Row(Strings.Settings_UnicodeInput, null,
                    SettingsUi.Switch(p.UnicodeInput, on => p.UnicodeInput = on))],
                Strings.Settings_UnicodeFooter),
            SettingsUi.Group(null, [SettingsUi.Row(Strings.Settings_SuperKey, null, superKey)], superKeyFooter),
            SettingsUi.Group(Strings.Editor_Display,
                [SettingsUi.Row(Strings.Settings_FullResolution, null,
                    SettingsUi.Switch(p.FullResolution, on => p.FullResolution = on))],
                Strings.Settings_FullResolutionFooter),
            SettingsUi.Group(Strings.Settings_Sound,
                [SettingsUi.Row(Strings.Settings_PlaySound, null,
                    SettingsUi.Switch(p.Sound, on => p.Sound = on))]),
            // SSH terminal text size.
            SettingsUi.Group(Strings.Settings_SshTerminal,
                [SettingsUi.Row(Strings.Settings_TextSize, null,
                    SettingsUi.Buttons(sizeText, size))],
                Strings.Settings_TerminalFooter),
            SettingsUi.Group(Strings.Settings_SharedFolder,
                [SettingsUi.Row(Strings.Editor_Folder, null,
                    SettingsUi.Button(Strings.Settings_Change, ChooseSharedFolder),
                    SettingsUi.PathBox(sharedText))],
                Strings.Settings_SharedFolderFooter));
    }

    /// <summary>Picks the shared folder, starting at the current one when it exists.</summary>
    private async void ChooseSharedFolder()
    {
        // The picker starts at the current folder only when it still exists; otherwise its default
        // start is used.
        var current = Preferences.Shared.SharedFolder;
        var start = current is not null && Directory.Exists(current)
            ? await _window.StorageProvider.TryGetFolderFromPathAsync(current)
            : null;
        var picked = (await _window.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions
            {
                Title = Strings.Settings_ShareThisFolder,
                AllowMultiple = false,
                SuggestedStartLocation = start,
            })).FirstOrDefault();
        var path = picked?.TryGetLocalPath();
        // A cancelled picker or a folder with no local path keeps the old setting.
        if (path is null) return;
        Preferences.Shared.SharedFolder = path;
        Refresh();
    }

    /// <summary>
    /// Builds the Users page for the chosen user.
    /// </summary>
    private Control UsersPage()
    {
        var p = Preferences.Shared;
        var users = App.Store.Users(p.DefaultUser);
        // A selection that was renamed or removed falls back to the first user, e.g. [x, y] with
        // "" gives x; with no users it becomes empty.
        if (!users.Contains(_user)) _user = users.FirstOrDefault() ?? "";
        // Choose a user, rename it or change its password, with how many connections
        // it signs in to.
        var userRow = SettingsUi.Row(Strings.Editor_User, null, Ui.Choice(
            users.Select(u => (u, u)), _user, chosen => { _user = chosen; Refresh(); }, width: 280));
        // With no users, only the empty chooser and its footer are shown.
        if (_user.Length == 0)
            return SettingsUi.Page(SettingsUi.Group(null, [userRow], Strings.Users_Footer));
        // Captured so the handlers act on the user this page shows, even if _user changes before
        // they run.
        var selected = _user;
        var name = new TextBox { Text = selected, Width = 220 };
        AutomationProperties.SetName(name, Strings.Editor_Name);
        var rename = SettingsUi.Button(Strings.Main_Rename, () => RenameUser(selected, name.Text ?? ""));
        // Rename is enabled only for non-blank trimmed text that differs from the user, e.g. " bob
        // " for bob stays disabled.
        void Sync() => rename.IsEnabled = (name.Text ?? "").Trim() is { Length: > 0 } typed && typed != selected;
        name.TextChanged += (_, _) => Sync();
        // Enter renames only when the button would, and is marked handled so it goes no further.
        name.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && rename.IsEnabled)
            {
                RenameUser(selected, name.Text ?? "");
                e.Handled = true;
            }
        };
        // Sets the button state for the initial text before any typing.
        Sync();
        var password = new PasswordRow(_window);
        password.SetKey(selected, true);
        return SettingsUi.Page(
            SettingsUi.Group(null, [userRow], Strings.Users_Footer),
            SettingsUi.Group(null,
                [
                    SettingsUi.Row(Strings.Editor_Name, null, null, SettingsUi.Buttons(name, rename)),
                    SettingsUi.Row(Strings.Editor_Password, null, null, password),
                    SettingsUi.Row(Strings.Users_UsedBy, null,
                        SettingsUi.Value(Ui.Connections(App.Store.ConnectionCount(selected)),
                            SettingsTone.Muted)),
                ],
                Strings.Users_RenameFooter));
    }

    /// <summary>Renames a user after asking, with how many connections use it, and moves its
    /// stored secrets along.</summary>
    private async void RenameUser(string old, string typed)
    {
        // Checked again here because the Enter path passes the raw text.
        var target = typed.Trim();
        if (target.Length == 0 || target == old) return;
        var count = App.Store.ConnectionCount(old);
        // The count picks the singular or plural text, and the message names the new name.
        var decision = await MessageDialog.AskAsync(_window,
            string.Format(Strings.Users_RenameTitle, old),
            string.Format(Ui.IsSingular(count) ? Strings.Users_RenameTextOne : Strings.Users_RenameText,
                Ui.N(count), target),
            MessageBoxImage.Question,
            (Strings.Main_Rename, MessageBoxResult.Yes),
            (Strings.Common_Cancel, MessageBoxResult.Cancel));
        if (decision != MessageBoxResult.Yes) return;
        // Set before the store rename so the next build selects the new name; if the rename fails,
        // the old one is listed again and UsersPage keeps it.
        _user = target;
        // Secrets move only after the store accepted the rename.
        if (!App.Store.RenameUser(old, target)) return;
        await App.Secrets.RenameAsync(old, target);
        // The default for new connections follows the renamed user.
        if (Preferences.Shared.DefaultUser == old) Preferences.Shared.DefaultUser = target;
        // Rebuilt so the chooser and the connection count show the new name.
        Refresh();
    }
}
