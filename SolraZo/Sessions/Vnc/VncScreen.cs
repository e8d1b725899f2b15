namespace SolraZo.Sessions.Vnc;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using SolraZo.Core.Vnc;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// One VNC session's screen: the remote frame buffer and cursor, and the pointer, wheel, keys and
/// clipboard text going back.
/// </summary>
internal sealed class VncScreen : Control {
	private readonly VncClient _client;
	private readonly DispatcherTimer _clipboardTimer = new() { Interval = TimeSpan.FromSeconds(1) };
	// The keysym each held key was sent as, so its release goes out as the same one.
	private readonly Dictionary<PhysicalKey, uint> _keysDown = [];
	// Right Alt is held and not yet sent: it may only be choosing a character.
	private bool _altGrHeld;
	private WriteableBitmap? _bitmap;
	private Cursor? _remoteCursor;
	private int _buttons;
	private (int X, int Y) _pointer;
	private string? _clipboardText;
	private bool _readingClipboard;
	private bool _shutDown;

	public VncScreen(VncClient client) {
		_client = client;
		Focusable = true;
		ClipToBounds = true;
		_clipboardTimer.Tick += (_, _) => SendClipboard();
	}

	/// <summary>The tab is gone: nothing more is drawn or sent.</summary>
	public void Shutdown() {
		_shutDown = true;
		_clipboardTimer.Stop();
		_keysDown.Clear();
		Cursor = Cursor.Default;
		_remoteCursor?.Dispose();
		_remoteCursor = null;
		_bitmap?.Dispose();
		_bitmap = null;
	}

	/// <summary>Copies what changed in the frame buffer since the last call. Runs on the UI thread.</summary>
	public void Refresh() {
		if (_shutDown)
			return;
		VncFrame frame = _client.Frame;
		lock (frame.Sync) {
			int w = frame.Width, h = frame.Height;
			if (w <= 0 || h <= 0) {
				_bitmap?.Dispose();
				_bitmap = null;
			} else {
				bool whole = _bitmap is null || _bitmap.PixelSize.Width != w || _bitmap.PixelSize.Height != h;
				if (whole) {
					_bitmap?.Dispose();
					_bitmap = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96), PixelFormats.Bgra8888, AlphaFormat.Opaque);
				}
				bool dirty = frame.TakeDirty(out int x, out int y, out int dw, out int dh);
				if (whole)
					(x, y, dw, dh) = (0, 0, w, h);
				else if (!dirty)
					return;
				using ILockedFramebuffer target = _bitmap!.Lock();
				for (int row = y; row < y + dh; row++)
					Marshal.Copy(frame.Pixels, (row * w + x) * 4, target.Address + row * target.RowBytes + x * 4, dw * 4);
			}
		}
		InvalidateVisual();
	}

	/// <summary>The remote cursor replaces the local one over the screen; null brings back the arrow.</summary>
	public void SetCursor(VncCursor? cursor) {
		if (_shutDown)
			return;
		Cursor? old = _remoteCursor;
		_remoteCursor = null;
		if (cursor is { Width: > 0, Height: > 0 }) {
			using WriteableBitmap image = new(new PixelSize(cursor.Width, cursor.Height), new Vector(96, 96), PixelFormats.Bgra8888, AlphaFormat.Unpremul);
			using (ILockedFramebuffer target = image.Lock())
				for (int row = 0; row < cursor.Height; row++)
					Marshal.Copy(cursor.Pixels, row * cursor.Width * 4, target.Address + row * target.RowBytes, cursor.Width * 4);
			_remoteCursor = new Cursor(image, new PixelPoint(cursor.HotX, cursor.HotY));
		}
		Cursor = _remoteCursor ?? Cursor.Default;
		old?.Dispose();
	}

	private IClipboard? Clipboard => TopLevel.GetTopLevel(this)?.Clipboard;

	/// <summary>The server's copied text becomes the local clipboard's.</summary>
	public async void ClipboardFromServer(string text) {
		if (_shutDown || Clipboard is not IClipboard clipboard)
			return;
		// Remembered as sent, so the next tick does not send it straight back.
		_clipboardText = text;
		try {
			await clipboard.SetTextAsync(text);
		} catch (Exception) {
			// The clipboard just stays as it was.
		}
	}

	/// <summary>The local clipboard's text goes to the server whenever it changed.</summary>
	private async void SendClipboard() {
		if (_shutDown || _readingClipboard || Clipboard is not IClipboard clipboard)
			return;
		_readingClipboard = true;
		try {
			string? text = await clipboard.TryGetTextAsync();
			if (!_shutDown && !string.IsNullOrEmpty(text) && text != _clipboardText) {
				_clipboardText = text;
				_client.SendClipboard(text);
			}
		} catch (Exception) {
			// Unreadable this time: the next tick tries again.
		} finally {
			_readingClipboard = false;
		}
	}

	protected override void OnGotFocus(FocusChangedEventArgs e) {
		base.OnGotFocus(e);
		SendClipboard();
		_clipboardTimer.Start();
	}

	protected override void OnLostFocus(FocusChangedEventArgs e) {
		_clipboardTimer.Stop();
		// Nothing arrives for keys still held, so they are released on the server now.
		foreach (uint keysym in _keysDown.Values)
			_client.SendKey(keysym, false);
		_keysDown.Clear();
		_altGrHeld = false;
		base.OnLostFocus(e);
	}

	/// <summary>Where the screen is shown: whole, centred, never larger than its own pixels.</summary>
	private Rect ScreenRect {
		get {
			Rect bounds = Bounds;
			if (_bitmap is not WriteableBitmap bitmap || bounds.Width <= 0 || bounds.Height <= 0)
				return new(bounds.Size);
			double scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
			double factor = Math.Min(1 / scale, Math.Min(bounds.Width / bitmap.PixelSize.Width, bounds.Height / bitmap.PixelSize.Height));
			double w = bitmap.PixelSize.Width * factor, h = bitmap.PixelSize.Height * factor;
			return new((bounds.Width - w) / 2, (bounds.Height - h) / 2, w, h);
		}
	}

	public override void Render(DrawingContext context) {
		context.FillRectangle(Brushes.Black, new(Bounds.Size));
		if (_bitmap is WriteableBitmap bitmap)
			context.DrawImage(bitmap, new(0, 0, bitmap.PixelSize.Width, bitmap.PixelSize.Height), ScreenRect);
	}

	/// <summary>A point of this control in the remote screen's pixels, clamped to its edges.</summary>
	private (int X, int Y) RemotePoint(Point p) {
		Rect rect = ScreenRect;
		int width = _client.Frame.Width, height = _client.Frame.Height;
		if (rect.Width <= 0 || rect.Height <= 0 || width <= 0 || height <= 0)
			return (0, 0);
		return ((int) Math.Clamp((p.X - rect.X) / rect.Width * width, 0, width - 1),
			(int) Math.Clamp((p.Y - rect.Y) / rect.Height * height, 0, height - 1));
	}

	// --- The mouse: button 1 left, 2 middle, 3 right, 4 to 7 the wheel's up, down, left, right.

	private void SendPointer(PointerEventArgs e) {
		if (_shutDown)
			return;
		_pointer = RemotePoint(e.GetPosition(this));
		PointerPointProperties buttons = e.GetCurrentPoint(this).Properties;
		_buttons = (buttons.IsLeftButtonPressed ? 1 : 0) | (buttons.IsMiddleButtonPressed ? 2 : 0) | (buttons.IsRightButtonPressed ? 4 : 0);
		_client.SendPointer(_pointer.X, _pointer.Y, _buttons);
	}

	protected override void OnPointerMoved(PointerEventArgs e) {
		base.OnPointerMoved(e);
		SendPointer(e);
	}

	protected override void OnPointerPressed(PointerPressedEventArgs e) {
		base.OnPointerPressed(e);
		Focus();
		SendPointer(e);
		e.Handled = true;
	}

	protected override void OnPointerReleased(PointerReleasedEventArgs e) {
		base.OnPointerReleased(e);
		SendPointer(e);
		e.Handled = true;
	}

	protected override void OnPointerWheelChanged(PointerWheelEventArgs e) {
		base.OnPointerWheelChanged(e);
		if (_shutDown)
			return;
		_pointer = RemotePoint(e.GetPosition(this));
		// Each step is a press and release of the wheel's button.
		void Steps(double delta, int less, int more) {
			for (int i = 0; i < Math.Min(10, (int) Math.Round(Math.Abs(delta))); i++) {
				_client.SendPointer(_pointer.X, _pointer.Y, _buttons | (delta > 0 ? less : more));
				_client.SendPointer(_pointer.X, _pointer.Y, _buttons);
			}
		}
		Steps(e.Delta.Y, 8, 16);
		Steps(e.Delta.X, 32, 64);
		e.Handled = true;
	}

	// --- The keyboard -------------------------------------------------------

	protected override void OnKeyDown(KeyEventArgs e) {
		if (_shutDown) {
			e.Handled = true;
			return;
		}
		// Right Alt may only be AltGr choosing a character: it goes out once a key follows that is
		// sent as a key.
		if (e.PhysicalKey == PhysicalKey.AltRight) {
			_altGrHeld = true;
			e.Handled = true;
			return;
		}
		// A key that types is left unhandled, so the platform raises TextInput with what it typed.
		if (!SentAsKey(e))
			return;
		e.Handled = true;
		if (Keysym(e) is not uint keysym)
			return;
		if (_altGrHeld && !_keysDown.ContainsKey(PhysicalKey.AltRight))
			Press(PhysicalKey.AltRight, 0xffea);
		Press(e.PhysicalKey, keysym);
	}

	private void Press(PhysicalKey key, uint keysym) {
		if (key != PhysicalKey.None)
			_keysDown[key] = keysym;
		_client.SendKey(keysym, true);
	}

	protected override void OnKeyUp(KeyEventArgs e) {
		e.Handled = true;
		if (_shutDown)
			return;
		if (e.PhysicalKey == PhysicalKey.AltRight)
			_altGrHeld = false;
		if (_keysDown.Remove(e.PhysicalKey, out uint held))
			_client.SendKey(held, false);
		else if (e.PhysicalKey == PhysicalKey.None && SentAsKey(e) && Keysym(e) is uint keysym)
			_client.SendKey(keysym, false);
	}

	/// <summary>The characters typed go out as their keysyms, each pressed and released at once.</summary>
	protected override void OnTextInput(TextInputEventArgs e) {
		base.OnTextInput(e);
		e.Handled = true;
		if (_shutDown || e.Text is not string text)
			return;
		for (int i = 0; i < text.Length; i += char.IsSurrogatePair(text, i) ? 2 : 1) {
			if (char.IsControl(text, i))
				continue;
			uint keysym = Keysym(char.ConvertToUtf32(text, i));
			_client.SendKey(keysym, true);
			_client.SendKey(keysym, false);
		}
	}

	/// <summary>Whether a key goes out as a key: one that types nothing, or one used with Ctrl or Alt.</summary>
	private static bool SentAsKey(KeyEventArgs e) =>
		Special(e.Key) is not null || (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Alt)) != 0;

	/// <summary>The X keysym for a key: its own for keys that type nothing, else the character it names.</summary>
	internal static uint? Keysym(KeyEventArgs e) {
		if (Special(e.Key) is uint special)
			return special;
		string? symbol = e.KeySymbol;
		// With Control held a letter may come as a control character; the key names the letter.
		if (symbol is { Length: > 0 } && !char.IsControl(symbol[0]))
			return Keysym(char.ConvertToUtf32(symbol, 0));
		if (e.Key is >= Key.A and <= Key.Z)
			return (uint) ('a' + (e.Key - Key.A));
		if (e.Key is >= Key.D0 and <= Key.D9)
			return (uint) ('0' + (e.Key - Key.D0));
		return null;
	}

	/// <summary>Latin-1 keysyms are the characters themselves, the rest are Unicode's plus 0x01000000.</summary>
	private static uint Keysym(int code) => code < 0x100 ? (uint) code : 0x01000000u + (uint) code;

	private static uint? Special(Key key) => key switch {
		Key.Back => 0xff08, Key.Tab => 0xff09, Key.Enter => 0xff0d, Key.Escape => 0xff1b,
		Key.Home => 0xff50, Key.Left => 0xff51, Key.Up => 0xff52, Key.Right => 0xff53, Key.Down => 0xff54,
		Key.PageUp => 0xff55, Key.PageDown => 0xff56, Key.End => 0xff57, Key.Insert => 0xff63, Key.Delete => 0xffff,
		Key.Pause => 0xff13, Key.Scroll => 0xff14, Key.PrintScreen => 0xff61, Key.Apps => 0xff67, Key.NumLock => 0xff7f,
		>= Key.F1 and <= Key.F24 => 0xffbeu + (uint) (key - Key.F1),
		Key.LeftShift => 0xffe1, Key.RightShift => 0xffe2, Key.LeftCtrl => 0xffe3, Key.RightCtrl => 0xffe4,
		Key.CapsLock => 0xffe5, Key.LeftAlt => 0xffe9, Key.RightAlt => 0xffea, Key.LWin => 0xffeb, Key.RWin => 0xffec,
		_ => null,
	};
}
