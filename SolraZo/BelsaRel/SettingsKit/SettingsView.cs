using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace BelsaRel.SettingsKit;

/// <summary>The sections in a sidebar and the chosen section's page beside them.</summary>
public sealed class SettingsView : Grid
{
    private readonly TextBlock _heading = new() { FontSize = 20, FontWeight = FontWeight.SemiBold, Margin = new Thickness(16, 18, 16, 12) };
    private readonly ListBox _list = new() { Background = Brushes.Transparent, Margin = new Thickness(6, 0) };
    private readonly ContentControl _page = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly ScrollViewer _scroll;
    private SettingsConfig _config = new();
    private SettingsContext _context;
    /// <summary>Set while Show selects the list item, so the selection it makes builds no second page.</summary>
    private bool _showing;

    internal SettingsView()
    {
        _context = new SettingsContext(_config);
        ColumnDefinitions = new ColumnDefinitions("220,*");
        this.Paint(BackgroundProperty, "BelsaRelSettings.Background");
        var sidebar = new DockPanel();
        DockPanel.SetDock(_heading, Dock.Top);
        sidebar.Children.Add(_heading);
        sidebar.Children.Add(_list);
        var side = new Border { Child = sidebar };
        side.Paint(Border.BackgroundProperty, "BelsaRelSettings.Surface2");
        Children.Add(side);
        _scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new Border { Padding = new Thickness(28, 20, 28, 28), Child = _page },
        };
        SetColumn(_scroll, 1);
        Children.Add(_scroll);
        _list.SelectionChanged += (_, _) =>
        {
            if (!_showing && _list.SelectedItem is ListBoxItem { Tag: SettingsSection section }) Show(section.Id);
        };
    }

    /// <summary>The section whose page is shown.</summary>
    public SettingsSection Current { get; private set; } = null!;

    /// <summary>Shows the section with this id, or the first section when no id matches.</summary>
    public void Show(string id)
    {
        var section = _config.Sections.FirstOrDefault(s => s.Id == id) ?? _config.Sections.FirstOrDefault();
        if (section is null) return;
        Current = section;
        _showing = true;
        _list.SelectedIndex = _config.Sections.ToList().IndexOf(section);
        _showing = false;
        // A page is built afresh each time it is shown, so it shows the settings as they are now.
        _page.Content = section.Page(_context);
        _scroll.Offset = default;
    }

    /// <summary>Fills the sidebar from the configuration and shows a section.</summary>
    internal void Load(SettingsConfig config, string sectionId)
    {
        _config = config;
        _context = new SettingsContext(config);
        _heading.Text = config.Texts.Settings;
        AutomationProperties.SetName(_list, config.Texts.Sections);
        _list.Items.Clear();
        foreach (var section in config.Sections)
        {
            var item = new ListBoxItem
            {
                Tag = section,
                Padding = new Thickness(10, 8),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 12,
                    Children =
                    {
                        new TextBlock { Text = section.Icon.Text, FontFamily = section.Icon.Font, FontSize = 16, VerticalAlignment = VerticalAlignment.Center },
                        new TextBlock { Text = section.Title, VerticalAlignment = VerticalAlignment.Center },
                    },
                },
            };
            AutomationProperties.SetName(item, section.Title);
            _list.Items.Add(item);
        }
        Show(sectionId);
    }

    /// <summary>Drops the page, so its controls leave the visual tree and let go of what they listen to.</summary>
    internal void Unload() => _page.Content = null;

    /// <summary>Puts the focus on the section list.</summary>
    internal void FocusList() => (_list.ContainerFromIndex(Math.Max(0, _list.SelectedIndex)) ?? _list).Focus(NavigationMethod.Tab);
}

/// <summary>
/// Settings over a window's content: the content stays underneath, and while settings are open a
/// card with the sections and pages lies on top of it.
/// </summary>
public sealed class SettingsHost : Grid
{
    private readonly Border _overlay;
    private readonly Border _card;

    public SettingsHost(Control content)
    {
        Content = content;
        Children.Add(content);
        View = new SettingsView();
        var close = new Button
        {
            Content = "\u2715", Padding = new Thickness(10, 6), Margin = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Background = Brushes.Transparent, BorderThickness = default,
        };
        close.Click += (_, _) => Close();
        _closeButton = close;
        _card = new Border
        {
            Child = new Grid { Children = { View, close } },
            CornerRadius = new CornerRadius(8), ClipToBounds = true, BorderThickness = new Thickness(1),
            MaxWidth = 1000, MaxHeight = 720, Margin = new Thickness(32),
            BoxShadow = BoxShadows.Parse("0 8 32 0 #40000000"),
        };
        _card.Paint(Border.BorderBrushProperty, "BelsaRelSettings.Border");
        _overlay = new Border { IsVisible = false, Background = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0)), Child = _card };
        _overlay.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            Close();
            e.Handled = true;
        };
        Children.Add(_overlay);
    }

    private readonly Button _closeButton;

    /// <summary>What lies underneath.</summary>
    public Control Content { get; }

    /// <summary>Blurs the content underneath while settings are open.</summary>
    public bool BlurBehind { get; set; } = true;

    public bool IsOpen => _overlay.IsVisible;

    public SettingsView View { get; }

    /// <summary>Raised after settings close.</summary>
    public event EventHandler? Closed;

    public void Open(SettingsConfig config, string sectionId)
    {
        SettingsColors.Install(_card, config.Accent ?? SettingsColors.AppAccent());
        ToolTip.SetTip(_closeButton, config.Texts.Close);
        AutomationProperties.SetName(_closeButton, config.Texts.Close);
        View.Load(config, sectionId);
        _overlay.IsVisible = true;
        if (BlurBehind) Content.Effect = new BlurEffect { Radius = 6 };
        // After layout, once the list has its items.
        Dispatcher.UIThread.Post(View.FocusList, DispatcherPriority.Loaded);
    }

    public void Close()
    {
        if (!IsOpen) return;
        _overlay.IsVisible = false;
        Content.Effect = null;
        View.Unload();
        Closed?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>Settings in a window of their own.</summary>
public class SettingsWindow : Window
{
    public SettingsWindow(SettingsConfig config, string sectionId)
    {
        Title = config.Texts.Settings;
        Width = 940; Height = 660; MinWidth = 640; MinHeight = 420;
        View = new SettingsView();
        // On the view rather than the window, so resources the app puts on the window stay its own.
        SettingsColors.Install(View, config.Accent ?? SettingsColors.AppAccent());
        View.Load(config, sectionId);
        Content = View;
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            Close();
            e.Handled = true;
        };
    }

    public SettingsView View { get; }
}
