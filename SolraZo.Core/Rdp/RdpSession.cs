using SolraZo.Core.Sessions;

namespace SolraZo.Core.Rdp;

/// <summary>
/// One live RDP tab: an engine <see cref="Run"/> and its state, held by the UI. It turns the
/// engine's events into observable state, posted to the window through the UI's own dispatcher,
/// and forwards input, desktop size and clipboard text. When a reconnect replaces the engine, the
/// old one is stopped and then freed on a background thread.
/// </summary>
public sealed class RdpSession : IDisposable
{
    private readonly ISessionHost _host;
    private readonly RdpCertificateStore _certificates;
    private readonly string _configFolder;
    private readonly Action<Action> _post;
    private readonly IRdpEngine _engine;
    /// <summary>
    /// When no engine is passed, _engine stays null and Start uses RdpNative.Shared instead; this
    /// flag records which case applies.
    /// </summary>
    private readonly bool _engineGiven;
    private Run? _run;
    /// <summary>
    /// Holds 0 or 1. It is set on the engine thread and cleared on the UI thread, so it is only
    /// touched through Interlocked.
    /// </summary>
    private int _framePending;
    private Timer? _resizeTimer;
    /// <summary>
    /// Only the newest requested size is kept. It stays set until it is applied, found already in
    /// place, or the session is torn down.
    /// </summary>
    private (int Width, int Height, int Scale)? _pendingSize;
    private int _resizeRetries;
    private bool _disposed;

    /// <summary>How long a requested size must settle before the engine is asked for it.</summary>
    public static readonly TimeSpan ResizeDelay = TimeSpan.FromMilliseconds(350);

    /// <summary>The bitmap the engine paints and the window draws.</summary>
    public RdpFrameBuffer Frames { get; } = new();

    public RdpOptions Options { get; }

    /// <summary>Set from the UI thread only.</summary>
    public event Action? StatusChanged;

    public event Action? DesktopSizeChanged;

    /// <summary>Raised on the UI thread, coalesced to at most one pending per repaint.</summary>
    public event Action? FrameChanged;

    public event Action<RdpPointerShape>? PointerChanged;

    public event Action<string>? ClipboardTextReceived;

    public event Action<string>? ClipboardFilesReceived;

    public SessionStatus Status { get; private set; } = SessionStatus.Ended;

    public SessionEnd? End { get; private set; }

    public (int Width, int Height) DesktopSize { get; private set; }

    public int ScalePercent { get; private set; } = 100;

    public RdpSession(
        RdpOptions options,
        ISessionHost host,
        RdpCertificateStore certificates,
        string configFolder,
        Action<Action> post,
        IRdpEngine? engine = null)
    {
        Options = options;
        _host = host;
        _certificates = certificates;
        _configFolder = configFolder;
        _post = post;
        _engine = engine!;
        _engineGiven = engine is not null;
    }

    /// <summary>Connects; an already-typed password wins over the saved one.</summary>
    public void Start(int pixelWidth, int pixelHeight, int scalePercent, bool useSavedPassword = true)
    {
        if (_disposed)
        {
            return;
        }
        // Any earlier run is abandoned first, so its late callbacks fail the run check and are
        // dropped.
        TearDown();
        ScalePercent = scalePercent;
        DesktopSize = (0, 0);
        Frames.Clear();
        End = null;
        SetStatus(SessionStatus.Connecting);

        IRdpEngine? engine;
        if (_engineGiven)
        {
            engine = _engine;
        }
        else
        {
            engine = RdpNative.Shared;
        }
        // The shared native engine can be null, and then the tab ends at once with EngineMissing.
        if (engine is null)
        {
            Finish(new SessionEnd(RdpErrors.EngineMissing, false));
            return;
        }

        string? password = Options.Password;
        if (password is null && useSavedPassword && Options.PasswordKey.Length > 0)
        {
            password = _host.SavedPassword(Options.PasswordKey);
        }
        // An empty password, typed or saved, is passed to the engine as null, the same as having
        // none.
        if (password is { Length: 0 })
        {
            password = null;
        }
        // The folder is only prepared for the engine's use, so failing to create it does not stop
        // the connection attempt.
        try
        {
            Directory.CreateDirectory(_configFolder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        Run run = new(this);
        IRdpConnection? connection = null;
        try
        {
            // The resolved ConnectAddress is what gets dialled. VerifyCertificate still checks
            // certificates against the typed Options.Host.
            var config = new RdpEngineConfig
            {
                RdpFilePath = Options.RdpFilePath,
                Host = Options.ConnectAddress ?? Options.Address,
                User = Options.User,
                Password = password,
                ConfigFolder = _configFolder,
                Width = pixelWidth,
                Height = pixelHeight,
                ScalePercent = scalePercent,
                KeyboardLayout = Options.KeyboardLayout,
                DynamicResolution = Options.DynamicResolution,
                Clipboard = Options.Clipboard,
                Sound = Options.Sound,
                DriveName = Options.SharedFolder is null ? null : Options.DriveName,
                DrivePath = Options.SharedFolder,
                GatewayUser = Options.GatewayUser,
                GatewayPassword = Options.GatewayPassword,
            };
            connection = engine.Create(config, run);
        }
        catch (Exception)
        {
            // An engine that throws here is reported below as a failed start.
        }
        if (connection is null)
        {
            Finish(new SessionEnd(RdpErrors.CouldNotStart, false));
            return;
        }
        // _run is set before Start so that callbacks the engine posts during Start match _run and
        // are not treated as stale.
        run.Connection = connection;
        _run = run;

        bool started;
        try
        {
            started = connection.Start();
        }
        catch (Exception)
        {
            started = false;
        }
        if (!started)
        {
            // _run is cleared before Abandon, so anything already posted from this run is ignored.
            _run = null;
            run.Abandon();
            Finish(new SessionEnd(RdpErrors.CouldNotStart, false));
        }
    }

    /// <summary>Hangs up on purpose and ends the tab quietly.</summary>
    public void Stop()
    {
        TearDown();
        // Finish always raises StatusChanged, even when the status is already Ended, so this guard
        // keeps a second hang-up from notifying twice.
        if (Status != SessionStatus.Ended)
        {
            Finish(new SessionEnd(null, false));
        }
    }

    /// <summary>Lets go of the engine run, keeping what shows until another connection.</summary>
    private void TearDown()
    {
        _resizeTimer?.Dispose();
        _resizeTimer = null;
        _pendingSize = null;
        Run? old = _run;
        _run = null;
        if (old is null)
        {
            return;
        }
        old.Abandon();
    }

    private void Finish(SessionEnd end)
    {
        End = end;
        SetStatus(SessionStatus.Ended);
    }

    private void SetStatus(SessionStatus status)
    {
        // Ended is never deduplicated, so each new End is reported even when the status was
        // already Ended.
        if (Status == status && status != SessionStatus.Ended)
        {
            return;
        }
        Status = status;
        StatusChanged?.Invoke();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        TearDown();
        // The status is set directly, so no StatusChanged is raised while disposing. An end reason
        // recorded earlier is kept.
        Status = SessionStatus.Ended;
        End ??= new SessionEnd(null, false);
        Frames.Dispose();
    }

    // --- Input (UI thread) -----------------------------------------------------------------

    private IRdpConnection? Live => Status == SessionStatus.Connected ? _run?.Connection : null;

    /// <summary>
    /// Input reaches the engine only while Connected. Before that, and after the end, it is
    /// dropped.
    /// </summary>
    public void Key(RdpScancode key, bool down) => Live?.KeyScancode(key.Code, key.Extended, down);

    public void KeyPause() => Live?.KeyPause();

    public void Type(string text)
    {
        IRdpConnection? live = Live;
        if (live is null)
        {
            return;
        }
        foreach (char ch in text)
        {
            live.KeyUnicode(ch);
        }
    }

    public void MouseMove(int x, int y) => Live?.MouseMove(x, y);

    public void MouseButton(int button, bool down, int x, int y) => Live?.MouseButton(button, down, x, y);

    public void MouseWheel(int delta, bool horizontal, int x, int y) => Live?.MouseWheel(delta, horizontal, x, y);

    public void FocusIn(bool capsLock, bool numLock) => Live?.FocusIn(capsLock, numLock);

    // --- Desktop size (UI thread) ----------------------------------------------------------

    /// <summary>
    /// Remembers the newest size and asks for it once the resize has settled; a refused request
    /// is asked again on a timer a few times.
    /// </summary>
    public void RequestResize(int pixelWidth, int pixelHeight, int scalePercent)
    {
        if (_disposed || !Options.DynamicResolution)
        {
            return;
        }
        // Each new request restarts both the settle delay and the retry count.
        _pendingSize = (pixelWidth, pixelHeight, scalePercent);
        _resizeRetries = 0;
        ScheduleResize(ResizeDelay);
    }

    private void ScheduleResize(TimeSpan delay)
    {
        _resizeTimer?.Dispose();
        // This is a one-shot timer that fires on a thread-pool thread, so the work is posted to
        // the UI. Disposing the previous timer means only the last request in a burst fires.
        _resizeTimer = new Timer(_ => _post(ApplyPendingResize), null, delay, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Asks the engine for the remembered size when connected; UI thread only.</summary>
    internal void ApplyPendingResize()
    {
        if (_disposed || !_pendingSize.HasValue || Live is not { } live)
        {
            return;
        }
        var (width, height, scale) = _pendingSize.Value;
        // A size below 320×240 is not sent. It stays pending until a newer request replaces it.
        if (width < RdpDesktopSize.MinimumResizeWidth || height < RdpDesktopSize.MinimumResizeHeight)
        {
            return;
        }
        (int Width, int Height) current = DesktopSize;
        // The desktop size is compared at an even width. A request of 1367 becomes 1366, so a
        // desktop already at 1366 with the same scale needs no call.
        int evenWidth = width & -2;
        if (current.Width == evenWidth && current.Height == height && ScalePercent == scale)
        {
            _pendingSize = null;
            return;
        }
        // The engine receives the unrounded width. ScalePercent only changes once the engine
        // accepts.
        if (live.Resize(width, height, scale))
        {
            ScalePercent = scale;
            _pendingSize = null;
            return;
        }
        // A refused size is retried five times, one second apart. After that it waits for the next
        // request or for a reconnect.
        if (_resizeRetries++ < 5)
        {
            ScheduleResize(TimeSpan.FromSeconds(1));
        }
    }

    // --- Clipboard --------------------------------------------------------------------------

    /// <summary>Hands the local clipboard to the engine, which serves it on request.</summary>
    public void SetLocalClipboard(string? text, string? uriList)
    {
        // This uses the run's connection rather than Live, so the clipboard can be handed over
        // before the session reports Connected.
        if (!Options.Clipboard || _run?.Connection is not { } live)
        {
            return;
        }
        // CRLF is collapsed to LF first so existing pairs don't become CR CR LF. "a\r\nb\nc"
        // becomes "a\r\nb\r\nc".
        string? local = string.IsNullOrEmpty(text) ? null : text.Replace("\r\n", "\n").Replace("\n", "\r\n");
        live.SetClipboard(local, string.IsNullOrEmpty(uriList) ? null : uriList);
    }

    /// <summary>
    /// Pastes local files into the remote desktop at a spot: the file list is handed to the
    /// engine, the spot is clicked, and Ctrl+V is typed there. An empty list, a session that is
    /// not connected or a disabled clipboard does nothing.
    /// </summary>
    public async Task PasteFilesAsync(string uriList, int x, int y)
    {
        if (Status != SessionStatus.Connected || uriList.Length == 0 || !Options.Clipboard)
        {
            return;
        }
        // The run is captured so that each posted step is skipped if a teardown or reconnect
        // happens during the delays.
        Run? run = _run;
        SetLocalClipboard(null, uriList);
        // After ConfigureAwait(false) this method resumes off the UI thread, which is why every
        // input step is posted.
        await Task.Delay(500).ConfigureAwait(false);   // Let the server fetch the lists first.
        _post(() =>
        {
            if (run != _run || Status != SessionStatus.Connected)
            {
                return;
            }
            MouseMove(x, y);
            // Button 0 is pressed and released at the spot as a single click.
            MouseButton(0, true, x, y);
            MouseButton(0, false, x, y);
        });
        await Task.Delay(250).ConfigureAwait(false);   // The click lands before the chord.
        _post(() =>
        {
            if (run != _run || Status != SessionStatus.Connected)
            {
                return;
            }
            // Ctrl goes down before V and comes up after it, so the server sees the Ctrl+V chord.
            Key(RdpScancodes.LeftControl, true);
            Key(RdpScancodes.V, true);
            Key(RdpScancodes.V, false);
            Key(RdpScancodes.LeftControl, false);
        });
    }

    // --- Callbacks, on the UI thread, stale runs ignored ------------------------------------

    private void DidConnect(Run run, int width, int height)
    {
        if (run != _run)
        {
            return;
        }
        DesktopSize = (width, height);
        SetStatus(SessionStatus.Connected);
        DesktopSizeChanged?.Invoke();
        // A resize requested before the connection came up is applied once connected.
        if (_pendingSize is not null)
        {
            ScheduleResize(ResizeDelay);
        }
    }

    private void DidResize(Run run, int width, int height)
    {
        if (run != _run)
        {
            return;
        }
        DesktopSize = (width, height);
        DesktopSizeChanged?.Invoke();
    }

    private void DidDisconnect(Run run, uint error, string? name, uint info, string? infoText)
    {
        if (run != _run)
        {
            return;
        }
        // This is read before Finish sets the status to Ended, so Describe can tell a drop after
        // connecting from a failure to connect.
        bool wasLive = Status == SessionStatus.Connected;
        TearDown();
        (string? text, bool signInFailed) = RdpErrors.Describe(error, name, info, infoText, Options.Host, wasLive);
        // A sign-in or certificate prompt the user declined ends the tab quietly, with no error
        // text and no retry.
        if (run.UserCancelled)
        {
            text = null;
            signInFailed = false;
        }
        Finish(new SessionEnd(text, signInFailed));
    }

    /// <summary>Coalesces a paint burst into one redraw request per dispatcher turn.</summary>
    private void FramePainted()
    {
        // Only the first paint in a burst posts. The flag is cleared before FrameChanged runs, so
        // paints made during the handler post again.
        if (Interlocked.Exchange(ref _framePending, 1) == 1)
        {
            return;
        }
        _post(() =>
        {
            Interlocked.Exchange(ref _framePending, 0);
            if (!_disposed)
            {
                FrameChanged?.Invoke();
            }
        });
    }

    // --- The engine's thread, turned into state changes on the UI thread --------------------

    private sealed class Run : IRdpEngineEvents
    {
        private readonly RdpSession _session;
        private readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// This is written on the UI thread and read on the engine thread.
        /// </summary>
        private volatile bool _abandoned;

        public IRdpConnection? Connection;
        public volatile bool UserCancelled;

        public Run(RdpSession session)
        {
            _session = session;
        }

        /// <summary>
        /// Forgets this attempt: nothing more is delivered to the window, a question still
        /// waiting is cancelled, and the engine is stopped here and freed on a background thread.
        /// </summary>
        public void Abandon()
        {
            // The flag is set first so engine callbacks already in flight stop delivering.
            // Cancelling releases any Ask blocked in Wait.
            _abandoned = true;
            try
            {
                _stop.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            IRdpConnection? connection = Connection;
            Connection = null;
            if (connection is null)
            {
                return;
            }
            try
            {
                // Stop runs synchronously here. Free runs off the UI thread, and _stop is disposed
                // only after Free returns.
                connection.Stop();
            }
            catch (Exception)
            {
            }
            _ = Task.Run(() =>
            {
                try
                {
                    connection.Free();
                }
                catch (Exception)
                {
                }
                _stop.Dispose();
            });
        }

        /// <summary>An event's follow-up, marshalled to the session; a forgotten run is skipped.</summary>
        private void OnOwner(Action<RdpSession, Run> body)
        {
            _session._post(() =>
            {
                if (!_abandoned)
                {
                    body(_session, this);
                }
            });
        }

        public void Connected(int width, int height)
        {
            // The frame buffer is resized on the engine thread before posting, so paints that
            // follow land in a buffer of the new size.
            _session.Frames.Reset(width, height);
            OnOwner((s, run) => s.DidConnect(run, width, height));
        }

        public void Resized(int width, int height)
        {
            _session.Frames.Reset(width, height);
            OnOwner((s, run) => s.DidResize(run, width, height));
        }

        public void Painted(nint buffer, int stride, int width, int height, int x, int y, int w, int h)
        {
            // Paints are not posted. They write straight into Frames on the engine thread, so the
            // abandoned check happens here.
            if (_abandoned)
            {
                return;
            }
            // Update returns true when the frame changed, and only then is a redraw requested.
            if (_session.Frames.Update(buffer, stride, width, height, x, y, w, h))
            {
                _session.FramePainted();
            }
        }

        public void Disconnected(uint error, string? errorName, uint info, string? infoText)
        {
            OnOwner((s, run) => s.DidDisconnect(run, error, errorName, info, infoText));
        }

        public void ClipboardText(string text)
        {
            // Incoming text is reduced to LF line endings, the reverse of SetLocalClipboard.
            string local = text.Replace("\r\n", "\n");
            OnOwner((s, _) => s.ClipboardTextReceived?.Invoke(local));
        }

        public void ClipboardFiles(string uriList)
        {
            OnOwner((s, _) => s.ClipboardFilesReceived?.Invoke(uriList));
        }

        public void Pointer(nint rgba, int width, int height, int hotX, int hotY)
        {
            RdpPointerShape shape;
            // Only a non-null image with sides from 1 to 512 is copied, at 4 bytes per pixel, so
            // 32×32 gives 4096 bytes. A negative width hides the pointer, and anything else shows
            // the default.
            if (rgba != 0 && width > 0 && width <= 512 && height > 0 && height <= 512)
            {
                var bytes = new byte[width * height * 4];
                System.Runtime.InteropServices.Marshal.Copy(rgba, bytes, 0, bytes.Length);
                shape = new RdpPointerShape(RdpPointerKind.Image, bytes, width, height, hotX, hotY);
            }
            else
            {
                shape = new RdpPointerShape(width < 0 ? RdpPointerKind.Hidden : RdpPointerKind.Default, null, 0, 0, 0, 0);
            }
            OnOwner((s, _) => s.PointerChanged?.Invoke(shape));
        }

        /// <summary>A host question, answered by the UI; a forgotten run or a failed question gets the fallback.</summary>
        private T Ask<T>(Func<Task<T>> question, T fallback)
        {
            // This blocks the engine thread until the UI answers. An abandoned run, a cancelled
            // wait or a faulted question returns the fallback.
            if (_abandoned)
            {
                return fallback;
            }
            try
            {
                Task<T> pending = question();
                pending.Wait(_stop.Token);
                return pending.Result;
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        public RdpCredentials? Authenticate(string user, string domain, bool gateway)
        {
            string suggested = RdpUser.Join(user, domain);
            if (suggested.Length == 0)
            {
                suggested = _session.Options.User;
            }
            var request = new SignInRequest(_session.Options.Name, suggested, true, gateway, false);
            SignInAnswer? answer = Ask(() => _session._host.AskSignInAsync(request), null);
            // A blank user name counts as a cancel. UserCancelled is set only when the user
            // declined, not when a teardown cancelled the question.
            if (answer is null || answer.User.Trim().Length == 0)
            {
                if (!_abandoned)
                {
                    UserCancelled = true;
                }
                return null;
            }
            string typed = answer.User.Trim();
            if (answer.Remember)
            {
                try
                {
                    // A failure to save the password is ignored, and sign-in proceeds with the
                    // typed password.
                    _session._host.SavePassword(RdpUser.PasswordKey(typed), answer.Password);
                }
                catch (Exception)
                {
                }
            }
            (string accountUser, string accountDomain) = RdpUser.Split(typed);
            return new RdpCredentials(accountUser, accountDomain, answer.Password);
        }

        public int VerifyCertificate(string host, int port, string name, string subject, string issuer,
                                     string fingerprint, bool changed, bool mismatch)
        {
            // With a resolved address, the host, the port and the name mismatch are all re-derived
            // from the typed host before the store is consulted.
            if (_session.Options.ConnectAddress is not null)
            {
                // The certificate is checked against the typed host, not the address resolved for it.
                host = _session.Options.Host;
                port = _session.Options.Port;
                mismatch = name.Length > 0 && !RdpCertificateStore.NameMatches(name, host);
            }
            RdpCertificateState state = _session._certificates.Check(host, port, fingerprint);
            if (state == RdpCertificateState.Trusted)
            {
                // Every accepted case returns 2 and a refusal returns 0.
                return 2;
            }
            var question = new CertificateQuestion(host, name, issuer, fingerprint,
                changed || state == RdpCertificateState.Changed, mismatch);
            CertificateTrust answer = Ask(() => _session._host.AskCertificateAsync(question),
                                          CertificateTrust.Cancel);
            switch (answer)
            {
                case CertificateTrust.Always:
                    // Always stores the fingerprint for this host and port, while Once accepts
                    // without storing it.
                    _session._certificates.Trust(host, port, fingerprint, name);
                    return 2;
                case CertificateTrust.Once:
                    return 2;
                default:
                    if (!_abandoned)
                    {
                        UserCancelled = true;
                    }
                    return 0;
            }
        }
    }
}
