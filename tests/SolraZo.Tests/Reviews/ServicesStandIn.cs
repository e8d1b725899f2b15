using System.Diagnostics;
using System.Text.Json.Nodes;

namespace SolraZo.Tests.Reviews;

/// <summary>stubs/services/services.py on a free loopback port, with BELSAREL_SERVICES pointing at it
/// for as long as it runs. Tests that use it share the "services" collection, so one runs at a time.</summary>
public sealed class ServicesStandIn : IDisposable
{
    readonly Process _process;
    public string Address { get; }

    public ServicesStandIn(string latest = "99.0.0")
    {
        var script = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(script, "stubs", "services", "services.py"))) script = Path.GetDirectoryName(script)!;
        _process = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(script, "stubs", "services", "services.py"), "--port", "0", "--latest", latest }, RedirectStandardOutput = true })!;
        Address = $"http://127.0.0.1:{_process.StandardOutput.ReadLine()!.Split(' ')[^1]}/";
        Environment.SetEnvironmentVariable("BELSAREL_SERVICES", Address);
    }

    /// <summary>Every POST the stand-in took so far.</summary>
    public JsonArray Log()
    {
        using var http = new HttpClient();
        return JsonNode.Parse(http.GetStringAsync(Address + "log").Result)!.AsArray();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BELSAREL_SERVICES", null);
        _process.Kill();
        _process.Dispose();
    }
}

/// <summary>Waiting on the UI thread for what a click set off, and the windows it opened.</summary>
public static class Wait
{
    static readonly List<Avalonia.Controls.Window> s_opened = [];
    public static IReadOnlyList<Avalonia.Controls.Window> Opened => s_opened;

    static Wait() => Avalonia.Controls.Window.WindowOpenedEvent.AddClassHandler<Avalonia.Controls.Window>((window, _) => s_opened.Add(window));

    public static async Task Until(Func<bool> done)
    {
        for (var left = 200; !done(); left--)
        {
            Assert.True(left > 0, "timed out");
            await Task.Delay(50);
        }
    }

    /// <summary>The next window of this kind to open, from now on.</summary>
    public static async Task<T> ForWindow<T>(Action open) where T : Avalonia.Controls.Window
    {
        var before = s_opened.Count;
        open();
        await Until(() => s_opened.Skip(before).OfType<T>().Any(w => w.IsVisible));
        return s_opened.Skip(before).OfType<T>().First();
    }
}
