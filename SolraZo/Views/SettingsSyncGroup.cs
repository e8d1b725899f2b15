/*
 * Builds the Sync settings group from the app's sync engine and keeps the controls matched to the
 * engine's state. Show copies the engine's enabled flag, folder and status into the controls.
 * Engine events are subscribed only while the toggle is in the visual tree. Turning the toggle on
 * opens a folder picker and may ask what to do with settings already in that folder. Turning it
 * off, or pressing Sync now, runs engine work on the thread pool.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BelsaRel.SettingsKit;
using BelsaRel.SettingsSync;
using SolraZo.Foundation;
using SolraZo.Resources;

namespace SolraZo.Views;

/// <summary>
/// The Sync group on Advanced. Turning the toggle on picks the shared folder and answers what to do
/// with settings already in it; turning it off stops syncing. "Sync now" syncs on demand.
/// </summary>
internal static partial class SettingsSyncGroup
{
    public static Control? Build(Window owner, Action refresh)
    {
        SettingsSyncEngine? engine = AppSettingsSync.Engine;
        // With no engine, the caller gets no group at all.
        if (engine is null) return null;
        var toggle = SettingsUi.Switch(engine.Enabled);
        var path = SettingsUi.PathBox("");
        var folderRow = SettingsUi.Row(SettingsSyncTexts.Folder, null,
            SettingsUi.Button(SettingsSyncTexts.Choose, () => _ = ChooseAsync(owner, toggle)), path);
        var statusRow = SettingsUi.Row("", null,
            SettingsUi.Button(SettingsSyncTexts.SyncNow, () => _ = Task.Run(engine.SyncNow)));
        TextBlock status = statusRow.Label;
        Avalonia.Automation.AutomationProperties.SetLiveSetting(status,
            Avalonia.Automation.AutomationLiveSetting.Polite);
        // Show raises this flag while it sets IsChecked, so the change handler treats that as a
        // refresh and not as a user toggle.
        bool showing = false;
        void Show()
        {
            showing = true;
            toggle.IsChecked = engine.Enabled;
            showing = false;
            folderRow.IsVisible = statusRow.IsVisible = engine.Enabled;
            path.Text.Text = engine.Folder is null ? "" : SettingsSyncFolders.Display(engine.Folder, null);
            ToolTip.SetTip(path, engine.Folder);
            status.Text = StatusText(engine.Status);
        }
        Show();
        // Engine events can be raised from thread-pool work such as SyncNow, so the UI updates are
        // posted to the UI thread.
        void OnStatus() => Avalonia.Threading.Dispatcher.UIThread.Post(Show);
        void OnApplied() => Avalonia.Threading.Dispatcher.UIThread.Post(refresh);
        // Each attach subscribes again, refreshes the controls and asks the engine to check soon.
        // The matching detach unsubscribes, so the handlers are not added twice.
        toggle.AttachedToVisualTree += (_, _) =>
        {
            engine.StatusChanged += OnStatus;
            engine.Applied += OnApplied;
            Show();
            engine.CheckSoon();
        };
        toggle.DetachedFromVisualTree += (_, _) =>
        {
            engine.StatusChanged -= OnStatus;
            engine.Applied -= OnApplied;
        };
        toggle.IsCheckedChanged += async (_, _) =>
        {
            // The handler also returns when the toggle already matches the engine, for example
            // after ChooseAsync resets it to engine.Enabled.
            if (showing || toggle.IsChecked == engine.Enabled) return;
            // Turning the toggle on does not enable sync directly. The picker and the engine's
            // Answer decide the final state.
            if (toggle.IsChecked == true) await ChooseAsync(owner, toggle);
            else await Task.Run(engine.TurnOff);
            Show();
        };
        return SettingsUi.Group(SettingsSyncTexts.Group, new Control[] { SettingsUi.Row(SettingsSyncTexts.Toggle, null, toggle), folderRow, statusRow },
            SettingsSyncTexts.Explanation);
    }

    /// <summary>Status line for the sync state; last-synced time relative to now.</summary>
    public static string StatusText(SyncStatus status) => status.Kind switch
    {
        SyncStatusKind.Synced when status.LastSynced is { } at =>
            SettingsSyncTexts.LastSyncedAt(at, DateTimeOffset.Now),
        SyncStatusKind.Waiting => SettingsSyncTexts.Waiting,
        SyncStatusKind.Invalid => SettingsSyncTexts.Invalid,
        _ => "",
    };

    private static async Task ChooseAsync(Window owner, SettingsSwitch toggle)
    {
        SettingsSyncEngine? engine = AppSettingsSync.Engine;
        if (engine is null) return;
        string? folder = null;
        try
        {
            // The picker starts at the current sync folder, or at the suggested one when none is
            // set.
            var start = engine.Folder ?? SettingsSyncFolders.Suggested();
            var location = await owner.StorageProvider.TryGetFolderFromPathAsync(start);
            System.Collections.Generic.IReadOnlyList<Avalonia.Platform.Storage.IStorageFolder> picked =
                await owner.StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
                {
                    Title = SettingsSyncTexts.Toggle, AllowMultiple = false,
                    SuggestedStartLocation = location,
                });
            // A pick with no local path counts the same as no pick.
            folder = picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException
            or System.InvalidOperationException or System.NotSupportedException) { }
        // This also covers a picker that failed with one of the caught exceptions. In both cases
        // the toggle snaps back to the engine's state.
        if (folder is null) { toggle.IsChecked = engine.Enabled; return; }    // back without a pick
        // When the folder holds no settings file, there is nothing to ask, so the folder's
        // settings are used.
        var choice = FolderAnswer.UseFolderSettings;
        if (engine.FolderHasFile(folder))
        {
            MessageBoxResult answer = await MessageDialog.AskAsync(owner,
                string.Format(SettingsSyncTexts.AlreadyInFolder, AppInfo.DisplayName), "",
                MessageBoxImage.Question, (SettingsSyncTexts.UseFolderSettings, MessageBoxResult.Yes),
                (SettingsSyncTexts.UseThisComputersSettings, MessageBoxResult.No), (Strings.Dialog_Cancel, MessageBoxResult.Cancel));
            // Cancel, or closing the dialog, maps to Neither.
            choice = answer switch { MessageBoxResult.Yes => FolderAnswer.UseFolderSettings, MessageBoxResult.No => FolderAnswer.UseThisComputersSettings, _ => FolderAnswer.Neither };
        }
        // The toggle is then set from whatever state Answer left the engine in. The change handler
        // ignores this because it matches.
        await Task.Run(() => engine.Answer(folder, choice));
        toggle.IsChecked = engine.Enabled;
    }
}
