/*
 * Builds the identifying request for installation counting and drives an InstallCounter. The
 * counter reads the user's on/off switch and the last counted day from shared preferences. Start
 * creates the counter at most once, and only when counting is allowed in this process. Stop
 * disposes it and clears the field, so a later Start can create a fresh one.
 */
using Avalonia.Threading;
using SolraZo.Core.Reviews;
using SolraZo.Views;
using System;
using System.Linq;

namespace SolraZo.Foundation;

// The installation counter and review/idea/coffee addresses for this product.
public static class AppInstallCount
{
    public const string Product = "remote";

    static string? s_id;
    /// <summary>
    /// The id is computed on first read and then cached for the rest of the process. The delegate
    /// handed to InstallationId.For formats the review window's installation number with "D".
    /// </summary>
    public static string Id => s_id ??= InstallationId.For(Product, () => ReviewWindow.Installation.InstallationNumber().ToString("D"));

    public static string Language
        => ReviewLanguage.Code(AppLanguage.Current, AppLanguage.Languages.Select(static l => l.Code));

    public static Uri ReviewAddress => InstallationId.ReviewAddress(Product, Language, Id);
    public static Uri IdeaAddress => InstallationId.IdeaAddress(Product, Language, Id);

    public static Uri CoffeeAddress => InstallationId.CoffeeAddress(Language);
    static InstallCounter? s_counter;

    // Not counted when switched off through the environment or when running under a test host.
    public static bool CountsHere
    {
        get
        {
            var suppress = Environment.GetEnvironmentVariable("BELSAREL_NO_INSTALL_COUNT");
            // Any non-empty value other than "0" switches counting off, for example "1" or "yes".
            if (!string.IsNullOrEmpty(suppress) && suppress != "0") return false;
            return !AppDomain.CurrentDomain.GetAssemblies().Any(static a => a.GetName().Name is { } name && (name.StartsWith("xunit", StringComparison.OrdinalIgnoreCase) || name.StartsWith("testhost", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Avalonia.Headless", StringComparison.Ordinal)));
        }
    }

    public static InstallCountRequest Request()
        => InstallCountRequest.From(Id, Product, "linux", AppInfo.Version, OsRelease.Describe());

    public static void Start()
    {
        if (s_counter is not null || !CountsHere) return;
        s_counter = new InstallCounter(
            Transport,
            Request,
            static () => Preferences.Shared.CountInstallation,
            static () => Preferences.Shared.InstallCountDay,
            static day => Dispatcher.UIThread.Post(() => Preferences.Shared.InstallCountDay = day));
        s_counter.Start();
    }

    public static void SwitchChanged() => s_counter?.SwitchChanged();
    public static void Stop() { s_counter?.Dispose(); s_counter = null; }
    /// <summary>
    /// Settable so that another transport can be used. It must be set before Start, because the
    /// counter captures the value at creation.
    /// </summary>
    public static IInstallCountTransport Transport { get; set; } = new HttpInstallCountTransport();
}
