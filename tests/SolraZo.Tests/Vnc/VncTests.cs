/*
 * Runs VNC sessions through the main window against live servers and checks what arrives on the
 * remote side. Connect saves a desk.vncconn, lets a test edit the root, opens the window and the
 * session, and waits until a VncScreen is connected and laid out. Xev puts a window on the remote
 * display whose output shows the input the server delivered. Shown reads the session's private
 * frame and bitmap by reflection, so a test can tell that xev's window is on screen. Each test
 * closes its view and window at the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using SolraZo.Core.Connections;
using SolraZo.Core.Sessions;
using SolraZo.Core.Vnc;
using SolraZo.Resources;
using SolraZo.Sessions.Vnc;
using SolraZo.Views;

namespace SolraZo.Tests.Vnc;

/// <summary>
/// The VNC jobs through the main window, against the Xvnc servers of .ci/servers/vnc.sh:
/// 127.0.0.1:5901 (display :51, password vncpass1) and 5902 (display :52, no password). What reaches
/// the server is read off its display with xev and xclip.
/// </summary>
public class VncTests
{
    /// <summary>
    /// Both servers listen on this address, and Password is the one the 5901 server accepts.
    /// </summary>
    private const string Host = "127.0.0.1", Password = "vncpass1";

    /// <summary>xev in a white window over the whole remote screen, printing what reaches it.</summary>
    private sealed class Xev : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new();

        public Xev(string display)
        {
            // DISPLAY selects the remote X display, and the geometry places an 800x600 window at
            // the top left.
            var start = new ProcessStartInfo("xev") { RedirectStandardOutput = true, Environment = { ["DISPLAY"] = display } };
            foreach (var argument in new[] { "-geometry", "800x600+0+0" }) start.ArgumentList.Add(argument);
            _process = Process.Start(start)!;
            // Output arrives on another thread, so appends here and reads in Saw both lock
            // _output.
            _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            // Waits up to 100 times 50 ms, five seconds, for xev's first Expose so that its window
            // is mapped before a test connects. After that it carries on without it.
            for (var i = 0; i < 100 && !Saw("Expose"); i++) System.Threading.Thread.Sleep(50);
        }

        public bool Saw(string text) { lock (_output) return _output.ToString().Contains(text); }

        /// <summary>
        /// Killed because xev keeps running until it is stopped.
        /// </summary>
        public void Dispose() { _process.Kill(); _process.Dispose(); }
    }

    /// <summary>Opens a saved VNC connection and waits until its screen is connected and on screen.</summary>
    private static async Task<(MainWindow Window, VncSessionView View, VncScreen Screen)> Connect(int port, string? password, Action<string>? more = null)
    {
        var root = Harness.NewRoot();
        var path = Person.Save(root, "desk.vncconn", Host, port);
        // more runs after the connection file is saved and before the window loads root, so the
        // window sees its edits.
        more?.Invoke(root);
        var window = Harness.Window(root);
        // The password is stored before the session opens, so the session finds it without showing
        // a sign-in dialog.
        if (password is not null) await App.Secrets.SetAsync(ConnectionFile.PasswordKey("", Host), password);
        var view = Person.Open<VncSessionView>(window, path);
        await Person.Until(view, SessionStatus.Connected);
        // The session view's content is a Panel holding exactly one VncScreen.
        var screen = ((Panel)view.View).Children.OfType<VncScreen>().Single();
        await Person.Until(() => screen.IsEffectivelyVisible && screen.Bounds.Width > 0, "the screen shown");
        return (window, view, screen);
    }

    /// <summary>
    /// What the screen shows: the size of its bitmap, and a pixel of the frame it copies from (the
    /// headless platform keeps no bitmap's pixels to read back), away from where the pointer was left.
    /// </summary>
    private static (PixelSize Size, uint Pixel) Shown(VncScreen screen)
    {
        // Reads a private instance field of VncScreen by name; if the field is renamed, this
        // throws.
        T Field<T>(string name) => (T)typeof(VncScreen).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(screen)!;
        var frame = Field<VncClient>("_client").Frame;
        // The frame's lock keeps the session from changing pixels during the read. The pixel is
        // taken at a quarter of the width and three quarters of the height, 4 bytes per pixel: on
        // 800x600 that is row 450, column 200, byte offset (450*800+200)*4 = 1440800. An empty
        // frame gives 0.
        lock (frame.Sync)
            return (Field<WriteableBitmap?>("_bitmap")?.PixelSize ?? default,
                frame.Width == 0 ? 0 : BitConverter.ToUInt32(frame.Pixels, (frame.Height * 3 / 4 * frame.Width + frame.Width / 4) * 4));
    }

    /// <summary>
    /// Passes once the bitmap is 800x600 and the sampled pixel is 0xFFFFFFFF, which the failure
    /// message names as xev's white window.
    /// </summary>
    private static Task ShowsXev(VncScreen screen) =>
        Harness.Until(() => Shown(screen) == (new PixelSize(800, 600), 0xFFFFFFFF), () => "xev's white window, not " + Shown(screen));

    [Fact]
    public Task WithTheSavedPasswordTheRemoteScreenIsShown() => Harness.Run(async () =>
    {
        using var xev = new Xev(":51");
        var (window, view, screen) = await Connect(5901, Password);
        await ShowsXev(screen);
        // Moving the pointer onto the screen makes the server send its cursor, which replaces the
        // default one.
        window.MouseMove(screen.TranslatePoint(new Point(10, 10), window)!.Value);
        await Person.Until(() => screen.Cursor is { } cursor && cursor != Cursor.Default, "the remote cursor");
        view.Close();
        window.Close();
    });

    [Fact]
    public Task PointerWheelAndKeysReachTheServer() => Harness.Run(async () =>
    {
        using var xev = new Xev(":52");
        var (window, view, screen) = await Connect(5902, null);
        // The middle of the local screen, in window coordinates.
        var middle = screen.TranslatePoint(new Point(screen.Bounds.Width / 2, screen.Bounds.Height / 2), window)!.Value;
        window.MouseMove(middle);
        // The remote screen is 800x600, so the middle of the local screen maps to (400,300)
        // whatever the local size.
        await Person.Until(() => xev.Saw("root:(400,300)"), "the pointer in the middle");
        window.MouseDown(middle, MouseButton.Right);
        window.MouseUp(middle, MouseButton.Right);
        window.MouseWheel(middle, new Vector(0, -1));
        // xev reports a right click as button 3 and a downward wheel step as button 5.
        await Person.Until(() => xev.Saw("button 3,") && xev.Saw("button 5,"), "a right click and a wheel step down");
        // A key that types goes as the character typed (the key's own symbol is the unshifted one),
        // one that types nothing or comes with Ctrl as the key.
        window.KeyPress(Key.LeftShift, RawInputModifiers.None, PhysicalKey.ShiftLeft, null);
        window.KeyPress(Key.D1, RawInputModifiers.Shift, PhysicalKey.Digit1, "1");
        window.KeyTextInput("!");
        window.KeyRelease(Key.D1, RawInputModifiers.Shift, PhysicalKey.Digit1, "1");
        window.KeyRelease(Key.LeftShift, RawInputModifiers.Shift, PhysicalKey.ShiftLeft, null);
        window.KeyPress(Key.D2, RawInputModifiers.None, PhysicalKey.Digit2, "2");
        window.KeyTextInput("é");
        window.KeyRelease(Key.D2, RawInputModifiers.None, PhysicalKey.Digit2, "2");
        window.KeyPress(Key.LeftCtrl, RawInputModifiers.None, PhysicalKey.ControlLeft, null);
        window.KeyPress(Key.C, RawInputModifiers.Control, PhysicalKey.C, "c");
        window.KeyRelease(Key.C, RawInputModifiers.Control, PhysicalKey.C, "c");
        window.KeyRelease(Key.LeftCtrl, RawInputModifiers.Control, PhysicalKey.ControlLeft, null);
        window.KeyPress(Key.F5, RawInputModifiers.None, PhysicalKey.F5, null);
        window.KeyRelease(Key.F5, RawInputModifiers.None, PhysicalKey.F5, null);
        // F5 is sent last, so waiting for it means the earlier keys have arrived too.
        await Person.Until(() => xev.Saw("(keysym 0xffc2, F5)"), "F5");
        // Shift+1 reaches the server as exclam and never as 1, and the 2 key typing é arrives as
        // eacute.
        Assert.True(xev.Saw("(keysym 0x21, exclam)") && xev.Saw("(keysym 0xe9, eacute)") && !xev.Saw("(keysym 0x31, 1)"), "! and é as typed");
        // Ctrl+C arrives as the c key itself rather than as typed text.
        Assert.True(xev.Saw("state 0x4, keycode 54 (keysym 0x63, c)"), "Ctrl+C");
        view.Close();
        window.Close();
    });

    [Fact]
    public Task ClipboardTextGoesBothWays() => Harness.Run(async () =>
    {
        var (window, view, screen) = await Connect(5902, null);
        var clipboard = window.Clipboard!;
        await clipboard.SetTextAsync("from the app");
        // Focusing the screen is what sends the app's clipboard text to the server.
        screen.Focus();
        // xclip -o prints the server's clipboard, polled until it holds the app's text.
        await Person.Until(() => Person.Run("xclip", "-display", ":52", "-o", "-selection", "clipboard") == "from the app", "the server's clipboard");
        // In the foreground, holding the server's clipboard until it is ended below.
        using var copy = new Process { StartInfo = { FileName = "xclip", ArgumentList = { "-display", ":52", "-quiet", "-i", "-selection", "clipboard" }, RedirectStandardInput = true, RedirectStandardOutput = true } };
        // This xclip keeps running and holds the server's clipboard until it is killed below, so
        // the text stays on offer.
        copy.Start();
        copy.StandardInput.Write("from the server");
        copy.StandardInput.Close();
        string? text = null;
        // Polls up to 100 times at 100 ms, ten seconds in all, for the text to reach the app's
        // clipboard.
        for (var i = 0; i < 100 && text != "from the server"; i++)
        {
            await Task.Delay(100);
            text = await clipboard.TryGetTextAsync();
        }
        Assert.Equal("from the server", text);
        copy.Kill();
        view.Close();
        window.Close();
    });

    [Fact]
    public Task WithoutASavedPasswordItIsAskedAndAfterAWrongOneEnterPasswordAsksAgain() => Harness.Run(async () =>
    {
        var root = Harness.NewRoot();
        var path = Person.Save(root, "desk.vncconn", Host, 5901);
        var window = Harness.Window(root);
        var view = Person.Open<VncSessionView>(window, path);
        // The first round types a wrong password and the second the right one, and the sign-in
        // dialog appears in each round.
        foreach (var typed in new[] { "wrong", Password })
        {
            var dialog = await Person.Dialog(Strings.SignIn_Text);
            Person.Fill(dialog, typed, password: true);
            Person.Press(dialog, Strings.SignIn_Button);
            // The right password leaves the loop at once, before any wait for Ended.
            if (typed == Password) break;
            await Person.Until(view, SessionStatus.Ended);
            // A failed sign-in ends the session with SignInFailed and true in its SessionEnd. The
            // main window then offers Enter password to ask again.
            Assert.Equal(new SessionEnd(Strings.Vnc_SignInFailed, true), view.End);
            Person.Press(window, Strings.Main_EnterPassword);
        }
        await Person.Until(view, SessionStatus.Connected);
        // A password typed into the dialog is saved under the same key that Connect stores into.
        Assert.Equal(Password, await App.Secrets.GetAsync(ConnectionFile.PasswordKey("", Host)));
        view.Close();
        window.Close();
    });

    [Fact]
    public Task AServerThatIsNotThereCannotBeReached() => Harness.Run(async () =>
    {
        var root = Harness.NewRoot();
        // No server listens on 5999, so the session ends as unreachable.
        var path = Person.Save(root, "gone.vncconn", Host, 5999);
        var window = Harness.Window(root);
        var view = Person.Open<VncSessionView>(window, path);
        await Person.Until(view, SessionStatus.Ended);
        Assert.Equal(new SessionEnd(Strings.Vnc_Unreachable), view.End);
        window.Close();
    });

    [Fact]
    public Task ThroughAJumpHost() => Harness.Run(async () =>
    {
        using var xev = new Xev(":52");
        var (window, view, screen) = await Connect(5902, null, root =>
        {
            // The jump host is a saved SSH connection in the Test folder, on port 2223, with user
            // szuser and a key file.
            Person.Save(root, "jump.sshconn", Host, 2223, "szuser", file => file.IdentityFile = "/var/lib/solrazo-ci/ssh/id_ed25519");
            var path = Path.Combine(root, "Connections", "Test", "desk.vncconn");
            var file = ConnectionFile.Load(path);
            // JumpHost names the SSH file relative to the Connections folder, matching where the
            // files were saved.
            file.JumpHost = "Test/jump.sshconn";
            file.Write(path);
        });
        await ShowsXev(screen);
        // A non-null private _tunnel shows that the session went through the jump host.
        Assert.NotNull(typeof(VncSessionView).GetField("_tunnel", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(view));
        view.Close();
        window.Close();
    });
}
