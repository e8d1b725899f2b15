using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using SolraZo.Core;
using SolraZo.Core.Reviews;
using SolraZo.Resources;

namespace SolraZo.Foundation;

/// <summary>What the updater is for: the feed and the package it looks for, whether it looks by itself
/// at start, whether an update it finds that way downloads without asking, and how the app restarts.</summary>
public sealed record UpdaterOptions(string Feed, string Package, Func<bool> CheckAutomatically, Func<bool> DownloadAutomatically, Action Restart);

/// <summary>Looks for a newer version in the update feed, offers it with what's new, downloads it,
/// installs it with the system's package tool for its format and restarts into it.</summary>
public sealed class Updater
{
    /// <summary>Null until Start, and while UI testing, when nothing is checked.</summary>
    public static Updater? Shared { get; private set; }

    /// <summary>A newer version the feed offers: its notes, and where its package for this system is.</summary>
    sealed record Offer(string Version, string Notes, Uri? Package);

    /// <summary>The system's package format, read from os-release's ID and ID_LIKE; null on a system
    /// none of the packages is built for.</summary>
    static readonly PackageFormat? Format = FormatOf(File.Exists("/etc/os-release") ? File.ReadAllText("/etc/os-release") : "");

    readonly UpdaterOptions _options;
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };
    Offer? _offer;
    bool _busy;
    string? _statusText;
    TextBlock? _status;
    Button? _check, _install;

    internal Updater(UpdaterOptions options) => _options = options;

    public static void Start(UpdaterOptions options)
    {
        Shared ??= new Updater(options);
        // A look of its own says nothing unless it finds an update.
        if (options.CheckAutomatically()) _ = Shared.CheckAsync(tell: false, offer: true);
    }

    /// <summary>The menu entry: the new version once one is known, else the plain check.</summary>
    public string MenuTitle => _offer is { } offer ? string.Format(Strings.Update_MenuAvailable, offer.Version) : Strings.Update_MenuCheck;

    /// <summary>Checks and says what came of it, whatever that is.</summary>
    public void CheckFromMenu() => _ = CheckAsync(tell: true, offer: true);

    /// <summary>Drives a settings row: the status line says how the last check went, Check looks again
    /// and Install, shown only while an update is known, downloads and installs it.</summary>
    public void AttachSettings(TextBlock status, Button check, Button install)
    {
        (_status, _check, _install) = (status, check, install);
        check.Click += (_, _) => _ = CheckAsync(tell: false, offer: false);
        install.Click += (_, _) => { if (_offer is { } offer) _ = InstallAsync(offer); };
        ShowState();
    }

    void ShowState()
    {
        if (_status is not null && _statusText is not null) _status.Text = _statusText;
        if (_check is not null) _check.IsEnabled = !_busy;
        if (_install is not null) _install.IsVisible = _offer is not null;
    }

    async Task CheckAsync(bool tell, bool offer)
    {
        if (_busy) return;
        (_busy, _statusText) = (true, Strings.Update_Checking);
        ShowState();
        var (status, found) = await LookAsync();
        _offer = found;
        _busy = false;
        _statusText = status switch
        {
            UpdateStatus.UpToDate => string.Format(Strings.Update_UpToDate, AppInfo.Version),
            UpdateStatus.Available => string.Format(Strings.Update_Available, found!.Version),
            UpdateStatus.Offline => Strings.Update_ErrorOffline,
            _ => Strings.Update_ErrorServer,
        };
        ShowState();

        if (found is not null && offer)
        {
            // Found by a look of its own with downloads left to it, the update goes without asking.
            if (!tell && _options.DownloadAutomatically()
                || await MessageDialog.AskAsync(App.Window, string.Format(Strings.Update_Title, found.Version),
                    string.Format(Strings.Update_Text, found.Version, AppInfo.Version) + "\n\n" + found.Notes, MessageBoxImage.Information, MessageBoxResult.Yes,
                    (Strings.Update_Download, MessageBoxResult.Yes), (Strings.Update_Later, MessageBoxResult.No)) == MessageBoxResult.Yes)
                await InstallAsync(found);
        }
        else if (tell && status == UpdateStatus.UpToDate)
            await MessageDialog.ShowAsync(App.Window, string.Format(Strings.Update_UpToDateText, AppInfo.Version),
                Strings.Update_UpToDateTitle, MessageBoxButton.OK, MessageBoxImage.Information);
        else if (tell && found is null)
            await MessageDialog.ShowAsync(App.Window, _statusText, Strings.Update_CheckFailedTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>Asks the feed for the newest version for this system's package format.</summary>
    async Task<(UpdateStatus, Offer?)> LookAsync()
    {
        var address = ServiceAddress.For($"updates/{_options.Feed}/{_options.Package}?version={Uri.EscapeDataString(AppInfo.Version)}"
            + (Format is { } format ? "&format=" + format : ""));
        try
        {
            using var answer = JsonDocument.Parse(await _http.GetStringAsync(address));
            var root = answer.RootElement;
            var version = root.GetProperty("version").GetString()!;
            if (!(VersionOf(version) > (VersionOf(AppInfo.Version) ?? new Version(0, 0)))) return (UpdateStatus.UpToDate, null);
            var package = root.TryGetProperty("package", out var path) && path.GetString() is { } relative ? new Uri(address, relative) : null;
            return (UpdateStatus.Available, new Offer(version, root.TryGetProperty("notes", out var notes) ? notes.GetString() ?? "" : "", package));
        }
        // No answer at all, or none in time, is offline; a wrong answer is the service's failure.
        catch (HttpRequestException error) when (error.StatusCode is null) { return (UpdateStatus.Offline, null); }
        catch (TaskCanceledException) { return (UpdateStatus.Offline, null); }
        catch (Exception error) when (error is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return (UpdateStatus.Failed, null);
        }
    }

    /// <summary>"1.4.2", "1.4.2-beta" and "1.4.2 (beta)" all compare as 1.4.2; null when it is no version.</summary>
    static Version? VersionOf(string text) => Version.TryParse(text.Split('-', '+', ' ')[0], out var version) ? version : null;

    /// <summary>Downloads the package with a progress window, installs it and restarts; a failure is
    /// reported and leaves everything as it was.</summary>
    async Task InstallAsync(Offer offer)
    {
        if (_busy) return;
        _busy = true;
        ShowState();
        var progress = new Progress();
        progress.Show();
        try
        {
            var package = offer.Package ?? throw new IOException("The update feed has no package for this system.");
            var file = Path.Combine(AppInfo.CacheFolder, "updates", Path.GetFileName(package.LocalPath));
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            using (var response = await _http.GetAsync(package, HttpCompletionOption.ResponseHeadersRead, progress.Cancel.Token))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(progress.Cancel.Token);
                await using var target = File.Create(file);
                var buffer = new byte[81920];
                long done = 0;
                for (int read; (read = await source.ReadAsync(buffer, progress.Cancel.Token)) > 0; done += read)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), progress.Cancel.Token);
                    progress.Say(Strings.Update_Downloading, response.Content.Headers.ContentLength is > 0 and var length ? 100.0 * (done + read) / length : null);
                }
            }
            progress.Say(Strings.Update_Installing, null, canCancel: false);
            await InstallFileAsync(file);
            progress.Close();
            _options.Restart();
        }
        catch (OperationCanceledException) when (progress.Cancel.IsCancellationRequested) { }
        catch (Exception error) when (error is HttpRequestException or IOException or UnauthorizedAccessException or OperationCanceledException or System.ComponentModel.Win32Exception)
        {
            progress.Close();
            await MessageDialog.ShowAsync(App.Window, string.Format(Strings.Update_FailedText, error.Message),
                Strings.Update_FailedTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _busy = false;
            ShowState();
        }
    }

    /// <summary>Installs with the system's package tool through pkexec, which asks for the password.</summary>
    async Task InstallFileAsync(string file)
    {
        if (ServiceAddress.Replaced)
        {
            // Pointed at a stand-in, the package goes to it, never to this machine's package tool.
            using var content = new ByteArrayContent(await File.ReadAllBytesAsync(file));
            content.Headers.Add("X-Package", Path.GetFileName(file));
            using var installed = await _http.PostAsync(ServiceAddress.For("install"), content);
            installed.EnsureSuccessStatusCode();
            return;
        }
        string[] command = Format switch
        {
            PackageFormat.Deb => ["apt-get", "install", "-y", file],
            PackageFormat.RpmFedora => ["dnf", "install", "-y", file],
            PackageFormat.RpmOpenSuse => ["zypper", "--non-interactive", "install", "--allow-unsigned-rpm", file],
            _ => ["pacman", "-U", "--noconfirm", file],
        };
        var start = new ProcessStartInfo("pkexec") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in command) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0) throw new IOException(errors.Trim().Length > 0 ? errors.Trim() : (await output).Trim());
    }

    static PackageFormat? FormatOf(string osRelease)
    {
        var ids = osRelease.Split('\n')
            .Where(static line => line.StartsWith("ID=", StringComparison.Ordinal) || line.StartsWith("ID_LIKE=", StringComparison.Ordinal))
            .SelectMany(static line => line[(line.IndexOf('=') + 1)..].Trim().Trim('"', '\'').Split(' '));
        foreach (var id in ids)
        {
            PackageFormat? format = id switch
            {
                "debian" or "ubuntu" => PackageFormat.Deb,
                "fedora" or "rhel" => PackageFormat.RpmFedora,
                "suse" or "opensuse" or "sles" => PackageFormat.RpmOpenSuse,
                "arch" => PackageFormat.Arch,
                _ => null,
            };
            if (format is not null) return format;
        }
        return null;
    }

    /// <summary>The download's progress, with a Cancel that stops it; installing can't be cancelled.</summary>
    sealed class Progress : Window
    {
        public readonly CancellationTokenSource Cancel = new();
        readonly TextBlock _text = new() { Text = Strings.Update_Preparing, Margin = new(0, 0, 0, 12) };
        readonly ProgressBar _bar = new() { IsIndeterminate = true };
        readonly Button _cancel = new() { Content = Strings.Update_Cancel, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 16, 0, 0) };

        public Progress()
        {
            Title = Strings.Update_ProgressTitle;
            Width = 400;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            _cancel.Click += (_, _) => Close();
            Closed += (_, _) => Cancel.Cancel();
            Content = new StackPanel { Margin = new(24), Children = { _text, _bar, _cancel } };
        }

        public void Say(string text, double? percent, bool canCancel = true)
        {
            _text.Text = text;
            (_bar.IsIndeterminate, _bar.Value, _cancel.IsEnabled) = (percent is null, percent ?? 0, canCancel);
        }
    }
}
