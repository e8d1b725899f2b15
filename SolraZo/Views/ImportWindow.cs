/*
 * Shows a modal dialog where the user picks which connections from an ImportSet to write into a
 * folder of App.Store. The constructor builds the layout, then BuildLock and BuildList render the
 * unlock panel and the folder-and-entry tree. Every checkbox handler writes ImportEntry.Selected
 * and calls Refresh, which pushes the model back into the checkboxes and recomputes the count, the
 * jump-host labels and whether Import is enabled. ImportAsync writes the set, stores Outcome and
 * closes the window. ShowAsync waits for the close and returns Outcome, which stays null if the
 * window closed without a write.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using SolraZo.Core.Connections;
using SolraZo.Core.Import;
using SolraZo.Resources;
using SolraZo.Foundation;

namespace SolraZo.Views;

/// <summary>
/// The import window: the list of connections in the middle,
/// the target folder and the write button at the bottom.
/// </summary>
public sealed class ImportWindow : Window
{
    /// <summary>
    /// The shared model: the checkbox handlers change Selected on its entries, and the unlock and
    /// write steps run against it.
    /// </summary>
    private readonly ImportSet _set;
    private readonly StackPanel _list;
    private readonly CheckBox _all;
    private readonly TextBlock _count;
    private readonly StackPanel _notes;
    private readonly StackPanel _lock;
    private readonly Button _import;
    /// <summary>
    /// These pairs let Refresh find every rendered checkbox and label; BuildList clears and refills
    /// them each time it rebuilds the rows.
    /// </summary>
    private readonly List<(CheckBox Box, ImportEntry Entry)> _entryBoxes = new();
    private readonly List<(CheckBox Box, string Folder)> _folderBoxes = new();
    private readonly List<(TextBlock Label, ImportEntry Entry)> _jumpLabels = new();
    private string _target;
    /// <summary>
    /// True while Refresh sets IsChecked, so the IsCheckedChanged handlers return early instead of
    /// writing back into the model and calling Refresh again.
    /// </summary>
    private bool _updating;
    // Set once the write starts; Refresh then keeps the import button off.
    private bool _writing;

    /// <summary>
    /// Stays null until ImportAsync finishes a write, so a cancelled dialog yields null.
    /// </summary>
    public ImportOutcome? Outcome { get; private set; }
    public string Target => _target;
    public string SourceText { get; }

    public ImportWindow(ImportSet set, string target)
    {
        _set = set;
        _target = target;
        Ui.Prepare(this);
        Title = Strings.Import_Title;
        Width = 720;
        Height = 600;
        MinWidth = 560;
        MinHeight = 420;
        CanMinimize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _list = new StackPanel { Margin = new Thickness(4) };
        _all = new CheckBox { Content = Strings.Import_SelectAll };
        _count = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        _notes = new StackPanel { Spacing = 4 };
        _lock = new StackPanel { Spacing = 8, Margin = new Thickness(0, 12, 0, 0) };

        var header = new StackPanel { Margin = new Thickness(24, 20, 24, 8) };
        header.Children.Add(Ui.Title(Strings.Import_Title));
        // The formats are joined, then the file names. For example, two .rdp paths give the RDP
        // format name, "  ·  ", then "x.rdp, y.rdp". Long values are trimmed with an ellipsis.
        SourceText = string.Join(", ", set.Formats.Select(FormatName))
                   + "  ·  " + string.Join(", ", set.Paths.Select(Path.GetFileName));
        var source = Ui.Secondary(SourceText, 0, 4);
        source.TextWrapping = TextWrapping.NoWrap;
        source.TextTrimming = TextTrimming.CharacterEllipsis;
        header.Children.Add(source);
        header.Children.Add(_lock);

        var stats = new DockPanel { Margin = new Thickness(24, 4, 24, 6) };
        Palette.Brush(_count, TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        DockPanel.SetDock(_count, Dock.Right);
        stats.Children.Add(_count);
        stats.Children.Add(_all);
        AutomationProperties.SetName(_all, Strings.Import_SelectAll);
        // Only supported entries change. Unsupported ones keep their Selected value, but Refresh
        // always shows them unchecked.
        _all.IsCheckedChanged += (_, _) =>
        {
            if (_updating)
                return;
            var check = _all.IsChecked == true;
            foreach (var entry in _set.Entries.Where(e => e.IsSupported))
                entry.Selected = check;
            Refresh();
        };

        var scroll = new ScrollViewer
        {
            Content = _list,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        var box = Ui.Box(scroll, 0);
        box.Margin = new Thickness(24, 0, 24, 0);

        _notes.Margin = new Thickness(24, 10, 24, 12);

        // Each folder label is indented four spaces per ConnectionStore.Depth level, and the
        // folder path is the value. Changing the target calls Refresh because the jump-host lookup
        // and the Import button both depend on _target.
        var targetChoice = Ui.Choice(App.Store.Folders.Select(f => (new string(' ', ConnectionStore.Depth(f) * 4)
                                                              + ConnectionStore.NameOf(f), f)), _target, chosen =>
        {
            _target = chosen;
            Refresh();
        }, 240);
        AutomationProperties.SetName(targetChoice, Strings.Import_Into);

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
        };
        footer.Children.Add(new TextBlock { Text = Strings.Import_Into, VerticalAlignment = VerticalAlignment.Center });
        footer.Children.Add(targetChoice);

        _import = new Button { Content = Strings.Import_Button, MinWidth = 96, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        _import.Classes.Add("accent");
        // ImportAsync checks IsEnabled again, so a click during a write does nothing.
        _import.Click += async (_, _) => await ImportAsync();

        var cancel = new Button { Content = Strings.Common_Cancel, MinWidth = 96, IsCancel = true,
                                  Margin = new Thickness(8, 0, 0, 0), HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += (_, _) => Close();

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        buttons.Children.Add(_import);
        buttons.Children.Add(cancel);

        var bar = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Right);
        bar.Children.Add(buttons);
        bar.Children.Add(footer);

        var actions = new Border
        {
            Child = bar,
            Padding = new Thickness(24, 14),
            Background = new SolidColorBrush(Color.FromArgb(0x12, 0x80, 0x80, 0x80)),
        };

        // A DockPanel docks children in the order they are added. The actions bar goes to the very
        // bottom, _notes sits just above it, and the last child, the list box, fills the space
        // left over.
        var dock = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(stats, Dock.Top);
        DockPanel.SetDock(actions, Dock.Bottom);
        DockPanel.SetDock(_notes, Dock.Bottom);
        dock.Children.Add(header);
        dock.Children.Add(stats);
        dock.Children.Add(actions);
        dock.Children.Add(_notes);
        dock.Children.Add(box);
        Content = dock;

        // This must run after _import is created, because BuildList calls Refresh, which sets
        // _import.IsEnabled.
        BuildLock();
        BuildList();
    }

    public async Task<ImportOutcome?> ShowAsync(Window owner)
    {
        // ShowAsync returns Outcome only after Closed has fired. TrySetResult tolerates the event
        // being raised more than once.
        var closed = new TaskCompletionSource();
        Closed += (_, _) => closed.TrySetResult();
        await ShowDialog(owner);
        await closed.Task;
        return Outcome;
    }

    /// <summary>
    /// Any format not named here gets the SSH config label.
    /// </summary>
    public static string FormatName(ImportFormat format) => format switch
    {
        ImportFormat.RemoteDesktopManager => Strings.Import_FormatRdm,
        ImportFormat.MRemoteNG => Strings.Import_FormatMRemoteNg,
        ImportFormat.RdpFile => Strings.Import_FormatRdp,
        _ => Strings.Import_FormatSshConfig,
    };

    /// <summary>
    /// Any kind not named here gets the FTP label.
    /// </summary>
    public static string KindName(ConnectionKind kind) => kind switch
    {
        ConnectionKind.Rdp => Strings.Kind_Rdp,
        ConnectionKind.Ssh => Strings.Kind_Ssh,
        ConnectionKind.Telnet => Strings.Kind_Telnet,
        ConnectionKind.Vnc => Strings.Kind_Vnc,
        ConnectionKind.Sftp => Strings.Kind_Sftp,
        ConnectionKind.Scp => Strings.Kind_Scp,
        _ => Strings.Kind_Ftp,
    };

    /// <summary>The unlock panel: shown while the set is locked, hidden otherwise.</summary>
    private void BuildLock()
    {
        // The panel is rebuilt from scratch, so calling this again after a successful unlock hides
        // it.
        _lock.Children.Clear();
        _lock.IsVisible = _set.IsLocked;
        if (!_set.IsLocked)
            return;

        // The wording depends on whether the locked set also hides its connection list.
        _lock.Children.Add(Ui.Text(_set.HidesConnections ? Strings.Import_LockedList : Strings.Import_Locked, 13, true));
        var password = new TextBox { Width = 280, PasswordChar = '•', PlaceholderText = Strings.Editor_Password };
        AutomationProperties.SetName(password, Strings.Editor_Password);
        var error = Ui.Secondary(Strings.Import_WrongPassword, 0, 2);
        Palette.Brush(error, TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
        error.IsVisible = false;
        // The button gets a no-op action. Its real work is attached through the Click handler
        // below, so TryUnlock can capture the button itself.
        var unlock = Ui.Button(Strings.Import_Unlock, () => { }, symbol: "\uE790");

        async Task TryUnlock()
        {
            // An empty password is ignored and shows no error.
            var text = password.Text ?? "";
            if (text.Length == 0)
                return;
            // The button is disabled while Unlock runs on the thread pool, so the UI stays
            // responsive and a second attempt cannot start.
            unlock.IsEnabled = false;
            // This is read before Unlock runs, so defaults are applied only when the list was
            // hidden at the time of the attempt.
            var defaults = _set.HidesConnections;
            var ok = await Task.Run(() => _set.Unlock(text));
            unlock.IsEnabled = true;
            if (!ok)
            {
                // On failure the error shows and the whole text is selected, so typing replaces
                // it.
                error.IsVisible = true;
                password.SelectAll();
                password.Focus(NavigationMethod.Unspecified);
                return;
            }
            // After an unlock, duplicates are marked against the connections already in the store.
            // The lock panel and the list are then rebuilt, and BuildList also redoes the notes.
            _set.MarkDuplicates(App.Store.Connections);
            if (defaults)
                _set.SelectDefaults();
            BuildLock();
            BuildList();
        }

        unlock.Click += async (_, _) => await TryUnlock();
        // Enter in the password box unlocks. The key is marked handled so it goes no further up
        // the tree, where the default Import button listens.
        password.KeyDown += async (_, e) =>
        {
            if (e.Key != Key.Enter)
                return;
            e.Handled = true;
            await TryUnlock();
        };
        // Any edit hides the wrong-password message.
        password.TextChanged += (_, _) => error.IsVisible = false;

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(password);
        row.Children.Add(unlock);
        _lock.Children.Add(row);
        _lock.Children.Add(error);
    }

    /// <summary>
    /// The root "" has depth 0, "a" has depth 1 and "a/b" has depth 2.
    /// </summary>
    private static int Depth(string folder) => folder == "" ? 0 : folder.Count(c => c == '/') + 1;

    /// <summary>
    /// The rows are built depth-first. Under each parent, its child folders come first in
    /// CompareInTree order, each followed by its own subtree, then that folder's entries in natural
    /// name order. Refresh then syncs the new checkboxes and BuildNotes redoes the notes.
    /// </summary>
    private void BuildList()
    {
        _list.Children.Clear();
        _entryBoxes.Clear();
        _folderBoxes.Clear();
        _jumpLabels.Clear();
        var entries = _set.Entries;
        var folders = _set.Folders;

        void AddFolder(string folder)
        {
            // The walk starts at "" and follows Parent links, so only folders whose parent chain
            // reaches the root get a row.
            foreach (var child in folders.Where(f => ConnectionStore.Parent(f) == folder)
                                         .Order(Comparer<string>.Create(ConnectionStore.CompareInTree)))
            {
                _list.Children.Add(FolderRow(child));
                AddFolder(child);
            }
            foreach (var entry in entries.Where(e => e.Folder == folder)
                                         .OrderBy(e => e.Name, NaturalComparer.Instance))
                _list.Children.Add(EntryRow(entry));
        }

        AddFolder("");
        Refresh();
        BuildNotes();
    }

    private Control FolderRow(string folder)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(Ui.Icon("\uF419", 16, "AccentTextFillColorPrimaryBrush"));
        content.Children.Add(new TextBlock { Text = ConnectionStore.NameOf(folder), VerticalAlignment = VerticalAlignment.Center,
                                             FontWeight = FontWeight.SemiBold });
        // A folder at depth 1 gets a left margin of 8 and one at depth 2 gets 30. An entry in "a"
        // gets 8 + 1 × 22 = 30, one step in from its folder row.
        var box = new CheckBox
        {
            Content = content,
            Margin = new Thickness(8 + (Depth(folder) - 1) * 22, 2, 24, 2),
        };
        AutomationProperties.SetName(box, ConnectionStore.NameOf(folder));
        box.IsCheckedChanged += (_, _) =>
        {
            if (_updating)
                return;
            var check = box.IsChecked == true;
            // The choice applies to every supported entry for which ConnectionStore.IsInside(entry
            // folder, this folder) holds. Refresh then sets this box to checked, unchecked or
            // indeterminate from those entries.
            foreach (var entry in _set.Entries.Where(e => e.IsSupported && ConnectionStore.IsInside(e.Folder, folder)))
                entry.Selected = check;
            Refresh();
        };
        _folderBoxes.Add((box, folder));
        return box;
    }

    private Control EntryRow(ImportEntry entry)
    {
        var dock = new DockPanel();
        // With a known kind, the icon is guessed from the name, host and kind. Otherwise a generic
        // glyph is shown.
        Control icon = entry.Kind is { } kind
            ? new ServerIconView(ServerKinds.Guess(entry.Name, entry.Host, kind), 22)
              {
                  Margin = new Thickness(0, 0, 8, 0),
              }
            : Ui.Icon("\uF379", 18, "TextFillColorTertiaryBrush", 30);
        DockPanel.SetDock(icon, Dock.Left);
        dock.Children.Add(icon);

        var meta = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };
        // The unsupported state takes precedence over any duplicate status. Entries without a
        // duplicate get no warning text.
        var status = !entry.IsSupported ? Strings.Import_NotSupported : entry.Duplicate switch
        {
            ImportDuplicate.Existing => Strings.Import_Existing,
            ImportDuplicate.InFile => Strings.Import_InFile,
            _ => null,
        };
        if (status is not null)
        {
            var warning = new TextBlock
            {
                Text = status,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Palette.Brush(warning, TextBlock.ForegroundProperty,
                          entry.IsSupported ? "SystemFillColorCautionBrush" : "TextFillColorTertiaryBrush");
            meta.Children.Add(warning);
        }
        // When Kind is null, the label falls back to the raw SourceType text.
        var kindLabel = new TextBlock
        {
            Text = entry.Kind is { } k ? KindName(k) : entry.SourceType,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 90,
            TextAlignment = TextAlignment.End,
        };
        Palette.Brush(kindLabel, TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        meta.Children.Add(kindLabel);
        DockPanel.SetDock(meta, Dock.Right);
        dock.Children.Add(meta);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = entry.Name, TextTrimming = TextTrimming.CharacterEllipsis });
        // For example, user "root", host "h" and port 22 give "root  ·  h:22". An empty user and
        // host with port 0 give an empty line, which is skipped.
        var line = entry.User.Length > 0 ? entry.User + "  ·  " + entry.Host : entry.Host;
        if (entry.Port > 0)
            line += $":{entry.Port}";
        if (line.Length > 0)
        {
            var secondary = Ui.Secondary(line);
            secondary.TextWrapping = TextWrapping.NoWrap;
            secondary.TextTrimming = TextTrimming.CharacterEllipsis;
            text.Children.Add(secondary);
        }
        // Only SSH entries get a jump label. Its text is left empty here and filled in by Refresh,
        // because it depends on the target.
        if (entry.Kind == ConnectionKind.Ssh)
        {
            var jump = Ui.Secondary("");
            jump.TextWrapping = TextWrapping.NoWrap;
            jump.TextTrimming = TextTrimming.CharacterEllipsis;
            _jumpLabels.Add((jump, entry));
            text.Children.Add(jump);
        }
        dock.Children.Add(text);

        // Unsupported entries get a disabled checkbox, so the user cannot select them.
        var box = new CheckBox
        {
            Content = dock,
            IsEnabled = entry.IsSupported,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(8 + Depth(entry.Folder) * 22, 1, 24, 1),
        };
        AutomationProperties.SetName(box, entry.Name);
        box.IsCheckedChanged += (_, _) =>
        {
            if (_updating)
                return;
            entry.Selected = box.IsChecked == true;
            Refresh();
        };
        _entryBoxes.Add((box, entry));
        return box;
    }

    /// <summary>Ticks the checkboxes from the model and counts the totals.</summary>
    private void Refresh()
    {
        _updating = true;
        foreach (var (box, entry) in _entryBoxes)
            box.IsChecked = entry.IsSupported && entry.Selected;

        var supported = _set.Entries.Where(e => e.IsSupported).ToList();

        // No entries gives false, all selected gives true, some selected gives null (the
        // indeterminate state), and none selected gives false. For example, 2 of 5 selected gives
        // null.
        bool? State(IReadOnlyCollection<ImportEntry> inside)
            => inside.Count == 0 ? false
             : inside.All(e => e.Selected) ? true
             : inside.Any(e => e.Selected) ? null : false;

        foreach (var (box, folder) in _folderBoxes)
        {
            var inside = supported.Where(e => ConnectionStore.IsInside(e.Folder, folder)).ToList();
            // A folder with no supported entries inside it is disabled and unchecked.
            box.IsEnabled = inside.Count > 0;
            box.IsChecked = State(inside);
        }

        _all.IsEnabled = supported.Count > 0;
        _all.IsChecked = State(supported);
        var count = supported.Count(e => e.Selected);
        _count.Text = string.Format(Strings.Import_Selected, Ui.N(count), Ui.N(supported.Count));

        // Jumps are looked up for the top-level segment of the target, so "Work/Servers" uses
        // "Work". A label is visible only when its entry is in the returned dictionary.
        var jumps = _set.Jumps(_target.Split('/')[0]);
        foreach (var (label, entry) in _jumpLabels)
        {
            label.IsVisible = jumps.TryGetValue(entry, out var jump);
            // When the lookup fails, jump is null, so the hidden label keeps its old text.
            if (jump is { })
            {
                label.Text = string.Format(jump.IsLinked ? Strings.Import_JumpHost : Strings.Import_JumpHostMissing,
                                           jump.Name);
                Palette.Brush(label, TextBlock.ForegroundProperty,
                              jump.IsLinked ? "TextFillColorSecondaryBrush" : "SystemFillColorCautionBrush");
            }
        }

        // Import needs at least one selected entry and a target that FolderPath resolves, and no
        // write already under way.
        _import.IsEnabled = !_writing && count > 0 && App.Store.FolderPath(_target) is not null;
        _updating = false;
    }

    private void BuildNotes()
    {
        // Notes are rebuilt on each BuildList, so they reflect the state after an unlock.
        _notes.Children.Clear();
        void Note(string glyph, string text, string brush)
        {
            var row = new DockPanel();
            var icon = Ui.Icon(glyph, 16, brush, 26);
            DockPanel.SetDock(icon, Dock.Left);
            icon.VerticalAlignment = VerticalAlignment.Top;
            row.Children.Add(icon);
            row.Children.Add(Ui.Text(text, 13, true));
            _notes.Children.Add(row);
        }

        // When readable passwords exist, the note gives their count if the secret store is
        // available; otherwise it warns that no keyring is available.
        if (_set.ReadablePasswords > 0)
        {
            if (App.Secrets.IsAvailable)
                Note("\uF4B7", string.Format(Strings.Import_PasswordsReadable, Ui.N(_set.ReadablePasswords)),
                     "AccentTextFillColorPrimaryBrush");
            else
                Note("\uF86A", Strings.Import_NoKeyring, "SystemFillColorCautionBrush");
        }
        // The encrypted-password count appears only once the set is not locked. While it is
        // locked, the unlock panel is shown instead.
        if (_set.EncryptedPasswords > 0 && !_set.IsLocked)
            Note("\uE790", string.Format(Strings.Import_PasswordsEncrypted, Ui.N(_set.EncryptedPasswords)),
                 "TextFillColorSecondaryBrush");
        // The notes area is hidden when no note applies.
        _notes.IsVisible = _notes.Children.Count > 0;
    }

    public async Task<ImportOutcome?> ImportAsync()
    {
        // ImportAsync is public, so it checks IsEnabled itself and returns null when Import is not
        // allowed.
        if (!_import.IsEnabled)
            return null;
        _import.IsEnabled = false;
        // Setting _writing keeps any later Refresh from turning the button back on during the
        // write.
        _writing = true;
        // The set writes into App.Store under _target, using App.Secrets and the shared
        // NewConnection preference.
        var outcome = await _set.WriteAsync(App.Store, _target, App.Secrets, Preferences.Shared.NewConnection);
        Outcome = outcome;
        Close();
        return outcome;
    }
}
