using System.Globalization;
using System.Text;
using SolraZo.Core.Terminal;
using SolraZo.Resources;
using SolraZo.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;

namespace SolraZo.Sessions.Terminal;

/// <summary>
/// The screen of a terminal tab: draws what the <see cref="TerminalEmulator"/> holds and turns keys,
/// pastes and the mouse into terminal input.
///
/// Keys and pastes are raised as <see cref="Typed"/> and come back through <see cref="Receive"/>,
/// so whoever owns the control can send them to other tabs as well; the bytes for the device leave
/// through <see cref="Input"/>.
/// </summary>
public sealed class TerminalControl : Control
{
	/// <summary>Space between the edge of the control and the text.</summary>
	private const double Padding = 4;

	/// <summary>Lines one notch of the mouse wheel scrolls.</summary>
	private const int WheelLines = 3;

	private static readonly Color DefaultForeground = Color.FromRgb(0xD8, 0xD8, 0xD8);
	private static readonly Color DefaultBackground = Colors.Black;
	private static readonly IBrush SelectionBrush = new ImmutableSolidColorBrush(Color.FromArgb(0x70, 0x3A, 0x7B, 0xD5));

	/// <summary>The sixteen named colours, as xterm shows them.</summary>
	private static readonly Color[] Named =
	[
		Color.FromRgb(0x00, 0x00, 0x00), Color.FromRgb(0xCD, 0x00, 0x00), Color.FromRgb(0x00, 0xCD, 0x00), Color.FromRgb(0xCD, 0xCD, 0x00),
		Color.FromRgb(0x00, 0x00, 0xEE), Color.FromRgb(0xCD, 0x00, 0xCD), Color.FromRgb(0x00, 0xCD, 0xCD), Color.FromRgb(0xE5, 0xE5, 0xE5),
		Color.FromRgb(0x7F, 0x7F, 0x7F), Color.FromRgb(0xFF, 0x00, 0x00), Color.FromRgb(0x00, 0xFF, 0x00), Color.FromRgb(0xFF, 0xFF, 0x00),
		Color.FromRgb(0x5C, 0x5C, 0xFF), Color.FromRgb(0xFF, 0x00, 0xFF), Color.FromRgb(0x00, 0xFF, 0xFF), Color.FromRgb(0xFF, 0xFF, 0xFF),
	];

	private readonly Queue<byte[]> _queue = new();
	private bool _flushPosted;
	private bool _stopped;

	private double _fontSize = 13;
	private Size _cell;

	/// <summary>How many lines the view is scrolled back from the bottom; 0 follows the output.</summary>
	private int _scrolledBack;

	/// <summary>Where a drag began, and the selection it made, in line numbers that hold as output scrolls.</summary>
	private TerminalPoint _anchor;
	private bool _dragging;
	private (TerminalPoint Start, TerminalPoint End)? _selection;

	/// <summary>Set when a key was turned into input itself, so the text the platform may still raise for it is dropped.</summary>
	private bool _keyTaken;

	public TerminalControl(int scrollbackLines)
	{
		Terminal = new TerminalEmulator(scrollback: scrollbackLines);
		// Replies the emulator owes the device, such as a cursor position report.
		Terminal.Response += data => Input?.Invoke(data);
		Focusable = true;
		ClipToBounds = true;
		Cursor = new Cursor(StandardCursorType.Ibeam);
		UpdateCell();

		var copy = new MenuItem { Header = Strings.Terminal_Copy };
		copy.Click += (_, _) => Copy();
		var paste = new MenuItem { Header = Strings.Terminal_Paste };
		paste.Click += (_, _) => Paste();
		var selectAll = new MenuItem { Header = Strings.Terminal_SelectAll };
		selectAll.Click += (_, _) => SelectAll();
		var menu = new ContextMenu { Items = { copy, paste, selectAll } };
		menu.Opening += (_, _) => copy.IsEnabled = _selection is not null;
		ContextMenu = menu;
	}

	public TerminalEmulator Terminal { get; }

	/// <summary>Bytes for the device: encoded keys and pastes, and the emulator's own replies.</summary>
	public event Action<byte[]>? Input;

	/// <summary>A key pressed or text pasted here, before it is encoded.</summary>
	public event Action<TerminalInput>? Typed;

	/// <summary>The screen changed size, in columns and rows.</summary>
	public event Action<int, int>? Resized;

	/// <summary>What is shown changed: new output, a scroll or a resize.</summary>
	public event Action? ViewChanged;

	public double FontSize
	{
		get => _fontSize;
		set
		{
			_fontSize = value;
			UpdateCell();
			FitToBounds();
			InvalidateVisual();
		}
	}

	/// <summary>The scroll range: one step a line of history above the screen.</summary>
	public int ScrollMaximum => Terminal.IsAlternateScreen ? 0 : Terminal.ScrollbackCount;

	/// <summary>The first line in view, from 0 at the oldest line held to <see cref="ScrollMaximum"/> at the bottom.</summary>
	public double ScrollValue => ScrollMaximum - _scrolledBack;

	public void ScrollTo(int value)
	{
		var back = Math.Clamp(ScrollMaximum - value, 0, ScrollMaximum);
		if (back == _scrolledBack)
		{
			return;
		}
		_scrolledBack = back;
		Changed();
	}

	/// <summary>Encodes input against the emulator's current modes and sends it, bringing the view back to the bottom.</summary>
	public void Receive(TerminalInput input)
	{
		if (_stopped)
		{
			return;
		}
		var data = input.Encode(Terminal);
		if (_scrolledBack != 0)
		{
			_scrolledBack = 0;
			Changed();
		}
		if (data.Length > 0)
		{
			Input?.Invoke(data);
		}
	}

	/// <summary>Shows text of the app's own, such as a notice; escape sequences work as they do from a device.</summary>
	public void Write(string text)
	{
		Feed(Encoding.UTF8.GetBytes(text));
	}

	/// <summary>Output from the device, from any thread. It is shown on the UI thread, in order.</summary>
	public void Enqueue(byte[] data)
	{
		lock (_queue)
		{
			if (_stopped)
			{
				return;
			}
			_queue.Enqueue(data);
			if (_flushPosted)
			{
				return;
			}
			_flushPosted = true;
		}
		// Background priority lets input and drawing in between, so a flood of output is shown in
		// large steps.
		Dispatcher.UIThread.Post(Flush, DispatcherPriority.Background);
	}

	/// <summary>Shows every queued chunk now.</summary>
	public void Flush()
	{
		byte[][] chunks;
		lock (_queue)
		{
			_flushPosted = false;
			chunks = _queue.ToArray();
			_queue.Clear();
		}
		if (chunks.Length > 0)
		{
			Feed(chunks.SelectMany(c => c).ToArray());
		}
	}

	/// <summary>The session is gone: nothing more is shown or sent.</summary>
	public void Stop()
	{
		lock (_queue)
		{
			_stopped = true;
			_queue.Clear();
		}
	}

	private void Feed(byte[] data)
	{
		if (_stopped)
		{
			return;
		}
		var top = Terminal.ScreenTop;
		Terminal.Feed(data);
		// A view scrolled back stays on the lines it shows while new ones arrive below.
		if (_scrolledBack != 0)
		{
			_scrolledBack = (int)Math.Clamp(_scrolledBack + Terminal.ScreenTop - top, 0, ScrollMaximum);
		}
		Changed();
	}

	private void Changed()
	{
		_scrolledBack = Math.Min(_scrolledBack, ScrollMaximum);
		InvalidateVisual();
		ViewChanged?.Invoke();
	}

	// ------------------------------------------------------------------
	// Size
	// ------------------------------------------------------------------

	private Typeface Face(TerminalStyle style) => new(Ui.Monospace,
		(style & TerminalStyle.Italic) != 0 ? FontStyle.Italic : FontStyle.Normal,
		(style & TerminalStyle.Bold) != 0 ? FontWeight.Bold : FontWeight.Normal);

	private FormattedText Text(string text, TerminalStyle style, Color color) =>
		new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face(style), _fontSize, new ImmutableSolidColorBrush(color));

	/// <summary>One character cell of the monospaced font at the current size.</summary>
	private void UpdateCell()
	{
		var sample = Text("W", TerminalStyle.None, DefaultForeground);
		_cell = new Size(sample.WidthIncludingTrailingWhitespace, sample.Height);
	}

	protected override void OnSizeChanged(SizeChangedEventArgs e)
	{
		base.OnSizeChanged(e);
		FitToBounds();
	}

	/// <summary>Sizes the emulator to as many whole cells as fit.</summary>
	private void FitToBounds()
	{
		var size = Bounds.Size;
		if (size.Width <= 0 || size.Height <= 0 || _cell.Width <= 0 || _cell.Height <= 0)
		{
			return;
		}
		var columns = Math.Max(1, (int)((size.Width - 2 * Padding) / _cell.Width));
		var rows = Math.Max(1, (int)((size.Height - 2 * Padding) / _cell.Height));
		if (columns == Terminal.Columns && rows == Terminal.Rows)
		{
			return;
		}
		Terminal.Resize(columns, rows);
		// Reflow numbers the lines afresh, so a selection would point at other text.
		_selection = null;
		_scrolledBack = 0;
		Resized?.Invoke(columns, rows);
		Changed();
	}

	// ------------------------------------------------------------------
	// Drawing
	// ------------------------------------------------------------------

	/// <summary>Number of the line at the top of the view.</summary>
	private long TopLine => Terminal.ScreenTop - _scrolledBack;

	private static Color Resolve(TerminalColor color, Color fallback)
	{
		if (color.IsRgb)
		{
			return Color.FromRgb(color.Red, color.Green, color.Blue);
		}
		if (!color.IsIndexed)
		{
			return fallback;
		}
		var index = color.Index;
		if (index < 16)
		{
			return Named[index];
		}
		if (index < 232)
		{
			// The 6×6×6 cube: levels 0, 95, 135, 175, 215, 255.
			index -= 16;
			static byte Level(int n) => (byte)(n == 0 ? 0 : 55 + n * 40);
			return Color.FromRgb(Level(index / 36), Level(index / 6 % 6), Level(index % 6));
		}
		var grey = (byte)(8 + (index - 232) * 10);
		return Color.FromRgb(grey, grey, grey);
	}

	/// <summary>The colours a cell is drawn in, after inverse, dim and hidden.</summary>
	private (Color Foreground, Color Background) ColorsOf(TerminalAttributes attributes)
	{
		var (defaultForeground, defaultBackground) = Terminal.ReverseVideo ? (DefaultBackground, DefaultForeground) : (DefaultForeground, DefaultBackground);
		var foreground = Resolve(attributes.Foreground, defaultForeground);
		var background = Resolve(attributes.Background, defaultBackground);
		if (attributes.Has(TerminalStyle.Inverse))
		{
			(foreground, background) = (background, foreground);
		}
		if (attributes.Has(TerminalStyle.Dim))
		{
			foreground = Color.FromArgb(0xA0, foreground.R, foreground.G, foreground.B);
		}
		if (attributes.Has(TerminalStyle.Hidden))
		{
			foreground = background;
		}
		return (foreground, background);
	}

	public override void Render(DrawingContext context)
	{
		var background = Terminal.ReverseVideo ? DefaultForeground : DefaultBackground;
		context.FillRectangle(new ImmutableSolidColorBrush(background), new Rect(Bounds.Size));

		var selection = _selection is { } s ? (s.Start <= s.End ? s : (s.End, s.Start)) : ((TerminalPoint, TerminalPoint)?)null;
		for (var row = 0; row < Terminal.Rows; row++)
		{
			var number = TopLine + row;
			if (Terminal.Line(number) is not { } line)
			{
				continue;
			}
			var y = Padding + row * _cell.Height;
			DrawBackgrounds(context, line, y, background);
			if (selection is var (start, end) && number >= start.Line && number <= end.Line)
			{
				var from = number == start.Line ? start.Column : 0;
				var to = number == end.Line ? end.Column : line.Cells.Length - 1;
				context.FillRectangle(SelectionBrush, new Rect(Padding + from * _cell.Width, y, (to - from + 1) * _cell.Width, _cell.Height));
			}
			DrawText(context, line, y);
		}
		DrawCursor(context);
	}

	private void DrawBackgrounds(DrawingContext context, TerminalLine line, double y, Color screen)
	{
		var cells = line.Cells;
		var x = 0;
		while (x < cells.Length)
		{
			var color = ColorsOf(cells[x].Attributes).Background;
			var end = x + 1;
			while (end < cells.Length && ColorsOf(cells[end].Attributes).Background == color)
			{
				end++;
			}
			if (color != screen)
			{
				context.FillRectangle(new ImmutableSolidColorBrush(color), new Rect(Padding + x * _cell.Width, y, (end - x) * _cell.Width, _cell.Height));
			}
			x = end;
		}
	}

	/// <summary>
	/// Draws a line in runs of cells that look alike. A wide character or one with marks is drawn on
	/// its own, so a font that does not fit the grid cannot push the cells after it out of place.
	/// </summary>
	private void DrawText(DrawingContext context, TerminalLine line, double y)
	{
		var cells = line.Cells;
		var used = line.UsedLength;
		var run = new StringBuilder();
		var x = 0;
		while (x < used)
		{
			var attributes = cells[x].Attributes;
			if (cells[x].Width != 1 || cells[x].Marks is not null)
			{
				// The right half of a wide character has nothing of its own to draw.
				if (cells[x].Width == 2 || cells[x].Code != 0)
				{
					DrawRun(context, cells[x].Text, attributes, x, cells[x].Width == 2 ? 2 : 1, y);
				}
				x++;
				continue;
			}
			run.Clear();
			var start = x;
			while (x < used && cells[x].Width == 1 && cells[x].Marks is null && cells[x].Attributes == attributes)
			{
				run.Append(cells[x].Code == 0 ? " " : cells[x].Text);
				x++;
			}
			DrawRun(context, run.ToString(), attributes, start, x - start, y);
		}
	}

	private void DrawRun(DrawingContext context, string text, TerminalAttributes attributes, int column, int width, double y)
	{
		var foreground = ColorsOf(attributes).Foreground;
		var left = Padding + column * _cell.Width;
		if (text.AsSpan().Trim(' ').Length > 0)
		{
			context.DrawText(Text(text, attributes.Style, foreground), new Point(left, y));
		}
		var pen = new ImmutablePen(new ImmutableSolidColorBrush(foreground));
		if (attributes.Has(TerminalStyle.Underline))
		{
			var under = y + _cell.Height - 1.5;
			context.DrawLine(pen, new Point(left, under), new Point(left + width * _cell.Width, under));
		}
		if (attributes.Has(TerminalStyle.Strikethrough))
		{
			var middle = y + _cell.Height / 2;
			context.DrawLine(pen, new Point(left, middle), new Point(left + width * _cell.Width, middle));
		}
	}

	/// <summary>
	/// A block while the control has the keyboard, with the character under it drawn in the
	/// background colour; an outline while it does not. DECSCUSR 3 and 4 ask for an underline,
	/// 5 and 6 for a bar.
	/// </summary>
	private void DrawCursor(DrawingContext context)
	{
		var row = Terminal.CursorY + _scrolledBack;
		if (!Terminal.CursorVisible || row >= Terminal.Rows)
		{
			return;
		}
		var line = Terminal.ScreenLine(Terminal.CursorY);
		var cell = line.Cells[Math.Min(Terminal.CursorX, line.Cells.Length - 1)];
		var (foreground, background) = ColorsOf(cell.Attributes);
		var box = new Rect(Padding + Terminal.CursorX * _cell.Width, Padding + row * _cell.Height,
			(cell.Width == 2 ? 2 : 1) * _cell.Width, _cell.Height);
		var brush = new ImmutableSolidColorBrush(foreground.A == 0xFF ? foreground : DefaultForeground);
		switch (Terminal.CursorStyle)
		{
			case 3 or 4:
				context.FillRectangle(brush, new Rect(box.X, box.Bottom - 2, box.Width, 2));
				return;
			case 5 or 6:
				context.FillRectangle(brush, new Rect(box.X, box.Y, 2, box.Height));
				return;
		}
		if (!IsFocused)
		{
			context.DrawRectangle(new ImmutablePen(brush, 1), box.Deflate(0.5));
			return;
		}
		context.FillRectangle(brush, box);
		if (cell.Code != 0)
		{
			context.DrawText(Text(cell.Text, cell.Attributes.Style, background), box.TopLeft);
		}
	}

	protected override void OnGotFocus(FocusChangedEventArgs e)
	{
		base.OnGotFocus(e);
		InvalidateVisual();
		if (Terminal.FocusReporting && !_stopped)
		{
			Input?.Invoke("\x1b[I"u8.ToArray());
		}
	}

	protected override void OnLostFocus(FocusChangedEventArgs e)
	{
		base.OnLostFocus(e);
		InvalidateVisual();
		if (Terminal.FocusReporting && !_stopped)
		{
			Input?.Invoke("\x1b[O"u8.ToArray());
		}
	}

	// ------------------------------------------------------------------
	// Keyboard
	// ------------------------------------------------------------------

	private static TerminalKey? KeyOf(KeyEventArgs e) => e.Key switch
	{
		Key.Up => TerminalKey.Up,
		Key.Down => TerminalKey.Down,
		Key.Left => TerminalKey.Left,
		Key.Right => TerminalKey.Right,
		Key.Home => TerminalKey.Home,
		Key.End => TerminalKey.End,
		Key.PageUp => TerminalKey.PageUp,
		Key.PageDown => TerminalKey.PageDown,
		Key.Insert => TerminalKey.Insert,
		Key.Delete => TerminalKey.Delete,
		>= Key.F1 and <= Key.F12 => TerminalKey.F1 + (e.Key - Key.F1),
		Key.Enter when e.PhysicalKey == PhysicalKey.NumPadEnter => TerminalKey.KeypadEnter,
		Key.Enter => TerminalKey.Enter,
		Key.Back => TerminalKey.Backspace,
		Key.Tab => TerminalKey.Tab,
		Key.Escape => TerminalKey.Escape,
		_ => null,
	};

	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		_keyTaken = false;
		if (e.Handled || _stopped)
		{
			return;
		}
		var modifiers = e.KeyModifiers;
		var control = modifiers.HasFlag(KeyModifiers.Control);
		var alt = modifiers.HasFlag(KeyModifiers.Alt);
		var shift = modifiers.HasFlag(KeyModifiers.Shift);

		// Ctrl+Shift+C, V and A stay with the terminal's own menu, since Ctrl+C and the rest belong to the device.
		if (control && shift && !alt && e.Key is Key.C or Key.V or Key.A)
		{
			if (e.Key == Key.C)
			{
				Copy();
			}
			else if (e.Key == Key.V)
			{
				Paste();
			}
			else
			{
				SelectAll();
			}
			Take(e);
			return;
		}
		if (shift && !control && !alt && e.Key == Key.Insert)
		{
			Paste();
			Take(e);
			return;
		}

		if (KeyOf(e) is { } key)
		{
			var held = (shift ? TerminalModifiers.Shift : 0) | (alt ? TerminalModifiers.Alt : 0) | (control ? TerminalModifiers.Control : 0);
			Typed?.Invoke(new TerminalInput.Key(key, held));
			Take(e);
			return;
		}

		// Ctrl and Alt with a character are not text: Ctrl makes a control character, Alt puts ESC
		// before the character. Ctrl and Alt together are left to the text that follows, as AltGr
		// can arrive that way.
		var symbol = Symbol(e);
		if (control && !alt && symbol is { } c && TerminalKeys.EncodeControl(c) is { } bytes)
		{
			Typed?.Invoke(new TerminalInput.Typed(bytes));
			Take(e);
		}
		else if (alt && !control && symbol is { } a)
		{
			Typed?.Invoke(new TerminalInput.Typed(TerminalKeys.EncodeText(a.ToString(), alt: true)));
			Take(e);
		}
	}

	/// <summary>The character a key stands for, read from the key itself for letters, since Ctrl changes what the platform reports.</summary>
	private static char? Symbol(KeyEventArgs e)
	{
		if (e.Key is >= Key.A and <= Key.Z)
		{
			return (char)('a' + (e.Key - Key.A));
		}
		return e.KeySymbol is { Length: 1 } s && !char.IsControl(s[0]) ? s[0] : null;
	}

	private void Take(KeyEventArgs e)
	{
		e.Handled = true;
		_keyTaken = true;
	}

	protected override void OnKeyUp(KeyEventArgs e)
	{
		base.OnKeyUp(e);
		// The platform raises a key's text before the key comes up; text after it is new.
		_keyTaken = false;
	}

	protected override void OnTextInput(TextInputEventArgs e)
	{
		base.OnTextInput(e);
		if (e.Handled || _stopped || _keyTaken || string.IsNullOrEmpty(e.Text))
		{
			return;
		}
		// Keys such as Return and Tab were already sent by OnKeyDown.
		var text = new string(e.Text.Where(c => !char.IsControl(c)).ToArray());
		if (text.Length == 0)
		{
			return;
		}
		Typed?.Invoke(new TerminalInput.Typed(Encoding.UTF8.GetBytes(text)));
		e.Handled = true;
	}

	// ------------------------------------------------------------------
	// Mouse, selection and the clipboard
	// ------------------------------------------------------------------

	private TerminalPoint PointAt(Point point)
	{
		var row = Math.Clamp((int)Math.Floor((point.Y - Padding) / _cell.Height), 0, Terminal.Rows - 1);
		var column = Math.Clamp((int)Math.Floor((point.X - Padding) / _cell.Width), 0, Terminal.Columns - 1);
		return new TerminalPoint(TopLine + row, column);
	}

	protected override void OnPointerPressed(PointerPressedEventArgs e)
	{
		base.OnPointerPressed(e);
		Focus(NavigationMethod.Pointer);
		if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
		{
			return;
		}
		var at = PointAt(e.GetPosition(this));
		if (e.ClickCount == 2 && Terminal.Line(at.Line) is { } line)
		{
			// A double click takes the word under it.
			var (from, to) = TerminalText.WordAt(line, at.Column);
			_selection = (new TerminalPoint(at.Line, from), new TerminalPoint(at.Line, to));
			_dragging = false;
		}
		else
		{
			_anchor = at;
			_selection = null;
			_dragging = true;
			e.Pointer.Capture(this);
		}
		InvalidateVisual();
		e.Handled = true;
	}

	protected override void OnPointerMoved(PointerEventArgs e)
	{
		base.OnPointerMoved(e);
		if (!_dragging)
		{
			return;
		}
		var at = PointAt(e.GetPosition(this));
		_selection = at == _anchor ? null : (_anchor, at);
		InvalidateVisual();
	}

	protected override void OnPointerReleased(PointerReleasedEventArgs e)
	{
		base.OnPointerReleased(e);
		if (_dragging)
		{
			_dragging = false;
			e.Pointer.Capture(null);
		}
	}

	protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
	{
		base.OnPointerWheelChanged(e);
		if (ScrollMaximum == 0)
		{
			return;
		}
		ScrollTo((int)Math.Round(ScrollValue - e.Delta.Y * WheelLines));
		e.Handled = true;
	}

	private IClipboard? Clipboard => TopLevel.GetTopLevel(this)?.Clipboard;

	/// <summary>The selected text, or null with nothing selected.</summary>
	private string? SelectedText => _selection is { } s ? TerminalText.Copy(Terminal, s.Start, s.End) : null;

	private void Copy()
	{
		if (SelectedText is { Length: > 0 } text)
		{
			Ui.CopyText(this, text);
		}
	}

	private async void Paste()
	{
		if (Clipboard is not { } clipboard)
		{
			return;
		}
		string? text;
		try
		{
			text = await clipboard.TryGetTextAsync();
		}
		catch (Exception)
		{
			return;
		}
		if (!string.IsNullOrEmpty(text) && !_stopped)
		{
			Typed?.Invoke(new TerminalInput.Pasted(text));
		}
	}

	private void SelectAll()
	{
		_selection = TerminalText.All(Terminal);
		InvalidateVisual();
	}
}
