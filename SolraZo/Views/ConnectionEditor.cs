/*
 * Builds the editing form for one connection as an Avalonia control: a heading with icon, name,
 * status and action buttons, over a body of cards whose rows depend on the connection kind. Every
 * edit makes a new draft from `_draft` with `with` and passes it to `Save`. `Save` hands it to the
 * store, adopts the connection at the path the store returns, rekeys any session whose file moved,
 * and tells the main window. Text fields commit on Enter, on focus loss or after a debounce, while
 * the Save button commits every pending field with the name last. `Build` recreates the whole body
 * from `_draft`, and `_building` stops the controls it creates from saving while their initial
 * values are set.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SolraZo.Core.Connections;
using SolraZo.Core.Sessions;
using SolraZo.Foundation;
using SolraZo.Platform;
using SolraZo.Resources;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
namespace SolraZo.Views;

/// <summary>
///     The form for one connection: a centered column of grouped cards on the detail side.
///     It edits a <see cref="ConnectionDraft" /> and applies every change immediately, renaming
///     or relocating the data file when a change needs it.
/// </summary>
public sealed class ConnectionEditor : UserControl
{
    /// <summary>
    /// Debounce for text fields: each change restarts the countdown, so a field commits 500 ms
    /// after the last keystroke, not once per key.
    /// </summary>
    private static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(500);

    private readonly MainWindow _window;
    /// <summary>
    /// Replaced by `Save` and `Follow` when the file is renamed or moved, so handlers that read
    /// this field at click time act on the current file.
    /// </summary>
    private Connection _connection;
    /// <summary>
    /// The last applied state. Every edit is built from it with `with`, and `Save` skips drafts
    /// equal to it.
    /// </summary>
    private ConnectionDraft _draft;
    private readonly ServerIconView _icon;
    private readonly TextBlock _title;
    private readonly TextBlock _status;
    private readonly StackPanel _actions;
    private readonly StackPanel _body = new();
    private readonly Button _save;
    /// <summary>
    /// Recreated by every `Build`, so any reference to an older row becomes stale after a rebuild.
    /// </summary>
    private PasswordRow? _password;
    /// <summary>
    /// True only inside `Build`. `Save` and the user chooser ignore events while it is set, so
    /// setting initial values writes nothing.
    /// </summary>
    private bool _building;
    /// <summary>
    /// Cleared and refilled by `Build`. `SaveAll` and `UpdateSave` walk it to find text that has
    /// not been committed.
    /// </summary>
    private readonly List<EditField> _fields = new();
    /// <summary>
    /// Kept so `SaveAll` can find the name's entry in `_fields` and commit it after the others.
    /// </summary>
    private TextBox? _nameField;

    public ConnectionEditor(MainWindow window, Connection connection)
    {
        _window = window;
        _connection = connection;
        _draft = App.Store.Draft(connection);

        _icon = new ServerIconView(ServerKinds.Guess(connection.Name, connection.Host, connection.Kind), 56);
        _title = new TextBlock { FontSize = 22, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        _status = new TextBlock { FontSize = 13 };
        _actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };

        var head = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 16, 0) };
        head.Children.Add(_title);
        head.Children.Add(_status);
        var headRow = new DockPanel { Margin = new Thickness(0, 0, 0, 20) };
        DockPanel.SetDock(_icon, Dock.Left);
        DockPanel.SetDock(_actions, Dock.Right);
        headRow.Children.Add(_icon);
        headRow.Children.Add(_actions);
        headRow.Children.Add(head);

        var column = new StackPanel { Margin = new Thickness(32, 24, 32, 32), MaxWidth = 720 };
        column.Children.Add(headRow);
        column.Children.Add(_body);

        Content = new ScrollViewer
        {
            Content = column,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Focusable = false
        };

        // Starts as the "saved" label. `UpdateSave` switches the label and the enabled state
        // whenever fields change.
        _save = Ui.Button(Strings.Editor_Saved, SaveAll);
        ToolTip.SetTip(_save, Strings.Editor_SaveTip);
        // The tooltip also shows while the button is disabled, which is whenever there is nothing
        // to save.
        ToolTip.SetShowOnDisabled(_save, true);

        // Ctrl+S saves whatever has been typed but not yet committed.  The handler tunnels, so it
        // sees the key before the fields do.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // Only Control alone matches, so Ctrl+Shift+S is left to other handlers.
            if (e.Key != Key.S || e.KeyModifiers != KeyModifiers.Control)
                return;
            SaveAll();
            e.Handled = true;
        }, RoutingStrategies.Tunnel);

        // `Build` fills `_fields` and `_password`, which `RefreshHead` reads through `UpdateSave`.
        Build();
        RefreshHead();
    }

    /// <summary>The connection this editor is showing.</summary>
    public Connection Connection => _connection;

    /// <summary>True while this editor is applying its own edit to the store.</summary>
    public bool IsSaving { get; private set; }

    /// <summary>Save whatever is typed.  Pressing Save commits every field, without waiting for focus-loss.</summary>
    private void SaveAll()
    {
        // The typed password is taken first and stored after the fields have committed.
        var typedPassword = _password?.TakeTyped();

        // Iterates over a copy because a commit can call `Save` or `Build`, which clears `_fields`
        // during the loop.
        foreach (var f in _fields.ToList())
            if (!ReferenceEquals(f.Box, _nameField) && f.Changed()) f.Commit();

        // Committing Name last leaves the file on the name it was typed as.
        var name = _fields.FirstOrDefault(f => ReferenceEquals(f.Box, _nameField));
        // The name field may be gone if an earlier commit rebuilt the form. A new field compares
        // against the draft's name, so `Changed` is false and nothing is committed twice.
        if (name is not null && name.Changed()) name.Commit();

        // The password text was taken before the commits, so it survives a rebuild that replaced
        // `_password`. It is stored through whichever row exists afterwards, and that row's key
        // reflects the committed fields.
        if (typedPassword is not null) _password?.Store(typedPassword);
        UpdateSave();
    }

    /// <summary>Save is a point of intent; without anything to save it says so rather than lying about it.</summary>
    private void UpdateSave()
    {
        // There is something to save when any field's text differs from its last committed text or
        // the password row holds typed text.
        var changed = _fields.Any(f => f.Changed()) || _password?.HasTyped == true;
        var label = changed ? Strings.Editor_Save : Strings.Editor_Saved;
        // The content is reassigned only when the label actually changes, because this runs on
        // every keystroke.
        if (_save.Content as string != label)
        {
            _save.Content = label;
            AutomationProperties.SetName(_save, label);
        }
        _save.IsEnabled = changed;
    }

    /// <summary>A connection was renamed or relocated elsewhere in the app.  Follow it.</summary>
    public void Follow(Connection connection)
    {
        // The old path is compared before `_connection` is replaced.
        var sameConnection = connection.Path == _connection.Path;
        _connection = connection;

        var draft = App.Store.Draft(connection);
        // True when keyboard focus is in a text box that belongs to this editor rather than to
        // another view.
        var editing = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox box
                      && box.FindLogicalAncestorOfType<ConnectionEditor>() == this;
        // The form is rebuilt only when the draft differs. It is not rebuilt while the user is
        // typing in a field for the same file, so an outside change to that file cannot wipe
        // half-typed text. A moved file rebuilds even while typing.
        if (draft != _draft && !(sameConnection && editing))
        {
            _draft = draft;
            Build();
        }
        RefreshHead();
    }

    /// <summary>The heading's icon, colour, name, and buttons are always about the connection as it is now.</summary>
    public void RefreshHead()
    {
        // Session state is looked up by file path, which is why `Save` rekeys sessions when the
        // path changes.
        var status = App.Sessions.Status(_connection.Path);
        _icon.Kind = ServerKinds.Guess(_draft.Name, _draft.Host, _draft.Kind);
        _icon.Status = status;

        _title.Text = _draft.Name;

        (string text, IBrush? color) = status switch
        {
            SessionStatus.Connecting => (Strings.Main_Connecting, new SolidColorBrush(ServerIconView.ConnectingColor)),
            SessionStatus.Connected => (Strings.Main_Connected, new SolidColorBrush(ServerIconView.ConnectedColor)),
            _ => (_draft.Host.Length == 0 ? Strings.Editor_NoServerYet : _draft.Host, null)
        };
        // Only the connecting and connected states get a fixed colour. Otherwise the line shows
        // the host, or a placeholder when there is no host, in the theme's secondary text brush.
        _status.Text = text;
        if (color is not null)
            _status.Foreground = color;
        else
            Palette.Brush(_status, TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");

        // The action buttons are recreated on each refresh. Save stays first and the connect or
        // show-session button stays last, which `CommitFocused` relies on.
        _actions.Children.Clear();
        _actions.Children.Add(_save);
        UpdateSave();
        // An existing session means the buttons offer disconnect and show-session instead of
        // connect.
        if (App.Sessions.Find(_connection.Path) is not null)
        {
            _actions.Children.Add(Ui.Button(Strings.Main_Disconnect, () => App.Sessions.Disconnect(_connection.Path)));
            _actions.Children.Add(Ui.Button(Strings.Main_ShowSession, () => _window.Connect([_connection]), RemoteIcons.WindowMultiple, true));
        }
        else
        {
            _actions.Children.Add(Ui.Button(Strings.Main_Connect, () =>
            {
                // Pending text is committed before connecting, and `_connection` is read
                // afterwards. A rename made by that commit is therefore the file that gets
                // connected.
                CommitFocused();
                _window.Connect([_connection]);
            }, RemoteIcons.ConnectGlyph(_connection.Kind), true));
        }
    }

    /// <summary>If a text field still has focus, move focus to the last action button so the field commits what was typed.</summary>
    private void CommitFocused()
    {
        // Moving focus raises the text box's LostFocus, whose handler in `Field` commits what was
        // typed.
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox)
        {
            var children = _actions.Children;
            children[children.Count - 1].Focus();
        }
    }

    /// <summary>
    ///     Apply <paramref name="changed" /> to the connection's file, following the file when the
    ///     store moves it elsewhere.
    /// </summary>
    private void Save(ConnectionDraft changed)
    {
        // No save happens while `Build` is setting initial values, or when the new draft equals
        // the current one.
        if (_building || changed == _draft) return;

        var original = _connection;
        var path = original.Path;
        // Lets the rest of the app tell that this editor caused the store change. The `finally`
        // clears the flag even if the store throws.
        IsSaving = true;
        string? landed;
        try { landed = App.Store.Save(changed, original); }
        finally { IsSaving = false; }

        // A null result means the change did not land. The form is reloaded from the file still at
        // the old path, if there is one, so it shows what is actually stored. The window is
        // notified either way.
        if (landed is null)
        {
            var current = App.Store.Connection(path);
            if (current is not null) { _draft = App.Store.Draft(current); Build(); }
            _window.EditorSaved(this, path, _connection);
            return;
        }

        // On success the draft is adopted. The connection at the landed path replaces the old one,
        // and a path change moves any session from the old path to the new one, for example after
        // a rename.
        _draft = changed;
        if (App.Store.Connection(landed) is { } moved)
        {
            if (moved.Path != path) App.Sessions.Rekey(path, moved);
            _connection = moved;
        }
        _window.EditorSaved(this, path, _connection);

        // The password key and whether a password is allowed can change with the name, host, user
        // or kind.
        _password?.SetKey(_draft.PasswordKey, PasswordAllowed);
        RefreshHead();
    }

    /// <summary>
    /// RDP needs a non-blank user before a password is allowed. Every other kind needs a non-blank
    /// host, so an SSH host of "  " gives false.
    /// </summary>
    private bool PasswordAllowed => _draft.Kind != ConnectionKind.Rdp ? _draft.Host.Trim().Length > 0 : _draft.User.Trim().Length > 0;

    private void Build()
    {
        // Set before any control exists, so switches and choices created with the stored values do
        // not trigger `Save`.
        _building = true;
        // Stops the timers of the fields being discarded, so a pending debounced commit cannot
        // fire after the rebuild against an outdated draft.
        foreach (var f in _fields)
            f.Timer?.Stop();
        _fields.Clear();
        _body.Children.Clear();
        var kind = _draft.Kind;

        // Renaming moves the file, so the name is applied only on Enter or when the field loses focus.
        _nameField = Field(_draft.Name, Strings.Editor_NameHint, v =>
        {
            // A name that yields an empty safe file name is not saved. Rebuilding puts the stored
            // name back in the box.
            if (ConnectionStore.SafeFileName(v).Length > 0) Save(_draft with { Name = v.Trim() });
            else Build();   // It named nothing, so put the real one back.
        }, soon: null, whileTyping: false);

        var identity = new List<Control>
        {
            Ui.Row(Strings.Editor_Server, control: Field(_draft.Host, Strings.Editor_ServerHint, v => Save(_draft with { Host = v.Trim() }))),
            Ui.Row(Strings.Editor_Name, control: _nameField)
        };
        // RDP gets a chooser of known users. The other kinds get a free text field with a hint for
        // that kind.
        if (kind == ConnectionKind.Rdp)
            identity.Add(Ui.Row(Strings.Editor_User, control: UserChoice()));
        else
        {
            var userHint = kind switch
            {
                ConnectionKind.Ftp => Strings.Editor_UserHintFtp,
                ConnectionKind.Vnc => Strings.Editor_UserHintVnc,
                ConnectionKind.Telnet => Strings.Editor_UserHintTelnet,
                _ => "root, admin, ..."
            };
            identity.Add(Ui.Row(Strings.Editor_User, control: Field(_draft.User, userHint, v => Save(_draft with { User = v.Trim() }))));
        }
        _password = new PasswordRow(_window);
        // Typing a password is not a field in `_fields`, so this event is what keeps the Save
        // button's state in step with it.
        _password.TypedChanged += UpdateSave;
        _password.SetKey(_draft.PasswordKey, PasswordAllowed);
        identity.Add(Ui.Row(Strings.Editor_Password, control: _password));
        identity.Add(Ui.Row(Strings.Editor_Folder, control: FolderChoice()));
        _body.Children.Add(Ui.Card(identity.ToArray()));

        // Each kind gets its own sections. The shared identity card above is the same for all
        // kinds.
        switch (kind)
        {
            case ConnectionKind.Rdp:
                _body.Children.Add(Ui.Header(Strings.Editor_Display));
                _body.Children.Add(Ui.Card(
                    Ui.Row(Strings.Editor_FullScreen, control: Ui.Switch(_draft.FullScreen, on => Save(_draft with { FullScreen = on }))),
                    Ui.Row(Strings.Editor_FitResolution, control: Ui.Switch(_draft.DynamicResolution, on => Save(_draft with { DynamicResolution = on })))));

                _body.Children.Add(Ui.Header(Strings.Editor_Sharing));
                _body.Children.Add(Ui.Card(
                    Ui.Row(Strings.Editor_Clipboard, control: Ui.Switch(_draft.Clipboard, on => Save(_draft with { Clipboard = on }))),
                    Ui.Row(Strings.Editor_SharedFolder, control: Ui.Switch(_draft.Drives, on => Save(_draft with { Drives = on })))));

                _body.Children.Add(Ui.Header(Strings.Editor_Gateway));
                _body.Children.Add(Ui.Card(
                    Ui.Row(Strings.Editor_Gateway, control: Field(_draft.Gateway, Strings.Editor_Optional, v => Save(_draft with { Gateway = v.Trim() })))));
                break;

            case ConnectionKind.Ssh:
                _body.Children.Add(Ui.Header(Strings.Kind_Ssh));
                _body.Children.Add(Ui.Card(PortRow(), KeyRow()));
                _body.Children.Add(Ui.Footer(Strings.Editor_SshNote));
                _body.Children.Add(Ui.Spacer(12));
                _body.Children.Add(Ui.Card(LegacyRow()));
                _body.Children.Add(Ui.Footer(Strings.Editor_LegacyNote));
                break;

            case ConnectionKind.Telnet:
                _body.Children.Add(Ui.Spacer(12));
                _body.Children.Add(Ui.Card(PortRow()));
                _body.Children.Add(Ui.Footer(Strings.Editor_TelnetNote));
                break;

            case ConnectionKind.Vnc:
                _body.Children.Add(Ui.Header(Strings.Editor_ScreenSharing));
                _body.Children.Add(Ui.Card(PortRow()));
                _body.Children.Add(Ui.Footer(Strings.Editor_VncNote));
                break;

            default:   // Sftp, Scp, Ftp
                _body.Children.Add(Ui.Header(Strings.Kind_FileTransfer));
                var start = Ui.Row(Strings.Editor_StartFolder, control: Field(_draft.RemotePath, Strings.Editor_Optional, v => Save(_draft with { RemotePath = v.Trim() })));
                // FTP shows TLS and passive switches. SFTP and SCP show the key and legacy rows
                // instead.
                if (kind == ConnectionKind.Ftp)
                    _body.Children.Add(Ui.Card(PortRow(),
                        start,
                        Ui.Row(Strings.Editor_Tls, control: Ui.Switch(_draft.Tls, on => Save(_draft with { Tls = on }))),
                        Ui.Row(Strings.Editor_Passive, control: Ui.Switch(_draft.Passive, on => Save(_draft with { Passive = on })))));
                else
                    _body.Children.Add(Ui.Card(PortRow(), start, KeyRow(), LegacyRow()));
                _body.Children.Add(Ui.Footer(kind switch
                {
                    ConnectionKind.Scp => Strings.Editor_ScpNote,
                    ConnectionKind.Ftp => Strings.Editor_FtpNote,
                    _ => Strings.Editor_SftpNote
                }));
                break;
        }

        // The jump host section appears only for kinds that `JumpHosts` says can use one.
        if (JumpHosts.CanUseJumpHost(kind))
        {
            _body.Children.Add(Ui.Header(Strings.Editor_JumpHost));
            _body.Children.Add(Ui.Card(Ui.Row(Strings.Editor_ConnectThrough, control: JumpChoice())));
            _body.Children.Add(Ui.Footer(Strings.Editor_JumpHostNote));
        }

        if (kind == ConnectionKind.Ssh)
            AddForwards();

        // `_connection.Path` is read at click time, so the button follows renames.
        var reveal = Ui.Button(Strings.Main_ShowInFileManager, () => FileManager.ShowItem(_connection.Path), "\uF42F");
        reveal.HorizontalAlignment = HorizontalAlignment.Left;
        reveal.Margin = new Thickness(0, 20, 0, 0);
        _body.Children.Add(reveal);
        // Cleared only once every control exists. `UpdateSave` then sees fresh fields with nothing
        // pending.
        _building = false;
        UpdateSave();
    }

    /// <summary>One switch for old servers rather than a checkbox for every algorithm.</summary>
    private Control LegacyRow() => Ui.Row(Strings.Editor_Legacy, control: Ui.Switch(_draft.Legacy, on => Save(_draft with { Legacy = on })));

    /// <summary>Choice of an SSH connection in the same top-level folder to connect through.</summary>
    private ComboBox JumpChoice()
    {
        var root = JumpHosts.LocationRoot(_connection.Path, _connection.Folder);
        // The first folder segment. Root-level connections get "", and a folder "a/b" gives "a".
        // Only SSH connections with the same first segment are offered.
        var topFolder = _connection.Folder.Split('/')[0];
        var targets = new List<(string Name, string Ref)>();
        foreach (var connection in App.Store.Connections)
        {
            // Skips non-SSH connections, this connection itself, and connections under another top
            // folder.
            if (connection.Kind != ConnectionKind.Ssh ||
                connection.Path == _connection.Path ||
                connection.Folder.Split('/')[0] != topFolder)
                continue;
            var reference = JumpHosts.Reference(root, connection.Path);
            targets.Add((JumpHosts.DisplayName(reference), reference));
        }
        targets.Sort((a, b) => NaturalComparer.Instance.Compare(a.Name, b.Name));

        var current = _draft.JumpHost.Trim();
        // When no target matches, `FirstOrDefault` yields a default tuple whose `Ref` is null and
        // the pattern fails. When one matches under `SameReference` but is written differently,
        // its exact form is used so the chooser can select it.
        if (targets.FirstOrDefault(t => JumpHosts.SameReference(t.Ref, current)).Ref is { } canonical)
            current = canonical;
        // A reference to a connection that is not among the targets is kept as a labelled entry at
        // the top. The current value still shows instead of falling back to None.
        if (current.Length > 0 && !targets.Any(t => t.Ref == current))
            targets.Insert(0, (string.Format(CultureInfo.CurrentCulture, Strings.Editor_JumpHostMissing, JumpHosts.DisplayName(current)), current));

        // "None" maps to an empty reference, which clears the jump host.
        var rows = new List<(string Title, string Value)>
        {
            (Strings.Editor_None, "")
        };
        rows.AddRange(targets);
        var box = Ui.Choice(rows.ToArray(), current, chosen => Save(_draft with { JumpHost = chosen }), width: 280);
        box.Width = 280;
        return box;
    }

    /// <summary>One row per forward, plus the button for adding another.</summary>
    private void AddForwards()
    {
        _body.Children.Add(Ui.Header(Strings.Editor_PortForwards));
        // The card is added only when there are forwards. The add button's top margin below
        // depends on the same count.
        if (_draft.Forwards.Count > 0)
            _body.Children.Add(Ui.Card(Enumerable.Range(0, _draft.Forwards.Count).Select(ForwardRow).ToArray()));

        var add = Ui.Button(Strings.Editor_AddForward, () =>
        {
            // Appends a local forward with zero ports and empty hosts, then rebuilds so the new
            // row appears.
            Save(_draft with { Forwards = _draft.Forwards.Add(new PortForward(PortForwardType.Local, 0, "", 0, "")) });
            Build();
        }, "\uF10A");
        add.HorizontalAlignment = HorizontalAlignment.Left;
        add.Margin = new Thickness(0, _draft.Forwards.Count > 0 ? 8 : 0, 0, 0);
        _body.Children.Add(add);
        _body.Children.Add(Ui.Footer(Strings.Editor_ForwardsNote));
    }

    /// <summary>Index-based, so an edit applies to whichever forward is at that place when it is made.</summary>
    private Control ForwardRow(int index)
    {
        // Used only for the row's initial values. Each edit re-reads the forward currently at
        // `index`.
        var forward = _draft.Forwards[index];

        void Edit(Func<PortForward, PortForward> edit, bool rebuild = false)
        {
            // The list may have shrunk since this row was built, so an edit for a position that no
            // longer exists is dropped.
            if (index >= _draft.Forwards.Count) return;
            Save(_draft with { Forwards = _draft.Forwards.With(index, edit(_draft.Forwards[index])) });
            if (rebuild) Build();
        }

        TextBox Port(int port, string name, Func<PortForward, int, PortForward> set)
        {
            // Port 0 means unset and shows as an empty box.
            var field = Field(port > 0 ? port.ToString(CultureInfo.InvariantCulture) : "", Strings.Editor_Port, v =>
            {
                // A valid port is saved and blank text saves 0. Anything else rebuilds from the
                // draft: "8080" saves 8080, "" saves 0, "70000" puts the stored value back.
                if (IsPort(v))
                    Edit(f => set(f, int.Parse(v.Trim(), CultureInfo.InvariantCulture)));
                else if (v.Trim().Length == 0)
                    Edit(f => set(f, 0));
                else
                    Build();   // Put back what is there rather than silently saving something else.
            }, 90, soon: IsPort);
            AutomationProperties.SetName(field, name);
            return field;
        }

        var line = new WrapPanel { Orientation = Orientation.Horizontal };
        void Add(Control control)
        {
            control.Margin = new Thickness(0, 4, 8, 4);
            control.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(control);
        }

        var kind = Ui.Choice(
        [
            (Strings.Editor_ForwardLocal, PortForwardType.Local),
            (Strings.Editor_ForwardRemote, PortForwardType.Remote),
            (Strings.Editor_ForwardDynamic, PortForwardType.Dynamic)
        ], forward.Type, chosen =>
        {
            // A dynamic forward has no destination, so switching to it clears the destination host
            // and port. The row is rebuilt because its fields change.
            Edit(f => chosen == PortForwardType.Dynamic
                ? f with { Type = chosen, DestinationHost = "", DestinationPort = 0 }
                : f with { Type = chosen }, rebuild: true);   // The row changes shape with the kind, so redraw it.
        }, width: 150);
        AutomationProperties.SetName(kind, Strings.Editor_ForwardType);
        Add(kind);

        var bind = Field(forward.BindAddress, Strings.Editor_ForwardBindAddress, v => Edit(f => f with { BindAddress = v.Trim() }), 140);
        AutomationProperties.SetName(bind, Strings.Editor_ForwardBindAddress);
        Add(bind);
        Add(Port(forward.ListenPort, Strings.Editor_ForwardListenPort, (f, port) => f with { ListenPort = port }));
        // Destination host and port fields exist only for local and remote forwards.
        if (forward.Type != PortForwardType.Dynamic)
        {
            Add(new TextBlock { Text = "→" });
            var destination = Field(forward.DestinationHost, Strings.Editor_ForwardDestination, v => Edit(f => f with { DestinationHost = v.Trim() }), 170);
            AutomationProperties.SetName(destination, Strings.Editor_ForwardDestination);
            Add(destination);
            Add(Port(forward.DestinationPort, Strings.Editor_ForwardDestinationPort, (f, port) => f with { DestinationPort = port }));
        }
        Add(Ui.GlyphButton("\uF34D", Strings.Editor_RemoveForward, () =>
        {
            // Removal is guarded by the same index check. The rebuild always runs so the remaining
            // rows get fresh indexes.
            if (index < _draft.Forwards.Count) Save(_draft with { Forwards = _draft.Forwards.RemoveAt(index) });
            Build();
        }));
        return Ui.WideRow(line);
    }

    /// <summary>Fields save while you type as well as when you finish, so a change never waits on focus-loss.</summary>
    private static bool Always(string _) => true;

    /// <summary>A text field that makes a change as you type -- debounced, so it does not write the file per keystroke -- and immediately when you move on.</summary>
    private TextBox Field(string text, string hint, Action<string> commit, double width = 280, Func<string, bool>? soon = null, bool whileTyping = true)
    {
        // The closures below capture `box` before it is assigned. They run only after the
        // assignment further down.
        TextBox box = null!;
        // The last committed text, shared by this field's handlers. It is compared with the live
        // text to decide whether anything is pending.
        string saved = text;
        // No predicate with `whileTyping` gives `Always`. No predicate without `whileTyping` stays
        // null and creates no timer. A given predicate gates the debounced commit.
        if (soon is null) soon = whileTyping ? Always : null;
        DispatcherTimer? timer = null;
        if (soon is not null) timer = new DispatcherTimer { Interval = SaveDelay };

        void Apply()
        {
            timer?.Stop();
            var current = box.Text ?? "";
            // Text edited back to its committed value is not committed again.
            if (current == saved) return;      // it was put back, not changed
            // Updated before `commit` runs, so a re-entrant `Apply` during a rebuild or focus
            // change sees nothing pending.
            saved = current;
            commit(current);
        }

        box = new TextBox { Text = text, PlaceholderText = hint, Width = width };
        // The timer fires once per countdown. If the predicate rejects the text, nothing is
        // committed and the text stays pending for Enter or focus loss.
        if (timer is not null) timer.Tick += (_, _) => { timer.Stop(); if (soon!(box.Text ?? "")) Apply(); };
        box.TextChanged += (_, _) =>
        {
            // Each change restarts the countdown. Text equal to the committed value does not
            // restart it.
            if (timer is not null && (box.Text ?? "") != saved) { timer.Stop(); timer.Start(); }
            UpdateSave();
        };
        box.LostFocus += (_, _) => Apply();
        box.KeyDown += (_, e) =>
        {
            // Escape restores the committed text. The resulting TextChanged finds the text equal
            // to `saved`, so no timer starts.
            if (e.Key == Key.Enter) { Apply(); e.Handled = true; }                    // Keep the typed text for editing; it is committed at once.
            else if (e.Key == Key.Escape) { box.Text = saved; e.Handled = true; }     // back to what was there
        };
        // `Changed` compares the live text with the last committed text.
        _fields.Add(new EditField(box, () => (box.Text ?? "") != saved, Apply, timer));
        return box;
    }

    /// <summary>Typing a port is optional, but while it is typed it has to be a port.</summary>
    private static bool IsPort(string text) => int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port) && port is > 0 and <= 65535;

    /// <summary>
    /// Unlike forward ports, a blank or invalid main port is never saved. Both rebuild and show the
    /// stored port again.
    /// </summary>
    private Control PortRow() => Ui.Row(Strings.Editor_Port, control: Field(_draft.Port.ToString(CultureInfo.InvariantCulture), null!,
        v =>
        {
            if (IsPort(v)) Save(_draft with { Port = int.Parse(v.Trim(), CultureInfo.InvariantCulture) });
            else Build();   // Put back what is there rather than silently saving something else.
        }, 100, soon: IsPort));

    private Control KeyRow()
    {
        // An empty path shows the default-keys label. A stored path is expanded and then
        // abbreviated against the home folder, so it shows the same way however it was written.
        var shown = _draft.IdentityFile.Length == 0
            ? Strings.Editor_DefaultKeys
            : ConnectionFile.AbbreviateHome(ConnectionFile.ExpandHome(_draft.IdentityFile, AppInfo.Home), AppInfo.Home);
        var path = Ui.Secondary(shown);
        path.TextTrimming = TextTrimming.CharacterEllipsis;
        path.TextWrapping = TextWrapping.NoWrap;
        path.MaxWidth = 240;
        path.VerticalAlignment = VerticalAlignment.Center;
        path.Margin = new Thickness(0, 0, 8, 0);
        // The clear button appears only when a key is set. Clearing saves an empty path and
        // rebuilds so the row shows the default label.
        var clear = _draft.IdentityFile.Length > 0 ? Ui.Button(Strings.Editor_Clear, () => { Save(_draft with { IdentityFile = "" }); Build(); }) : null;
        if (clear is not null) clear.Margin = new Thickness(0, 0, 8, 0);
        var choose = Ui.Button(Strings.Editor_Choose, ChooseKey);
        var controls = new StackPanel { Orientation = Orientation.Horizontal };
        controls.Children.Add(path);
        if (clear is not null) controls.Children.Add(clear);
        controls.Children.Add(choose);
        return Ui.Row(Strings.Editor_PrivateKey, control: controls);
    }

    /// <summary>Chooser for the login name: anyone used here before, anyone named in a file another client wrote, or anyone else.</summary>
    private Control UserChoice()
    {
        var box = new ComboBox { Width = 280 };

        void Option(string title, object tag, bool selected = false)
        {
            var item = new ComboBoxItem { Content = title, Tag = tag };
            AutomationProperties.SetName(item, title);
            box.Items.Add(item);
            if (selected) box.SelectedItem = item;
        }

        // The current user is added first if it is not among the known users, so it can still be
        // selected.
        var users = App.Store.Users(Preferences.Shared.DefaultUser).ToList();
        if (_draft.User.Length > 0 && !users.Contains(_draft.User)) users.Insert(0, _draft.User);
        // Tags carry the value after "user:". A bare "user:" gives an empty user, and "user:admin"
        // gives "admin". The "other" and "edit" entries are actions, not values.
        Option(Strings.Editor_None, "user:", _draft.User.Length == 0);
        foreach (var user in users)
            Option(user, "user:" + user, user == _draft.User);
        box.Items.Add(new Separator());
        Option(Strings.Editor_OtherUser, "other");
        Option(Strings.Editor_EditUsers, "edit");

        box.SelectionChanged += async (_, _) =>
        {
            // Selections made while `Build` creates the box are ignored, as are items without a
            // string tag.
            if (_building || box.SelectedItem is not ComboBoxItem { Tag: string tag }) return;
            if (tag.StartsWith("user:", StringComparison.Ordinal))
            {
                Save(_draft with { User = tag[5..] });
                return;
            }
            // After opening settings or asking for a name, the form is rebuilt, so the box shows
            // the actual user instead of the action entry.
            if (tag == "edit") _window.Settings.Open(SettingsSection.Users);
            else
            {
                // A null dialog result means nothing was entered, and nothing is saved.
                if (await InputDialog.TextAsync(_window, Strings.Editor_OtherUserTitle, Strings.Editor_OtherUserText, Strings.Common_Use, "", Strings.Editor_UserPlaceholder) is { } name)
                    Save(_draft with { User = name });
            }
            Build();
        };
        return box;
    }

    /// <summary>Same tree as the rail, indented by depth, with the current folder first.</summary>
    private Control FolderChoice()
    {
        // Each level of depth indents the display name by four spaces. The value stays the full
        // folder path.
        var rows = App.Store.Folders.Select(f => (new string(' ', ConnectionStore.Depth(f) * 4) + ConnectionStore.NameOf(f), f)).ToList();
        // A folder not in the store's list is put at the top so the current value still shows. An
        // empty folder is shown as None.
        if (!App.Store.Folders.Contains(_draft.Folder))
            rows.Insert(0, (_draft.Folder.Length == 0 ? Strings.Editor_None : _draft.Folder, _draft.Folder));

        var box = Ui.Choice(rows, _draft.Folder, chosen => Save(_draft with { Folder = chosen }), width: 280);
        box.Width = 280;
        return box;
    }

    /// <summary>
    /// Runs as a click handler. Awaiting the pickers keeps the UI responsive, and the save runs
    /// afterwards on the UI thread.
    /// </summary>
    private async void ChooseKey()
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;
        var ssh = Path.Combine(AppInfo.Home, ".ssh");
        // The picker starts in the `.ssh` folder under home only when that folder exists.
        var start = Directory.Exists(ssh) ? await top.StorageProvider.TryGetFolderFromPathAsync(ssh) : null;
        var picked = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Strings.Editor_UseKey,
            AllowMultiple = false,
            SuggestedStartLocation = start
        });
        // A cancelled picker returns no items, and a non-local item has no local path. Either way
        // nothing is saved.
        var p = picked.FirstOrDefault()?.TryGetLocalPath();
        if (p is null) return;
        // The path is stored abbreviated against the home folder, the form `KeyRow` expands again
        // for display.
        Save(_draft with { IdentityFile = ConnectionFile.AbbreviateHome(p, AppInfo.Home) });
        Build();
    }

    /// <summary>One text field, with what it needs to save and to tell whether it holds unsaved text.</summary>
    private sealed record EditField(TextBox Box, Func<bool> Changed, Action Commit, DispatcherTimer? Timer);
}
