/*
 * Reads the local X keyboard through libX11: which lock indicators are lit, and which layout is
 * active as a Windows layout identifier. Locks opens the default display, reads the indicator bits
 * and closes the display again. On a non-Linux system, when no display opens, when the call fails
 * or when the library can't be loaded, it answers Caps off and Num on. QueryLayout asks X for the
 * symbols name and current group through KeymapNames. If that maps to nothing, it runs setxkbmap
 * -query instead, and answers 0 when that fails too.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SolraZo.Sessions.Rdp;

/// <summary>Reads the local X keyboard state. Linux-only; returns defaults elsewhere.</summary>
internal static class RdpLocalKeyboard
{
	private const uint XkbUseCoreKbd = 0x0100;
	private const uint XkbSymbolsNameMask = 1u << 2;

	[DllImport("libX11.so.6")]
	private static extern nint XOpenDisplay(nint name);

	[DllImport("libX11.so.6")]
	private static extern int XCloseDisplay(nint display);

	[DllImport("libX11.so.6")]
	private static extern int XkbGetIndicatorState(nint display, uint device, out uint state);

	[DllImport("libX11.so.6")]
	private static extern nint XkbAllocKeyboard();

	[DllImport("libX11.so.6")]
	private static extern int XkbGetNames(nint display, uint which, nint xkb);

	[DllImport("libX11.so.6")]
	private static extern void XkbFreeKeyboard(nint xkb, uint which, int freeAll);

	[DllImport("libX11.so.6")]
	private static extern int XkbGetState(nint display, uint device, nint state);

	[DllImport("libX11.so.6")]
	private static extern nint XGetAtomName(nint display, nint atom);

	[DllImport("libX11.so.6")]
	private static extern int XFree(nint data);

	public static (bool Caps, bool Num) Locks()
	{
		if (!OperatingSystem.IsLinux())
		{
			return (false, true);
		}
		try
		{
			var display = XOpenDisplay(nint.Zero);
			if (display == nint.Zero)
			{
				return (false, true);
			}
			try
			{
				// A nonzero result means failure. Bit 0 is taken as Caps and bit 1 as Num, so
				// indicators 3 gives (true, true).
				return XkbGetIndicatorState(display, XkbUseCoreKbd, out var indicators) != 0
					? (false, true)
					: ((indicators & 0x1) != 0, (indicators & 0x2) != 0);
			}
			finally
			{
				// Runs even when the read throws, so the display never stays open.
				XCloseDisplay(display);
			}
		}
		catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
		{
			return (false, true);
		}
	}

	/// <summary>The Windows layout identifier for the current X keyboard layout, or 0.</summary>
	public static uint WindowsLayout => QueryLayout();

	private static uint QueryLayout()
	{
		if (!OperatingSystem.IsLinux())
		{
			return 0;
		}
		try
		{
			var keymap = KeymapNames();
			if (keymap is not null)
			{
				// Mapping takes two steps, symbols plus group to layout and variant, then to a
				// Windows identifier. A null at the first step, or a missing library, falls
				// through to setxkbmap.
				var xkb = SolraZo.Core.Rdp.RdpKeyboardLayouts.FromXkbSymbols(keymap.Value.Symbols, keymap.Value.Group);
				if (xkb is not null)
				{
					return SolraZo.Core.Rdp.RdpKeyboardLayouts.FromXkb(xkb.Value.Layout, xkb.Value.Variant);
				}
			}
		}
		catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
		{
		}
		try
		{
			var info = new ProcessStartInfo("setxkbmap")
			{
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
			};
			info.ArgumentList.Add("-query");
			using var process = Process.Start(info);
			if (process is null)
			{
				return 0;
			}
			// Reading starts before the wait, so a filled output pipe can't keep the process from
			// exiting.
			var readOutput = process.StandardOutput.ReadToEndAsync();
			// Waits 2 seconds; a failed kill is ignored and still answers 0.
			if (!process.WaitForExit(2000))
			{
				try { process.Kill(); } catch (Exception) { }
				return 0;
			}
			// The reader gets one more second; its output goes to the setxkbmap parser.
			return readOutput.Wait(1000) ? SolraZo.Core.Rdp.RdpKeyboardLayouts.FromSetxkbmapQuery(readOutput.Result) : 0;
		}
		catch (Exception)
		{
			return 0;
		}
	}

	/// <summary>
	/// Returns null when the display, keyboard allocation, names fetch or symbols atom is missing.
	/// </summary>
	private static (string Symbols, int Group)? KeymapNames()
	{
		var display = XOpenDisplay(nint.Zero);
		if (display == nint.Zero)
		{
			return null;
		}
		var xkb = nint.Zero;
		var state = nint.Zero;
		try
		{
			xkb = XkbAllocKeyboard();
			if (xkb == nint.Zero || XkbGetNames(display, XkbSymbolsNameMask, xkb) != 0)
			{
				return null;
			}
			var names = Marshal.ReadIntPtr(xkb, 48);
			var symbolsAtom = names != nint.Zero ? Marshal.ReadIntPtr(names, 16) : nint.Zero;
			if (symbolsAtom == nint.Zero)
			{
				return null;
			}
			var pointer = XGetAtomName(display, symbolsAtom);
			if (pointer == nint.Zero)
			{
				return null;
			}
			string symbols;
			try
			{
				symbols = Marshal.PtrToStringAnsi(pointer) ?? "";
			}
			finally
			{
				// The managed copy is taken first, so the X-owned name can be freed here.
				XFree(pointer);
			}
			state = Marshal.AllocHGlobal(64);
			// The first byte of the state buffer is used as the group, with 0 when the call fails.
			var group = XkbGetState(display, XkbUseCoreKbd, state) != 0 ? 0 : Marshal.ReadByte(state);
			return (symbols, group);
		}
		finally
		{
			// The display is closed last, after the buffers that were read through it are freed.
			if (state != nint.Zero)
			{
				Marshal.FreeHGlobal(state);
			}
			if (xkb != nint.Zero)
			{
				XkbFreeKeyboard(xkb, 0, 1);
			}
			XCloseDisplay(display);
		}
	}
}
