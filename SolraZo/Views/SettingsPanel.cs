/*
 * Builds the five sections of the settings pane and the `SettingsConfig` that the shared kit
 * window draws them from. General, Connections, Sessions and Users are each built inside
 * `Rebuildable`. That host swaps in a fresh page whenever the page calls the rebuild action it was
 * handed, and for General, Connections and Users also when the connection store changes. Every
 * control writes straight to `Preferences.Shared`, `App.Store` or `App.Secrets`. Only choices that
 * change what the page shows, such as a typed default user, a shared folder, a picked or renamed
 * user, or a sync change, call rebuild. The static fields `s_languageAtStart` and `s_user` outlive
 * rebuilds, and pickers and dialogs open over the host's window or else the main window.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelsaRel.SettingsKit;
using SolraZo.Core.Connections;
using SolraZo.Core.Domain;
using SolraZo.Core.Reviews;
using SolraZo.Core.Secrets;
using SolraZo.Foundation;
using SolraZo.Platform;
using SolraZo.Resources;
using Action = System.Action;

namespace SolraZo.Views;

/// <summary>The settings pane's sections, drawn beside the page by the shared <c>SettingsKit</c>.</summary>
internal partial class SettingsPanel
{
    /// <summary>The language preference at the pane's first build, so picking it again hides the restart row.</summary>
    static string? s_languageAtStart;

    /// <summary>
    /// Returns the host's window, or `App.Window` when the host gives none; callers stop early when
    /// both are null.
    /// </summary>
    static Window? Owner(Func<Window?> host) => host() ?? App.Window;

    /// <summary>
    /// Lets the user pick one local folder and adds it as a location. It runs fire-and-forget from
    /// the Add button, and ends without change when there is no owner window or the picker gives no
    /// local folder.
    /// </summary>
    static async void AddLocation(Func<Window?> host)
    {
        // The window is looked up at click time, not at build time, so it follows whichever window
        // hosts the pane now.
        var owner = Owner(host);
        if (owner is null) return;

        // A cancelled picker returns an empty list, so `FirstOrDefault` gives null; an item with
        // no local path also ends as null.
        var folder = (await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Strings.Location_ChooseText,
            AllowMultiple = false
        })).FirstOrDefault()?.TryGetLocalPath();
        if (folder is null) return;

        // The new location's folder opens expanded along with the rest.
        var name = App.Store.AddLocation(folder);
        // The store returns null when it adds nothing, and then the expanded list stays as it is.
        // `Distinct` and `Order` keep the list free of duplicates and sorted, so ["b"] plus "a"
        // becomes ["a", "b"].
        if (name is not null)
            Preferences.Shared.ExpandedFolders = Preferences.Shared.ExpandedFolders.Append(name).Distinct().Order().ToList();
    }

    // ------------------------------------------------------------ sections

    /// <summary>A section's id.</summary>
    public static string Id(SettingsSection section) => section switch
    {
        SettingsSection.General => "general",
        SettingsSection.Connections => "connections",
        SettingsSection.Sessions => "sessions",
        SettingsSection.Users => "users",
        _ => "about"
    };

    /// <summary>The section the name picks out, or <c>null</c> when it picks none.</summary>
    public static SettingsSection? Parse(string? name)
        => string.IsNullOrWhiteSpace(name) ? null
        : Enum.GetValues<SettingsSection>().Cast<SettingsSection?>().FirstOrDefault(s => s.ToString()!.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Titles follow the same switch as `Id`: About and any value not named fall to the last arm.
    /// </summary>
    public static string SectionTitle(SettingsSection section) => section switch
    {
        SettingsSection.General => Strings.Settings_General,
        SettingsSection.Connections => Strings.Settings_Connections,
        SettingsSection.Sessions => Strings.Settings_Sessions,
        SettingsSection.Users => Strings.Settings_Users,
        _ => Strings.Settings_About
    };

    /// <summary>
    /// As with `Id` and `SectionTitle`, About and any unnamed value share the last glyph; all
    /// glyphs use the regular icon font.
    /// </summary>
    static SettingsIcon Icon(SettingsSection section) => section switch
    {
        SettingsSection.General => SettingsIcon.Glyph("\uF6AA", Icons.Regular),
        SettingsSection.Connections => SettingsIcon.Glyph(RemoteIcons.Desktop, Icons.Regular),
        SettingsSection.Sessions => SettingsIcon.Glyph(RemoteIcons.WindowMultiple, Icons.Regular),
        SettingsSection.Users => SettingsIcon.Glyph(RemoteIcons.People, Icons.Regular),
        _ => SettingsIcon.Glyph("\uF4A4", Icons.Regular)
    };

    /// <summary>
    /// `Strings.Culture` wins when it is set; otherwise the app's current language gives the
    /// culture name.
    /// </summary>
    static string Language => (Strings.Culture ?? AppLanguage.Current).Name;

    /// <summary>The preference pane the shared <c>SettingsKit</c> window draws, in the remote's own terms.</summary>
    public static SettingsConfig Config(Func<Window?> host)
    {
        // The kit's own `SettingsSection` record shares its name with this pane's enum, hence the
        // full name. The helper joins a page builder to this pane's id, title and icon.
        BelsaRel.SettingsKit.SettingsSection Section(SettingsSection section, Func<SettingsContext, Control> page) => new(Id(section), SectionTitle(section), Icon(section), page);

        // Captured once, so the coffee, link and privacy addresses agree on the language.
        var language = Language;
        // The four pages before About ignore the kit's context and close over `host`; About alone
        // takes the context. The About links are built with `ReviewWindow.IsSent` as it stands
        // now, so this config keeps or drops the review link for its lifetime. `OpenUrl` is read
        // inside the lambda at click time, so a later change to that property still takes effect.
        return new()
        {
            Sections =
            [
                Section(SettingsSection.General, _ => GeneralPage(host)),
                Section(SettingsSection.Connections, _ => ConnectionsPage(host)),
                Section(SettingsSection.Sessions, _ => SessionsPage(host)),
                Section(SettingsSection.Users, _ => UsersPage(host)),
                Section(SettingsSection.About, AboutPage)
            ],
            Texts = new()
            {
                Close = Strings.Main_Close,
                Settings = Strings.Settings_WindowTitle,
                Sections = Strings.Settings_Sections,
                Coffee = Strings.Coffee_Link,
                VersionFormat = Strings.About_Version,
                Links = Strings.Settings_Links,
                Privacy = Strings.Settings_Privacy,
                PrivacyLabel = Strings.About_FeaturePasswords,
                PrivacyText = Strings.Settings_PrivacyText
            },
            App = new()
            {
                Icon = AppIcons.For(false), IconDark = AppIcons.For(true),
                Name = AppInfo.DisplayName, Version = AppInfo.Version, Description = Strings.About_Tagline,
                CoffeeUrl = CoffeeAddress(language),
                Links = AboutLinks(language, ReviewWindow.IsSent),
                PrivacyPolicy = new(Strings.Settings_PrivacyPolicy, AppInfo.WebPage("privacy"))
            },
            Accent = App.SettingsAccent,
            OpenUrl = url => OpenUrl(url)
        };
    }

    /// <summary>The coffee page in the user's language.</summary>
    public static string CoffeeAddress(string? language = null) => InstallationId.CoffeeAddress(language ?? Language).OriginalString;

    /// <summary>The links under About, in the user's language; the review link is left out once a review was sent.</summary>
    internal static IReadOnlyList<SettingsLinkItem> AboutLinks(string language, bool reviewSent) =>
    [
        new("belsarel.com", AppInfo.WebPage("")),
        new(Strings.Update_WhatsNew, AppInfo.WebPage("whats-new")),
        SettingsWeb.Support(Strings.Settings_Support, language),
        .. reviewSent ? Array.Empty<SettingsLinkItem>() : [new SettingsLinkItem(Strings.Review_Command, null, ReviewWindow.ShowSingle)],
        new(Strings.Coffee_Link, CoffeeAddress(language)),
        new(Strings.Main_Help, AppInfo.WebPage("help")),
        new(Strings.About_Acknowledgements, null, ShowAcknowledgements)
    ];

    /// <summary>Repaints Fluent's button, combo box and text box brushes in the kit's colours, one theme
    /// dictionary per scheme, for the given accent or the app's own.</summary>
    public static void FluentInKitColours(StyledElement root, SettingsAccent? accent = null)
    {
        // Two passes: `false` builds the Light dictionary and `true` the Dark one, matching the
        // variant chosen at the end of the loop.
        foreach (var scheme in new[] { false, true })
        {
            // The accent passed in takes the place of `App.SettingsAccent`; the palette is fetched
            // per scheme so each theme gets its own colours.
            var colors = SettingsColors.Palette(scheme, accent ?? App.SettingsAccent);
            // Each call makes a new brush from the palette entry named by the key, so the two
            // schemes never share brush instances.
            IBrush Solid(string key) => new SolidColorBrush(colors[key]);

            var surface = Solid("BelsaRelSettings.Surface");
            var surface2 = Solid("BelsaRelSettings.Surface2");
            var border = Solid("BelsaRelSettings.Border");
            var text = Solid("BelsaRelSettings.Text");
            var selected = Solid("BelsaRelSettings.SelectedRow");
            var accentBrush = Solid("BelsaRelSettings.Accent");
            // A new dictionary each pass; the corner radius applies to both schemes alike.
            var resources = new ResourceDictionary
            {
                // Fluent's 4 is a little too sharp for the remote's softer language.
                ["ControlCornerRadius"] = new CornerRadius(9)
            };

            // Puts one brush under several Fluent resource keys; a key set twice would keep the
            // later brush.
            void Set(IBrush brush, params string[] keys) { foreach (var key in keys) resources[key] = brush; }

            Set(surface, "ButtonBackground");
            // Hover and press share the second surface, so a pressed button looks the same as a
            // hovered one.
            Set(surface2, "ButtonBackgroundPointerOver", "ButtonBackgroundPressed");
            Set(border, "ButtonBorderBrush", "ButtonBorderBrushPointerOver", "ButtonBorderBrushPressed");
            Set(text, "ButtonForeground", "ButtonForegroundPointerOver", "ButtonForegroundPressed");

            // The open drop-down uses the same surface as the closed box, so the list reads as
            // part of the control.
            Set(surface, "ComboBoxBackground", "ComboBoxBackgroundUnfocused", "ComboBoxDropDownBackground");
            Set(surface2, "ComboBoxBackgroundPointerOver", "ComboBoxBackgroundPressed", "ComboBoxItemBackgroundPointerOver", "ComboBoxItemBackgroundPressed");
            Set(border, "ComboBoxBorderBrush", "ComboBoxBorderBrushPointerOver", "ComboBoxBorderBrushPressed", "ComboBoxDropDownBorderBrush");
            Set(text, "ComboBoxForeground", "ComboBoxItemForegroundSelected", "ComboBoxItemForegroundSelectedPointerOver", "ComboBoxItemForegroundSelectedPressed");
            // Selected items keep the kit's selected-row colour whether idle, hovered or pressed.
            Set(selected, "ComboBoxItemBackgroundSelected", "ComboBoxItemBackgroundSelectedPointerOver", "ComboBoxItemBackgroundSelectedPressed");

            Set(surface, "TextControlBackground", "TextControlBackgroundPointerOver", "TextControlBackgroundFocused");
            Set(border, "TextControlBorderBrush", "TextControlBorderBrushPointerOver");
            // Only the focused border takes the accent, so the focused text box is the one
            // accent-edged field.
            Set(accentBrush, "TextControlBorderBrushFocused");
            Set(text, "TextControlForeground", "TextControlForegroundPointerOver", "TextControlForegroundFocused");

            // Assigning by variant replaces any dictionary an earlier call put there, so calling
            // again with another accent repaints rather than stacking.
            root.Resources.ThemeDictionaries[scheme ? ThemeVariant.Dark : ThemeVariant.Light] = resources;
        }
    }

    /// <summary>Hosts a page that rebuilds itself when it calls the action it is handed. With
    /// <c>followStore</c> it also rebuilds when the connection store or its locations change while it is
    /// shown, except while a <c>TextBox</c> inside it has the focus.</summary>
    static Border Rebuildable(Func<Action, Control> build, bool followStore = false)
    {
        // The `Border` stays the same control across rebuilds, so the kit's layout keeps its
        // reference while only the child changes.
        var host = new Border();
        // `Build` hands itself to the page as the rebuild action. Each call builds a whole new
        // child and drops the old one along with its handlers' state.
        void Build() => host.Child = build(Build);

        // The first build happens at once, before the host is attached, so the page has content
        // when the kit first lays it out.
        Build();

        if (followStore)
        {
            // Holds the store subscribed on attach, so detach unsubscribes from that same instance
            // even if `App.Store` has since been replaced.
            ConnectionStore? store = null;
            void Guarded()
            {
                // While the user types in a text box inside this page, a store change is skipped
                // rather than queued. Typed text and focus survive, and the change shows at the
                // next rebuild.
                var focused = TopLevel.GetTopLevel(host)?.FocusManager?.GetFocusedElement();
                if (focused is TextBox box && host.IsVisualAncestorOf(box)) return;

                Build();
            }

            // Subscriptions live only while the host is in the visual tree, so a page the kit has
            // closed stops rebuilding.
            host.AttachedToVisualTree += (_, _) =>
            {
                store = App.Store;
                store.Changed += Guarded;
                store.LocationsChanged += Guarded;
            };
            host.DetachedFromVisualTree += (_, _) =>
            {
                // A detach with no earlier attach finds `store` null and does nothing.
                if (store is null) return;
                store.Changed -= Guarded;
                store.LocationsChanged -= Guarded;
                store = null;
            };
        }

        return host;
    }

    // ------------------------------------------------------------ General

    static Control GeneralPage(Func<Window?> host)
    {
        return Rebuildable(rebuild =>
        {
            // Read on each build, so a rebuilt page shows the current preferences.
            var preferences = Preferences.Shared;

            // The new appearance is saved before `App.ApplyAppearance` runs, so the app repaints
            // in the chosen mode at once.
            var appearance = Ui.Choice(
                new (string Label, string Value)[] { (Strings.Appearance_System, "system"), (Strings.Appearance_Light, "light"), (Strings.Appearance_Dark, "dark") },
                preferences.Appearance,
                chosen => { preferences.Appearance = chosen; App.ApplyAppearance(); });

            // The restart row shows only while the chosen language differs from the one this run started with.
            s_languageAtStart ??= preferences.Language ?? "";
            // Set only by the first General build in this process and kept across rebuilds. A null
            // preference is folded to the empty value that the system-language choice uses.
            var startedWith = s_languageAtStart;

            // The empty value stands for following the system language; it is saved back as null.
            var languages = new List<(string Label, string Value)> { (Strings.Settings_LanguageWindows, "") };
            languages.AddRange(AppLanguage.Languages.Select(l => (l.Name, l.Code)));
            var restart = SettingsUi.Row(Strings.Settings_LanguageRestartNote, null, SettingsUi.Button(Strings.Settings_LanguageRestart, App.Restart));
            // For example, starting with "" and now holding "de" shows the row, while holding ""
            // again hides it.
            restart.IsVisible = (preferences.Language ?? "") != startedWith;
            var language = Ui.Choice(languages, preferences.Language ?? "", chosen =>
            {
                // The empty choice is stored as null, the same value the preference has before any
                // pick.
                preferences.Language = chosen.Length > 0 ? chosen : null;
                // Both sides use "" for the system choice, so a direct compare is enough.
                restart.IsVisible = chosen != startedWith;
            });

            var locations = new List<Control>();
            // Rows come from the store's list as it is at this build; adding or removing a
            // location raises `LocationsChanged`, which rebuilds the page.
            foreach (var location in App.Store.Locations)
            {
                // Copied into locals so each row's buttons capture their own location, not the
                // loop variable.
                var name = location.Name;
                var path = location.Path;
                // Remove acts by name, and the page redraws through the store's change event
                // rather than here.
                locations.Add(SettingsUi.Row(name, null,
                    SettingsUi.Buttons(
                        SettingsUi.Button(Strings.Main_ShowInFileManager, () => FileManager.OpenFolder(path)),
                        SettingsUi.Button(Strings.Remove_Button, () => App.Store.RemoveLocation(name))),
                    SettingsUi.PathBox(ConnectionFile.AbbreviateHome(path, AppInfo.Home))));
            }
            // The add button gets a row of its own beneath the list.
            var add = SettingsUi.Button(Strings.Main_AddLocation, () => AddLocation(host));
            // Keeps the add button at its natural width at the left of its row.
            add.HorizontalAlignment = HorizontalAlignment.Left;
            locations.Add(SettingsUi.Row(null, null, null, add));

            // Shown only while counting is off; the switch below updates it in place without a
            // rebuild.
            var needsCounting = SettingsUi.Note(Strings.InstallCount_NeedsCounting, SettingsTone.Muted);
            needsCounting.IsVisible = !preferences.CountInstallation;

            // The sync group gets a window lookup and the page's rebuild action, so it can open
            // dialogs and redraw the page itself.
            return SettingsUi.Page(
                SettingsUi.Group(null,
                [
                    SettingsUi.Row(Strings.Settings_Appearance, null, appearance),
                    SettingsUi.Row(Strings.Settings_Language, null, language),
                    restart
                ]),
                SettingsSyncGroup.Build(() => Owner(host), rebuild),
                SettingsUi.Group(Strings.Settings_Locations, locations, Strings.Settings_LocationsFooter),
                SettingsUi.Group(null, [ReviewRow()]),
                SettingsUi.Group(Strings.Update_Section, [SettingsUi.Row(Strings.Update_CheckAutomatically, null, SettingsUi.Switch(preferences.CheckForUpdates, on => Preferences.Shared.CheckForUpdates = on)), UpdateStatusRow()], Strings.Update_Note),
                SettingsUi.Group(null,
                [
                    SettingsUi.Row(Strings.InstallCount_Toggle, Strings.InstallCount_Footer, SettingsUi.Switch(preferences.CountInstallation, on =>
                    {
                        // The preference is saved and the note updated before
                        // `AppInstallCount.SwitchChanged` is called.
                        Preferences.Shared.CountInstallation = on;
                        needsCounting.IsVisible = !on;
                        AppInstallCount.SwitchChanged();
                    })),
                    InstallationIdRow(),
                    WebReviewRow()
                ],
                    Strings.InstallCount_IdFooter),
                needsCounting);
        }, followStore: true);
    }

    /// <summary>
    /// A review row whose button is disabled and whose description changes once a review has been
    /// sent. `Refresh` runs at creation, on each attach, and on every `SentChanged` raised while
    /// the row is on screen.
    /// </summary>
    static Control ReviewRow()
    {
        var button = SettingsUi.Button(ReviewWindow.CommandTitle, ReviewWindow.ShowSingle);
        var row = SettingsUi.Row(Strings.Settings_Review, Strings.Settings_ReviewDescription, button);
        void Refresh()
        {
            var sent = ReviewWindow.IsSent;
            button.IsEnabled = !sent;
            // The command title is read afresh on each refresh instead of being kept from build
            // time.
            button.Text = ReviewWindow.CommandTitle;
            row.Sub.Text = sent ? Strings.Settings_ReviewSentDescription : Strings.Settings_ReviewDescription;
        }

        Refresh();

        // The review can also be sent from About while this page is on screen.
        button.AttachedToVisualTree += (_, _) =>
        {
            // Subscribing on attach and removing on detach means a row dropped by a rebuild stops
            // listening.
            ReviewWindow.SentChanged += Refresh;
            Refresh();
        };
        button.DetachedFromVisualTree += (_, _) => ReviewWindow.SentChanged -= Refresh;
        return row;
    }

    /// <summary>The update status line, with the check and install buttons to its right.</summary>
    static Control UpdateStatusRow()
    {
        // The check button has no action of its own here; the updater wires both buttons.
        var check = SettingsUi.Button(Strings.Update_CheckNow);
        var apply = SettingsUi.Button(Strings.Update_Now, null, SettingsButtonKind.Primary);
        var row = SettingsUi.Row(AppInfo.DisplayName + " " + AppInfo.Version, null, SettingsUi.Buttons(check, apply));
        // A polite live setting lets screen readers announce the status label when its text
        // changes.
        AutomationProperties.SetLiveSetting(row.Label, AutomationLiveSetting.Polite);

        // Without an updater, checking is disabled and the install button hidden, leaving just the
        // name and version.
        if (Updater.Shared is { } updater) updater.AttachSettings(row.Label, check, apply);
        else (check.IsEnabled, apply.IsVisible) = (false, false);
        return row;
    }

    /// <summary>This installation's id, shown in full with a button that copies it.</summary>
    static Control InstallationIdRow()
    {
        // The id is read once per build; the copy handler and the path box both use this value.
        var id = AppInstallCount.Id;
        var copy = SettingsUi.Button(Strings.InstallCount_Copy);
        copy.Click += (_, _) =>
        {
            Ui.CopyText(copy, id);
            copy.Text = Strings.InstallCount_Copied;
            // The label reverts after 1.5 seconds. Each click starts its own timer, and they all
            // set the same text.
            DispatcherTimer.RunOnce(() => copy.Text = Strings.InstallCount_Copy, TimeSpan.FromSeconds(1.5));
        };

        var value = SettingsUi.PathBox(id);
        // The path box's inner text gets the row's label as its accessible name.
        AutomationProperties.SetName(value.Text, Strings.InstallCount_IdLabel);
        return SettingsUi.Row(Strings.InstallCount_IdLabel, null, copy, value);
    }

    /// <summary>Buttons to suggest an idea and to write a review on the web.</summary>
    static Control WebReviewRow() => SettingsUi.Row(null, null, SettingsUi.Buttons(
        SettingsUi.Button(Strings.Ideas_Suggest, () => OpenUrl(AppInstallCount.IdeaAddress.OriginalString)),
        SettingsUi.Button(Strings.InstallCount_WebReview, () => OpenUrl(AppInstallCount.ReviewAddress.OriginalString))));

    // ------------------------------------------------------------ Connections

    static Control ConnectionsPage(Func<Window?> host)
    {
        // The user and folder choices set defaults for new connections. The page follows the store
        // so new users and folders appear as they are added.
        return Rebuildable(rebuild =>
        {
            var preferences = Preferences.Shared;

            // Starts with None (empty value), then the store's users for the current default.
            var defaultUser = Ui.Choice(
                new[] { (Strings.Editor_None, "") }.Concat(App.Store.Users(preferences.DefaultUser).Select(user => (user, user))),
                preferences.DefaultUser,
                chosen => preferences.DefaultUser = chosen);
            // Closing the dialog, or having no window to open it over, leaves the default
            // unchanged.
            var otherUser = SettingsUi.Button(Strings.Editor_OtherUser, async () =>
            {
                // A typed user becomes the default even before a connection uses it.
                if (Owner(host) is not { } owner || await InputDialog.TextAsync(owner,
                    Strings.Editor_OtherUserTitle, Strings.Editor_OtherUserText, Strings.Common_Use,
                    "", Strings.Editor_UserPlaceholder) is not { } typed) return;
                preferences.DefaultUser = typed;
                // Rebuilding is what puts the typed user into the choice list.
                rebuild();
            });

            // None first, then a default folder the store no longer lists, then the folders indented by depth.
            var folders = new List<(string Label, string Value)> { (Strings.Editor_None, "") };
            // For example, a default of "Work/Old" that the store no longer lists is added
            // unindented under its full string, so the current value still has an entry to select.
            if (preferences.DefaultFolder.Length > 0 && !App.Store.Folders.Contains(preferences.DefaultFolder))
                folders.Add((preferences.DefaultFolder, preferences.DefaultFolder));
            // Four spaces per level: a folder at depth 2 gets eight spaces before its own name.
            // The value stays the full folder string.
            folders.AddRange(App.Store.Folders.Select(folder =>
                (new string(' ', ConnectionStore.Depth(folder) * 4) + ConnectionStore.NameOf(folder), folder)));
            var defaultFolder = Ui.Choice(folders, preferences.DefaultFolder,
                chosen => preferences.DefaultFolder = chosen);

            return SettingsUi.Page(
                SettingsUi.Group(Strings.Settings_NewConnections,
                [
                    SettingsUi.Row(Strings.Editor_User, null, SettingsUi.Buttons(defaultUser, otherUser)),
                    SettingsUi.Row(Strings.Editor_Folder, null, defaultFolder)
                ],
                    Strings.Settings_NewConnectionsFooter),
                SettingsUi.Group(Strings.Settings_DisplayNew,
                [
                    SettingsUi.Row(Strings.Editor_FullScreen, null, SettingsUi.Switch(preferences.NewFullScreen,
                        on => preferences.NewFullScreen = on)),
                    SettingsUi.Row(Strings.Editor_FitResolution, null,
                        SettingsUi.Switch(preferences.NewDynamicResolution, on => preferences.NewDynamicResolution = on))
                ]),
                SettingsUi.Group(Strings.Settings_SharingNew,
                [
                    SettingsUi.Row(Strings.Editor_Clipboard, null, SettingsUi.Switch(preferences.NewClipboard,
                        on => preferences.NewClipboard = on)),
                    SettingsUi.Row(Strings.Editor_SharedFolder, null,
                        SettingsUi.Switch(preferences.NewDrives, on => preferences.NewDrives = on))
                ]));
        }, followStore: true);
    }

    // ------------------------------------------------------------ Sessions

    static Control SessionsPage(Func<Window?> host)
    {
        // Not `followStore`: nothing on this page comes from the connection store, so it rebuilds
        // only after choosing a shared folder.
        return Rebuildable(rebuild =>
        {
            var preferences = Preferences.Shared;

            // Whole points from 9 to 24; the preference is a double and is cast for the control.
            var size = new NumericUpDown
            {
                Minimum = 9, Maximum = 24, Increment = 1, Value = (decimal)preferences.TerminalTextSize,
                FormatString = "0", Width = 130, ParsingNumberStyle = System.Globalization.NumberStyles.Integer,
                VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetName(size, Strings.Settings_TextSize);
            // Shows the size truncated to an int, so 12.0 reads as 12.
            var sizeText = SettingsUi.Value(string.Format(Strings.Settings_TextSizeValue, (int)preferences.TerminalTextSize), SettingsTone.Muted);
            sizeText.Margin = new Thickness(0, 0, 10, 0);
            size.ValueChanged += (_, _) =>
            {
                // `Value` is null when the field is cleared; the preference then keeps its last
                // value.
                if (size.Value is not { } points) return;
                preferences.TerminalTextSize = (double)points;
                sizeText.Text = string.Format(Strings.Settings_TextSizeValue, (int)preferences.TerminalTextSize);
            };

            // Where the super key cannot reach the server, the choice is greyed out and stays local.
            var reach = SuperKey.Detect();
            // When the key cannot reach the server, the choice shows Local even if the preference
            // says Server. The preference itself changes only when the user picks.
            var superKey = Ui.Choice(
                new[] { (Strings.Settings_SuperKeyLocal, false), (Strings.Settings_SuperKeyServer, true) },
                preferences.SuperKeyToServer && reach != SuperKey.Reach.No,
                toServer => preferences.SuperKeyToServer = toServer);
            // Disabled only for `Reach.No`; `AlsoLocal` stays selectable.
            superKey.IsEnabled = reach != SuperKey.Reach.No;

            // The shared footer gains one extra note for `AlsoLocal` and another for `No`; other
            // reaches get the footer alone.
            var superFooter = reach switch
            {
                SuperKey.Reach.AlsoLocal => Strings.Settings_SuperKeyFooter + " " + Strings.Settings_SuperKeyPlasma,
                SuperKey.Reach.No => Strings.Settings_SuperKeyFooter + " " + Strings.Settings_SuperKeyGnome,
                _ => Strings.Settings_SuperKeyFooter
            };
            var folder = preferences.SharedFolder;
            // With no folder, the description reads None and no path box is added.
            var folderRow = SettingsUi.Row(Strings.Editor_Folder, folder == null ? Strings.Editor_None : null,
                SettingsUi.Button(Strings.Settings_Change, () => ChooseSharedFolder(host, rebuild)),
                folder == null ? null : SettingsUi.PathBox(ConnectionFile.AbbreviateHome(folder, AppInfo.Home)));

            return SettingsUi.Page(
                SettingsUi.Group(Strings.Settings_Keyboard,
                [
                    SettingsUi.Row(Strings.Settings_UnicodeInput, null, SettingsUi.Switch(preferences.UnicodeInput,
                        on => preferences.UnicodeInput = on)),
                    SettingsUi.Row(Strings.Settings_SuperKey, null, superKey)
                ],
                    Strings.Settings_UnicodeFooter, superFooter),
                SettingsUi.Group(Strings.Editor_Display,
                [
                    SettingsUi.Row(Strings.Settings_FullResolution, null, SettingsUi.Switch(preferences.FullResolution,
                        on => preferences.FullResolution = on))
                ],
                    Strings.Settings_FullResolutionFooter),
                SettingsUi.Group(Strings.Settings_Sound,
                [
                    SettingsUi.Row(Strings.Settings_PlaySound, null, SettingsUi.Switch(preferences.Sound,
                        on => preferences.Sound = on))
                ]),
                    SettingsUi.Group(Strings.Settings_SshTerminal,
                    [
                        SettingsUi.Row(Strings.Settings_TextSize, null, new StackPanel { Orientation = Orientation.Horizontal,
                        Children = { sizeText, size } })
                    ],
                    Strings.Settings_TerminalFooter),
                SettingsUi.Group(Strings.Settings_SharedFolder, [folderRow], Strings.Settings_SharedFolderFooter));
        });
    }

    /// <summary>Picks the folder to share, starting at the current one when it still exists, and rebuilds the page.</summary>
    static async void ChooseSharedFolder(Func<Window?> host, Action rebuild)
    {
        // Does nothing when neither the host nor the app has a window.
        if (Owner(host) is not { } owner) return;

        // Start at the current selection when it still exists.
        var current = Preferences.Shared.SharedFolder;
        // Passes no start location when there is no folder or it was deleted; the lookup itself
        // may also give null.
        var start = current != null && Directory.Exists(current) ? await owner.StorageProvider.TryGetFolderFromPathAsync(current) : null;

        var folder = (await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Strings.Settings_ShareThisFolder,
            AllowMultiple = false,
            SuggestedStartLocation = start
        })).FirstOrDefault()?.TryGetLocalPath();
        // Cancelling keeps the old folder and skips the rebuild.
        if (folder == null) return;

        Preferences.Shared.SharedFolder = folder;
        rebuild();
    }

    // ------------------------------------------------------------ Users

    /// <summary>The user last chosen in this pane's list, kept across rebuilds.</summary>
    static string s_user = "";

    /// <summary>
    /// Shows the store's users and, for the one picked, a rename field, its password and how many
    /// connections use it. Picking, renaming and store changes all rebuild the page.
    /// </summary>
    static Control UsersPage(Func<Window?> host)
    {
        return Rebuildable(rebuild =>
        {
            var users = App.Store.Users(Preferences.Shared.DefaultUser);
            // On first show, or after the remembered user was renamed or removed, the first listed
            // user is picked, or "" when there are none.
            if (!users.Contains(s_user)) s_user = users.FirstOrDefault() ?? "";

            // Picking stores the user in `s_user` and rebuilds, so the fields below show that
            // user.
            var list = Ui.Choice(users.Select(user => (user, user)), s_user, chosen =>
            {
                s_user = chosen;
                rebuild();
            }, 240);

            var top = SettingsUi.Group(null,
                [SettingsUi.Row(Strings.Editor_User, null, list)],
                Strings.Users_Footer);

            // With no users, only the list group is shown.
            if (s_user.Length == 0)
                return SettingsUi.Page(top);

            // Captured so the rename handlers refer to the user this build shows, even after
            // `s_user` changes.
            var selected = s_user;
            var name = SettingsUi.TextField(selected);
            name.Width = 220;
            AutomationProperties.SetName(name.Box, Strings.Editor_Name);
            // The click passes the text as it is at click time, not at build time.
            var rename = SettingsUi.Button(Strings.Main_Rename, () => RenameUser(host, selected, name.Text, rebuild));
            void Sync()
            {
                var typed = name.Text.Trim();
                // With "ann" selected, typing " ann " trims to the same name and leaves Rename
                // disabled; typing "bob" enables it.
                rename.IsEnabled = typed.Length > 0 && typed != selected;
            }
            name.Box.TextChanged += (_, _) => Sync();
            name.Box.KeyDown += (_, e) =>
            {
                // Enter renames only when the button would; it is then marked handled so nothing
                // else acts on it.
                if (e.Key != global::Avalonia.Input.Key.Enter || !rename.IsEnabled) return;
                RenameUser(host, selected, name.Text, rebuild);
                e.Handled = true;
            };
            Sync();

            // The password row is keyed by the selected user's name.
            var password = new PasswordRow(null) { VerticalAlignment = VerticalAlignment.Center };
            password.SetKey(selected, true);

            return SettingsUi.Page(top,
                SettingsUi.Group(null,
                [
                    SettingsUi.Row(Strings.Editor_Name, null, SettingsUi.Buttons(name, rename)),
                    SettingsUi.Row(Strings.Editor_Password, null, password),
                    SettingsUi.Row(Strings.Users_UsedBy, null, SettingsUi.Value(Ui.Connections(App.Store.ConnectionCount(selected)), SettingsTone.Muted))
                ],
                    Strings.Users_RenameFooter));
        }, followStore: true);
    }

    /// <summary>Renames the user once confirmed, then moves the stored password with it.</summary>
    static async void RenameUser(Func<Window?> host, string old, string typed, Action rebuild)
    {
        // Checked again because both Enter and the button call this directly.
        var target = typed.Trim();
        if (target.Length == 0 || target == old) return;

        // Counted before the rename, while connections still name the old user; the count picks
        // the singular or plural message.
        var affected = App.Store.ConnectionCount(old);
        if (await MessageDialog.AskAsync(Owner(host), string.Format(Strings.Users_RenameTitle, old),
                string.Format(Ui.IsSingular(affected) ? Strings.Users_RenameTextOne : Strings.Users_RenameText, Ui.N(affected), target),
                MessageBoxImage.Question, (Strings.Main_Rename, MessageBoxResult.Yes), (Strings.Common_Cancel, MessageBoxResult.Cancel))
            != MessageBoxResult.Yes) return;

        // Set before the rename, so the rebuilt list selects the new name.
        s_user = target;
        // Stops before moving the password when the store refuses. The new name in `s_user` is
        // then replaced on the next build, because the list lacks it.
        if (!App.Store.RenameUser(old, target)) return;

        // The stored password follows the rename, and a default pointing at the old name is moved
        // to the new one.
        await App.Secrets.RenameAsync(old, target);
        if (Preferences.Shared.DefaultUser == old) Preferences.Shared.DefaultUser = target;
        // The name box often holds focus here, and then `Rebuildable`'s focus guard skips the
        // store's change event, so the page rebuilds explicitly.
        rebuild();
    }

    // ------------------------------------------------------------ About

    /// <summary>The kit's About page with this build's details and the copyright, licence and made-in notes
    /// added beneath it, when the page is a panel that takes them.</summary>
    static Control AboutPage(SettingsContext context)
    {
        // A kit page that is not a `Panel` is returned as it is, without the build group or notes.
        var about = SettingsAbout.Page(context);
        if (about is not Panel page) return about;

        page.Children.Add(BuildGroup());
        var notes = new StackPanel { Spacing = 2 };
        foreach (var line in new[]
                 {
                     AppInfo.Copyright,
                     Strings.Linux_AboutLicense,
                     Strings.About_MadeIn
                 }.Where(s => s.Length > 0))
            notes.Children.Add(SettingsUi.Note(line, SettingsTone.Muted));
        page.Children.Add(notes);
        return about;
    }

    /// <summary>
    /// Lists when, from which revision and from where this build runs.
    /// </summary>
    static SettingsGroup BuildGroup()
    {
        // A missing build time shows Unknown and otherwise uses the current culture's short date
        // and time. A missing revision or path gives a null entry instead of a row.
        var build = BuildInfo.Current;
        return SettingsUi.Group(Strings.About_ThisBuild,
        [
        SettingsUi.Row(Strings.About_Built, null, SettingsUi.Value(build.BuiltAt
            ?.ToString("g", System.Globalization.CultureInfo.CurrentCulture) ?? Strings.About_Unknown,
            SettingsTone.Muted)),
        build.SourceRevision is { } revision
            ? SettingsUi.Row(Strings.About_Revision, null, SettingsUi.Value(revision, SettingsTone.Muted)) : null,
        build.ExecutablePath is { } path
            ? SettingsUi.Row(Strings.About_Path, null, null,
                SettingsUi.PathBox(ConnectionFile.AbbreviateHome(path, AppInfo.Home))) : null
        ]);
    }

    /// <summary>The acknowledgements list, over the open settings window or else the main window.</summary>
    internal static void ShowAcknowledgements()
    {
        // The cast gives `??` a `Window` type; the list opens over the settings window when one is
        // open, else the main window.
        AcknowledgementsWindow.ShowSingle((Window?)SettingsWindow.Current ?? App.Window);
    }

    /// <summary>Opens a web address from the pane's links and buttons.</summary>
    internal static Action<string> OpenUrl { get; set; } = FileManager.Open;
}
