using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SolraZo.Foundation;
using SolraZo.Views;

namespace SolraZo.Tests.Jobs;

/// <summary>What a user does in the window, for the job tests: clicks, keys, menus and dialogs.</summary>
internal static class Steps
{
    /// <summary>Lays the window out and runs what has been posted.</summary>
    public static void Settle(Window window)
    {
        window.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
    }

    /// <summary>Runs the UI thread's work until the condition holds, or fails after 20 seconds.</summary>
    public static Task Until(Func<bool> condition, string what) => Harness.Until(condition, what, 20);

    public static T Named<T>(Control root, string name) where T : Control =>
        root.GetVisualDescendants().OfType<T>().FirstOrDefault(c => c.IsEffectivelyVisible && AutomationProperties.GetName(c) == name)
        ?? root.GetLogicalDescendants().OfType<T>().First(c => AutomationProperties.GetName(c) == name);

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>The tree row of a folder or connection, by the name it shows.</summary>
    public static TreeViewItem Row(Window window, string name) =>
        window.GetVisualDescendants().OfType<TreeViewItem>().First(i => AutomationProperties.GetName(i) == name);

    /// <summary>A point on the row's own line, in window coordinates.</summary>
    public static Point At(Window window, Control row) => row.TranslatePoint(new Point(60, 12), window)!.Value;

    /// <summary>A left click on the row, as a mouse gives it.</summary>
    public static void ClickRow(Window window, string name, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        Settle(window);
        var point = At(window, Row(window, name));
        window.MouseDown(point, MouseButton.Left, modifiers);
        window.MouseUp(point, MouseButton.Left, modifiers);
        Settle(window);
    }

    /// <summary>The row's context menu, as the menu key opens it; returns its items.</summary>
    public static Control[] ContextMenu(MainWindow window, string name)
    {
        Row(window, name).RaiseEvent(new ContextRequestedEventArgs());
        Settle(window);
        return [.. window.LastMenuItems];
    }

    /// <summary>Clicks the item with this header, in a menu or one of its submenus.</summary>
    public static void Choose(Control[] items, params string[] path)
    {
        var item = items.OfType<MenuItem>().First(i => (i.Header as string)?.Trim() == path[0]);
        if (path.Length > 1) { Choose([.. item.Items.OfType<Control>()], path[1..]); return; }
        Assert.True(item.IsEnabled, path[0] + " is enabled");
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
    }

    /// <summary>The menu items that come on screen while <paramref name="open"/> runs, as a drop-down menu shows them.</summary>
    public static Control[] Shown(Action open)
    {
        var items = new List<Control>();
        using (Control.LoadedEvent.AddClassHandler<MenuItem>((item, _) => items.Add(item)))
        {
            open();
            Dispatcher.UIThread.RunJobs();
        }
        return [.. items];
    }

    /// <summary>Opens the app menu (the "…" button) and returns its items.</summary>
    public static Control[] AppMenu(MainWindow window)
    {
        Click(Named<Button>(window, "BelsaRel Connect"));
        Settle(window);
        return [.. window.LastMenuItems];
    }

    /// <summary>Answers the question the window asks with the button of that text.</summary>
    public static void Answer(Window window, string button)
    {
        Settle(window);
        var dialog = window.OwnedWindows.OfType<MessageDialog>().Last();
        Click(dialog.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == button));
        Settle(window);
    }

    /// <summary>
    /// Puts a stand-in xdg-open first on PATH, which writes what it was asked to open to the
    /// returned file; the PATH is given back when the result is disposed.
    /// </summary>
    public static (string Opened, IDisposable Restore) FakeOpener()
    {
        var folder = Harness.NewRoot();
        var opened = Path.Combine(folder, "opened");
        var script = Path.Combine(folder, "xdg-open");
        File.WriteAllText(script, $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
        return (opened, new Restore(() => Environment.SetEnvironmentVariable("PATH", path)));
    }

    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}
