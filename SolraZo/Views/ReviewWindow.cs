using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using SolraZo.Core.Reviews;
using SolraZo.Foundation;
using SolraZo.Resources;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace SolraZo.Views;

/// <summary>Lets the user choose a star rating and a message, then sends it as a review.
/// A single instance: asked again while open, it comes forward instead of appearing again.
/// </summary>
public sealed class ReviewWindow : Window
{
	/// <summary>Remembers, across runs, that a review went through, so the prompt is never asked again.
	/// A choice that is not remembered would come back every launch until it was made.</summary>
	public static InstallationStore Installation { get; } = new(Path.Combine(AppInfo.SettingsFolder, "installation.json"));

	/// <summary>The transport a review travels by. A seam: a test can substitute its own.</summary>
	internal static Func<IReviewTransport> TransportFactory { get; set; } = () => new HttpReviewTransport();

	/// <summary>
	/// Raised after a review is recorded, so anything showing the command's title can refresh it.
	/// </summary>
	public static event Action? SentChanged;

	private static ReviewWindow? s_shared;
	/// <summary>
	/// Null until first read, so the installation file is read at most once per run.
	/// </summary>
	private static bool? s_sent;

	/// <summary>Whether a review went through, read once from the installation's memory.</summary>
	public static bool IsSent => s_sent ?? (s_sent = Installation.ReviewSent).Value;

	/// <summary>The menu entry's heading: asks for a review while none went through, and once one has,
	/// shows that it did.</summary>
	public static string CommandTitle
		=> IsSent ? Strings.Review_SentCommand : Strings.Review_Command;

	public static void ShowSingle()
	{
		// Once a review went through, nothing opens, in this run or any later one.
		if (IsSent)
			return;
		s_shared ??= new ReviewWindow();
		Ui.Present(s_shared);
	}

	private readonly Button[] _stars = new Button[5];
	private readonly TextBox _name, _text;
	private readonly TextBlock _counter, _problem;
	private readonly Button _send, _cancel;
	private int _rating;
	private bool _sending;

	private const double StarSize = 30;

	private static readonly IBrush StarBrush = new SolidColorBrush(Color.FromRgb(245, 179, 1));

	private ReviewWindow()
	{
		_name = new TextBox { MaxLength = ReviewLimits.NameLength, AcceptsReturn = false };
		_text = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 150, MaxLength = 2000 };
		_counter = Ui.Secondary("", 0, 4);
		_problem = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 0), IsVisible = false };

		Ui.Prepare(this);
		Title = Strings.Review_WindowTitle;
		Width = 520;
		// Width stays fixed at 520 while height follows the content, so showing the problem line
		// makes the window taller.
		SizeToContent = SizeToContent.Height;
		CanResize = false;
		CanMinimize = false;
		CanMaximize = false;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		// Forgetting the instance on close makes the next request build a fresh window with an
		// empty draft.
		Closed += (_, _) => s_shared = null;

		StackPanel page = new() { Margin = new(24, 20, 24, 16) };
		page.Children.Add(Ui.Title(Strings.Review_Heading, 22));
		page.Children.Add(Label(Strings.Review_Rating));

		StackPanel stars = new() { Orientation = Orientation.Horizontal, Margin = new(-6, 0, 0, 0) };
		for (int slot = 0; slot < 5; slot++)
		{
			// A per-iteration copy, so each star's click sets its own value from 1 to 5 rather
			// than the loop's final count.
			int value = slot + 1;
			Button star = new()
			{
				Background = Brushes.Transparent,
				BorderThickness = new(0),
				Padding = new(4),
				Cursor = new(StandardCursorType.Hand),
				Content = Star(false),
			};
			string label = string.Format(CultureInfo.CurrentCulture, Strings.Review_Stars, value);
			AutomationProperties.SetName(star, label);
			ToolTip.SetTip(star, label);
			star.Click += (_, _) => SetRating(value);
			_stars[slot] = star;
			stars.Children.Add(star);
		}
		page.Children.Add(stars);

		page.Children.Add(Label(Strings.Review_Name));
		AutomationProperties.SetName(_name, Strings.Review_Name);
		_name.TextChanged += (_, _) => Update();
		page.Children.Add(_name);

		page.Children.Add(Label(Strings.Review_Text));
		AutomationProperties.SetName(_text, Strings.Review_Text);
		// The box scrolls past a page's worth of text; the room for the scrollbar keeps the message from
		// running under it.
		ScrollViewer.SetVerticalScrollBarVisibility(_text, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
		_text.TemplateApplied += (_, e) =>
		{
			if (e.NameScope.Find<ScrollViewer>("PART_ScrollViewer") is { } scroll)
				scroll.Padding = new(0, 0, 24, 0);
		};
		_text.TextChanged += (_, _) => Update();
		page.Children.Add(_text);
		_counter.HorizontalAlignment = HorizontalAlignment.Right;
		Ui.Tabular(_counter);
		page.Children.Add(_counter);

		TextBlock note = Ui.Secondary(Strings.Review_Note, 0, 10);
		note.TextWrapping = TextWrapping.Wrap;
		page.Children.Add(note);

		page.Children.Add(_problem);

		_send = Ui.Button(Strings.Review_Send, () => _ = SendAsync(), null, true);
		// Pressing Enter never sends. A review goes only through the button.
		_send.IsDefault = false;
		_cancel = Ui.Button(Strings.Common_Cancel, Close, null, false);
		_cancel.IsCancel = true;
		StackPanel buttons = Ui.Buttons(_cancel, _send);
		buttons.HorizontalAlignment = HorizontalAlignment.Right;
		buttons.Margin = new(0, 20, 0, 0);
		page.Children.Add(buttons);

		Content = page;
		Opened += (_, _) => _stars[0].Focus();
		Update();
	}

	private static TextBlock Label(string text) => new() { Text = text, FontWeight = FontWeight.SemiBold, Margin = new(0, 16, 0, 6) };

	private static TextBlock Star(bool filled)
	{
		TextBlock star = Ui.Icon(filled ? "\uF719" : "\uF710", StarSize, null, double.NaN, filled);
		if (filled)
			star.Foreground = StarBrush;
		else
			Palette.Brush(star, Avalonia.Controls.TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
		return star;
	}

	private void SetRating(int value)
	{
		_rating = value;
		for (int slot = 0; slot < 5; slot++)
			_stars[slot].Content = Star(slot < value);
		Update();
	}

	/// <summary>
	/// A box with no text counts as empty, so the draft never holds null strings.
	/// </summary>
	private ReviewDraft Draft => new(_rating, _name.Text ?? "", _text.Text ?? "");

	private void Update()
	{
		int length = ReviewLimits.Length(Draft.CleanText);
		_counter.Text = string.Format(CultureInfo.CurrentCulture, "{0:N0} / {1:N0}", length, ReviewLimits.MaxTextLength);
		// The colour is only a hint; whether sending is allowed comes from the draft's own check.
		// For example, 5 characters or 801 show red, while 0 stays neutral.
		bool outOfRange = length > ReviewLimits.MaxTextLength || (length > 0 && length < ReviewLimits.MinTextLength);
		Palette.Brush(_counter, Avalonia.Controls.TextBlock.ForegroundProperty,
			outOfRange ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");
		_send.IsEnabled = !_sending && Draft.FirstProblem() is null;
		_send.Content = _sending ? Strings.Review_Sending : Strings.Review_Send;
	}

	private void ShowProblem(string? text, bool critical = true)
	{
		_problem.IsVisible = text is not null;
		_problem.Text = text ?? "";
		Palette.Brush(_problem, Avalonia.Controls.TextBlock.ForegroundProperty,
			critical ? "SystemFillColorCriticalBrush" : "SystemFillColorCautionBrush");
	}

	private static string ProblemText(ReviewField field) => field switch
	{
		ReviewField.Rating => Strings.Review_InvalidRating,
		ReviewField.Name => Strings.Review_InvalidName,
		_ => Strings.Review_InvalidText,
	};

	private async Task SendAsync()
	{
		// A second click while a send is in flight is ignored.
		if (_sending)
			return;
		ReviewDraft draft = Draft;
		// Checked again here because this method may be reached while the button's state is stale.
		if (draft.FirstProblem() is { } problem)
		{
			ShowProblem(ProblemText(problem));
			return;
		}

		// Set before the await so the button is disabled and reads as sending throughout the
		// request.
		_sending = true;
		ShowProblem(null);
		Update();
		ReviewResult result;
		try
		{
			ReviewRequest request = ReviewRequest.For(draft, Guid.Parse(AppInstallCount.Id), AppInfo.Version,
				OsRelease.Describe(), AppInstallCount.Language);
			using IReviewTransport transport = TransportFactory();
			result = await new ReviewClient(transport).SendAsync(request);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			result = new ReviewResult.TryLater(error.Message);
		}
		// Cleared before acting on the result so an invalid or try-later outcome leaves the button
		// ready for another attempt.
		_sending = false;
		Update();

		switch (result)
		{
			case ReviewResult.Sent:
			// An earlier review counts as a sent one, so the prompt is not offered again.
			case ReviewResult.AlreadyReviewed:
				// A review that arrived is never asked for again: across every future run, not only this one.
				// A memory that cannot be written is reported, but does not stop the thank-you.
				try
				{
					Installation.MarkReviewSent();
				}
				catch (Exception error) when (error is IOException or UnauthorizedAccessException)
				{
					Console.Error.WriteLine("Could not remember the sent review: " + error.Message);
				}
				// Set even when the write failed, so at least this run stops asking.
				s_sent = true;
				SentChanged?.Invoke();

				// The thank-you is a dialog of its own, shown before the window closes, owned by whatever
				// owns this window.
				Hide();
				// The window is already hidden and is closed only after the dialog is dismissed.
				await MessageDialog.ShowAsync(Owner as Window,
					result is ReviewResult.Sent ? Strings.Review_ThanksText : Strings.Review_AlreadyText,
					Strings.Review_ThanksTitle, MessageBoxButton.OK, MessageBoxImage.Information);
				Close();
				break;
			case ReviewResult.Invalid invalid:
				// A field this window does not know is named in a generic message.
				ShowProblem(invalid.Known is { } field ? ProblemText(field)
					: string.Format(Strings.Review_InvalidOther, invalid.Field));
				break;
			case ReviewResult.TryLater later:
				Console.Error.WriteLine("Review not sent: " + later.Detail);
				// Shown as a caution rather than an error, and the draft is kept for a retry.
				ShowProblem(Strings.Review_TryLater, critical: false);
				break;
		}
	}
}
