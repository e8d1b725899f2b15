using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SolraZo.Core.Connections;
using SolraZo.Core.Sessions;
using SolraZo.Resources;
using SolraZo.Sessions;
using SolraZo.Views;

namespace SolraZo.Tests;

/// <summary>
/// The person at the keyboard for the VNC and file session tests: saves a connection, opens it from
/// the main window, waits for what the app shows, and answers the app's dialogs by filling their
/// fields and pressing their buttons.
/// </summary>
internal static class Person
{
    /// <summary>A connection file in the test's location, before the window loads the location.</summary>
    public static string Save(string root, string name, string host, int port, string user = "", Action<ConnectionFile>? more = null)
    {
        var folder = Path.Combine(root, "Connections", "Test");
        Directory.CreateDirectory(folder);
        var file = new ConnectionFile { Host = host, User = user };
        file.SetPort(port);
        more?.Invoke(file);
        var path = Path.Combine(folder, name);
        file.Write(path);
        return path;
    }

    /// <summary>Opens the connection as a double click would; the view is the one SessionFactory made.</summary>
    public static T Open<T>(MainWindow window, string path) where T : ISessionView
    {
        window.Connect([App.Store!.Connection(path)!]);
        return (T)App.Sessions!.Find(path)!.View;
    }

    public static Task Until(Func<bool> condition, string what) => Harness.Until(condition, what);

    /// <summary>Waits for the session to stand so, trusting the test servers' keys when ssh asks.</summary>
    public static Task Until(ISessionView view, SessionStatus status) => Harness.Until(() =>
    {
        if (Harness.Opened.LastOrDefault(w => w.IsVisible && w.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.StartsWith(Strings.HostKey_UnknownText) == true)) is { } question)
            Press(question, Strings.Main_Connect);
        return view.Status == status;
    }, () => status + ", but " + view.Status + ": " + view.End?.Message + string.Concat(Harness.Opened.Where(w => w.IsVisible && w is not MainWindow)
        .Select(w => " | " + string.Join(" ", w.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text)))));

    /// <summary>The dialog on screen whose text includes <paramref name="text"/>.</summary>
    public static async Task<Window> Dialog(string text)
    {
        Window? found = null;
        await Until(() => (found = Harness.Opened.LastOrDefault(w => w.IsVisible && w is not MainWindow
            && w.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains(text) == true))) is not null, "a dialog with " + text);
        return found!;
    }

    /// <summary>Types into the dialog's password field, or its only text field.</summary>
    public static void Fill(Window dialog, string text, bool password = false)
    {
        var box = dialog.GetVisualDescendants().OfType<TextBox>().First(b => !password || b.PasswordChar != default);
        box.Text = text;
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Presses the button labelled <paramref name="label"/>.</summary>
    public static void Press(Control within, string label)
    {
        var button = within.GetVisualDescendants().OfType<Button>()
            .First(b => b.IsEffectivelyVisible && (AutomationProperties.GetName(b) == label || b.Content as string == label));
        Assert.True(button.IsEffectivelyEnabled, label);
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Runs a program to its end and returns what it wrote.</summary>
    public static string Run(string program, params string[] arguments)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
