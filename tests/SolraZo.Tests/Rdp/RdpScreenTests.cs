/*
 * Puts RdpScreen in a headless 800×600 window over a live RdpSession. Through pixels the bridge
 * library paints, it checks that keys, text, mouse and wheel input reach the library. It also
 * checks that clipboard text flows both ways and that the remote desktop follows the window size.
 * OpenAsync builds options from a minimal .rdp file, starts the session, waits for Connected and
 * focuses the screen. Close shuts the screen down, disposes the session and closes the window, in
 * that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using SolraZo.Core.Connections;
using SolraZo.Core.Rdp;
using SolraZo.Core.Sessions;
using SolraZo.Core.Tests.Rdp;
using SolraZo.Sessions.Rdp;

namespace SolraZo.Tests.Rdp;

/// <summary>
/// The remote desktop on screen: RdpScreen in a headless window, driving RdpSession and the bridge
/// library named by SOLRAZO_RDPBRIDGE (the stand-in in stubs/rdpbridge, whose desktop shows what it
/// received: see the top of rdpbridge.c).
/// </summary>
public sealed class RdpScreenTests
{
    /// <summary>On the UI thread: an 800×600 window showing a connected session, the screen focused.</summary>
    private static async Task<(Window Window, RdpScreen Screen, RdpSession Session)> OpenAsync()
    {
        string root = Harness.NewRoot();
        string path = Path.Combine(root, "Desk.rdp");
        // The file holds only the address and user; the password comes from TestHost.
        File.WriteAllText(path, "full address:s:rdp.test\r\nusername:s:alice\r\n");
        RdpOptions options = RdpOptionsBuilder.From("Desk", path, RdpFile.Load(path), new RdpSessionSettings(), root, Directory.Exists);
        var session = new RdpSession(options, new TestHost(), new RdpCertificateStore(Path.Combine(root, "trusted-certificates.json")),
            Path.Combine(root, "FreeRDP"), action => Dispatcher.UIThread.Post(action));
        var screen = new RdpScreen(session);
        var window = new Window { Width = 800, Height = 600, Content = screen };
        window.Show();
        // The first two arguments match the window's 800×600 size.
        session.Start(800, 600, 100);
        await UntilAsync(() => session.Status == SessionStatus.Connected);
        screen.Focus();
        return (window, screen, session);
    }

    private static Task UntilAsync(Func<bool> done) => Harness.Until(done, "", 10);

    private static void Close(Window window, RdpScreen screen, RdpSession session)
    {
        screen.Shutdown();
        session.Dispose();
        window.Close();
    }

    [Fact]
    public Task KeysMouseAndWheelReachTheLibrary() => Harness.Run(async () =>
    {
        (Window window, RdpScreen screen, RdpSession session) = await OpenAsync();

        window.KeyPressQwerty(PhysicalKey.F5, RawInputModifiers.None);
        window.KeyReleaseQwerty(PhysicalKey.F5, RawInputModifiers.None);
        window.KeyTextInput("é");
        window.MouseMove(new Point(300, 200));
        window.MouseWheel(new Point(300, 200), new Vector(0, 1));
        window.MouseDown(new Point(300, 200), MouseButton.Right);

        // The right-button press is the last input, so the test waits for the pixel under the
        // pointer to turn blue. It then compares the painted top-row pixels at 32-pixel steps with
        // the expected bytes.
        await UntilAsync(() => Bridge.Pixel(session, 300, 200) == (0, 0, 255));
        Assert.Equal(((byte)0x3F, (byte)0, (byte)0x80), Bridge.Pixel(session, 0, 0));
        Assert.Equal(((byte)0xE9, (byte)0, (byte)0xFF), Bridge.Pixel(session, 32, 0));
        Assert.Equal(((byte)1, (byte)0, (byte)0xFF), Bridge.Pixel(session, 64, 0));
        Assert.Equal(((byte)2, (byte)0, (byte)0xFF), Bridge.Pixel(session, 96, 0));
        Assert.Equal((byte)0xFF, Bridge.Pixel(session, 128, 0).R);
        // The screen's cursor must differ from the default after the pointer moved over the
        // desktop.
        Assert.NotSame(Cursor.Default, screen.Cursor);
        Close(window, screen, session);
    });

    [Fact]
    public Task ClipboardTextGoesBothWays() => Harness.Run(async () =>
    {
        // A separate window puts "from here" on the clipboard before the session exists.
        var window = new Window();
        window.Show();
        IClipboard clipboard = window.Clipboard!;
        await clipboard.SetTextAsync("from here");
        window.Close();
        (window, RdpScreen screen, RdpSession session) = await OpenAsync();
        var received = new List<string>();
        // ClipboardTextReceived reports each text, both the one handed over from here and the one
        // coming back.
        session.ClipboardTextReceived += received.Add;

        // The focused screen hands the local text over; the library's answer comes back to it.
        await UntilAsync(() => received.Contains("from here"));
        // Text set through SetLocalClipboard must come back through ClipboardTextReceived and end
        // up on the window's clipboard.
        session.SetLocalClipboard("from there", null);
        await UntilAsync(() => received.Contains("from there"));
        Assert.Equal("from there", await window.Clipboard!.TryGetTextAsync());
        Close(window, screen, session);
    });

    [Fact]
    public Task TheDesktopFollowsTheWindowSize() => Harness.Run(async () =>
    {
        (Window window, RdpScreen screen, RdpSession session) = await OpenAsync();

        // A width of 1001 must come out as a desktop width of 1000 while the height 700 stays, and
        // the frame buffer must take the same size.
        window.Width = 1001;
        window.Height = 700;

        await UntilAsync(() => session.DesktopSize == (1000, 700));
        Assert.Equal((1000, 700), session.Frames.Size);
        Close(window, screen, session);
    });

    /// <summary>
    /// Answers for the session: the password only for alice, no answer to a sign-in prompt, and
    /// every certificate trusted once.
    /// </summary>
    private sealed class TestHost : ISessionHost
    {
        public string? SavedPassword(string key) => key == "alice" ? Bridge.Password : null;

        public void SavePassword(string key, string password) { }

        public Task<SignInAnswer?> AskSignInAsync(SignInRequest request) => Task.FromResult<SignInAnswer?>(null);

        public Task<CertificateTrust> AskCertificateAsync(CertificateQuestion question) => Task.FromResult(CertificateTrust.Once);
    }
}
