namespace SolraZo.Tests.Reviews;

/// <summary>Waiting on the UI thread for what a click set off, and the windows it opened.</summary>
public static class Wait
{
    public static IReadOnlyList<Avalonia.Controls.Window> Opened => Harness.Opened;

    public static Task Until(Func<bool> done) => Harness.Until(done, "", 10);

    /// <summary>The next window of this kind to open, from now on.</summary>
    public static async Task<T> ForWindow<T>(Action open) where T : Avalonia.Controls.Window
    {
        var before = Harness.Opened.Count;
        open();
        await Until(() => Harness.Opened.Skip(before).OfType<T>().Any(w => w.IsVisible));
        return Harness.Opened.Skip(before).OfType<T>().First();
    }
}
