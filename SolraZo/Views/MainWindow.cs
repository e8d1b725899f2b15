/*
 * Runs the main window: a sidebar with a tree of locations, folders and connections, a details
 * pane for the selection, and a strip of tabs for open sessions. While the search box holds text,
 * a flat result list takes the tree's place. Every tree and list row carries a Node in its Tag,
 * which NodeAt, Select, the context menus and drag-and-drop read back to learn what a row stands
 * for. Store changes rebuild the tree, results, tabs and details, and ShowDetails always ends in
 * UpdateFront, which shows the active session's pane and keeps full screen and the Type in All bar
 * in step. The _selecting flag silences selection and expansion handlers while the code rewrites
 * the selection itself. Before Type in All is on, Ctrl and Shift clicks on terminal tabs collect
 * _tabSelection; once it is on, they edit the included set instead, and typed input is fanned out
 * through Receivers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Controls.Presenters;
using Avalonia.Platform;
using Avalonia.Rendering;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SolraZo.Core;
using SolraZo.Core.Terminal;
using SolraZo.Core.Connections;
using SolraZo.Core.Import;
using SolraZo.Core.Sessions;
using SolraZo.Sessions;
using SolraZo.Sessions.Rdp;
using SolraZo.Sessions.Terminal;
using SolraZo.Sessions.Vnc;
using SolraZo.Foundation;
using SolraZo.Platform;
using SolraZo.Resources;

namespace SolraZo.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Folder rows hold their subfolders first and then their own connections; RebuildTree
    /// recreates every item from the store each time.
    /// </summary>
    private readonly TreeView _tree;
    /// <summary>
    /// Shown instead of the tree while searching; Searching is read from this list's visibility,
    /// which only ApplySearch changes.
    /// </summary>
    private readonly ListBox _results;
    private readonly TextBox _search;
    private readonly StackPanel _tabs;
    private readonly Panel _content;
    private readonly ContentControl _details;
    private readonly Border _notice;
    private readonly TextBlock _noticeText;
    /// <summary>
    /// One pane per open session; UpdateFront makes only the active session's pane visible, and
    /// OnClosed walks the keys to detach terminal callbacks.
    /// </summary>
    private readonly Dictionary<OpenSession, SessionPane> _panes = new();
    /// <summary>
    /// Icon views of tree rows keyed by connection path; search rows are never recorded, and
    /// RebuildTree clears the map before refilling it.
    /// </summary>
    private readonly Dictionary<string, ServerIconView> _icons = new();
    /// <summary>
    /// Kept while the same connection stays the single selection, so ShowDetails only refreshes its
    /// head; every other details view sets it to null.
    /// </summary>
    private ConnectionEditor? _editor;
    /// <summary>
    /// Assigned in BuildSidebar; the null! only covers the time before that.
    /// </summary>
    private Button _newConnection = null!;
    private Button _more = null!;
    /// <summary>
    /// Replaced on each ShowNotice, so only the newest notice's timer can hide the bar.
    /// </summary>
    private DispatcherTimer? _noticeTimer;
    /// <summary>
    /// True while the code itself changes the selection or expansion, so OnSelectionChanged and the
    /// expansion handler in RebuildTree ignore those changes.
    /// </summary>
    private bool _selecting;
    /// <summary>
    /// Set once quitting is agreed to, so the next pass through OnClosing lets the close go ahead
    /// instead of cancelling it again.
    /// </summary>
    private bool _closingConfirmed;
    /// <summary>The folder being renamed, while its row is an edit box.</summary>
    private string? _renaming;

    /// <summary>The purple of the Type in All markers.</summary>
    internal static readonly Color TypeInAllColor = Color.FromRgb(0xAF, 0x52, 0xDE);
    /// <summary>
    /// OnTypeInAllChanged follows its Changed event, and OnClosed unsubscribes and turns it off.
    /// </summary>
    private readonly TypeInAll<OpenSession> _typeInAll = new();
    /// <summary>Tabs chosen with Ctrl, which Type in All receives from before turning on.</summary>
    private readonly HashSet<OpenSession> _tabSelection = new();
    private OpenSession? _front;
    /// <summary>
    /// UpdateTypeInAll sets its text and shows it only while Type in All is on.
    /// </summary>
    private readonly Border _typeInAllBar;
    private readonly TextBlock _typeInAllText;

    internal TypeInAll<OpenSession> TypeInAll => _typeInAll;
    internal Border TypeInAllBar => _typeInAllBar;

    /// <summary>
    /// Both come from App, so every read here sees the same shared store and session manager.
    /// </summary>
    private static ConnectionStore Store => App.Store;
    private static SessionManager Sessions => App.Sessions;

    /// <summary>
    /// Shrinks the window to the primary screen's working area in device-independent units, less 16
    /// across and 48 down, but never below MinWidth or MinHeight. Example: a 2560-pixel-wide area
    /// at scaling 2 gives 1264; a width of 1400 becomes 1264, while a width of 1000 stays 1000.
    /// </summary>
    private void FitToScreen()
    {
        var screen = Screens?.Primary;
        // Without a screen or with a scaling of zero or less the division would be meaningless, so
        // the size is left as it is.
        if (screen is null || screen.Scaling <= 0) return;
        var room = screen.WorkingArea.Width / screen.Scaling - 16;
        var tall = screen.WorkingArea.Height / screen.Scaling - 48;
        // A working area smaller than the margins leaves the size unchanged rather than setting a
        // negative limit.
        if (room <= 0 || tall <= 0) return;
        Width = Math.Max(MinWidth, Math.Min(Width, room));
        Height = Math.Max(MinHeight, Math.Min(Height, tall));
    }

    internal SettingsPanel Settings { get; }

    /// <summary>
    /// Builds the action row over a single cell holding both the tree and the result list;
    /// ApplySearch decides which of the two is visible.
    /// </summary>
    private Control BuildSidebar()
    {
        // With nothing selected the new folder's parent is the empty string.
        var newFolder = Ui.GlyphButton("\uF41D", Strings.Main_NewFolder, () => NewFolder(CurrentFolder ?? ""));
        // The button's own action is empty; the Click handler below opens the menu, using the
        // button as its anchor.
        _newConnection = Ui.GlyphButton("\uF10A", Strings.Main_NewConnection, () => { });
        // The folder function is called only when a menu item is clicked, so it reads the
        // selection at that moment.
        _newConnection.Click += (_, _) => MenuPlacement.ShowDropDown(NewConnectionMenu(() => CurrentFolder), _newConnection);
        var actions = new DockPanel { Margin = new Thickness(8, 8, 4, 6) };
        // Both are docked right in the order they are added, so the new-connection button sits
        // outermost, and the search box, added last, fills the space left over.
        DockPanel.SetDock(_newConnection, Dock.Right);
        DockPanel.SetDock(newFolder, Dock.Right);
        actions.Children.Add(_newConnection);
        actions.Children.Add(newFolder);

        AutomationProperties.SetName(_search, Strings.Main_Search);
        _search.InnerLeftContent = new Border { Child = Ui.Icon("\uF690", 14, "TextFillColorSecondaryBrush"), Padding = new Thickness(8, 0, 0, 0) };
        _search.TextChanged += (_, _) => ApplySearch();
        // Escape clears the text, and TextChanged then runs ApplySearch, which hides the results
        // and brings back the tree.
        _search.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                _search.Text = "";
                e.Handled = true;
            }
        };
        actions.Children.Add(_search);

        _tree.SelectionChanged += (_, _) => OnSelectionChanged();
        _tree.DoubleTapped += (_, e) =>
        {
            // A double click on a folder row is left unhandled, so the tree can still fold or
            // unfold it.
            var node = NodeAt(e.Source);
            if (node?.Connection is { } connection)
            {
                Connect([connection]);
                e.Handled = true;
            }
        };
        // Tunnel, so Enter reaches it before a row, which would fold its parent folder instead.
        _tree.AddHandler(KeyDownEvent, OnTreeKeyDown, RoutingStrategies.Tunnel);
        // The keyboard anchor places a menu opened without a pointer at the selected row.
        _tree.ContextRequested += (_, e) => OpenContextMenu(_tree, e, NodeAt(e.Source), SelectedTreeItemBounds());
        // These pointer handlers tunnel as well, so a press that may start a drag is seen before
        // the row under the pointer handles it.
        _tree.AddHandler(PointerPressedEvent, OnTreePointerPressed, RoutingStrategies.Tunnel);
        _tree.AddHandler(PointerMovedEvent, OnTreePointerMoved, RoutingStrategies.Tunnel);
        _tree.AddHandler(PointerReleasedEvent, OnTreePointerReleased, RoutingStrategies.Tunnel);
        _results.SelectionChanged += (_, _) => OnSelectionChanged();
        _results.DoubleTapped += (_, e) =>
        {
            if (NodeAt(e.Source)?.Connection is { } connection)
            {
                Connect([connection]);
                e.Handled = true;
            }
        };
        // Tunnel as well: the list would take Enter for its selection.
        _results.AddHandler(KeyDownEvent, OnTreeKeyDown, RoutingStrategies.Tunnel);
        // The result list has no keyboard anchor, so the menu's own placement is used.
        _results.ContextRequested += (_, e) => OpenContextMenu(_results, e, NodeAt(e.Source), null);

        // Tree and result list share one cell and overlap; only one is visible at a time.
        var sidebar = new Panel();
        sidebar.Children.Add(_tree);
        sidebar.Children.Add(_results);
        var panel = new DockPanel();
        Palette.Brush(panel, Panel.BackgroundProperty, "SidebarBackgroundBrush");
        DockPanel.SetDock(actions, Dock.Top);
        panel.Children.Add(actions);
        panel.Children.Add(sidebar);
        return panel;
    }

    /// <summary>
    /// Builds the right side: the tab strip with the app menu button on top, then a divider and the
    /// Type in All bar, the notice at the bottom, and the content filling the rest. The strip and
    /// divider are also kept in fields so that SetFullScreen can hide them.
    /// </summary>
    private Control BuildRight()
    {
        // The action is empty; the Click handler opens the app menu anchored to this button.
        _more = Ui.GlyphButton("\uE825", "BelsaRel Connect", () => { });
        _more.Click += (_, _) => MenuPlacement.ShowDropDown(AppMenu(), _more);
        var strip = new DockPanel { Margin = new Thickness(6, 6, 6, 0) };
        _strip = strip;
        DockPanel.SetDock(_more, Dock.Right);
        strip.Children.Add(_more);
        // The horizontal bar is hidden, so tabs that overflow can still scroll without showing a
        // bar; Focusable false keeps the viewer itself from taking focus.
        strip.Children.Add(new ScrollViewer { Content = _tabs, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Focusable = false });

        var stripLine = new Border { Height = 1 };
        _stripLine = stripLine;
        Palette.Brush(stripLine, Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");

        // Only hides the bar; a running timer that hides it later changes nothing.
        var closeNotice = Ui.GlyphButton("\uF36A", Strings.Main_Close, () => _notice.IsVisible = false);
        var noticeRow = new DockPanel();
        DockPanel.SetDock(closeNotice, Dock.Right);
        noticeRow.Children.Add(closeNotice);
        var warning = Ui.Icon("\uF86A", 16, "SystemFillColorCautionBrush");
        warning.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(warning, Dock.Left);
        noticeRow.Children.Add(warning);
        noticeRow.Children.Add(_noticeText);
        _notice.Child = noticeRow;
        _notice.Padding = new Thickness(16, 6, 6, 6);
        Palette.Brush(_notice, Border.BackgroundProperty, "SystemFillColorCautionBackgroundBrush");
        // Assertive, so a new notice is announced at once, while the Type in All text below is set
        // to Polite.
        AutomationProperties.SetLiveSetting(_noticeText, AutomationLiveSetting.Assertive);

        var stopTyping = Ui.Icon("\uF4B9", 16, null);
        stopTyping.Foreground = new SolidColorBrush(TypeInAllColor);
        stopTyping.Margin = new Thickness(0, 0, 10, 0);
        // After turning off, keyboard focus goes back to the session in front.
        var off = Ui.Button(Strings.TypeInAll_TurnOff, () =>
        {
            _typeInAll.TurnOff();
            Sessions.Active?.View.FocusSession();
        });
        off.Margin = new Thickness(12, 0, 0, 0);
        var typingRow = new DockPanel();
        DockPanel.SetDock(off, Dock.Right);
        DockPanel.SetDock(stopTyping, Dock.Left);
        typingRow.Children.Add(off);
        typingRow.Children.Add(stopTyping);
        typingRow.Children.Add(_typeInAllText);
        _typeInAllBar.Child = typingRow;
        _typeInAllBar.Padding = new Thickness(16, 4, 6, 4);
        // A 16 percent tint of the purple, with a 2-pixel bottom line in the full colour.
        _typeInAllBar.Background = new SolidColorBrush(TypeInAllColor, 0.16);
        _typeInAllBar.BorderBrush = new SolidColorBrush(TypeInAllColor);
        _typeInAllBar.BorderThickness = new Thickness(0, 0, 0, 2);
        AutomationProperties.SetLiveSetting(_typeInAllText, AutomationLiveSetting.Polite);

        // UpdateFront hides the details whenever a session is active.
        _content.Children.Add(_details);
        // Top-docked children stack in the order they are added (strip, line, bar), the notice
        // sits at the bottom, and the content, added last, fills what is left.
        var panel = new DockPanel();
        DockPanel.SetDock(strip, Dock.Top);
        DockPanel.SetDock(stripLine, Dock.Top);
        DockPanel.SetDock(_typeInAllBar, Dock.Top);
        DockPanel.SetDock(_notice, Dock.Bottom);
        panel.Children.Add(strip);
        panel.Children.Add(stripLine);
        panel.Children.Add(_typeInAllBar);
        panel.Children.Add(_notice);
        panel.Children.Add(_content);
        return panel;
    }

    /// <summary>
    /// Each call restarts an 8-second timer; the previous one is stopped first so it cannot hide
    /// the newer notice early.
    /// </summary>
    public void ShowNotice(string message)
    {
        _noticeText.Text = message;
        _notice.IsVisible = true;
        _noticeTimer?.Stop();
        _noticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        _noticeTimer.Tick += (_, _) =>
        {
            // A DispatcherTimer ticks again every interval, so it is stopped on its first tick.
            _noticeTimer?.Stop();
            _notice.IsVisible = false;
        };
        _noticeTimer.Start();
    }

    /// <summary>
    /// While the open editor is saving, the change is ignored here; EditorSaved rebuilds the tree,
    /// search and tabs for that editor instead.
    /// </summary>
    private void OnStoreChanged()
    {
        if (_editor?.IsSaving is true) return;
        RebuildTree();
        ApplySearch();
        if (_editor is not null)
        {
            // The editor is rebound to the store's fresh copy by path; when that path is gone, the
            // editor is dropped and ShowDetails builds other content.
            var current = Store.Connection(_editor.Connection.Path);
            if (current is not null) _editor.Follow(current);
            else _editor = null;
        }
        RebuildTabs();
        ShowDetails();
    }

    /// <summary>
    /// Rebuilds the whole tree from the store, restoring the selection by value and the expansion
    /// from Preferences. _selecting stays true throughout, so clearing and re-adding items neither
    /// changes the active session nor overwrites the saved expansion.
    /// </summary>
    private void RebuildTree()
    {
        // Copied first, because SelectedNodes reads the tree's live selection, which the Clear
        // below empties.
        var selected = SelectedNodes().ToList();
        var expanded = Preferences.Shared.ExpandedFolders.ToHashSet();
        _selecting = true;
        _tree.Items.Clear();
        _icons.Clear();
        foreach (var location in Store.Locations) _tree.Items.Add(Item(location.Name));
        Select(selected);
        _selecting = false;

        // Recursive: each folder item holds its subfolders first, then the connections whose
        // Folder is exactly this folder.
        TreeViewItem Item(string folder)
        {
            var item = new TreeViewItem { Header = FolderHeader(folder), Tag = new Node(folder, null), IsExpanded = expanded.Contains(folder) };
            AutomationProperties.SetName(item, ConnectionStore.NameOf(folder));
            foreach (var child in Store.Subfolders(folder)) item.Items.Add(Item(child));
            foreach (var connection in Store.Connections.Where(c => c.Folder == folder)) item.Items.Add(ConnectionItem(connection));
            // Records each user expand or collapse in Preferences; changes made while _selecting,
            // such as Select opening ancestors, are not saved.
            item.PropertyChanged += (_, e) =>
            {
                if (e.Property != TreeViewItem.IsExpandedProperty || _selecting) return;
                var open = Preferences.Shared.ExpandedFolders.ToHashSet();
                if (item.IsExpanded) open.Add(folder); else open.Remove(folder);
                // Stored sorted, so the saved list has a steady order.
                Preferences.Shared.ExpandedFolders = open.Order().ToList();
            };
            return item;
        }
    }

    private TreeViewItem ConnectionItem(Connection connection)
    {
        var item = new TreeViewItem { Header = ConnectionHeader(connection, false), Tag = new Node(null, connection) };
        AutomationProperties.SetName(item, connection.Name);
        return item;
    }

    /// <summary>
    /// Builds a row with the server icon and name. With withFolder false (tree rows) the icon is
    /// recorded in _icons by path; with true (search rows) a second line shows the folder and, only
    /// when the host is not empty, a separator and the host. Example: folder "Work" with host "db1"
    /// reads "Work  ·  db1"; with no host it reads just "Work".
    /// </summary>
    private Control ConnectionHeader(Connection connection, bool withFolder)
    {
        var icon = new ServerIconView(ServerKinds.Guess(connection.Name, connection.Host, connection.Kind), 22)
        {
            Status = Sessions.Status(connection.Path),
            Margin = new Thickness(0, 0, 8, 0)
        };
        if (!withFolder) _icons[connection.Path] = icon;
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        var title = new TextBlock { Text = connection.Name, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        if (!withFolder)
        {
            row.Children.Add(title);
            return row;
        }
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(title);
        var detail = Ui.Secondary(connection.Folder + (connection.Host.Length > 0 ? "  ·  " + connection.Host : ""));
        detail.TextWrapping = TextWrapping.NoWrap;
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(detail);
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// Shows the location or folder icon, the connection count docked right (blank at zero), and
    /// either the name or, for the folder in _renaming, an inline edit box.
    /// </summary>
    private Control FolderHeader(string folder)
    {
        var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        var icon = Ui.Icon(ConnectionStore.IsLocation(folder) ? RemoteIcons.Tray : "\uF419", 16,
                           "AccentTextFillColorPrimaryBrush", 30);
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        var count = Store.Count(folder);
        var number = Ui.Secondary(count > 0 ? Ui.N(count) : "");
        number.VerticalAlignment = VerticalAlignment.Center;
        number.Margin = new Thickness(8, 0, 8, 0);
        DockPanel.SetDock(number, Dock.Right);
        row.Children.Add(number);
        if (folder == _renaming)
        {
            var box = new TextBox { Text = ConnectionStore.NameOf(folder), MinWidth = 120, Padding = new Thickness(4, 2), MinHeight = 0 };
            AutomationProperties.SetName(box, Strings.Main_FolderName);
            // Enter or Escape and the later LostFocus can all reach Finish; this flag makes only
            // the first call count.
            var done = false;
            void Finish(bool keep)
            {
                if (done) return;
                done = true;
                // Cleared before RebuildTree so the rebuilt row shows plain text again.
                _renaming = null;
                // Escape never renames; when the rename gives null, the old folder path is
                // selected again.
                var name = keep ? Store.RenameFolder(folder, box.Text ?? "") : null;
                // Moves saved expansion to the new path so the folder and its open subfolders stay
                // open.
                if (name is not null) MoveExpanded(folder, name);
                RebuildTree();
                Select(new[] { new Node(name ?? folder, null) });
                ShowDetails();
            }
            box.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter) { Finish(true); e.Handled = true; }
                else if (e.Key == Key.Escape) { Finish(false); e.Handled = true; }
            };
            box.LostFocus += (_, _) => Finish(true);
            // Deferred to Loaded priority so focus and text selection happen after the rebuild has
            // placed the box.
            box.AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() => { box.Focus(); box.SelectAll(); }, DispatcherPriority.Loaded);
            row.Children.Add(box);
        }
        else row.Children.Add(new TextBlock { Text = ConnectionStore.NameOf(folder), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        return row;
    }

    /// <summary>
    /// Rewrites every expanded path at or inside the old folder to start with the new one, keeping
    /// the rest. Example: old "A/B", renamed "A/C": "A/B/D" becomes "A/C/D". Distinct drops any
    /// duplicate the rewrite creates, and the default folder moves the same way unless it is empty.
    /// </summary>
    private static void MoveExpanded(string old, string renamed)
    {
        Preferences.Shared.ExpandedFolders = Preferences.Shared.ExpandedFolders
            .Select(f => ConnectionStore.IsInside(f, old) ? renamed + f[old.Length..] : f)
            .Distinct().Order().ToList();
        if (ConnectionStore.IsInside(Preferences.Shared.DefaultFolder, old) && Preferences.Shared.DefaultFolder.Length > 0)
            Preferences.Shared.DefaultFolder = renamed + Preferences.Shared.DefaultFolder[old.Length..];
    }

    /// <summary>
    /// Depth-first, each parent before its children, over the logical items, so collapsed folders
    /// are included.
    /// </summary>
    private static IEnumerable<TreeViewItem> AllItems(ItemsControl parent)
    {
        foreach (var item in parent.Items.OfType<TreeViewItem>())
        {
            yield return item;
            foreach (var child in AllItems(item)) yield return child;
        }
    }

    /// <summary>
    /// Walks up the visual parents until a tree or list item carrying a Node; empty space and the
    /// disabled "no results" row, which has no Tag, give null.
    /// </summary>
    private static Node? NodeAt(object? source)
    {
        for (var visual = source as Visual; visual != null; visual = visual.GetVisualParent())
        {
            if (visual is TreeViewItem item && item.Tag is Node treeNode) return treeNode;
            if (visual is ListBoxItem listItem && listItem.Tag is Node listNode) return listNode;
        }
        return null;
    }

    /// <summary>Where the selected row is, on the tree, for the keyboard's anchor.</summary>
    private Rect? SelectedTreeItemBounds()
    {
        var item = _tree.SelectedItem as TreeViewItem;
        var point = item?.TranslatePoint(new Point(0, 0), _tree);
        // The height is capped at 28 so an expanded folder, whose bounds include its children,
        // anchors at its own header row.
        return point is { } p ? new Rect(p, new Size(item!.Bounds.Width, Math.Min(item.Bounds.Height, 28))) : null;
    }

    private bool Searching => _results.IsVisible;

    /// <summary>
    /// Lazy: it reads whichever list is showing each time it is enumerated, so callers copy it
    /// before changing the selection.
    /// </summary>
    private IEnumerable<Node> SelectedNodes()
    {
        if (!Searching) return _tree.SelectedItems.OfType<TreeViewItem>().Select(i => i.Tag).OfType<Node>();
        return _results.SelectedItems?.OfType<ListBoxItem>().Select(i => i.Tag).OfType<Node>() ?? [];
    }
    private List<Connection> SelectedConnections() => SelectedNodes().Select(n => n.Connection).OfType<Connection>().ToList();
    /// <summary>
    /// The first selected node's folder, or the folder of the first selected connection; null with
    /// nothing selected.
    /// </summary>
    private string? CurrentFolder { get { var nodes = SelectedNodes().ToList(); return nodes.Count > 0 ? nodes[0].Folder ?? nodes[0].Connection?.Folder : null; } }

    /// <summary>
    /// Selects tree items by value: connections match by Path, folders by folder string, and a
    /// folder node never matches a connection node. Each match's ancestors are expanded, and the
    /// previous _selecting value is restored so nested calls keep the outer one's guard.
    /// </summary>
    private void Select(IReadOnlyList<Node> nodes)
    {
        var was = _selecting;
        _selecting = true;
        _tree.SelectedItems.Clear();
        foreach (var item in AllItems(_tree))
        {
            if (item.Tag is not Node node) continue;
            if (!nodes.Any(n => node.Connection is not null ? node.Connection.Path == n.Connection?.Path
                                                            : n.Folder is not null && node.Folder == n.Folder)) continue;
            // Done under _selecting, so this expansion is not written to Preferences.
            for (var parent = item.Parent as TreeViewItem; parent is not null; parent = parent.Parent as TreeViewItem) parent.IsExpanded = true;
            _tree.SelectedItems.Add(item);
        }
        _selecting = was;
    }

    /// <summary>
    /// Clears any search first, since Select works only on the tree, then saves the expansion of
    /// the connection's folder and every ancestor folder. With showSession false the active session
    /// is cleared so the details show the editor, and the row is scrolled into view.
    /// </summary>
    public void SelectConnection(string path, bool showSession)
    {
        if (Store.Connection(path) is not { } connection) return;
        if (Searching) _search.Text = "";
        Select([new Node(null, connection)]);
        var folders = Preferences.Shared.ExpandedFolders.ToHashSet();
        // The loop stops when Parent gives an empty path.
        for (var folder = connection.Folder; folder.Length > 0; folder = ConnectionStore.Parent(folder)) folders.Add(folder);
        Preferences.Shared.ExpandedFolders = folders.Order().ToList();
        if (!showSession) Sessions.Activate(null);
        ShowDetails();
        if (_tree.SelectedItem is TreeViewItem selected) selected.BringIntoView();
    }

    private void OnSelectionChanged()
    {
        if (_selecting) return;
        var connections = SelectedConnections();
        // A session comes to the front only when the selection is exactly one node and it is a
        // connection with an open session; a folder plus a connection gives null, so the details
        // show instead.
        var chosen = connections.Count == 1 && SelectedNodes().Count() == 1 ? Sessions.Find(connections[0].Path) : null;
        if (!ReferenceEquals(Sessions.Active, chosen)) Sessions.Activate(chosen);
        ShowDetails();
    }

    /// <summary>
    /// Only the editor currently shown refreshes the window; a save from any other editor is
    /// ignored.
    /// </summary>
    internal void EditorSaved(ConnectionEditor editor, string oldPath, Connection saved)
    {
        if (!ReferenceEquals(_editor, editor)) return;
        RebuildTree();
        ApplySearch();
        Select([new Node(null, saved)]);
        RebuildTabs();
    }

    /// <summary>
    /// Rebuilds the result list on every text change, carrying over selected connections by path,
    /// and swaps tree and list only when the searching state flips.
    /// </summary>
    private void ApplySearch()
    {
        var query = (_search.Text ?? "").Trim();
        var searching = query.Length > 0;
        if (searching)
        {
            // Remembered before the list is cleared, since SelectedConnections reads the list
            // being rebuilt.
            var selected = SelectedConnections().Select(c => c.Path).ToHashSet();
            _selecting = true;
            _results.Items.Clear();
            var matches = Store.Search(query);
            foreach (var connection in matches)
            {
                var item = new ListBoxItem { Content = ConnectionHeader(connection, true), Tag = new Node(null, connection), Padding = new Thickness(10, 4, 8, 4) };
                AutomationProperties.SetName(item, connection.Name);
                _results.Items.Add(item);
                if (selected.Contains(connection.Path)) _results.SelectedItems?.Add(item);
            }
            // The placeholder row is disabled and has no Tag, so NodeAt and SelectedNodes ignore
            // it.
            if (matches.Count == 0) _results.Items.Add(new ListBoxItem { Content = Ui.Secondary(Strings.Main_NoResults, 0, 2), IsEnabled = false, Padding = new Thickness(14, 10, 8, 4) });
            _selecting = false;
        }
        if (_results.IsVisible != searching)
        {
            // Read before the visibility flips, because SelectedConnections follows whichever list
            // Searching reports.
            var selected = SelectedConnections().Select(c => new Node(null, c)).ToList();
            _results.IsVisible = searching;
            _tree.IsVisible = !searching;
            if (!searching) Select(selected);
            ShowDetails();
        }
    }

    /// <summary>
    /// Picks the details: a location prompt when none exist, the editor for one connection (reused
    /// for the same path), folder details for one folder, a connect-to-all view for several
    /// connections, or an empty prompt otherwise. Example: a folder and two connections selected
    /// gives the connect-to-all view; a folder and one connection gives the empty prompt.
    /// </summary>
    private void ShowDetails()
    {
        var nodes = SelectedNodes().ToList();
        var connections = SelectedConnections();
        if (Store.Locations.Count == 0) { _editor = null; _details.Content = Empty("\uF41D", Strings.Main_ChooseLocation, Strings.Main_ChooseLocationText, Ui.Button(Strings.Main_ChooseFolder, AddLocation, primary: true)); }
        else if (nodes is [{ Connection: { } connection }])
        {
            if (_editor is null || _editor.Connection.Path != connection.Path) _editor = new ConnectionEditor(this, connection);
            else _editor.RefreshHead();
            _details.Content = _editor;
        }
        else if (nodes is [{ Folder: { } folder }]) { _editor = null; _details.Content = FolderDetails(folder); }
        else if (connections.Count > 1) { _editor = null; _details.Content = Empty(RemoteIcons.Desktop, string.Format(Strings.Main_Selected, Ui.N(connections.Count)), Strings.Main_DoubleClick, Ui.Button(Strings.Main_ConnectToAll, () => Connect(connections), Icons.Play, true)); }
        else { _editor = null; _details.Content = Empty(RemoteIcons.Desktop, Strings.Main_NoSelection, Strings.Main_DoubleClick, NewConnectionButton(() => null)); }
        // Runs on every path, so the session panes, full screen and title always follow the new
        // details.
        UpdateFront();
    }

    /// <summary>
    /// A centred column of an icon, title, text and a row of buttons, used for the empty and
    /// selection views.
    /// </summary>
    private static Control Empty(string glyph, string title, string text, params Control[] buttons)
    {
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 440, Margin = new Thickness(32) };
        var icon = Ui.Icon(glyph, 44, "TextFillColorTertiaryBrush");
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(icon);
        var heading = Ui.Title(title, 20);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        heading.TextAlignment = TextAlignment.Center;
        heading.Margin = new Thickness(0, 12, 0, 0);
        stack.Children.Add(heading);
        var description = Ui.Secondary(text, 0, 6);
        description.FontSize = 13;
        description.TextAlignment = TextAlignment.Center;
        description.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(description);
        var row = Ui.Buttons(buttons);
        row.HorizontalAlignment = HorizontalAlignment.Center;
        row.Margin = new Thickness(0, 18, 0, 0);
        stack.Children.Add(row);
        return stack;
    }

    /// <summary>
    /// The count comes from Store.Count, while the connect button covers only the connections
    /// directly in this folder and is left out when there are none.
    /// </summary>
    private Control FolderDetails(string folder)
    {
        var count = Store.Count(folder);
        var own = Store.Connections.Where(c => c.Folder == folder).ToList();
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 520, Margin = new Thickness(32) };
        var icon = Ui.Icon(ConnectionStore.IsLocation(folder) ? RemoteIcons.Tray : "\uF419", 52,
                           "AccentTextFillColorPrimaryBrush");
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(icon);
        var heading = Ui.Title(ConnectionStore.NameOf(folder), 24);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        heading.Margin = new Thickness(0, 10, 0, 0);
        stack.Children.Add(heading);
        var summary = Ui.Secondary(Ui.Connections(count), 0, 4);
        summary.FontSize = 13;
        summary.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(summary);
        // The location line appears only when the store gives a file-system path for the folder.
        var path = Store.FolderPath(folder);
        if (path is not null)
        {
            var where = Ui.Secondary(ConnectionFile.AbbreviateHome(path, AppInfo.Home), 0, 4);
            where.HorizontalAlignment = HorizontalAlignment.Center;
            where.TextAlignment = TextAlignment.Center;
            stack.Children.Add(where);
        }
        var row = Ui.Buttons(
            Ui.Button(Strings.Main_NewFolder, () => NewFolder(folder), "\uF41D"),
            NewConnectionButton(() => folder),
            own.Count > 0 ? Ui.Button(string.Format(Strings.Main_ConnectTo, Ui.N(own.Count)), () => Connect(own), Icons.Play) : null);
        row.HorizontalAlignment = HorizontalAlignment.Center;
        row.Margin = new Thickness(0, 18, 0, 0);
        stack.Children.Add(row);
        return stack;
    }

    private Button NewConnectionButton(Func<string?> folder)
    {
        // The action is empty; the Click handler opens the kind menu anchored to this button.
        var button = Ui.Button(Strings.Main_NewConnection, () => { }, "\uF10A");
        button.Click += (_, _) => MenuPlacement.ShowDropDown(NewConnectionMenu(folder), button);
        return button;
    }

    private static MenuItem Item(string title, Action click, bool enabled = true)
    {
        var item = new MenuItem { Header = title, IsEnabled = enabled };
        item.Click += (_, _) => click();
        return item;
    }

    /// <summary>One line per connection type a new one can be.</summary>
    private IEnumerable<Control> NewConnectionItems(Func<string?> folder)
    {
        yield return Item(Strings.Kind_Rdp, () => NewConnection(folder(), ConnectionKind.Rdp));
        yield return Item(Strings.Kind_Ssh, () => NewConnection(folder(), ConnectionKind.Ssh));
        yield return Item(Strings.Kind_Telnet, () => NewConnection(folder(), ConnectionKind.Telnet));
        yield return Item(Strings.Kind_Vnc, () => NewConnection(folder(), ConnectionKind.Vnc));
        yield return new Separator();
        yield return Item(Strings.Kind_Sftp, () => NewConnection(folder(), ConnectionKind.Sftp));
        yield return Item(Strings.Kind_Scp, () => NewConnection(folder(), ConnectionKind.Scp));
        yield return Item(Strings.Kind_Ftp, () => NewConnection(folder(), ConnectionKind.Ftp));
    }

    /// <summary>The items of the menu opened last.</summary>
    public IReadOnlyList<Control> LastMenuItems { get; private set; } = [];

    private MenuFlyout NewConnectionMenu(Func<string?> folder)
    {
        var menu = new MenuFlyout();
        foreach (var item in NewConnectionItems(folder)) menu.Items.Add(item);
        LastMenuItems = [.. menu.Items.OfType<Control>()];
        return menu;
    }

    private MenuItem NewConnectionSubmenu(Func<string?> folder)
    {
        var menu = new MenuItem { Header = Strings.Main_NewConnection };
        foreach (var item in NewConnectionItems(folder)) menu.Items.Add(item);
        return menu;
    }

    /// <summary>
    /// Built afresh on each open, so the enabled states reflect that moment: Type in All needs
    /// candidates from the current tab marks, the SSH config import needs the file to exist, and
    /// the update item needs an updater. Quit calls Close, which goes through OnClosing.
    /// </summary>
    private MenuFlyout AppMenu()
    {
        var menu = new MenuFlyout();
        menu.Items.Add(TypeInAllItem(TypeInAll<OpenSession>.Candidates(_tabSelection, TerminalTabs())));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(Strings.Tray_Settings, () => Settings.Open()));
        menu.Items.Add(Item(Strings.Main_AddLocation, AddLocation));
        menu.Items.Add(Item(Strings.Import_Menu, ImportFromFiles));
        menu.Items.Add(Item(Strings.Import_SshConfigMenu, () => Import([SshConfigPath]), File.Exists(SshConfigPath)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(Updater.Shared?.MenuTitle ?? Strings.Update_MenuCheck, () => Updater.Shared?.CheckFromMenu(), Updater.Shared is not null));
        menu.Items.Add(Item(ReviewWindow.CommandTitle, ReviewWindow.ShowSingle, !ReviewWindow.IsSent));
        menu.Items.Add(Item(Strings.Ideas_Suggest, () => FileManager.Open(AppInstallCount.IdeaAddress.OriginalString)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(Strings.Help_Website, () => FileManager.Open(AppInfo.WebPage("help"))));
        menu.Items.Add(Item(Strings.Main_ContactSupport, () => FileManager.Open("https://belsarel.com/support")));
        menu.Items.Add(Item(Strings.Tray_About, AboutWindow.ShowSingle));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(Strings.Tray_Quit, Close));
        LastMenuItems = [.. menu.Items.OfType<Control>()];
        return menu;
    }

    /// <summary>
    /// When the clicked row is not already selected, the selection first moves to it; in the result
    /// list only a row with the same connection path is chosen. The menu is then built for one
    /// folder, for connections, or for empty space.
    /// </summary>
    private void OpenContextMenu(Control list, ContextRequestedEventArgs e, Node? clicked, Rect? keyboardAnchor)
    {
        // Node is a record, so == compares Folder and Connection by value; connections are also
        // matched by path and folders by name.
        if (clicked is not null && !SelectedNodes().Any(n => n == clicked || (n.Connection?.Path is { } path && path == clicked.Connection?.Path) || (n.Folder is not null && n.Folder == clicked.Folder)))
        {
            if (Searching)
            {
                _results.SelectedItems?.Clear();
                if (_results.Items.OfType<ListBoxItem>().FirstOrDefault(i => (i.Tag as Node)?.Connection?.Path == clicked.Connection?.Path) is { } owner) _results.SelectedItems?.Add(owner);
            }
            else Select([clicked]);
            // Called by hand so the active session and details follow the new selection before the
            // menu is built.
            OnSelectionChanged();
        }
        var nodes = SelectedNodes().ToList();
        var connections = SelectedConnections();
        var menu = new ContextMenu();
        // A pointer request on empty space gets the empty-space menu; a keyboard request has no
        // position and keeps the selection.
        if (clicked is null && e.TryGetPosition(list, out _)) { nodes = []; connections = []; }
        if (nodes is [{ Folder: { } singleFolder }])
        {
            menu.Items.Add(NewConnectionSubmenu(() => singleFolder));
            menu.Items.Add(Item(Strings.Main_NewFolder, () => NewFolder(singleFolder)));
            menu.Items.Add(new Separator());
            menu.Items.Add(Item(Strings.Main_Rename, () => BeginRename(singleFolder)));
            menu.Items.Add(Item(Strings.Main_ShowInFileManager, () => { if (Store.FolderPath(singleFolder) is { } path) FileManager.OpenFolder(path); }));
            menu.Items.Add(new Separator());
            // Locations can only be removed; other folders can be deleted only when Store.Count
            // reports zero.
            menu.Items.Add(ConnectionStore.IsLocation(singleFolder) ? Item(Strings.Main_RemoveLocation, () => RemoveLocation(singleFolder)) : Item(Strings.Main_DeleteFolder, () => DeleteFolder(singleFolder), Store.Count(singleFolder) == 0));
        }
        else if (connections.Count > 0)
        {
            var open = connections.Where(c => Sessions.Find(c.Path) is not null).ToList();
            // A single open connection gets Show and Disconnect; any other mix gets Connect and,
            // when some are open, a disconnect for those.
            if (connections.Count == 1 && open.Count == 1)
            {
                menu.Items.Add(Item(Strings.Main_ShowSession, () => Connect(connections)));
                menu.Items.Add(Item(Strings.Main_Disconnect, () => Sessions.Disconnect(connections[0].Path)));
            }
            else
            {
                menu.Items.Add(Item(connections.Count == 1 ? Strings.Main_Connect : Strings.Main_ConnectToAll, () => Connect(connections)));
                if (open.Count > 0) menu.Items.Add(Item(string.Format(Strings.Main_DisconnectSessions, Ui.N(open.Count)), () => { foreach (var connection in open) Sessions.Disconnect(connection.Path); }));
            }
            menu.Items.Add(new Separator());
            if (connections.Count == 1) menu.Items.Add(Item(Strings.Main_Duplicate, () => { if (Store.Duplicate(connections[0]) is { } copy) SelectConnection(copy, false); }));
            MenuItem move = new() { Header = Strings.Main_MoveTo };
            foreach (var destination in Store.Folders)
            {
                // Indented four spaces per depth level, so a folder at depth 2 gets eight;
                // disabled when every chosen connection already sits in that folder.
                move.Items.Add(Item(new string(' ', ConnectionStore.Depth(destination) * 4) + ConnectionStore.NameOf(destination), () => MoveConnections(connections, destination), connections.Any(c => c.Folder != destination)));
            }
            menu.Items.Add(move);
            // Only the first chosen connection is shown in the file manager.
            menu.Items.Add(Item(Strings.Main_ShowInFileManager, () => FileManager.ShowItem(connections[0].Path)));
            menu.Items.Add(new Separator());
            menu.Items.Add(Item(Strings.Main_Delete, () => DeleteConnections(connections)));
        }
        else
        {
            // An empty spot of the list still answers a click with this.
            menu.Items.Add(NewConnectionSubmenu(() => null));
            menu.Items.Add(Item(Strings.Main_NewFolder, () => NewFolder("")));
            menu.Items.Add(new Separator());
            menu.Items.Add(Item(Strings.Main_AddLocation, AddLocation));
        }
        LastMenuItems = [.. menu.Items.OfType<Control>()];
        MenuPlacement.OpenContext(menu, list, e, keyboardAnchor);
    }

    /// <summary>
    /// Opens each connection from the store's saved copy when one exists; one with a blank or
    /// whitespace-only host shows a notice instead, and the rest still open.
    /// </summary>
    public void Connect(IReadOnlyList<Connection> connections)
    {
        foreach (var given in connections)
        {
            // Always from the saved copy, where there is one.
            var connection = Store.Connection(given.Path) ?? given;
            if (connection.Host.Trim().Length == 0) ShowNotice(string.Format(Strings.Main_NoServer, connection.Name));
            else Sessions.Open(connection);
        }
    }

    /// <summary>
    /// Closes settings, then falls back to the default folder if it still exists, else the first
    /// location; with neither, only a notice is shown. The new connection is selected without
    /// bringing a session to the front.
    /// </summary>
    private void NewConnection(string? folder, ConnectionKind kind)
    {
        Settings.Host.Close();
        folder ??= Store.Folders.Contains(Preferences.Shared.DefaultFolder)
            ? Preferences.Shared.DefaultFolder
            : Store.Locations.FirstOrDefault()?.Name;
        if (string.IsNullOrEmpty(folder)) { ShowNotice(L.T("Store_ChooseLocationFirst", "Choose a location for your connections first.")); return; }
        if (Store.CreateConnection(folder, kind, Preferences.Shared.NewConnection) is { } path) SelectConnection(path, false);
    }

    /// <summary>
    /// Expands every ancestor of the new folder so it is visible, clears any search so the tree
    /// shows, then starts the inline rename.
    /// </summary>
    private void NewFolder(string parent)
    {
        Settings.Host.Close();
        if (Store.CreateFolder(parent) is not { } created) return;
        var expanded = Preferences.Shared.ExpandedFolders.ToHashSet();
        // Starts at the parent, so the new folder itself is not recorded as expanded.
        for (var anc = ConnectionStore.Parent(created); anc.Length > 0; anc = ConnectionStore.Parent(anc)) expanded.Add(anc);
        Preferences.Shared.ExpandedFolders = expanded.Order().ToList();
        if (Searching) _search.Text = "";
        BeginRename(created);
    }

    /// <summary>
    /// FolderHeader reads _renaming while RebuildTree runs, which turns that row into an edit box.
    /// </summary>
    private void BeginRename(string folder)
    {
        _renaming = folder;
        RebuildTree();
        Select([new Node(folder, null)]);
    }

    /// <summary>
    /// Skips connections already in the folder; after the move each one is looked up at the
    /// destination path plus its old file name, and for each found its session is rekeyed and the
    /// connection reselected.
    /// </summary>
    private void MoveConnections(IReadOnlyList<Connection> connections, string folder)
    {
        var moved = connections.Where(c => c.Folder != folder).ToList();
        Store.Move(moved.Select(c => c.Path), folder);
        var selection = new List<Node>();
        foreach (var old in moved)
        {
            var path = Path.Combine(Store.FolderPath(folder) ?? "", Path.GetFileName(old.Path));
            if (Store.Connection(path) is { } connection) { Sessions.Rekey(old.Path, connection); selection.Add(new Node(null, connection)); }
        }
        if (selection.Count > 0) { Select(selection); ShowDetails(); }
    }

    /// <summary>
    /// Asks first, with Cancel as the default answer; on Yes it disconnects each session, drops the
    /// editor and deletes the files.
    /// </summary>
    private async void DeleteConnections(IReadOnlyList<Connection> connections)
    {
        var title = connections.Count == 1 ? string.Format(Strings.Delete_ConnectionTitle, connections[0].Name) : string.Format(Strings.Delete_ConnectionsTitle, Ui.N(connections.Count));
        if (await MessageDialog.AskAsync(this, title, Strings.Delete_ConnectionText, MessageBoxImage.Warning, MessageBoxResult.Cancel, (Strings.Delete_Button, MessageBoxResult.Yes), (Strings.Common_Cancel, MessageBoxResult.Cancel)) != MessageBoxResult.Yes) return;
        foreach (var connection in connections) Sessions.Disconnect(connection.Path);
        _editor = null;
        Store.Delete(connections.Select(c => c.Path));
        ShowDetails();
    }

    private async void DeleteFolder(string folder)
    {
        // Delete only on an explicit Yes; Cancel is the default answer.
        if (await MessageDialog.AskAsync(this, string.Format(Strings.Delete_FolderTitle, ConnectionStore.NameOf(folder)),
            Strings.Delete_FolderText, MessageBoxImage.Warning, MessageBoxResult.Cancel,
            (Strings.Delete_Button, MessageBoxResult.Yes), (Strings.Common_Cancel, MessageBoxResult.Cancel)) == MessageBoxResult.Yes) Store.DeleteFolder(folder);
    }

    private async void RemoveLocation(string name)
    {
        // Removal only on an explicit Yes; Cancel is the default answer.
        if (await MessageDialog.AskAsync(this, string.Format(Strings.Remove_LocationTitle, name),
            Strings.Remove_LocationText, MessageBoxImage.Question, MessageBoxResult.Cancel,
            (Strings.Remove_Button, MessageBoxResult.Yes), (Strings.Common_Cancel, MessageBoxResult.Cancel)) == MessageBoxResult.Yes) Store.RemoveLocation(name);
    }

    /// <summary>
    /// A folder without a local path, or one AddLocation gives no name for, is ignored; otherwise
    /// the new location is expanded, the tree rebuilt and the location selected.
    /// </summary>
    public async void AddLocation()
    {
        var folder = (await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = Strings.Location_ChooseText, AllowMultiple = false })).FirstOrDefault();
        if (folder?.TryGetLocalPath() is not { } path) return;
        if (Store.AddLocation(path) is not { } name) return;
        // Distinct keeps the name from being listed twice if it was already expanded.
        Preferences.Shared.ExpandedFolders = Preferences.Shared.ExpandedFolders.Append(name).Distinct().Order().ToList();
        RebuildTree();
        Select([new Node(name, null)]);
        ShowDetails();
    }

    private static string SshConfigPath => Path.Combine(AppInfo.Home, ".ssh", "config");

    /// <summary>
    /// Several files may be chosen; any without a local path are dropped before importing.
    /// </summary>
    public async void ImportFromFiles()
    {
        Settings.Host.Close();
        if (Store.Locations.Count == 0) { ShowNotice(L.T("Store_ChooseLocationFirst", "Choose a location for your connections first.")); return; }
        var files = (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Strings.Import_Title, AllowMultiple = true,
            FileTypeFilter = [
                new FilePickerFileType(Strings.Import_FileTypes) { Patterns = ["*.xml", "*.rdm", "*.rdp", "config", "*.conf"] },
                new FilePickerFileType(Strings.Import_AllFiles) { Patterns = ["*"] }]
        })).Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        if (files.Count > 0) await Import(files);
    }

    /// <summary>
    /// Reads the files on a worker thread, shows only the first problem, and stops when nothing was
    /// read unless HidesConnections is set. The window is shown without waiting; its outcome is
    /// handled when it closes, and the window is returned at once.
    /// </summary>
    public async Task<ImportWindow?> Import(IReadOnlyList<string> paths)
    {
        Settings.Host.Close();
        if (Store.Locations.Count == 0) { ShowNotice(L.T("Store_ChooseLocationFirst", "Choose a location for your connections first.")); return null; }
        var read = await Task.Run(() => ImportSet.Read(paths, AppInfo.Home));
        if (read.Problems.Count > 0) ShowNotice(ImportProblemText(read.Problems[0]));
        if (read.Entries.Count == 0 && !read.HidesConnections) return null;
        read.MarkDuplicates(Store.Connections);
        read.SelectDefaults();
        // Where imports go: the folder in use, else the default, else the first there is.
        var target = CurrentFolder is { } current && Store.Folders.Contains(current) ? current : Store.Folders.Contains(Preferences.Shared.DefaultFolder) ? Preferences.Shared.DefaultFolder : Store.Locations[0].Name;
        var window = new ImportWindow(read, target);
        window.Closed += (_, _) => { if (window.Outcome is { } outcome) Imported(outcome, window.Target); };
        window.ShowAsync(this);
        return window;
    }

    /// <summary>
    /// Kinds without their own text fall back to the not-recognised text; only the file name is
    /// shown.
    /// </summary>
    private static string ImportProblemText(ImportProblem problem) => string.Format(problem.Kind switch
    {
        ImportProblemKind.Unreadable => Strings.Import_Unreadable,
        ImportProblemKind.Empty => Strings.Import_Empty,
        ImportProblemKind.CannotDecrypt => Strings.Import_CannotDecrypt,
        _ => Strings.Import_NotRecognized,
    }, Path.GetFileName(problem.Path));

    /// <summary>
    /// Reports the count, with saved passwords only when there are any, plus the first error; then
    /// expands the target and its ancestors, clears the search, rebuilds the tree and selects the
    /// target. Example: 5 imported and 0 passwords gives the plain done text with 5.
    /// </summary>
    private void Imported(ImportOutcome outcome, string target)
    {
        var text = outcome.PasswordsSaved > 0
            ? string.Format(Strings.Import_DonePasswords, Ui.N(outcome.Imported), Ui.N(outcome.PasswordsSaved))
            : string.Format(Strings.Import_Done, Ui.N(outcome.Imported));
        if (outcome.Errors.Count > 0) text += " " + outcome.Errors[0];
        var open = Preferences.Shared.ExpandedFolders.ToHashSet();
        for (var folder = target; folder.Length > 0; folder = ConnectionStore.Parent(folder)) open.Add(folder);
        Preferences.Shared.ExpandedFolders = open.Order().ToList();
        if (Searching) _search.Text = "";
        RebuildTree();
        Select([new Node(target, null)]);
        ShowDetails();
        ShowNotice(text);
    }

    private void OnTreeKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys typed into a text box, such as the rename box, are left for that box.
        if (e.Source is TextBox) return;
        var connections = SelectedConnections();
        var nodes = SelectedNodes().ToList();
        // Enter and Delete act on the selected connections only, ignoring selected folders; F2
        // needs exactly one folder and the tree showing.
        if (e.Key == Key.Enter && connections.Count > 0) { Connect(connections); e.Handled = true; }
        else if (e.Key == Key.Delete && connections.Count > 0) { DeleteConnections(connections); e.Handled = true; }
        else if (e.Key == Key.F2 && nodes is [{ Folder: { } folder }] && !Searching) { BeginRename(folder); e.Handled = true; }
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Ignored while settings are open; both shortcuts act only when no session is in front, so
        // a session keeps these keys.
        if (Settings.Host.IsOpen) return;
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.F && Sessions.Active is null)
        {
            _search.Focus();
            _search.SelectAll();
            e.Handled = true;
        }
        else if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.OemComma && Sessions.Active is null)
        {
            Settings.Open();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Unsubscribes from the shared store, session manager and Type in All, turns Type in All off,
    /// and clears terminal callbacks so they no longer reach this window.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        Settings.Host.Close();
        Store.Changed -= OnStoreChanged;
        Store.Failed -= ShowNotice;
        Sessions.Changed -= OnSessionsChanged;
        _typeInAll.Changed -= OnTypeInAllChanged;
        _typeInAll.TurnOff();
        foreach (var session in _panes.Keys)
        {
            if (session.View is TerminalSessionView terminal)
            {
                terminal.Typed = null;
                terminal.TakesPartChanged = null;
            }
        }
    }

    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Only sizes in the normal state are saved, so a maximised or full-screen size never
        // replaces it.
        if (WindowState != WindowState.Normal) return;
        Preferences.Shared.WindowWidth = Math.Round(e.NewSize.Width);
        Preferences.Shared.WindowHeight = Math.Round(e.NewSize.Height);
    }

    /// <summary>Ctrl+Alt+Enter turns full screen on or off for the session in front.</summary>
    private void OnFullScreenKeyDown(object? sender, KeyEventArgs e)
    {
        // Needs settings closed, Enter with exactly Ctrl and Alt, and a session in front.
        if (Settings.Host.IsOpen || e.Key != Key.Enter || e.KeyModifiers != (KeyModifiers.Control | KeyModifiers.Alt) || Sessions.Active is null) return;
        SetFullScreen(!_fullScreen);
        e.Handled = true;
    }

    /// <summary>Shift+F10 opens the context menu of the focused control, but not inside a session.</summary>
    private void OnContextMenuKeyDown(object? sender, KeyEventArgs e)
    {
        if (Settings.Host.IsOpen || e.Key != Key.F10 || e.KeyModifiers != KeyModifiers.Shift) return;
        // Sessions keep Shift+F10 for themselves.
        if (FocusManager?.GetFocusedElement() is not Control focused || focused is TerminalControl or RdpScreen or VncScreen) return;
        // Raised on the focused control, so it bubbles to the list handlers above; the key counts
        // as handled only when the request was.
        var request = new ContextRequestedEventArgs();
        focused.RaiseEvent(request);
        e.Handled = request.Handled;
    }

    /// <summary>
    /// Set only by a left press on a connection row; a drag begins once the pointer moves far
    /// enough from here.
    /// </summary>
    private Point? _pressAt;
    private bool _dragging;
    private TreeViewItem? _dropTarget;

    private void OnTreePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _pressAt = null;
        // Presses in the rename box never start a drag.
        if (e.Source is TextBox || !e.GetCurrentPoint(_tree).Properties.IsLeftButtonPressed) return;
        if (NodeAt(e.Source)?.Connection is not null) _pressAt = e.GetPosition(_tree);
    }

    private void OnTreePointerMoved(object? sender, PointerEventArgs e)
    {
        // No recorded press or a released button means no drag, so any leftover state is cleared.
        if (_pressAt is not { } pressed || !e.GetCurrentPoint(_tree).Properties.IsLeftButtonPressed) { EndDrag(); return; }
        var point = e.GetPosition(_tree);
        if (!_dragging)
        {
            // Moves under 6 pixels on both axes stay a click; 5 right and 5 down is still a click,
            // 6 on either axis starts the drag.
            if (Math.Abs(point.X - pressed.X) < 6 && Math.Abs(point.Y - pressed.Y) < 6) return;
            // The drag carries the current selection, not just the pressed row.
            if (SelectedConnections().Count == 0) return;
            _dragging = true;
            // Captured so moves and the release keep arriving when the pointer leaves the tree.
            e.Pointer.Capture(_tree);
            _tree.Cursor = new Cursor(StandardCursorType.DragMove);
        }
        var target = FolderItemAt(point);
        // The "drop" class changes only when the target changes.
        if (ReferenceEquals(target, _dropTarget)) return;
        if (_dropTarget is not null) _dropTarget.Classes.Remove("drop");
        _dropTarget = target;
        if (_dropTarget is not null) _dropTarget.Classes.Add("drop");
    }

    private void OnTreePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A drop over a connection row lands in that row's folder, through FolderItemAt.
        if (_dragging && FolderItemAt(e.GetPosition(_tree)) is { Tag: Node { Folder: { } folder } })
        {
            var moved = SelectedConnections();
            EndDrag();
            // Released and handled so the tree does not treat the release as a click.
            e.Pointer.Capture(null);
            e.Handled = true;
            MoveConnections(moved, folder);
            return;
        }
        if (_dragging) e.Pointer.Capture(null);
        EndDrag();
    }

    private void EndDrag()
    {
        if (_dropTarget is not null) _dropTarget.Classes.Remove("drop");
        _dropTarget = null;
        if (_dragging) _tree.Cursor = null;
        _dragging = false;
        _pressAt = null;
    }

    /// <summary>
    /// Walks up from the hit visual to the nearest tree item: a folder row is returned as is, a
    /// connection row gives its parent folder item, and empty space gives null.
    /// </summary>
    private TreeViewItem? FolderItemAt(Point point)
    {
        for (var visual = _tree.InputHitTest(point) as Visual; visual != null; visual = visual.GetVisualParent())
        {
            if (visual is not TreeViewItem item) continue;
            return item.Tag is Node { Folder: not null } ? item : item.Parent as TreeViewItem;
        }
        return null;
    }

    private bool _fullScreen;
    private Control? _sidebar;
    private Control? _strip;
    private Control? _stripLine;
    private Control? _splitter;
    private ColumnDefinition? _treeColumn;
    private GridLength _treeWidth;
    /// <summary>
    /// Sessions already put into full screen on connecting, so that happens at most once per
    /// session; entries for closed sessions are pruned in UpdateFront.
    /// </summary>
    private readonly HashSet<OpenSession> _wentFullScreen = new();

    /// <summary>
    /// Does nothing when already in the asked state; entering saves the tree column's width before
    /// collapsing it to zero, and leaving restores it.
    /// </summary>
    private void SetFullScreen(bool on)
    {
        if (_fullScreen == on) return;
        _fullScreen = on;
        if (on) { _treeWidth = _treeColumn!.Width; _treeColumn!.Width = new GridLength(0); }
        else _treeColumn!.Width = _treeWidth;
        // One chained assignment hides or shows the sidebar, tab strip, divider and splitter
        // together.
        _sidebar!.IsVisible = _strip!.IsVisible = _stripLine!.IsVisible = _splitter!.IsVisible = !on;
        WindowState = on ? WindowState.FullScreen : WindowState.Normal;
    }

    /// <summary>
    /// Leaves full screen when no session is in front or it has ended, enters it once for a
    /// connected remote desktop session set to start that way, and shows only the active session's
    /// pane. A pane that becomes visible has its start and focus posted at Loaded priority, then
    /// the title and Type in All bar are updated.
    /// </summary>
    private void UpdateFront()
    {
        var session = Sessions.Active;
        if (session is null || session.View.Status == SessionStatus.Ended) SetFullScreen(false);
        _wentFullScreen.RemoveWhere(s => !Sessions.Sessions.Contains(s));
        if (session?.View is RdpSessionView { Status: SessionStatus.Connected, StartsInFullScreen: true } && _wentFullScreen.Add(session)) SetFullScreen(true);
        _details.IsVisible = session is null;
        foreach (var (item, pane) in _panes)
        {
            var visible = ReferenceEquals(item, session);
            // Panes already in the right state are skipped, so start and focus happen only when a
            // pane becomes visible.
            if (pane.IsVisible == visible) continue;
            pane.IsVisible = visible;
            if (visible) Dispatcher.UIThread.Post(() =>
            {
                Sessions.StartIfNeeded(item);
                // Checked again when the post runs, since the front session may have changed in
                // between.
                if (!Settings.Host.IsOpen && ReferenceEquals(Sessions.Active, item)) item.View.FocusSession();
            }, DispatcherPriority.Loaded);
        }
        // The title carries the connection name while a session is in front.
        Title = session is null ? "BelsaRel Connect" : $"{session.Connection.Name} - BelsaRel Connect";
        UpdateTypeInAll();
    }

    /// <summary>
    /// The details tab comes first and is shown selected when no session is in front; each
    /// session's tab is named from the store's copy when it is still saved, and an ended session's
    /// icon gets no status.
    /// </summary>
    private void RebuildTabs()
    {
        _tabs.Children.Clear();
        _tabs.Children.Add(Tab(Strings.Main_Details, Ui.Icon(RemoteIcons.Details, 16), Sessions.Active is null, () => { Sessions.Activate(null); ShowDetails(); }, null));
        foreach (var session in Sessions.Sessions)
        {
            var current = Store.Connection(session.Path) ?? session.Connection;
            var icon = new ServerIconView(ServerKinds.Guess(current.Name, current.Host, current.Kind), 18) { Status = session.View.Status == SessionStatus.Ended ? null : session.View.Status };
            _tabs.Children.Add(Tab(current.Name, icon, ReferenceEquals(Sessions.Active, session), () =>
            {
                // Clicking a tab clears the Ctrl and Shift marks; the tabs are rebuilt here only
                // when there were marks to clear.
                var wasMarked = _tabSelection.Count > 0;
                _tabSelection.Clear();
                Sessions.Activate(session);
                if (Searching) _search.Text = "";
                if (Store.Connection(session.Path) is { } connection) Select([new Node(null, connection)]);
                ShowDetails();
                if (wasMarked) RebuildTabs();
            }, () => Sessions.Close(session), session));
        }
    }

    /// <summary>
    /// A tab is highlighted when it is in front or marked; one included in Type in All also gets a
    /// purple mark and border. Its padding shrinks by 2 on each bordered side to keep the size: a
    /// left padding of 10 becomes 8 plus a 2-pixel border, while the bottom, which has no border,
    /// keeps 6.
    /// </summary>
    private Control Tab(string title, Control icon, bool front, Action select, Action? close, OpenSession? session = null)
    {
        var marked = front || (session is not null && _tabSelection.Contains(session));
        var typedInto = session is not null && _typeInAll.Includes(session);
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        icon.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(icon);
        content.Children.Add(new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 180, TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = front ? FontWeight.SemiBold : FontWeight.Normal });
        if (typedInto)
        {
            var mark = Ui.Icon("\uF4B9", 11, null);
            mark.Foreground = new SolidColorBrush(TypeInAllColor);
            mark.Margin = new Thickness(-2, 1, 0, 0);
            ToolTip.SetTip(mark, Strings.TypeInAll_Menu);
            AutomationProperties.SetName(mark, Strings.TypeInAll_Menu);
            content.Children.Add(mark);
        }
        var sides = typedInto ? 2.0 : 0;
        // The right padding is 4 when a close button follows, else 10.
        var button = new Button { Content = content, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(10 - sides, 6 - sides, (close == null ? 10 : 4) - sides, 6), CornerRadius = new CornerRadius(6, 6, 0, 0), VerticalAlignment = VerticalAlignment.Bottom };
        AutomationProperties.SetName(button, title);
        button.Click += (_, _) => select();
        var border = new Border { CornerRadius = new CornerRadius(6, 6, 0, 0) };
        if (marked) Palette.Brush(border, Border.BackgroundProperty, "SubtleFillColorSecondaryBrush");
        if (typedInto)
        {
            border.BorderBrush = new SolidColorBrush(TypeInAllColor);
            border.BorderThickness = new Thickness(2, 2, 2, 0);
        }
        if (session is not null)
        {
            // Tunnelling sees Ctrl and Shift left-presses on terminal tabs before the button does,
            // so they mark tabs without switching; plain clicks and other tabs fall through to
            // Click.
            button.AddHandler(PointerPressedEvent, (_, e) =>
            {
                if (!e.GetCurrentPoint(button).Properties.IsLeftButtonPressed || !IsTerminal(session)) return;
                if (e.KeyModifiers.HasFlag(KeyModifiers.Control)) ToggleTab(session);
                else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) ExtendTabs(session);
                else return;
                e.Handled = true;
            }, RoutingStrategies.Tunnel);
            button.ContextRequested += (_, e) => OpenTabMenu(session, button, e);
        }
        // The details tab has no close action and so no close button.
        if (close is null) { border.Child = button; return border; }
        var closeButton = new Button { Content = Ui.Icon("\uF36A", 11), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(5), CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
        ToolTip.SetTip(closeButton, Strings.Main_DisconnectAndClose); AutomationProperties.SetName(closeButton, Strings.Main_DisconnectAndClose);
        closeButton.Click += (_, _) => close();
        // A middle-button press also closes the tab.
        button.PointerPressed += (_, e) => { if (e.GetCurrentPoint(button).Properties.IsMiddleButtonPressed) { close(); e.Handled = true; } };
        border.Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { button, closeButton } };
        return border;
    }

    /// <summary>Whether a tab is one of the terminals Type in All works on.</summary>
    private static bool IsTerminal(OpenSession session) => session.View is TerminalSessionView;

    /// <summary>The open terminals, in the order the tabs show them.</summary>
    private static List<OpenSession> TerminalTabs()
        => Sessions.Sessions.Where(IsTerminal).ToList();

    /// <summary>Shift+click takes every tab from the last one chosen to this one.</summary>
    internal void ExtendTabs(OpenSession session)
    {
        // Starts from the active terminal as the anchor and takes every terminal tab between it
        // and this one in tab order. With Type in All on, that range is added to it; otherwise it
        // replaces the marks, or, with no anchor, only this tab is added.
        if (!IsTerminal(session)) return;
        var tabs = TerminalTabs();
        var anchor = Sessions.Active is { } current && IsTerminal(current) ? current : null;
        IReadOnlyList<OpenSession> marked = anchor is not null
            ? TypeInAll<OpenSession>.Range(anchor, session, tabs)
            : [session];
        if (_typeInAll.IsOn)
            _typeInAll.Include(marked, Sessions.Sessions);
        else
        {
            if (anchor is null) _tabSelection.Add(session);
            else
            {
                _tabSelection.Clear();
                _tabSelection.UnionWith(marked);
                // One marked tab is the current one marked, which is nothing.
                if (_tabSelection.Count == 1 && _tabSelection.Contains(anchor)) _tabSelection.Clear();
            }
            RebuildTabs();
        }
    }

    /// <summary>Ctrl+click adds a tab to, or drops one from, the ones chosen to type in.</summary>
    internal void ToggleTab(OpenSession session)
    {
        // With Type in All on, the click edits its included set; otherwise the first Ctrl-click
        // also marks the active terminal. Example: active A, Ctrl-click B gives {A, B}; Ctrl-click
        // B again leaves {A}, which is cleared.
        if (_typeInAll.IsOn) { _typeInAll.Toggle(session, Sessions.Sessions); return; }
        if (_tabSelection.Count == 0 && Sessions.Active is { } current && IsTerminal(current)) _tabSelection.Add(current);
        if (!_tabSelection.Remove(session)) _tabSelection.Add(session);
        // One chosen tab is the current one chosen, which is nothing.
        if (_tabSelection.Count == 1 && _tabSelection.Contains(Sessions.Active!)) _tabSelection.Clear();
        RebuildTabs();
    }

    private void OpenTabMenu(OpenSession session, Control tab, ContextRequestedEventArgs e)
    {
        // The marks count only when the right-clicked tab is one of them; otherwise an empty set
        // is passed.
        var marked = _tabSelection.Contains(session) ? _tabSelection : new HashSet<OpenSession>();
        var candidates = TypeInAll<OpenSession>.Candidates(marked, TerminalTabs());
        var menu = new ContextMenu();
        menu.Items.Add(TypeInAllItem(candidates));
        // Closing the menu hands the keys back to the session in front.
        menu.Closed += (_, _) => Sessions.Active?.View.FocusSession();
        LastMenuItems = [.. menu.Items.OfType<Control>()];
        MenuPlacement.OpenContext(menu, tab, e);
    }

    /// <summary>The tick that turns Type in All on or off.</summary>
    private MenuItem TypeInAllItem(IReadOnlyList<OpenSession> candidates)
    {
        var on = _typeInAll.IsOn;
        // Enabled while on, so it can be turned off, or when there are candidates to turn it on
        // with.
        var item = new MenuItem { Header = Strings.TypeInAll_Menu, ToggleType = MenuItemToggleType.CheckBox, IsChecked = on, IsEnabled = on || candidates.Count > 0 };
        item.Click += (_, _) =>
        {
            if (_typeInAll.IsOn) _typeInAll.TurnOff();
            else TurnOnTypeInAll(candidates);
        };
        return item;
    }

    internal void TurnOnTypeInAll(IReadOnlyList<OpenSession> sessions)
    {
        // Marks are cleared and only terminals still open are passed on.
        _tabSelection.Clear();
        _typeInAll.TurnOn(sessions.Where(s => IsTerminal(s) && Sessions.Sessions.Contains(s)));
        Sessions.Active?.View.FocusSession();
    }

    private void OnTypeInAllChanged()
    {
        RebuildTabs();
        UpdateTypeInAll();
    }

    private void UpdateTypeInAll()
    {
        var on = _typeInAll.IsOn;
        if (on)
        {
            // Only included sessions that take part are counted.
            var count = _typeInAll.Included.Count(TakesPart);
            // The main bar text is used when at least Fewest take part and the session in front is
            // included and takes part; otherwise the elsewhere text shows, with the full included
            // count when fewer than Fewest take part.
            var watched = count >= TypeInAll<OpenSession>.Fewest && Sessions.Active is { } current && _typeInAll.Includes(current) && TakesPart(current);
            _typeInAllText.Text = watched ? string.Format(Strings.TypeInAll_Bar, Ui.N(count)) : string.Format(Strings.TypeInAll_BarElsewhere, Ui.N(count >= TypeInAll<OpenSession>.Fewest ? count : _typeInAll.Included.Count));
            AutomationProperties.SetName(_typeInAllBar, _typeInAllText.Text);
        }
        _typeInAllBar.IsVisible = on;
        // Each pane's marker follows whether its session is included.
        foreach (var (session, pane) in _panes) pane.SetTypeInAll(_typeInAll.Includes(session));
    }

    private async void OnTyped(OpenSession source, TerminalInput input)
    {
        var targets = Receivers(source);
        // Pastes that AsksBeforePaste flags are confirmed first, with Cancel as the default
        // answer.
        if (TypeInAll<OpenSession>.AsksBeforePaste(input, targets.Count))
        {
            var lines = ((TerminalInput.Pasted)input).Lines;
            var answer = await MessageDialog.AskAsync(this, string.Format(Strings.TypeInAll_PasteTitle, Ui.N(lines), Ui.N(targets.Count)), Strings.TypeInAll_PasteText, MessageBoxImage.Warning, MessageBoxResult.Cancel,
                (Strings.Terminal_Paste, MessageBoxResult.Yes), (Strings.Common_Cancel, MessageBoxResult.Cancel));
            // The dialog took the focus, so it is handed back to the session in front before
            // anything else.
            Sessions.Active?.View.FocusSession();
            if (answer != MessageBoxResult.Yes) return;
            // Worked out again after the dialog, since tabs may have closed or changed in the
            // meantime.
            targets = Receivers(source);
        }
        // Each receiver must still be an open terminal; Receive is told whether it is the tab
        // typed into.
        foreach (var target in targets)
            if (target.View is TerminalSessionView terminal && Sessions.Sessions.Contains(target))
                terminal.Receive(input, ReferenceEquals(target, source));
    }

    /// <summary>Whether a tab takes part in Type in All.</summary>
    private static bool TakesPart(OpenSession session) => session.View is TerminalSessionView { TakesPartInTypeInAll: true };

    /// <summary>Who the keys typed into the tab go to; the tab takes part, or nobody but that one.</summary>
    private IReadOnlyList<OpenSession> Receivers(OpenSession source)
    {
        // With fewer than Fewest targets, or when the source does not take part, only the source
        // gets the keys; otherwise the first entry of Targets is dropped, the source goes first,
        // and only the others that take part follow.
        var watching = _typeInAll.Targets(source);
        if (watching.Count < TypeInAll<OpenSession>.Fewest || !TakesPart(source)) return [source];
        var targets = new List<OpenSession> { source };
        targets.AddRange(watching.Skip(1).Where(TakesPart));
        return targets;
    }

    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Passes straight through once quitting is agreed to or the app is already quitting.
        if (_closingConfirmed || App.IsQuitting) return;
        // Cancelled before the await, because the close must be decided before the handler yields;
        // a Yes then quits through App.Quit.
        e.Cancel = true;
        if (Sessions.OpenCount > 0)
        {
            Activate();
            var answer = await MessageDialog.AskAsync(this, string.Format(Strings.Quit_Title, Ui.N(Sessions.OpenCount)), Strings.Quit_Text, MessageBoxImage.Question, MessageBoxResult.Cancel,
                (Strings.Quit_Button, MessageBoxResult.Yes), (Strings.Common_Cancel, MessageBoxResult.Cancel));
            if (answer != MessageBoxResult.Yes) return;
        }
        _closingConfirmed = true;
        App.Quit();
    }

    /// <summary>
    /// Exactly one of Folder and Connection is set wherever a Node is made here; record equality
    /// compares both by value.
    /// </summary>
    private sealed record Node(string? Folder, Connection? Connection);
}
