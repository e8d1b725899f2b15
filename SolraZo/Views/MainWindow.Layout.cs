using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SolraZo.Foundation;
using SolraZo.Resources;
using SolraZo.Sessions.Terminal;

namespace SolraZo.Views;

public sealed partial class MainWindow
{
    public MainWindow()
    {
        Ui.Prepare(this);
        MinWidth = 720;
        MinHeight = 480;
        // The size the window had when it was last a normal window, cut down to the screen.
        Width = Preferences.Shared.WindowWidth;
        Height = Preferences.Shared.WindowHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FitToScreen();

        _search = new TextBox { PlaceholderText = Strings.Main_Search, Margin = new Thickness(0, 0, 4, 0) };
        _tree = new TreeView { SelectionMode = SelectionMode.Multiple, Margin = new Thickness(4, 0, 4, 4) };
        // Hidden until there is something to search for; ApplySearch switches between the two.
        _results = new ListBox { SelectionMode = SelectionMode.Multiple, IsVisible = false, Background = Brushes.Transparent, Margin = new Thickness(4, 0, 4, 4) };
        AutomationProperties.SetName(_results, Strings.Main_Results);
        _tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        _content = new Panel();
        _details = new ContentControl();
        _notice = new Border { IsVisible = false };
        _noticeText = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        _typeInAllBar = new Border { IsVisible = false };
        _typeInAllText = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };

        // Sidebar, splitter and the rest side by side. The sidebar's column keeps the width the
        // splitter was last left at; full screen sets it to zero for a while.
        var column = new ColumnDefinition(new GridLength(Preferences.Shared.TreeWidth));
        _treeColumn = column;
        var layout = new Grid();
        layout.ColumnDefinitions.Add(column);
        layout.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        layout.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        _sidebar = BuildSidebar();
        var splitter = new GridSplitter { Width = 1, ResizeDirection = GridResizeDirection.Columns };
        Palette.Brush(splitter, GridSplitter.BackgroundProperty, "DividerStrokeColorDefaultBrush");
        splitter.DragCompleted += (_, _) => Preferences.Shared.TreeWidth = Math.Round(column.ActualWidth);
        _splitter = splitter;
        var right = BuildRight();
        Grid.SetColumn(_sidebar, 0);
        Grid.SetColumn(splitter, 1);
        Grid.SetColumn(right, 2);
        layout.Children.Add(_sidebar);
        layout.Children.Add(splitter);
        layout.Children.Add(right);
        // Settings open over the whole layout and cover it while they are open.
        Settings = new SettingsPanel(this, layout);
        Content = Settings.Host;

        // Ctrl+F and Ctrl+, bubble, so a session that takes them keeps them. Full screen and the
        // context menu key are seen on the way down, before the focused session or row.
        KeyDown += OnWindowKeyDown;
        AddHandler(KeyDownEvent, OnFullScreenKeyDown, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, OnContextMenuKeyDown, RoutingStrategies.Tunnel);
        Closing += OnClosing;
        Closed += OnClosed;
        SizeChanged += OnSizeChanged;
        Store.Changed += OnStoreChanged;
        Store.Failed += ShowNotice;
        Sessions.Changed += OnSessionsChanged;
        _typeInAll.Changed += OnTypeInAllChanged;

        RebuildTree();
        ApplySearch();
        // Sessions that are already open get their panes and tabs.
        OnSessionsChanged();
        ShowDetails();
    }

    /// <summary>
    /// Keeps one pane per open session in the content area. Panes start hidden, so UpdateFront
    /// starts and focuses a session when its pane first comes to the front.
    /// </summary>
    private void OnSessionsChanged()
    {
        foreach (var gone in _panes.Keys.Where(s => !Sessions.Sessions.Contains(s)).ToList())
        {
            _content.Children.Remove(_panes[gone]);
            _panes.Remove(gone);
            _tabSelection.Remove(gone);
            if (gone.View is TerminalSessionView terminal)
            {
                terminal.Typed = null;
                terminal.TakesPartChanged = null;
            }
        }
        foreach (var session in Sessions.Sessions)
        {
            // A status change reaches here too; an existing pane redraws its overlay.
            if (_panes.TryGetValue(session, out var existing)) { existing.Refresh(); continue; }
            var pane = new SessionPane(this, session) { IsVisible = false };
            _panes[session] = pane;
            _content.Children.Add(pane);
            if (session.View is TerminalSessionView terminal)
            {
                // Every key typed in a terminal goes through OnTyped, which keeps it in the tab
                // unless Type in All sends it to the others as well.
                terminal.Typed = input => OnTyped(session, input);
                terminal.TakesPartChanged = UpdateTypeInAll;
            }
        }
        // Type in All lets go of closed tabs; with fewer than two left it turns off.
        _typeInAll.Keep(Sessions.Sessions.Contains);
        // The tree rows' status dots follow the sessions.
        foreach (var (path, icon) in _icons) icon.Status = Sessions.Status(path);
        _editor?.RefreshHead();
        RebuildTabs();
        UpdateFront();
    }
}
