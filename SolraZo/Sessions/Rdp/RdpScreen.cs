namespace SolraZo.Sessions.Rdp;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SolraZo.Core.Rdp;
using SolraZo.Core.Sessions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>One RDP session: the desktop, the pointer, and the keyboard and mouse going back.</summary>
internal sealed class RdpScreen : Control {
	private readonly RdpSession _session;

	// The rectangles Flush hands back: the same list serves every frame.
	private readonly List<RdpRect> _copied = [];
	private readonly DispatcherTimer _clipboardTimer = new() { Interval = TimeSpan.FromSeconds(1) };
	private WriteableBitmap _bitmap;
	private Cursor _remoteCursor;
	private TopLevel _topLevel;
	private Window _window;
	private bool _shutDown;

	// The wheel's remainder, in ticks: a touchpad small steps accumulate instead of vanishing.
	private double _wheelX, _wheelY;

	public RdpScreen(RdpSession session) {
		_session = session;
		Focusable = true;
		ClipToBounds = true;
		session.FrameChanged += Refresh;
		session.DesktopSizeChanged += Refresh;
		session.PointerChanged += SetRemoteCursor;
		session.ClipboardTextReceived += ClipboardTextFromServer;
		session.ClipboardFilesReceived += ClipboardFilesFromServer;
		session.StatusChanged += StatusChanged;
		_clipboardTimer.Tick += (_, _) => AnnounceClipboard(false);
		DragDrop.SetAllowDrop(this, true);
		AddHandler(DragDrop.DragOverEvent, DragOver, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
		AddHandler(DragDrop.DropEvent, Drop, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
	}

	/// <summary>The tab is gone; stop touching the engine.</summary>
	public void Shutdown() {
		// Set first, so that any engine event still arriving during the teardown finds the screen
		// already shut.
		_shutDown = true;
		_clipboardTimer.Stop();
		// Shutdown only forgets what is held. Unlike KeyboardLeft, it sends no releases to the
		// session.
		ForgetInput();
		Cursor = Cursor.Default;
		_remoteCursor?.Dispose();
		_remoteCursor = null;
		_bitmap?.Dispose();
		_bitmap = null;
	}

	private bool Connected => !_shutDown && _session.Status == SessionStatus.Connected;

	private bool UnicodeInput => _session.Options.UnicodeInput;

	private void StatusChanged() {
		if (_shutDown)
			return;
		if (_session.Status == SessionStatus.Connected) {
			// What either side still holds is no longer known.
			_announcedText = _announcedFiles = null;
			RequestResize();
			if (HasKeyboard)
				KeyboardArrived();
		} else {
			_clipboardTimer.Stop();
			ForgetInput();       // Nothing ever arrives for a key we still hold.
			// A Default shape with no pixels falls through to Cursor.Default below.
			SetRemoteCursor(new(RdpPointerKind.Default, null, 0, 0, 0, 0));   // The local arrow again.
		}
		InvalidateVisual();
	}

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
		base.OnAttachedToVisualTree(e);
		_topLevel = TopLevel.GetTopLevel(this);
		_window = _topLevel as Window;
		if (_topLevel != null)
			_topLevel.ScalingChanged += ScalingChanged;
		if (_window != null) {
			_window.Activated += WindowActivated;
			_window.Deactivated += WindowDeactivated;
		}
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) {
		if (_topLevel != null)
			_topLevel.ScalingChanged -= ScalingChanged;
		if (_window != null) {
			_window.Activated -= WindowActivated;
			_window.Deactivated -= WindowDeactivated;
		}
		_topLevel = null;
		_window = null;
		// A detached screen releases everything it holds on the server, like a lost focus.
		KeyboardLeft();
		base.OnDetachedFromVisualTree(e);
	}

	/// <summary>The screen, in the display's own pixels, with the render scale that turned it.</summary>
	public (int Width, int Height, int Percent) DevicePixels() => DevicePixels(this);

	/// <summary>Any control's, in the display's pixels - the main window sizes itself this way too.</summary>
	public static (int Width, int Height, int Percent) DevicePixels(Control control) {
		double scale = TopLevel.GetTopLevel(control)?.RenderScaling ?? 1;
		// A scale that is missing, zero, negative or NaN would give zero or NaN sizes. One is used
		// in its place.
		if (scale <= 0 || double.IsNaN(scale)) scale = 1;
		// A control of 800×600 at scale 1.25 reports 1000×750 and 125.
		return ((int) Math.Round(control.Bounds.Width * scale),
			(int) Math.Round(control.Bounds.Height * scale),
			(int) Math.Round(scale * 100));
	}

	/// <summary>A resolution of our own, so the window's edges are the server's: every pixel there is a pixel seen.</summary>
	protected override void OnSizeChanged(SizeChangedEventArgs e) {
		base.OnSizeChanged(e);
		RequestResize();
		InvalidateVisual();
	}

	private void ScalingChanged(object sender, EventArgs e) => RequestResize();

	/// <summary>A new desktop size, asked at every size the window is given.</summary>
	private void RequestResize() {
		// Before the control is attached there is no render scale to measure the size with, so
		// nothing is requested.
		if (_shutDown || _topLevel is null)
			return;
		(int w, int h, int percent) = this.DevicePixels();
		(int width, int height, int p) = RdpDesktopSize.For(w, h, percent, _session.Options.FullResolution);
		_session.RequestResize(width, height, p);
	}

	// The bitmap always has exactly the desktop's size, which the display shows in full:
	// the damage the server names is the finest unit there is.
	private void Refresh() {
		if (_shutDown)
			return;

		(int w, int h) = _session.Frames.Size;
		if (w <= 0 || h <= 0) {        // The session is gone: so is the screen.
			_bitmap?.Dispose();
			_bitmap = null;
			InvalidateVisual();
			return;
		}

		try {
			if (_bitmap is null || _bitmap.PixelSize.Width != w || _bitmap.PixelSize.Height != h) {
				_bitmap?.Dispose();
				_bitmap = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96),
					PixelFormats.Bgra8888, AlphaFormat.Opaque);
				// A fresh bitmap holds no pixels, so the next Flush must copy the whole frame and
				// not only the latest damage.
				_session.Frames.Invalidate();   // A bitmap with nothing in it.
			}
			using ILockedFramebuffer frame = _bitmap.Lock();
			// The rectangles Flush copied are written into _copied. Only a false return skips the
			// redraw.
			if (!_session.Frames.Flush(frame.Address, frame.RowBytes, w, h, _copied))
				return;      // Nothing arrived since the last draw: there is nothing new to show.
		} catch (Exception) {
			return;           // Mid-disposal: there is nothing left to draw to.
		}

		InvalidateVisual();
	}

	/// <summary>Where the desktop is seen, in this control's (device independent) space.</summary>
	private Rect DesktopRect {
		get {
			Rect bounds = Bounds;
			WriteableBitmap bitmap = _bitmap;
			if (bitmap is null || bounds.Width <= 0 || bounds.Height <= 0)
				return new(bounds.Size);

			double scale = _topLevel?.RenderScaling ?? 1;
			if (scale <= 0)
				scale = 1;

			// The common case: the desktop is as many pixels as the control is - exact
			// pixels are what a desktop is for, and none of the scaling below applies.
			// One pixel narrower still counts as the same size.
			int pw = (int) Math.Round(bounds.Width * scale);
			int ph = (int) Math.Round(bounds.Height * scale);
			// A desktop may come back one pixel narrower than asked. A 1001-pixel control showing
			// a 1000-pixel desktop at scale 1 still takes this exact path, with a 1000-wide rect.
			if (bitmap.PixelSize.Height == ph
				&& bitmap.PixelSize.Width is int w && (w == pw || w == pw - 1))
				return new(0, 0, w / scale, ph / scale);

			// Any other size: shown whole, centred, scaled with the window's edges.
			double factor = Math.Min(bounds.Width / bitmap.PixelSize.Width,
				bounds.Height / bitmap.PixelSize.Height);
			double width = bitmap.PixelSize.Width * factor;
			double height = bitmap.PixelSize.Height * factor;
			return new((bounds.Width - width) / 2, (bounds.Height - height) / 2, width, height);
		}
	}

	public override void Render(DrawingContext context) {
		context.FillRectangle(Brushes.Black, new(Bounds.Size));
		WriteableBitmap bitmap = _bitmap;
		if (bitmap is null)
			return;

		Rect rect = DesktopRect;

		// When the screen's size in exact pixels is the desktop's - the common case by
		// construction - the nearest pixels are the right ones: no interpolation that smears
		// the text. Any other size is scaled smoothly.
		double scale = _topLevel?.RenderScaling ?? 1;
		// Within half a device pixel each way counts as exact. Any larger gap means the image is
		// really being scaled.
		bool exact = Math.Abs(rect.Width * scale - bitmap.PixelSize.Width) < 0.5
			&& Math.Abs(rect.Height * scale - bitmap.PixelSize.Height) < 0.5;
		using DrawingContext.PushedState _ = context.PushRenderOptions(new RenderOptions {
			BitmapInterpolationMode = exact ? BitmapInterpolationMode.None
				: BitmapInterpolationMode.HighQuality,
		});
		context.DrawImage(bitmap, new(0, 0, bitmap.PixelSize.Width, bitmap.PixelSize.Height), rect);
	}

	/// <summary>A point of this control, in the desktop's own pixels - whatever its resolution and however the window was resized.</summary>
	private (int X, int Y) RemotePoint(Point p) {
		Rect rect = DesktopRect;
		(int width, int height) = _session.DesktopSize;
		if (rect.Width <= 0 || rect.Height <= 0 || width <= 0 || height <= 0)
			return (0, 0);
		// With that rect (0, 30, 960, 540) and a 1920×1080 desktop, the point (480, 300) maps to
		// (960, 540).
		double x = (p.X - rect.X) / rect.Width * width;
		double y = (p.Y - rect.Y) / rect.Height * height;
		// The clamp keeps the result inside the desktop: a point on the right edge would map to x
		// = 1920 and is sent as 1919. Points over the black bars land on the nearest edge.
		return ((int) Math.Clamp(x, 0, width - 1), (int) Math.Clamp(y, 0, height - 1));
	}

	// --- The local mouse ----------------------------------------------------

	/// <summary>The buttons the tab holds pressed on the server.</summary>
	private readonly HashSet<int> _buttonsDown = [];

	/// <summary>Brings the server's buttons in line with the button states the pointer reports.</summary>
	private void SyncButtons(PointerPointProperties properties, int x, int y) {
		// The order of this list is the button numbering Button() uses: 0 left, 1 right, 2 middle,
		// 3 and 4 the extra buttons. The two must change together.
		Span<bool> held = stackalloc bool[] {
			properties.IsLeftButtonPressed, properties.IsRightButtonPressed, properties.IsMiddleButtonPressed,
			properties.IsXButton1Pressed, properties.IsXButton2Pressed,
		};
		for (int button = 0; button < held.Length; button++) {
			// Add and Remove report whether the state really changed, so a button already known as
			// held is never pressed twice and an unknown one is never released.
			if (held[button] && _buttonsDown.Add(button))
				_session.MouseButton(button, true, x, y);
			else if (!held[button] && _buttonsDown.Remove(button))
				_session.MouseButton(button, false, x, y);
		}
	}

	private static int? Button(PointerUpdateKind kind) => kind switch {
		PointerUpdateKind.LeftButtonPressed or PointerUpdateKind.LeftButtonReleased => 0,
		PointerUpdateKind.RightButtonPressed or PointerUpdateKind.RightButtonReleased => 1,
		PointerUpdateKind.MiddleButtonPressed or PointerUpdateKind.MiddleButtonReleased => 2,
		PointerUpdateKind.XButton1Pressed or PointerUpdateKind.XButton1Released => 3,
		PointerUpdateKind.XButton2Pressed or PointerUpdateKind.XButton2Released => 4,
		_ => null,
	};

	protected override void OnPointerMoved(PointerEventArgs e) {
		base.OnPointerMoved(e);
		if (!Connected)
			return;
		PointerPoint point = e.GetCurrentPoint(this);
		(int x, int y) = RemotePoint(point.Position);
		_session.MouseMove(x, y);
		SyncButtons(point.Properties, x, y);
	}

	protected override void OnPointerPressed(PointerPressedEventArgs e) {
		base.OnPointerPressed(e);
		// The surface takes the keyboard for good - see OnGotFocus.
		Focus(NavigationMethod.Unspecified);
		if (!Connected)
			return;
		PointerPoint point = e.GetCurrentPoint(this);
		(int x, int y) = RemotePoint(point.Position);

		// A modifier still held back goes out before the click: it is used with it.
		FlushHeldModifiers();

		// Two buttons can come close enough together that the second press arrives
		// before the first release: finish what went unanswered.
		_session.MouseMove(x, y);
		if (Button(point.Properties.PointerUpdateKind) is int button) {
			// The button is still marked down from a press whose release never came. A release
			// goes first so the server sees a whole click followed by a new press.
			if (!_buttonsDown.Add(button))
				_session.MouseButton(button, false, x, y);
			_session.MouseButton(button, true, x, y);
		}
		SyncButtons(point.Properties, x, y);
		e.Handled = true;
	}

	protected override void OnPointerReleased(PointerReleasedEventArgs e) {
		base.OnPointerReleased(e);
		if (!Connected)
			return;
		PointerPoint point = e.GetCurrentPoint(this);
		(int x, int y) = RemotePoint(point.Position);
		// Only a button this screen pressed on the server is released there. A release that began
		// outside the control sends nothing.
		if (Button(point.Properties.PointerUpdateKind) is int button && _buttonsDown.Remove(button))
			_session.MouseButton(button, false, x, y);
		SyncButtons(point.Properties, x, y);
		e.Handled = true;
	}

	/// <summary>Capture gone: the interaction is over - every button still held is released on the server, or the server would read it as a drag.</summary>
	protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e) {
		base.OnPointerCaptureLost(e);
		ReleaseButtons();
	}

	private void ReleaseButtons() {
		if (_buttonsDown.Count == 0)
			return;
		// No position of the pointer's: the capture can go while the pointer is outside
		// the desktop, and clamping a stale position to the desktop would release the
		// button somewhere it does not belong.
		foreach (int button in _buttonsDown)
			_session.MouseButton(button, false, 0, 0);
		_buttonsDown.Clear();
	}

	// A touchpad sends small deltas many times a second: the fractions accumulate here
	// until a sendable step is due, and the remainder waits for the next event rather
	// than being rounded away.
	protected override void OnPointerWheelChanged(PointerWheelEventArgs e) {
		base.OnPointerWheelChanged(e);
		if (!Connected)
			return;
		(int x, int y) = RemotePoint(e.GetPosition(this));
		// One notch of a wheel is 120 ticks, so a touchpad's 0.05 adds 6 ticks: too little to send
		// alone, it waits in _wheelY until a later event tops it up.
		_wheelY += e.Delta.Y * 120;
		// Horizontal wheels report the other way round from vertical.
		_wheelX -= e.Delta.X * 120;
		_wheelY = SendWheel(_wheelY, horizontal: false, x, y);
		_wheelX = SendWheel(_wheelX, horizontal: true, x, y);
		e.Handled = true;
	}

	private double SendWheel(double pending, bool horizontal, int x, int y) {
		// Anything under 12 ticks, a tenth of a notch, stays pending. A negative remainder such as
		// -5 is kept the same way, so the direction is not lost.
		while (Math.Abs(pending) >= 12) {
			// No single message carries more than two notches. A pending 420 goes out as 240, then
			// 180, leaving 0.
			int delta = (int) Math.Clamp(pending, -240, 240);
			_session.MouseWheel(delta, horizontal, x, y);
			pending -= delta;
		}
		return pending;
	}

	// The shape arrives decoded to RGBA: one path for every cursor the server sends.
	private unsafe void SetRemoteCursor(RdpPointerShape shape) {
		if (_shutDown)
			return;
		Cursor cursor = null;
		try {
			if (shape.Kind == RdpPointerKind.Image && shape.Rgba is byte[] rgba && shape.Width > 0 && shape.Height > 0)
				fixed (byte* pixels = rgba) {
					// The cursor keeps its own copy: the bitmap and the pin end here.
					using Bitmap bitmap = new(PixelFormats.Rgba8888, AlphaFormat.Unpremul, (IntPtr) pixels,
						new PixelSize(shape.Width, shape.Height), new Vector(96, 96), shape.Width * 4);
					// A hotspot outside the image is pulled to its nearest edge: Cursor requires a
					// point within the bitmap.
					cursor = new(bitmap, new PixelPoint(Math.Clamp(shape.HotX, 0, shape.Width - 1),
						Math.Clamp(shape.HotY, 0, shape.Height - 1)));
				}
			else if (shape.Kind == RdpPointerKind.Hidden)
				cursor = new(StandardCursorType.None);
		} catch (Exception) {
			cursor = null;         // A shape no platform accepts: the arrow is the honest fallback.
		}
		// The new cursor is in place before the old one is disposed, so the control never shows a
		// disposed cursor.
		Cursor = cursor ?? Cursor.Default;
		_remoteCursor?.Dispose();
		_remoteCursor = cursor;   // The previous cursor is one Avalonia may no longer hold.
	}

	// --- The keyboard -------------------------------------------------------

	/// <summary>Every key the tab holds down, with the scancode sent for it - so its release names the same one.</summary>
	private readonly Dictionary<PhysicalKey, RdpScancode> _keysDown = [];

	/// <summary>Keys that travel as text instead: their release must not go out as a scancode.</summary>
	private readonly HashSet<PhysicalKey> _textKeys = [];

	/// <summary>A Right Alt held while typing as text: sent only once a key that is not text follows.</summary>
	private bool _altGrHeld;

	/// <summary>Whether its press went to the server.</summary>
	private bool _altGrSent;

	/// <summary>The Super key held, its press deferred until it is known what it is used with.</summary>
	private PhysicalKey? _superHeld;

	/// <summary>What was sent of it: the deferred key-down, or the release of whatever was.</summary>
	private bool _superSent;

	/// <summary>A text key that might still announce itself as text: settled by the next TextInput, or by the next key.</summary>
	private (PhysicalKey Key, string Symbol)? _awaitingText;

	/// <summary>TextInput has delivered real text: from here it decides which keys are text.</summary>
	private bool _textEventsSeen;

	protected override void OnKeyDown(KeyEventArgs e) {
		base.OnKeyDown(e);
		if (!Connected)
			return;
		PhysicalKey key = e.PhysicalKey;

		// Nothing physical to place (a composition committing): with text input the text
		// event will carry it.
		if (key == PhysicalKey.None) {
			// Without text input nothing can be sent for such a key. It is claimed anyway, so the
			// local window does not act on it.
			if (!UnicodeInput)
				e.Handled = true;
			return;
		}

		string name = key.ToString();

		// Whatever signal follows came after the key that awaited its text.
		SettleAwaitedText();

		// Super's press only waits: it goes out the moment it is used with something else -
		// another key, a click. What ends unused is sent on release as one whole stroke,
		// unless client shortcuts keep it here.
		if (key is PhysicalKey.MetaLeft or PhysicalKey.MetaRight) {
			// Repeated key-downs of a held Super change nothing. Only the first one is recorded.
			if (_superHeld is null) {
				_superHeld = key;
				_superSent = false;
			}
			e.Handled = true;
			return;
		}

		// Right Alt while typing as text: held back, it may only be choosing a character.
		if (key == PhysicalKey.AltRight && UnicodeInput) {
			_altGrHeld = true;
			e.Handled = true;
			return;
		}

		// Super goes out before the key it is used with, so the server sees Win held when that key
		// arrives.
		if (_superHeld is PhysicalKey held && !_superSent) {
			_superSent = true;
			_session.Key(held == PhysicalKey.MetaRight ? RdpScancodes.RightWindows : RdpScancodes.LeftWindows, true);
		}

		// A key that makes text, with no shortcut modifier around it, travels as its
		// character: the server's layout need not be the client's. The character comes
		// with the TextInput that follows, or is settled by the next key.
		bool shortcut = (e.KeyModifiers & (KeyModifiers.Alt | KeyModifiers.Control | KeyModifiers.Meta)) != 0 || _superSent;
		// The key is left unhandled so the platform can still raise TextInput for it. Its scancode
		// is never sent.
		if (UnicodeInput && !shortcut && RdpScancodes.MakesText(name)) {
			_textKeys.Add(key);
			// Once real TextInput has been seen, the key's symbol is never typed from here, so a
			// character is not sent twice.
			if (_textEventsSeen)
				return;             // Settled like a composed key: TextInput brings the character.
			_awaitingText = (key, e.KeySymbol);
			return;
		}

		// A held Right Alt turns out to be a modifier: its press goes first.
		if (_altGrHeld && !_altGrSent) {
			_altGrSent = true;
			_session.Key(RdpScancodes.RightAlt, true);
		}

		// Claimed here: the key must not also act on the local window.
		e.Handled = true;
		// A key that was text on an earlier press may now be a shortcut. Dropping it from
		// _textKeys lets its release go out as a scancode.
		_textKeys.Remove(key);     // A press again: its release will name this scancode.

		// Pause/Break: sent as one complete stroke, never held down.
		if (RdpScancodes.IsPause(name)) {
			_session.KeyPause();
			return;
		}

		if (RdpScancodes.From(name) is not RdpScancode scan)
			return;
		// The release looks the scancode up here, so a change in how the key maps cannot release a
		// different scancode.
		_keysDown[key] = scan;     // What the server was told: the release must match.
		_session.Key(scan, true);
	}

	protected override void OnKeyUp(KeyEventArgs e) {
		base.OnKeyUp(e);
		PhysicalKey key = e.PhysicalKey;

		// The release of the key that awaits its text: no text is coming for it anymore.
		if (_awaitingText?.Key == key)
			SettleAwaitedText();

		// With no Super held, _superHeld is null and never equals a key.
		if (key == _superHeld) {
			RdpScancode windows = key == PhysicalKey.MetaRight
				? RdpScancodes.RightWindows : RdpScancodes.LeftWindows;
			// A Super that went out is released; one used for nothing is sent as a whole
			// stroke, unless client shortcuts keep it here.
			if (_superSent)
				_session.Key(windows, false);
			else if (!_session.Options.ClientShortcuts) {
				_session.Key(windows, true);
				_session.Key(windows, false);
			}
			_superHeld = null;
			_superSent = false;
			e.Handled = true;
			return;
		}

		if (key == PhysicalKey.AltRight && _altGrHeld) {
			if (_altGrSent)
				_session.Key(RdpScancodes.RightAlt, false);
			_altGrHeld = false;
			_altGrSent = false;
			e.Handled = true;
			return;
		}

		// Its release is text, and always its own event - never a scancode up.
		if (_textKeys.Remove(key))
			return;

		// Only what was pressed on the server is released there.
		if (!_keysDown.Remove(key, out RdpScancode scan))
			return;
		_session.Key(scan, false);
		e.Handled = true;
	}

	protected override void OnTextInput(TextInputEventArgs e) {
		base.OnTextInput(e);
		if (!Connected || !UnicodeInput)
			return;
		// After the first TextInput the key symbol fallback in SettleAwaitedText never types again
		// for this screen.
		_textEventsSeen = true;                 // From now on it decides what is text.
		_awaitingText = null;                   // The awaited key brought its own character.
		if (IsText(e.Text))
			_session.Type(e.Text);
		e.Handled = true;                       // "Handled" here means the client should not compose this text again.
	}

	/// <summary>Whether a text event's text has a Unicode key of its own to travel as.</summary>
	private static bool IsText(string text) {
		if (string.IsNullOrEmpty(text))
			return false;
		foreach (char c in text)
			if (c < ' ' || c == '\u007F' || c is >= '\uF700' and <= '\uF8FF')
				return false;    // A control or a platform-private function key: no Unicode key for it.
		return true;
	}

	/// <summary>Modifiers held back go out with what they are used with - before the click at the latest.</summary>
	private void FlushHeldModifiers() {
		if (_superHeld is PhysicalKey held && !_superSent) {
			_superSent = true;
			_session.Key(held == PhysicalKey.MetaRight
				? RdpScancodes.RightWindows : RdpScancodes.LeftWindows, true);
		}
		if (_altGrHeld && !_altGrSent) {
			_altGrSent = true;
			_session.Key(RdpScancodes.RightAlt, true);
		}
	}

	/// <summary>Settles the awaited text at this moment: unless text events decide it, the key's symbol is typed now.</summary>
	private void SettleAwaitedText() {
		if (_awaitingText is not { } awaited)
			return;
		_awaitingText = null;
		// The symbol is typed only while no TextInput has ever arrived. This covers a platform
		// that sends key events without text events.
		if (!_textEventsSeen && IsText(awaited.Symbol))
			_session.Type(awaited.Symbol);
	}

	/// <summary>Releases everything held - focus left, or the tab is gone. The server must never be left holding a key, wherever the client's focus went.</summary>
	private void ReleaseEverything() {
		// Every held key is released first, then Super, then Right Alt, then the mouse buttons.
		// ForgetInput then clears the state, so a second call sends nothing.
		foreach (RdpScancode scan in _keysDown.Values)
			_session.Key(scan, false);
		if (_superSent)
			_session.Key(_superHeld == PhysicalKey.MetaRight
				? RdpScancodes.RightWindows : RdpScancodes.LeftWindows, false);
		if (_altGrSent)
			_session.Key(RdpScancodes.RightAlt, false);
		ReleaseButtons();        // The mouse buttons too.
		ForgetInput();
	}

	/// <summary>Forgets everything held, without telling the server - for when the session lost it: gone they hold nothing too.</summary>
	private void ForgetInput() {
		_keysDown.Clear();
		_textKeys.Clear();
		_buttonsDown.Clear();
		_superHeld = null;
		_superSent = false;
		_altGrHeld = false;
		_altGrSent = false;
		_awaitingText = null;
		_wheelX = _wheelY = 0;
	}

	/// <summary>Whether keystrokes are going to this screen - the surface's own focus, and the window's.</summary>
	private bool HasKeyboard => IsFocused && (_window?.IsActive ?? _topLevel != null);

	// The keyboard is the session's while this screen has the focus and its window is active.
	protected override void OnGotFocus(FocusChangedEventArgs e) {
		base.OnGotFocus(e);
		if (HasKeyboard)
			KeyboardArrived();
	}

	protected override void OnLostFocus(FocusChangedEventArgs e) {
		base.OnLostFocus(e);
		KeyboardLeft();
	}

	private void WindowActivated(object sender, EventArgs e) {
		if (IsFocused)
			KeyboardArrived();
	}

	private void WindowDeactivated(object sender, EventArgs e) => KeyboardLeft();

	private void KeyboardArrived() {
		if (!Connected)
			return;
		(bool caps, bool num) = RdpLocalKeyboard.Locks();
		// The local Caps Lock and Num Lock states go with the focus, so the server's lock keys
		// match the keyboard being typed on.
		_session.FocusIn(caps, num);
		if (!_session.Options.Clipboard)
			return;
		AnnounceClipboard(false);
		// And every second after, while the keyboard stays here.
		_clipboardTimer.Start();
	}

	private void KeyboardLeft() {
		_clipboardTimer.Stop();
		// After Shutdown nothing more is sent to the session. The state was already cleared there
		// without telling the server.
		if (!_shutDown)
			ReleaseEverything();
	}

	// --- The clipboard ------------------------------------------------------

	/// <summary>What the server was last told, or last told us: the same content is not announced again.</summary>
	private string _announcedText;

	private string _announcedFiles;

	/// <summary>A read of the local clipboard is under way.</summary>
	private bool _announcing;

	private IClipboard Clipboard => (_topLevel ?? TopLevel.GetTopLevel(this))?.Clipboard;

	/// <summary>The local clipboard goes to the server when it changed, or always when forced.</summary>
	private async void AnnounceClipboard(bool force) {
		// The timer ticks every second and the read is asynchronous. Without this flag a slow read
		// would let the next tick start a second one.
		if (_announcing || !Connected || !_session.Options.Clipboard || Clipboard is not IClipboard clipboard)
			return;
		_announcing = true;
		try {
			(string text, string files) = await RdpLocalClipboard.ReadAsync(clipboard);
			// The session may have dropped during the await.
			if (!Connected)
				return;
			// File lists go through SameFiles rather than plain string equality.
			if (!force && text == _announcedText && RdpLocalClipboard.SameFiles(files, _announcedFiles))
				return;
			_announcedText = text;
			_announcedFiles = files;
			_session.SetLocalClipboard(text, files);
		} catch (Exception) {
			// Unreadable this time: the next tick tries again.
		} finally {
			_announcing = false;
		}
	}

	/// <summary>The server's copied text becomes the local clipboard's.</summary>
	private async void ClipboardTextFromServer(string text) {
		if (_shutDown || Clipboard is not IClipboard clipboard)
			return;
		// Recording the server's text as announced stops the next tick from sending the same text
		// straight back.
		_announcedText = text;
		_announcedFiles = null;
		try {
			await clipboard.SetTextAsync(text);
		} catch (Exception) {
			// The clipboard just stays as it was.
		}
	}

	private static readonly DataFormat<byte[]> UriListBytes = DataFormat.CreateBytesPlatformFormat("text/uri-list");

	/// <summary>The GNOME file managers' own format for copied files.</summary>
	private static readonly DataFormat<byte[]> GnomeCopiedFiles = DataFormat.CreateBytesPlatformFormat("x-special/gnome-copied-files");

	/// <summary>The local clipboard becomes these files, so that a paste delivers them - the other side of <see cref="AnnounceClipboard"/>.</summary>
	private async void ClipboardFilesFromServer(string uriList) {
		if (_shutDown || Clipboard is not IClipboard clipboard
			|| RdpLocalClipboard.UriList(uriList.Split('\n')) is not string files)
			return;
		_announcedText = null;
		_announcedFiles = files;
		try {
			IStorageProvider provider = (_topLevel ?? TopLevel.GetTopLevel(this))?.StorageProvider;
			DataTransfer data = new();
			byte[] gnome = Encoding.UTF8.GetBytes("copy\n" + files.Replace("\r\n", "\n").TrimEnd('\n'));
			foreach (string path in files.Split("\r\n", StringSplitOptions.RemoveEmptyEntries)) {
				IStorageItem item = null;
				if (provider is not null && Uri.TryCreate(path, UriKind.Absolute, out Uri uri))
					item = await provider.TryGetFileFromPathAsync(uri)
						?? (IStorageItem) await provider.TryGetFolderFromPathAsync(uri);
				if (item is null)
					continue;
				DataTransferItem entry = new();
				entry.Set(DataFormat.File, item);
				// The file managers' own format, carried once, by the first item.
				if (data.Items.Count == 0)
					entry.Set(GnomeCopiedFiles, gnome);
				data.Add(entry);
			}
			// A consumer that reads the URI text instead of the storage items still finds them.
			if (data.Items.Count == 0) {
				DataTransferItem entry = new();
				entry.Set(UriListBytes, Encoding.UTF8.GetBytes(files));
				entry.Set(GnomeCopiedFiles, gnome);
				data.Add(entry);
			}
			// Each await may have outlived the tab.
			if (!_shutDown)
				await clipboard.SetDataAsync(data);
		} catch (Exception) {
			// The transaction is over; the clipboard just stays as it was.
		}
	}

	/// <summary>The drop's files as a URI list, or null if it carries none.</summary>
	private static string DroppedFiles(DragEventArgs e) {
		try {
			return RdpLocalClipboard.UriList(e.DataTransfer.TryGetFiles()
				?.Select(item => item.Path.IsAbsoluteUri ? item.Path.AbsoluteUri : null));
		} catch (Exception) {
			return null;   // A drop the platform cannot read: the same "nothing droppable" it would be.
		}
	}

	private void DragOver(object sender, DragEventArgs e) {
		e.DragEffects = Connected && _session.Options.Clipboard && DroppedFiles(e) is not null
			? DragDropEffects.Copy : DragDropEffects.None;
		e.Handled = true;
	}

	private void Drop(object sender, DragEventArgs e) {
		e.Handled = true;
		if (!Connected || !_session.Options.Clipboard || DroppedFiles(e) is not string uriList)
			return;
		(int x, int y) = RemotePoint(e.GetPosition(this));
		_window?.Activate();        // The drop's keyboard is the session's.
		Focus(NavigationMethod.Unspecified);
		_announcedText = null;
		_announcedFiles = uriList;   // The drop becomes the clipboard too: the paste that follows must land.
		_session.PasteFilesAsync(uriList, x, y);
	}
}
