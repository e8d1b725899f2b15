using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SolraZo.Core.Sessions;
using SolraZo.Resources;
namespace SolraZo.Views;

/// <summary>
/// A small modal dialog, split by what it must do: the sign-in question (<see cref="SignInAsync"/>)
/// asks a username and password, <see cref="SecretAsync"/> a single prompted secret, and
/// <see cref="TextAsync"/> anything else worth one text field — a name for saving a connection.
/// Escape means cancel; Return means accept.
/// </summary>
public sealed class InputDialog : Window {
    readonly StackPanel _fields;
    readonly Button _accept;
    bool _accepted;

    InputDialog(string heading, string? message, string acceptLabel) {
        _fields = new StackPanel { Spacing = 8, Margin = new Thickness(0, 14, 0, 0) };

        Ui.Prepare(this);
        Title = "BelsaRel Connect";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = CanMinimize = CanMaximize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var body = new StackPanel { Margin = new Thickness(24, 24, 24, 20), Width = 340 };
        body.Children.Add(new TextBlock { Text = heading, TextWrapping = TextWrapping.Wrap, FontSize = 18, FontWeight = FontWeight.SemiBold });
        if (message is not null) body.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 14, Margin = new Thickness(0, 8, 0, 0) });
        body.Children.Add(_fields);

        _accept = new Button { Content = acceptLabel, MinWidth = 96, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        _accept.Classes.Add("accent");
        // The flag is set before Close so RunAsync reads true; Cancel, Escape or closing the
        // window leaves it false.
        _accept.Click += (_, _) => { _accepted = true; Close(); };
        var cancel = new Button { Content = Strings.Common_Cancel, MinWidth = 96, IsCancel = true, Margin = new Thickness(8, 0, 0, 0), HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += (_, _) => Close();
        var footer = new Border {
            Child = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { _accept, cancel } },
            Padding = new Thickness(24, 16, 24, 16),
            Background = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128)),
        };
        DockPanel.SetDock(footer, Dock.Bottom);

        // The footer comes first so it takes the bottom and the body fills the rest.
        Content = new DockPanel { Children = { footer, body } };
    }

    /// <summary>
    /// Shows the dialog and resolves <c>true</c> when accepted, <c>false</c> when it closed without an answer.
    /// Focus is taken once the window is up.
    /// </summary>
    async Task<bool> RunAsync(Window? owner, Control focus) {
        // Focus waits for Opened because the control is not yet shown before then, so focusing it
        // earlier would not take.
        Opened += (_, _) => focus.Focus(NavigationMethod.Unspecified);
        var closed = new TaskCompletionSource();
        // Both Show and ShowDialog end in Closed, so one wait covers the modal and the ownerless
        // case.
        Closed += (_, _) => closed.TrySetResult();
        // Without an owner the window opens non-modal; the ShowDialog task is discarded because
        // completion comes from Closed.
        if (owner is null) Show();
        else _ = ShowDialog(owner);
        await closed.Task;
        return _accepted;
    }

    /// <summary>
    /// Presents a sign-in question and resolves the answer, or <c>null</c> when the dialog went away. An empty user
    /// of a <see cref="SignInRequest.UserOptional">user-optional</see> request answers empty rather than cancelling
    /// (VNC authenticates with its secret alone).
    /// </summary>
    public static async Task<SignInAnswer?> SignInAsync(Window? owner, SignInRequest request) {
        var dialog = new InputDialog(string.Format(request.Gateway ? Strings.SignIn_GatewayTitle : Strings.SignIn_Title, request.Server), Strings.SignIn_Text, Strings.SignIn_Button);
        var user = new TextBox { Text = request.User, PlaceholderText = request.UserOptional ? Strings.Editor_UserHintVnc : Strings.Editor_UserPlaceholder, IsEnabled = request.UserEditable };
        AutomationProperties.SetName(user, Strings.Editor_User);
        var password = new TextBox { PasswordChar = '•', PlaceholderText = Strings.Editor_Password };
        AutomationProperties.SetName(password, Strings.Editor_Password);
        // Remember is ticked and usable only when the secret store is available, so it cannot be
        // chosen without one.
        var remember = new CheckBox { Content = Strings.SignIn_Remember, IsChecked = App.Secrets.IsAvailable, IsEnabled = App.Secrets.IsAvailable };
        dialog._fields.Children.Add(user);
        dialog._fields.Children.Add(password);
        dialog._fields.Children.Add(remember);

        // A user-optional host accepts with no user; any other needs one.
        void Enable() => dialog._accept.IsEnabled = request.UserOptional || !String.IsNullOrWhiteSpace(user.Text);
        user.TextChanged += (_, _) => Enable();
        // TextChanged is hooked after the initial text was set, so the starting state is applied
        // here.
        Enable();

        // Focus goes to the user field only when it is empty and must be filled; otherwise it goes
        // to the password.
        var empty = String.IsNullOrEmpty(request.User) && request.UserEditable && !request.UserOptional;
        var accepted = await dialog.RunAsync(owner, empty ? user : password);
        var entered = (user.Text ?? "").Trim();
        // The accept rule is checked again here, so a blank user on a request that needs one
        // yields null. Only the user is trimmed: " bob " becomes "bob", while the password is kept
        // as typed.
        return accepted && (request.UserOptional || entered.Length > 0) ? new(entered, password.Text ?? "", remember.IsChecked == true) : null;
    }

    /// <summary>Presents a prompted secret — a key passphrase — and resolves the answer, or <c>null</c> when dismissed.</summary>
    public static async Task<SecretAnswer?> SecretAsync(Window? owner, SecretRequest request) {
        var dialog = new InputDialog(request.Connection, request.Prompt, Strings.Main_Connect);
        var secret = new TextBox { PasswordChar = '•' };
        AutomationProperties.SetName(secret, request.Prompt);
        dialog._fields.Children.Add(secret);
        // Offered only when the request allows the secret to be remembered.
        var remember = new CheckBox { Content = Strings.SignIn_RememberPassword, IsChecked = App.Secrets.IsAvailable, IsEnabled = App.Secrets.IsAvailable };
        if (request.OfferRemember) dialog._fields.Children.Add(remember);
        // The checkbox exists even when not shown; requiring OfferRemember keeps its default tick
        // from counting.
        return await dialog.RunAsync(owner, secret) ? new(secret.Text ?? "", request.OfferRemember && remember.IsChecked == true) : null;
    }

    /// <summary>Presents one text field and resolves the trimmed answer, or <c>null</c> when dismissed or left empty.</summary>
    public static async Task<string?> TextAsync(Window? owner, string heading, string message, string acceptLabel, string initial = "", string? watermark = null) {
        var dialog = new InputDialog(heading, message, acceptLabel);
        var box = new TextBox { Text = initial, PlaceholderText = watermark };
        AutomationProperties.SetName(box, heading);
        dialog._fields.Children.Add(box);

        void Enable() => dialog._accept.IsEnabled = !String.IsNullOrWhiteSpace(box.Text);
        box.TextChanged += (_, _) => Enable();
        Enable();
        // Selecting the initial text lets typing replace it.
        box.SelectAll();

        var accepted = await dialog.RunAsync(owner, box);
        var entered = (box.Text ?? "").Trim();
        // Whitespace-only input counts as empty and yields null.
        return accepted && entered.Length > 0 ? entered : null;
    }
}
