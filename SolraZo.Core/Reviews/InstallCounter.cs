using System.Globalization;

namespace SolraZo.Core.Reviews;

/// <summary>Counts this installation once a day while the switch is on.
///
/// The day of the last count that went through is kept by the caller, so a restart on the same
/// day counts nothing. A count that fails is tried again at the next hourly look.</summary>
public sealed class InstallCounter(
    IInstallCountTransport transport,
    Func<InstallCountRequest> request,
    Func<bool> enabled,
    Func<string?> lastDay,
    Action<string> setLastDay) : IDisposable
{
    static readonly TimeSpan Interval = TimeSpan.FromHours(1);
    readonly CancellationTokenSource _stop = new();
    Timer? _timer;
    int _counting;

    /// <summary>Looks now and then every hour, so an app left running counts each new day too.</summary>
    public void Start() => _timer ??= new Timer(_ => _ = CountAsync(), null, TimeSpan.Zero, Interval);

    /// <summary>Switched on, today's count goes at once; switched off, the next look sends nothing.</summary>
    public void SwitchChanged() => _ = CountAsync();

    public void Dispose()
    {
        _timer?.Dispose();
        _stop.Cancel();
    }

    internal async Task CountAsync()
    {
        // The day is the UTC date, so a count never depends on the time zone the machine is set to.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // A look that comes while a count is still on its way leaves it alone.
        if (!enabled() || lastDay() == today || Interlocked.Exchange(ref _counting, 1) == 1) return;
        try
        {
            var status = await transport.PostJsonAsync(ServiceAddress.For("installs"), request().ToJson(), _stop.Token);
            if (status is >= 200 and < 300) setLastDay(today);
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException) { }
        finally
        {
            Volatile.Write(ref _counting, 0);
        }
    }
}
