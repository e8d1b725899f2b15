/*
 * Presents a message box as an Avalonia window and hands the user's choice back as a task. Every
 * public entry point turns its arguments into labelled buttons plus a default and a dismiss
 * result, builds the dialog through the private constructor, and passes it to Run. The constructor
 * lays out the glyph, the text and the button row, and wires each button to store its result in
 * _result and then close the window. Run waits for that close, either modally or as a standalone
 * window, and then reads _result, which still holds the dismiss result if no button was clicked.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using SolraZo.Resources;

namespace SolraZo.Foundation;

/// A native modal that replaces System.Windows.MessageBox: caption, large glyph, the heading
/// as a title, the body as real selectable text, and right-aligned buttons with the default as
/// the accent button, Ctrl+C copying the whole dialog. With a visible owner it is
/// window-modal; the result comes back through the returned task.
public sealed class MessageDialog : Window
{
    /// <summary>
    /// Starts as the dismiss result, so closing the window without a button reports that choice; a
    /// button click overwrites it just before Close.
    /// </summary>
    private MessageBoxResult _result;

    public static Task<MessageBoxResult> ShowAsync(string message, string caption, MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None) =>
        ShowAsync(null, message, caption, buttons, image);

    public static Task<MessageBoxResult> ShowAsync(Window? owner, string message, string caption, MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None)
    {
        // The first choice becomes the default and the last becomes the dismiss result: for
        // YesNoCancel these are Yes and Cancel, and for OK alone both are OK.
        var choices = Choices(buttons);
        var labelled = choices.Select(c => (Label(c), c)).ToArray();
        return Run(owner, new MessageDialog(caption, null, message, image, labelled, choices[0], choices[^1]));
    }

    /// Dialogs with a heading and their own button captions. Returns the choice made.
    public static Task<MessageBoxResult> AskAsync(Window owner, string heading, string message, MessageBoxImage image,
        params (string Text, MessageBoxResult Result)[] buttons) =>
        Run(owner, new MessageDialog("BelsaRel Connect", heading, message, image, buttons, buttons[0].Result, buttons[^1].Result));

    /// <summary>
    /// Unlike the overload above, the default is given explicitly, while the last button still
    /// becomes the dismiss result; buttons needs at least one entry because buttons[^1] is read.
    /// </summary>
    public static Task<MessageBoxResult> AskAsync(Window? owner, string heading, string message, MessageBoxImage image,
        MessageBoxResult defaultResult, params (string Text, MessageBoxResult Result)[] buttons) =>
        Run(owner, new MessageDialog("BelsaRel Connect", heading, message, image, buttons, defaultResult, buttons[^1].Result));

    /// Fire-and-forget shims for call sites that do not need the answer.
    public static void Show(string message, string caption, MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None) =>
        _ = ShowAsync(message, caption, buttons, image);

    public static void Show(Window? owner, string message, string caption, MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None) =>
        _ = ShowAsync(owner, message, caption, buttons, image);

    private static async Task<MessageBoxResult> Run(Window? owner, MessageDialog dialog)
    {
        // ShowDialog is used only when an owner exists and is visible; a null or hidden owner
        // falls through to the standalone path.
        if (owner != null && owner.IsVisible)
            await dialog.ShowDialog(owner);
        else
        {
            // ShowDialog needs a visible owner, which may not exist yet. Show it as its own
            // topmost window instead and wait for it to close.
            var closed = new TaskCompletionSource();
            // TrySetResult does not throw if the source has already been completed.
            dialog.Closed += (_, _) => closed.TrySetResult();
            // Topmost keeps the ownerless dialog above other windows, and Activate brings it
            // forward so the user sees it.
            dialog.Topmost = true;
            dialog.Show();
            dialog.Activate();
            await closed.Task;
        }
        // Read only after the window has closed, so it holds either the clicked choice or the
        // dismiss result set in the constructor.
        return dialog._result;
    }

    private MessageDialog(string caption, string? heading, string message, MessageBoxImage image,
        (string Text, MessageBoxResult Result)[] buttons, MessageBoxResult defaultResult, MessageBoxResult dismiss)
    {
        _result = dismiss;
        Title = caption;
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        CanMinimize = false;
        CanMaximize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var body = new DockPanel
        {
            Margin = new Thickness(24, 24, 24, 20)
        };
        // Glyph returns null for None and for any image without a mapping; in that case no icon
        // column is added and the text starts at the left margin.
        if (Glyph(image) is var (glyph, color))
        {
            var icon = new TextBlock
            {
                Text = glyph, FontFamily = Icons.FilledFont, FontSize = 28, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 16, 0),
                Foreground = new SolidColorBrush(color)
            };
            DockPanel.SetDock(icon, Dock.Left);
            body.Children.Add(icon);
        }
        var text = new StackPanel();
        // Only AskAsync passes a heading; ShowAsync passes null, so its dialogs show the message
        // alone.
        if (heading is not null)
            text.Children.Add(new TextBlock
            {
                Text = heading,
                TextWrapping = TextWrapping.Wrap, MaxWidth = 420, MinWidth = 240, FontSize = 18, FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            });
        // MaxWidth 420 makes long messages wrap instead of widening a window that sizes to its
        // content, and MinWidth 240 keeps short messages from producing a narrow dialog.
        text.Children.Add(new SelectableTextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 420, MinWidth = 240, FontSize = 14 });
        body.Children.Add(text);

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var (label, choice) in buttons)
        {
            // IsDefault ties Enter to the default choice and IsCancel ties Escape to the dismiss
            // choice; with a single OK button, both apply to that one button.
            var button = new Button
            {
                Content = label, MinWidth = 96, Margin = new Thickness(8, 0, 0, 0),
                IsDefault = choice == defaultResult,
                IsCancel = choice == dismiss,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            // The accent marks the default only when it differs from the dismiss choice, or when
            // it is the only button. YesNo accents Yes and OK alone accents OK, but an AskAsync
            // call whose default equals its last button gets no accent.
            if (choice == defaultResult && (choice != dismiss || buttons.Length == 1))
                button.Classes.Add("accent");
            button.Click += (_, _) =>
            {
                // The result is stored before Close so that Run, which resumes once the window
                // closes, reads the clicked choice.
                _result = choice;
                Close();
            };
            row.Children.Add(button);
        }
        var actions = new Border
        {
            Child = row,
            Padding = new Thickness(24, 16),
            Background = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128))
        };
        DockPanel.SetDock(actions, Dock.Bottom);
        var frame = new DockPanel { LastChildFill = true };
        // actions is added before body so the dock places it at the bottom first; body, as the
        // last child, then fills the remaining space.
        frame.Children.Add(actions);
        frame.Children.Add(body);
        Content = frame;
        KeyDown += (_, e) =>
        {
            // Only plain Ctrl+C is handled, because adding Shift or Alt makes the modifiers differ
            // from Control alone.
            if (e.Key == Key.C && e.KeyModifiers == KeyModifiers.Control)
            {
                // The copied text is the caption and the message separated by a blank line,
                // without the heading; when Clipboard is null nothing is copied.
                _ = Clipboard?.SetTextAsync(caption + "\n\n" + message);
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Any value other than the three listed, OK included, gives a single OK button.
    /// </summary>
    private static MessageBoxResult[] Choices(MessageBoxButton buttons) => buttons switch
    {
        MessageBoxButton.OKCancel => [MessageBoxResult.OK, MessageBoxResult.Cancel],
        MessageBoxButton.YesNo => [MessageBoxResult.Yes, MessageBoxResult.No],
        MessageBoxButton.YesNoCancel => [MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel],
        _ => [MessageBoxResult.OK]
    };

    /// <summary>
    /// Labels come from the localised resource strings, and any result other than Yes, No or Cancel
    /// is labelled OK.
    /// </summary>
    private static string Label(MessageBoxResult choice) => choice switch
    {
        MessageBoxResult.Yes => Strings.Dialog_Yes,
        MessageBoxResult.No => Strings.Dialog_No,
        MessageBoxResult.Cancel => Strings.Dialog_Cancel,
        _ => Strings.Dialog_OK
    };

    /// The standard message box icons in the Fluent set.
    private static (string Glyph, Color Color)? Glyph(MessageBoxImage image) => image switch
    {
        MessageBoxImage.Error => (Icons.Filled.ErrorCircle, Color.FromRgb(196, 43, 28)),
        MessageBoxImage.Warning => (Icons.Filled.Warning, Color.FromRgb(157, 93, 0)),
        MessageBoxImage.Information => (Icons.Filled.Info, Palette.AccentColor),
        MessageBoxImage.Question => (Icons.Filled.Info, Palette.AccentColor),
        _ => null
    };
}
