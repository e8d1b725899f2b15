/*
 * Drives RdpSession end to end against the bridge library, with a TestHost that answers sign-in
 * and certificate questions and a queue that plays the part of the UI thread. Session builds each
 * session from an .rdp file written to a per-test folder. Everything the session posts lands in
 * _ui and runs only when Until drains that queue on the test thread. Connect starts a session and
 * waits for it to leave Connecting. Tests then read the host's recorded requests, the certificate
 * file and the pixels the bridge draws, and Dispose ends every session before deleting the folder.
 */
using System.Collections.Concurrent;
using SolraZo.Core.Connections;
using SolraZo.Core.Rdp;
using SolraZo.Core.Sessions;

namespace SolraZo.Core.Tests.Rdp;

/// <summary>
/// RDP sessions through RdpSession and the bridge library named by SOLRAZO_RDPBRIDGE (the stand-in
/// in stubs/rdpbridge, which accepts only the password in RDPBRIDGE_PASSWORD).
/// </summary>
public sealed class RdpSessionTests : IDisposable
{
    /// <summary>
    /// Read from Bridge so that saved passwords and sign-in answers match what the library accepts;
    /// the wrong-password test relies on any other value being refused.
    /// </summary>
    private static readonly string Password = Bridge.Password;

    private readonly TempFolder _temp = new();
    /// <summary>
    /// Posted session work waits here until Until runs it, so status changes and event handlers
    /// happen on the test thread and only while a test is waiting.
    /// </summary>
    private readonly BlockingCollection<Action> _ui = [];
    private readonly TestHost _host = new();
    /// <summary>
    /// Every session Session creates, so Dispose can end them all even when a test fails partway
    /// through.
    /// </summary>
    private readonly List<RdpSession> _sessions = [];

    /// <summary>
    /// Trust decisions persist in this file; the certificate tests reopen it with a fresh
    /// RdpCertificateStore to see what was written.
    /// </summary>
    private string CertificateFile => Path.Combine(_temp.Path, "trusted-certificates.json");

    /// <summary>A session for an .rdp connection to rdp.test:3390 as DOM\alice, posting to the test thread.</summary>
    private RdpSession Session(Func<RdpOptions, RdpOptions>? change = null)
    {
        // The address carries port 3390, which later appears in the certificate lookup and in the
        // stored server entry.
        string path = _temp.File("Desk.rdp", "full address:s:rdp.test:3390\r\nusername:s:DOM\\alice\r\n");
        RdpOptions options = RdpOptionsBuilder.From("Desk", path, RdpFile.Load(path), new RdpSessionSettings(), _temp.Path, Directory.Exists);
        // change lets a test alter the built options, such as the dial address, before the session
        // sees them; _ui.Add is the post callback, so posted work waits in the queue.
        var session = new RdpSession(change?.Invoke(options) ?? options, _host, new RdpCertificateStore(CertificateFile),
            Path.Combine(_temp.Path, "FreeRDP"), _ui.Add);
        _sessions.Add(session);
        return session;
    }

    /// <summary>Runs what the session posts until the condition holds.</summary>
    private void Until(Func<bool> done)
    {
        // A fixed ten-second limit, checked on every pass; a stuck session fails with "timed out"
        // instead of hanging the run.
        DateTime deadline = DateTime.UtcNow.AddSeconds(10);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            // Waits at most 20 ms for posted work, so the condition is rechecked at least that
            // often even when nothing arrives.
            if (_ui.TryTake(out Action? action, 20))
            {
                // Runs on the calling thread, which is what lets the status and events change
                // while Until waits.
                action();
            }
        }
    }

    private void Connect(RdpSession session, bool useSavedPassword = true)
    {
        session.Start(800, 600, 100, useSavedPassword);
        // Waiting for any status other than Connecting and then asserting Connected makes a failed
        // connect show up as a wrong status, not as a timeout.
        Until(() => session.Status != SessionStatus.Connecting);
        Assert.Equal(SessionStatus.Connected, session.Status);
    }

    [Fact]
    public void ConnectsWithTheSavedPasswordAndShowsTheDesktop()
    {
        // The session keys saved passwords by the lower-cased user, so this entry matches
        // DOM\alice from the file and no sign-in is asked.
        _host.Saved["dom\\alice"] = Password;
        RdpSession session = Session();
        RdpPointerShape? pointer = null;
        session.PointerChanged += shape => pointer = shape;

        Connect(session);
        // Connected alone does not mean a pointer or a frame has arrived, so this waits for both;
        // 799,599 is the last pixel of the 800×600 desktop.
        Until(() => pointer != null && Bridge.Pixel(session, 799, 599) != default);

        Assert.Empty(_host.SignIns);
        Assert.Equal((800, 600), session.DesktopSize);
        // Dialled directly, the certificate question names the same host twice; in the tunnel test
        // the second name differs.
        Assert.Equal(("rdp.test", "rdp.test"), (_host.Questions[0].Host, _host.Questions[0].Name));
        Assert.Equal((RdpPointerKind.Image, 16), (pointer!.Kind, pointer.Width));
        Assert.Equal(((byte)255, (byte)255, (byte)0x20), Bridge.Pixel(session, 799, 599));
    }

    [Fact]
    public void AsksForThePasswordAndRemembersIt()
    {
        // The answer's true flag asks for the password to be remembered, which the check of Saved
        // below confirms.
        _host.Answers.Enqueue(new SignInAnswer("DOM\\alice", Password, true));

        Connect(Session());

        Assert.Equal("DOM\\alice", Assert.Single(_host.SignIns).User);
        Assert.Equal(Password, _host.Saved["dom\\alice"]);
    }

    [Fact]
    public void AWrongPasswordFailsTheSignInAndEnterPasswordAsksAgain()
    {
        // A saved but wrong password is tried without asking, so the session ends with
        // SignInFailed and a message.
        _host.Saved["dom\\alice"] = "wrong";
        RdpSession session = Session();

        session.Start(800, 600, 100);
        // Waits for End rather than for a status, so the failure details are there to assert.
        Until(() => session.End != null);
        Assert.True(session.End!.SignInFailed);
        Assert.NotNull(session.End.Message);

        _host.Answers.Enqueue(new SignInAnswer("DOM\\alice", Password, false));
        // useSavedPassword false makes the same session ask the host instead of reusing the wrong
        // saved password; the single SignIns entry shows it asked exactly once.
        Connect(session, useSavedPassword: false);
        Assert.Single(_host.SignIns);
    }

    [Fact]
    public void ACertificateTrustedOnceIsAskedAgainAndOneTrustedAlwaysIsNot()
    {
        _host.Saved["dom\\alice"] = Password;
        RdpSession session = Session();

        Connect(session);
        session.Stop();
        // The first connect was answered Once, so the second must ask again; that answer is
        // Always, so the third connects without a question, which leaves two in total.
        _host.Trust = CertificateTrust.Always;
        Connect(session);
        session.Stop();
        Connect(session);

        Assert.Equal(2, _host.Questions.Count);
        // A fresh store reading the file reports the fingerprint from the second question as
        // trusted for port 3390.
        Assert.Equal(RdpCertificateState.Trusted,
            new RdpCertificateStore(CertificateFile).Check("rdp.test", 3390, _host.Questions[1].Fingerprint));
    }

    [Fact]
    public void KeysMouseAndWheelReachTheLibrary()
    {
        _host.Saved["dom\\alice"] = Password;
        RdpSession session = Session();
        Connect(session);

        // Each input below is expected to leave its own mark in the bridge's drawing: a pixel on
        // the top row, 32 columns apart, and the click at 300,200.
        session.Key(RdpScancodes.LeftWindows, true);
        session.Type("é");
        session.MouseWheel(120, false, 0, 0);
        session.MouseWheel(-240, true, 0, 0);
        session.FocusIn(true, false);
        session.MouseMove(300, 200);
        session.MouseButton(1, true, 300, 200);

        // Waits on the click, the last input sent, before checking the marks left by the earlier
        // inputs.
        Until(() => Bridge.Pixel(session, 300, 200) == (0, 0, 255));
        Assert.Equal(((byte)0x5B, (byte)0xE0, (byte)0xFF), Bridge.Pixel(session, 0, 0));
        Assert.Equal(((byte)0xE9, (byte)0, (byte)0xFF), Bridge.Pixel(session, 32, 0));
        Assert.Equal(((byte)1, (byte)0xFE, (byte)0xFF), Bridge.Pixel(session, 64, 0));
        Assert.Equal(((byte)2, (byte)0, (byte)0xFF), Bridge.Pixel(session, 96, 0));
        Assert.Equal(((byte)0xFF, (byte)0, (byte)0xFF), Bridge.Pixel(session, 128, 0));
    }

    [Fact]
    public void ClipboardTextGoesToTheLibraryAndComesBack()
    {
        _host.Saved["dom\\alice"] = Password;
        RdpSession session = Session();
        string? received = null;
        session.ClipboardTextReceived += text => received = text;
        Connect(session);

        // The text goes to the library and comes back through ClipboardTextReceived on the test
        // thread; the line break has to survive the round trip.
        session.SetLocalClipboard("one\ntwo", null);

        Until(() => received != null);
        Assert.Equal("one\ntwo", received);
    }

    [Fact]
    public void ResizingAsksTheLibraryForTheNewDesktopSize()
    {
        _host.Saved["dom\\alice"] = Password;
        RdpSession session = Session();
        Connect(session);

        // A width of 1001 comes back as 1000, and the frame buffer has to follow the new desktop
        // size as well.
        session.RequestResize(1001, 700, 100);

        Until(() => session.DesktopSize == (1000, 700));
        Assert.Equal((1000, 700), session.Frames.Size);
    }

    [Fact]
    public void DisconnectingEndsQuietlyAndReconnectingConnectsAgain()
    {
        _host.Saved["dom\\alice"] = Password;
        RdpSession session = Session();
        Connect(session);

        session.Stop();
        // Stop takes effect at once, since the status is Ended straight after the call; a null
        // message marks a quiet disconnect.
        Assert.Equal(SessionStatus.Ended, session.Status);
        Assert.Null(session.End!.Message);

        Connect(session);
        // Gives any late callback from the first connection time to be posted, then drains the
        // queue, so a stale end from it would show as a wrong status.
        Thread.Sleep(200);
        Until(() => _ui.Count == 0);
        Assert.Equal(SessionStatus.Connected, session.Status);
    }

    [Fact]
    public void ThroughATunnelTheLibraryDialsTheTunnelAndTheCertificateIsTheServers()
    {
        _host.Saved["dom\\alice"] = Password;
        _host.Trust = CertificateTrust.Always;

        // with replaces only the dial address; the .rdp file still names the server, so the
        // library dials the tunnel while the certificate belongs to the server.
        Connect(Session(options => options with { ConnectAddress = "127.0.0.1:45678" }));

        CertificateQuestion question = Assert.Single(_host.Questions);
        // The host asked about is the server, the name is the address dialled, and Mismatch is set
        // because the two differ.
        Assert.Equal(("rdp.test", "127.0.0.1", true), (question.Host, question.Name, question.Mismatch));
        // Trusting Always stores the server and port from the file, not the tunnel address.
        Assert.Equal(["rdp.test:3390"], new RdpCertificateStore(CertificateFile).Servers());
    }

    public void Dispose()
    {
        // Sessions are disposed first, then the folder that holds their .rdp and certificate
        // files.
        foreach (RdpSession session in _sessions)
        {
            session.Dispose();
        }
        _temp.Dispose();
    }

    /// <summary>
    /// Records every question the session asks and answers from state the test sets: passwords from
    /// Saved, sign-ins from the queued Answers, certificates with Trust.
    /// </summary>
    private sealed class TestHost : ISessionHost
    {
        public readonly Dictionary<string, string> Saved = [];
        public readonly Queue<SignInAnswer> Answers = [];
        public readonly List<SignInRequest> SignIns = [];
        public readonly List<CertificateQuestion> Questions = [];
        public CertificateTrust Trust = CertificateTrust.Once;

        public string? SavedPassword(string key) => Saved.GetValueOrDefault(key);

        public void SavePassword(string key, string password) => Saved[key] = password;

        public Task<SignInAnswer?> AskSignInAsync(SignInRequest request)
        {
            SignIns.Add(request);
            // With no answer queued the result is null.
            return Task.FromResult(Answers.TryDequeue(out SignInAnswer? answer) ? answer : null);
        }

        public Task<CertificateTrust> AskCertificateAsync(CertificateQuestion question)
        {
            Questions.Add(question);
            return Task.FromResult(Trust);
        }
    }
}
