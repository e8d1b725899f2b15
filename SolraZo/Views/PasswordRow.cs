using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using SolraZo.Core.Secrets;
using SolraZo.Foundation;
using SolraZo.Resources;
using SolraZo.Shell;

namespace SolraZo.Views;

/// <summary>
/// A password box bound to whatever key the caller points it at.
/// </summary>
public sealed class PasswordRow : StackPanel
{
    private readonly Window _owner;
    private readonly TextBox _box = new() { Width = 200, PasswordChar = '•' };
    private readonly SelectableTextBlock _shown = new()
    {
        Width = 200,
        FontFamily = Ui.Monospace,
        VerticalAlignment = VerticalAlignment.Center,
        IsVisible = false,
        TextAlignment = TextAlignment.Center,
    };
    private readonly Button _reveal;
    private readonly Button _more;

    /// <summary>Which credential this box is for.</summary>
    private string _key = "";
    public event Action? TypedChanged;

    public PasswordRow(Window owner)
    {
        _owner = owner;
        Orientation = Orientation.Horizontal;
        Spacing = 2;

        AutomationProperties.SetName(_box, Strings.Editor_Password);
        _reveal = Ui.GlyphButton("\uE5F3", Strings.Password_Show, ToggleReveal);
        _more = Ui.GlyphButton("\uE825", Strings.Editor_Password, ShowMenu);

        Children.Add(_box);
        Children.Add(_shown);
        Children.Add(_reveal);
        Children.Add(_more);

        _box.LostFocus += (_, _) => SaveTyped();
        _box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { SaveTyped(); e.Handled = true; }
        };
        _box.TextChanged += (_, _) => TypedChanged?.Invoke();

        // A store that loads later raises Ready; repaint then so the saved state shows correctly.
        // Unsubscribe on detach so the store stops calling into a removed row.
        if (App.Secrets is LazySecretStore lazy)
        {
            lazy.Ready += Refresh;
            DetachedFromVisualTree += (_, _) => lazy.Ready -= Refresh;
        }
    }

    /// <summary>
    /// With no key, typed text never counts, so a keyless box never hands anything over.
    /// </summary>
    public bool HasTyped => _key.Length > 0 && !string.IsNullOrEmpty(_box.Text);

    /// <summary>Point the box at a key, or clear it. With allowed=false the
    /// box has no key and is disabled: a box whose secret can't be stored
    /// must not accept input it will then discard.</summary>
    public void SetKey(string key, bool allowed)
    {
        _key = allowed ? key : "";
        Refresh();
    }

    /// <summary>Hand over whatever was typed, clearing the box.</summary>
    public string? TakeTyped()
    {
        if (!HasTyped) return null;
        var typed = _box.Text!;
        // Clearing makes a repeat save a no-op: after Enter saves, a later LostFocus finds nothing
        // to store.
        _box.Text = "";
        return typed;
    }

    public async void Store(string typed)
    {
        if (typed.Length == 0 || _key.Length == 0) return;
        // Capture the key now, since _key may change while the save is awaited.
        var key = _key;
        await App.Secrets.SetAsync(key, typed);
        // A save may land after the user has moved on; don't repaint the box
        // they are now typing in.
        if (key == _key) Refresh();
    }

    private void Refresh()
    {
        var has = _key.Length > 0 && App.Secrets.Has(_key);
        // Refresh discards typed text and any revealed value, returning to the hidden state.
        _box.Text = "";
        _box.IsVisible = true;
        _shown.IsVisible = false;
        _shown.Text = "";
        _box.IsEnabled = _key.Length > 0 && App.Secrets.IsAvailable;
        _box.PlaceholderText = has ? Strings.Password_Saved : Strings.Password_NotSaved;
        // Reveal and the menu only apply when something is saved.
        _reveal.IsVisible = _more.IsVisible = has;
        SetRevealGlyph(false);
    }

    /// <summary>The reveal eye says what it would do.</summary>
    private void SetRevealGlyph(bool revealed)
    {
        // Only a text glyph is swapped; the tooltip and accessible name follow the state either
        // way.
        if (_reveal.Content is TextBlock t)
            t.Text = revealed ? "\uE5F6" : "\uE5F3";
        var label = revealed ? Strings.Password_Hide : Strings.Password_Show;
        ToolTip.SetTip(_reveal, label);
        AutomationProperties.SetName(_reveal, label);
    }

    private void SaveTyped()
    {
        var typed = TakeTyped(); if (typed is not null) Store(typed);
    }

    /// <summary>Show the stored password in place of the box, at the same
    /// width, or hide it again.</summary>
    private async void ToggleReveal()
    {
        // Hiding goes through Refresh, which also blanks the shown text.
        if (_shown.IsVisible) { Refresh(); return; }
        var key = _key;
        var value = await App.Secrets.GetAsync(key);
        // If the box was pointed at another key during the read, don't show the old key's password
        // here.
        if (value is null || key != _key) { Refresh(); return; }
        _shown.Text = value;
        _shown.IsVisible = true;
        _box.IsVisible = false;
        SetRevealGlyph(true);
    }

    private void ShowMenu()
    {
        var menu = new MenuFlyout();
        var copy = new MenuItem { Header = Strings.Password_Copy };
        copy.Click += async (_, _) =>
        {
            var value = await App.Secrets.GetAsync(_key); if (value is null) return;
            ClipboardPassword.Copy(_owner, value);
        };
        var remove = new MenuItem { Header = Strings.Password_Remove };
        remove.Click += async (_, _) => { await App.Secrets.SetAsync(_key, null); Refresh(); };
        menu.Items.Add(copy);
        menu.Items.Add(new Separator());
        menu.Items.Add(remove);
        MenuPlacement.ShowDropDown(menu, _more);
    }
}
