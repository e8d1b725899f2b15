/*
 * Shows one session's view with two layers on top: an overlay that hides the view while it is
 * connecting or after it ended, and a colored frame marking it as part of type-in-all. Refresh
 * rebuilds the overlay from the session's current status, so it has to be called again whenever
 * that status changes.
 */
using SolraZo.Core.Connections;
using SolraZo.Core.Sessions;
using SolraZo.Foundation;
using SolraZo.Resources;
using SolraZo.Sessions;
using SolraZo.Sessions.Rdp;
using SolraZo.Sessions.Vnc;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace SolraZo.Views;

/// <summary>
/// One open session as it sits inside the window: its image, and an overlay that explains a connection
/// that has not arrived yet or that ended. The overlay covers the session's image until it is resolved.
/// </summary>
internal sealed class SessionPane : Panel
{
	private readonly OpenSession _session;
	private readonly Border _overlay = new() { IsVisible = false };
	/// <summary>
	/// The frame takes no hit tests, so clicks and pointer input pass through it to the session
	/// view beneath.
	/// </summary>
	private readonly Border _typeInAllFrame = new() { IsVisible = false, IsHitTestVisible = false, BorderThickness = new(2), BorderBrush = new SolidColorBrush(MainWindow.TypeInAllColor) };

	public SessionPane(MainWindow window, OpenSession session)
	{
		_session = session;
		// A Panel draws later children above earlier ones, so this order puts the overlay over the
		// view and the frame over both.
		Children.Add(session.View.View);
		Palette.Brush(_overlay, Border.BackgroundProperty, "WindowBackgroundBrush");
		Children.Add(_overlay);
		Children.Add(_typeInAllFrame);
		Refresh();
	}

	public bool InTypeInAll => _typeInAllFrame.IsVisible;

	public void SetTypeInAll(bool included) => _typeInAllFrame.IsVisible = included;

	public void Refresh()
	{
		ISessionView view = _session.View;
		// Terminal connections never get an overlay, whatever their status. Clearing Child drops
		// the buttons built for an earlier status.
		if (ConnectionKinds.IsTerminal(_session.Connection.Kind) || view.Status == SessionStatus.Connected)
		{
			_overlay.IsVisible = false;
			_overlay.Child = null;
			return;
		}

		// A fresh body is built on every call instead of editing the old one, so it always matches
		// the status at the time of the call.
		StackPanel body = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 14, MaxWidth = 480 };
		if (view.Status == SessionStatus.Connecting)
		{
			body.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 160, HorizontalAlignment = HorizontalAlignment.Center });
			TextBlock connecting = Ui.Text(string.Format(Strings.Main_ConnectingTo, _session.Connection.Name), 18, true);
			connecting.TextAlignment = TextAlignment.Center;
			body.Children.Add(connecting);
			Button cancel = Ui.Button(Strings.Common_Cancel, () => App.Sessions.Close(_session), null, false);
			cancel.HorizontalAlignment = HorizontalAlignment.Center;
			body.Children.Add(cancel);
		}
		else
		{
			TextBlock icon = Ui.Icon(RemoteIcons.PlugDisconnected, 40, "TextFillColorTertiaryBrush", double.NaN, false);
			icon.HorizontalAlignment = HorizontalAlignment.Center;
			body.Children.Add(icon);
			// With no end details, a generic ended message is shown.
			TextBlock message = Ui.Text(view.End?.Message ?? Strings.Main_SessionEnded, 16, true);
			message.TextAlignment = TextAlignment.Center;
			body.Children.Add(message);
			// The password button appears only when the end reports a failed sign-in; otherwise
			// that slot is null.
			StackPanel buttons = Ui.Buttons(Ui.Button(Strings.Main_Close, () => App.Sessions.Close(_session), null, false),
				view.End?.SignInFailed == true ? Ui.Button(Strings.Main_EnterPassword, EnterPassword, null, false) : null,
				Ui.Button(Strings.Main_Reconnect, view.Reconnect, null, true));
			buttons.HorizontalAlignment = HorizontalAlignment.Center;
			body.Children.Add(buttons);
		}
		_overlay.Child = body;
		_overlay.IsVisible = true;
	}

	private void EnterPassword()
	{
		// RDP and VNC views have their own password prompt; any other view kind just reconnects.
		switch (_session.View)
		{
			case RdpSessionView rdp:
				rdp.EnterPassword();
				break;
			case VncSessionView vnc:
				vnc.EnterPassword();
				break;
			default:
				_session.View.Reconnect();
				break;
		}
	}
}
