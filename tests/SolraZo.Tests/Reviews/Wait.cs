namespace SolraZo.Tests.Reviews;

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
