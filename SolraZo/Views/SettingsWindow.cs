/*
 * Keeps at most one settings window and one acknowledgements window open, and builds the
 * settings-sync group shown inside settings. `SettingsWindow.ShowSingle` either raises the
 * existing window, switching its page when asked, or creates one on the requested or
 * last-remembered page. It records that page when the window closes. `AcknowledgementsWindow`
 * turns `Credits` into a settings group with a website button per component and hosts it in its
 * own single window. `SettingsSyncGroup` binds a toggle, folder row and status row to the sync
 * engine, listening for engine events only while attached. Turning sync on runs a folder picker,
 * then asks which settings win when that folder already holds a file.
 */
using BelsaRel.SettingsKit;
using BelsaRel.SettingsSync;
using SolraZo.Foundation;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Platform.Storage;
using static SolraZo.Resources.Strings;
using SettingsKit = BelsaRel.SettingsKit;

namespace SolraZo.Views;

/// <summary>One settings window for the whole app.</summary>
public static class SettingsWindow
{
    /// <summary>
    /// The open window; the Closed handler clears it, so a non-null value means a window is
    /// currently open.
    /// </summary>
    private static SettingsKit.SettingsWindow? s_window;
    /// <summary>
    /// Page to reopen on when `ShowSingle` gets no section; updated from the window's current page
    /// as it closes.
    /// </summary>
    private static SettingsSection s_last;

    /// <summary>The one window, or null when it isn't open.</summary>
    public static SettingsKit.SettingsWindow? Current => s_window;

    /// <summary>"BelsaRel Connect - Settings".</summary>
    public static string Title => string.Format(Settings_Title, "Connect");

    /// <summary>Open or raise the settings window.</summary>
    public static void ShowSingle(string section) => ShowSingle(SettingsPanel.Parse(section));

    public static SettingsKit.SettingsWindow ShowSingle(SettingsSection? section = null)
    {
        if (s_window is { View: var view } window)
        {
            // Only switches page when a different one is requested, so asking for the open page
            // just raises the window.
            if (section is { } choice && view.Current.Id != SettingsPanel.Id(choice)) { view.Show(SettingsPanel.Id(choice)); }
            Ui.Present(window);
            return window;
        }
        // The config receives a getter rather than the window, because the window is built from
        // the config; the getter returns null until the assignment below.
        SettingsKit.SettingsWindow? created = null;
        var config = SettingsPanel.Config(() => created);
        var newWindow = new SettingsKit.SettingsWindow(config, SettingsPanel.Id(section ?? s_last)) { Title = Title };
        created = newWindow;
        AppIcons.Apply(newWindow);
        SettingsPanel.FluentInKitColours(newWindow, config.Accent);
        newWindow.Closed += (_, _) =>
        {
            // When the current page id does not parse to a section, the previously remembered page
            // is kept.
            if (SettingsPanel.Parse(newWindow.View.Current.Id) is { } last) { s_last = last; }
            // Clears the field only while it still points at this window, leaving any other window
            // stored there untouched.
            if (ReferenceEquals(s_window, newWindow)) { s_window = null; }
        };
        s_window = newWindow;
        Ui.Present(newWindow);
        return newWindow;
    }

    /// <summary>Close and clear the remembered page.</summary>
    internal static void ResetForTests()
    {
        s_window?.Close();
        s_window = null;
        // Set after `Close`, so a page recorded by the Closed handler is overwritten with General.
        s_last = SettingsSection.General;
    }
}

/// <summary>
/// Credits window holding one group of third-party components, each with its licence and a button
/// opening its address; `ShowSingle` keeps at most one instance, which the Closed handler releases.
/// </summary>
internal sealed class AcknowledgementsWindow : Window
{
    internal static readonly IReadOnlyList<(string Name, string Licence, string Address)> Credits =
        [("FreeRDP", "Apache License 2.0", "https://www.freerdp.com"),
         ("Avalonia", "MIT License", "https://avaloniaui.net"),
         (".NET", "MIT License", "https://dotnet.microsoft.com"),
         ("Tmds.DBus.Protocol", "MIT License", "https://github.com/tmds/Tmds.DBus"),
         ("Bouncy Castle", "MIT License", "https://www.bouncycastle.org"),
         ("Fluent System Icons", "MIT License", "https://github.com/microsoft/fluentui-system-icons")];
    private static AcknowledgementsWindow? s_shared;

    /// <summary>The open instance, or null, for callers that must let go of it.</summary>
    internal static AcknowledgementsWindow? Current => s_shared;

    /// <summary>
    /// A new window with a visible owner is shown owned and centred on it. In every other case, an
    /// existing window or no visible owner, the window is presented on its own, centred on screen.
    /// </summary>
    public static void ShowSingle(Window? owner)
    {
        if (s_shared is null)
        {
            s_shared = new();
            s_shared.Closed += (_, _) => s_shared = null;
            if (owner is { IsVisible: true })
            {
                s_shared.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                s_shared.Show(owner);
                return;
            }
        }
        Ui.Present(s_shared);
    }

    internal static SettingsKit.SettingsGroup Group()
    {
        // Every button names the component it stands for.
        var rows = Credits.Select(credit =>
        {
            var open = SettingsKit.SettingsUi.Button(About_Website, () => SettingsPanel.OpenUrl.Invoke(credit.Address));
            ToolTip.SetTip(open, credit.Address);
            // Gives screen readers "Avalonia: " plus the button text, since every button shows the
            // same caption.
            AutomationProperties.SetName(open, credit.Name + ": " + About_Website);
            // FreeRDP's subtitle puts its purpose text before the licence, joined by " · "; the
            // others show only the licence.
            return SettingsKit.SettingsUi.Row(credit.Name,
                credit.Name == "FreeRDP" ? About_FreeRdpPurpose + " · " + credit.Licence : credit.Licence,
                open);
        });
        var group = SettingsKit.SettingsUi.Group(About_Acknowledgements, rows, [About_AcknowledgementsText]);
        group.Name = "Acknowledgements";
        return group;
    }

    /// <summary>No Minimize; Escape closes it.</summary>
    private AcknowledgementsWindow()
    {
        Ui.Prepare(this);
        Title = About_Acknowledgements;
        Width = 560; Height = 520; MinWidth = 420; MinHeight = 320;
        CanMinimize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SettingsKit.SettingsColors.Install(this, App.SettingsAccent);
        this.Brush(TemplatedControl.BackgroundProperty, "BelsaRelSettings.Background");
        // With horizontal scrolling disabled, content is held to the window width instead of
        // growing sideways.
        var scroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        scroll.Content = new Border { Padding = new Thickness(24, 20, 24, 24), Child = SettingsKit.SettingsUi.Page(Group()) };
        Content = scroll;
        // Marks Escape handled so it is not processed further after closing.
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) { Close(); e.Handled = true; } };
    }
}

internal static partial class SettingsSyncGroup
{
    /// <summary>Null when sync is unavailable.</summary>
    public static Control? Build(Func<Window?> owner, Action refresh)
    {
        if (AppSettingsSync.Engine is not { } engine) { return null; }
        var toggle = SettingsKit.SettingsUi.Switch(engine.Enabled);
        var folderRow = SettingsKit.SettingsUi.Row(SettingsSyncTexts.Folder, "", SettingsKit.SettingsUi.Button(
            SettingsSyncTexts.Choose, () => _ = ChooseAsync(owner(), toggle)));
        // The subtitle holds the folder path on one trimmed line; `Refresh` puts the full path in
        // the tooltip.
        var path = folderRow.Sub; path.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;   // never forced to two lines
        path.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        var statusRow = SettingsKit.SettingsUi.Row(null, "", SettingsKit.SettingsUi.Button(
            SettingsSyncTexts.SyncNow, () => _ = Task.Run(engine.SyncNow)));
        var status = statusRow.Sub;
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        // True while `Refresh` writes `IsChecked`, so the change handler ignores that programmatic
        // update.
        var showing = false;
        void Refresh()
        {
            showing = true;
            toggle.IsChecked = engine.Enabled;
            showing = false;
            // Folder and status rows appear only while sync is enabled.
            folderRow.IsVisible = statusRow.IsVisible = engine.Enabled;
            path.Text = engine.Folder is { } folder ? SettingsSyncFolders.Display(folder, null) : "";
            ToolTip.SetTip(path, engine.Folder);   // the whole path on hover
            status.Text = StatusText(engine.Status);
        }
        // Both handlers post to the UI thread because they touch controls.
        void onStatus() => Avalonia.Threading.Dispatcher.UIThread.Post(Refresh);
        void onApplied() => Avalonia.Threading.Dispatcher.UIThread.Post(refresh);
        // Subscribes on each attach and unsubscribes on detach, so the engine holds no handlers
        // for controls that are off screen; each attach also refreshes and asks for a check.
        toggle.AttachedToVisualTree += (_, _) =>
        {
            engine.StatusChanged += onStatus;
            engine.Applied += onApplied;
            Refresh();
            engine.CheckSoon();
        };
        toggle.DetachedFromVisualTree += (_, _) => { engine.StatusChanged -= onStatus; engine.Applied -= onApplied; };
        Refresh();
        toggle.IsCheckedChanged += async (_, _) =>
        {
            // Skips changes that already match the engine, such as `ChooseAsync` resetting the
            // toggle after a cancel.
            if (showing || toggle.IsChecked == engine.Enabled) { return; }
            // Turning on goes through the folder picker; the engine becomes enabled only once it
            // has answered.
            if (toggle.IsChecked is true) { await ChooseAsync(owner(), toggle); }
            else { await Task.Run(engine.TurnOff); }
            Refresh();
        };
        return SettingsKit.SettingsUi.Group(SettingsSyncTexts.Group,
        [
            SettingsKit.SettingsUi.Row(SettingsSyncTexts.Toggle, null, toggle),
            folderRow,
            statusRow
        ], [SettingsSyncTexts.Explanation]);
    }

    private static async Task ChooseAsync(Window? over, ToggleButton toggle)
    {
        if (AppSettingsSync.Engine is not { } engine || (over ?? App.Window) is not { } owner) { return; }
        string? folder = null;
        try
        {
            // The picker starts at the current sync folder, or at the suggested one when none is
            // set.
            var start = await owner.StorageProvider.TryGetFolderFromPathAsync(engine.Folder ?? SettingsSyncFolders.Suggested());
            var picked = await owner.StorageProvider.OpenFolderPickerAsync(
                new Avalonia.Platform.Storage.FolderPickerOpenOptions { Title = SettingsSyncTexts.Toggle, AllowMultiple = false, SuggestedStartLocation = start });
            // A picked folder with no local path counts as no choice.
            folder = picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException) { }
        // On cancel the toggle goes back to the engine's actual state.
        if (folder is null) { toggle.IsChecked = engine.Enabled; return; }
        // Used unchanged when the folder holds no settings file.
        var choice = FolderAnswer.UseFolderSettings;
        if (engine.FolderHasFile(folder))
        {
            var answer = await MessageDialog.AskAsync(owner, string.Format(SettingsSyncTexts.AlreadyInFolder, AppInfo.DisplayName), "",
                MessageBoxImage.Question,
            [
                (SettingsSyncTexts.UseFolderSettings, MessageBoxResult.Yes),
                (SettingsSyncTexts.UseThisComputersSettings, MessageBoxResult.No),
                (Dialog_Cancel, MessageBoxResult.Cancel)
            ]);
            // Anything but the two choices, including closing the dialog, becomes Neither, which is
            // still passed to the engine.
            choice = answer == MessageBoxResult.Yes ? FolderAnswer.UseFolderSettings
                   : answer == MessageBoxResult.No ? FolderAnswer.UseThisComputersSettings : FolderAnswer.Neither;
        }
        // Runs the engine's answer off the UI thread, then mirrors the resulting enabled state in
        // the toggle.
        await Task.Run(() => engine.Answer(folder, choice));
        toggle.IsChecked = engine.Enabled;
    }
}
