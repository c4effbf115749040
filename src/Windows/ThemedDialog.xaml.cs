using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Quavilia.Libs;

namespace Quavilia.Windows
{
	public partial class ThemedDialog : Window
	{
		/// <summary>
		/// Stays None until a button or a dismissal sets it; ShowCore returns this value.
		/// </summary>
		private MessageBoxResult _result = MessageBoxResult.None;
		/// <summary>
		/// The result a dismissal reports; BuildButtons sets it to OK for an OK-only dialog and to
		/// No for YesNo.
		/// </summary>
		private MessageBoxResult _cancelResult = MessageBoxResult.Cancel;

		private ThemedDialog() { InitializeComponent(); }

		public static MessageBoxResult Show(string text)
			=> Show(null, text, "", MessageBoxButton.OK, MessageBoxImage.None);

		public static MessageBoxResult Show(string text, string title)
			=> Show(null, text, title, MessageBoxButton.OK, MessageBoxImage.None);

		public static MessageBoxResult Show(string text, string title, MessageBoxButton button)
			=> Show(null, text, title, button, MessageBoxImage.None);

		/// <summary>
		/// Calls that pass only text and title bind to the two-argument overload above rather than
		/// to these defaults.
		/// </summary>
		public static MessageBoxResult Show(string text, string title, MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
			=> Show(null, text, title, button, icon);

		public static MessageBoxResult Show(Window owner, string text)
			=> Show(owner, text, "", MessageBoxButton.OK, MessageBoxImage.None);

		public static MessageBoxResult Show(Window owner, string text, string title)
			=> Show(owner, text, title, MessageBoxButton.OK, MessageBoxImage.None);

		public static MessageBoxResult Show(Window owner, string text, string title, MessageBoxButton button)
			=> Show(owner, text, title, button, MessageBoxImage.None);

		public static MessageBoxResult Show(Window owner, string text, string title, MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
		{
			var app = Application.Current;
			// Without a running Application there is no dispatcher and no resources, so None is
			// returned and nothing is shown.
			if (app == null) return MessageBoxResult.None;

			// Off the UI thread, Dispatcher.Invoke runs ShowCore on that thread and blocks the
			// caller until the dialog closes, so every overload waits for the answer.
			if (app.Dispatcher.CheckAccess())
				return ShowCore(owner, text, title, button, icon, false);

			return app.Dispatcher.Invoke(() => ShowCore(owner, text, title, button, icon, false));
		}

		/// <summary>
		/// Same dispatch as the overload above, with destructive passed through so that the primary
		/// button takes the destructive style.
		/// </summary>
		public static MessageBoxResult Show(Window owner, string text, string title, MessageBoxButton button, MessageBoxImage icon, bool destructive)
		{
			var app = Application.Current;
			if (app == null) return MessageBoxResult.None;

			if (app.Dispatcher.CheckAccess())
				return ShowCore(owner, text, title, button, icon, destructive);

			return app.Dispatcher.Invoke(() => ShowCore(owner, text, title, button, icon, destructive));
		}

		private static MessageBoxResult ShowCore(Window owner, string text, string title, MessageBoxButton button, MessageBoxImage icon, bool destructive)
		{
			var dlg = new ThemedDialog();

			// Falls back to the main window; any exception from setting Owner is swallowed, so the
			// dialog still opens without an owner.
			Window parent = owner ?? Application.Current?.MainWindow;
			if (parent != null && !ReferenceEquals(parent, dlg))
			{
				try { dlg.Owner = parent; } catch { }
			}

			dlg.TBTitle.Text = string.IsNullOrEmpty(title) ? "Notice" : title;
			dlg.TBMessage.Text = text ?? "";

			dlg.ApplyIcon(icon);
			dlg.BuildButtons(button, destructive);

			// Exceptions from ShowDialog are swallowed; the result is whatever was set before the
			// failure, otherwise None.
			try { dlg.ShowDialog(); } catch { }
			return dlg._result;
		}

		private void ApplyIcon(MessageBoxImage icon)
		{
			// With no icon, the badge column is given zero width so the message can use the whole
			// row.
			if (icon == MessageBoxImage.None)
			{
				IconBadge.Visibility = Visibility.Collapsed;
				IconColumn.Width = new GridLength(0);
				return;
			}
			IconBadge.Visibility = Visibility.Visible;
			IconColumn.Width = GridLength.Auto;

			// The defaults give gold colours and the info glyph, used for Asterisk and for any
			// value not listed; Error and Stop share Hand's enum value and so get the red ban
			// glyph.
			string bg = "GoldSoft", brd = "Gold55", fg = "GoldBrush";
			string pathGlyph = "TdInfoGlyph";
			switch (icon)
			{
				case MessageBoxImage.Hand: bg = "RedSoft"; brd = "Red55"; fg = "RedBrush"; pathGlyph = "TdBanGlyph"; break;
				case MessageBoxImage.Exclamation: bg = "AmberSoft"; brd = "Amber55"; fg = "AmberBright"; break;
				case MessageBoxImage.Question: bg = "SteelSoft"; brd = "Silver55"; fg = "SteelBrush"; break;
				case MessageBoxImage.Asterisk:
				default: break;
			}
			IconBadge.Background = (Brush)FindResource(bg);
			IconBadge.BorderBrush = (Brush)FindResource(brd);
			PIcon.Stroke = (Brush)FindResource(fg);
			PIcon.Data = (System.Windows.Media.Geometry)FindResource(pathGlyph);
		}

		private void BuildButtons(MessageBoxButton kind, bool destructive)
		{
			SPButtons.Children.Clear();

			// Buttons are added left to right with the primary button last; in each set the first
			// non-primary button is the cancel-key button.
			switch (kind)
			{
				case MessageBoxButton.OKCancel:
					_cancelResult = MessageBoxResult.Cancel;
					AddButton("Cancel", MessageBoxResult.Cancel, false, false, isCancelKey: true);
					AddButton("OK", MessageBoxResult.OK, true, destructive, isCancelKey: false);
					break;

				case MessageBoxButton.YesNo:
					_cancelResult = MessageBoxResult.No;
					AddButton("No", MessageBoxResult.No, false, false, isCancelKey: true);
					AddButton("Yes", MessageBoxResult.Yes, true, destructive, isCancelKey: false);
					break;

				case MessageBoxButton.YesNoCancel:
					_cancelResult = MessageBoxResult.Cancel;
					AddButton("Cancel", MessageBoxResult.Cancel, false, false, isCancelKey: true);
					AddButton("No", MessageBoxResult.No, false, false, isCancelKey: false);
					AddButton("Yes", MessageBoxResult.Yes, true, destructive, isCancelKey: false);
					break;

				case MessageBoxButton.OK:
				default:
					// With a lone OK button, dismissal also reports OK.
					_cancelResult = MessageBoxResult.OK;
					AddButton("OK", MessageBoxResult.OK, true, destructive, isCancelKey: false);
					break;
			}
		}

		private void AddButton(string content, MessageBoxResult result, bool primary, bool destructive, bool isCancelKey)
		{
			string styleKey = primary
				? (destructive ? "DialogDestructiveButton" : "DialogPrimaryButton")
				: "DialogSecondaryButton";

			// IsDefault ties Enter to the primary button and IsCancel ties Escape to the
			// cancel-key button; only the first button added has no left margin.
			var btn = new Button
			{
				Content = content,
				Style = (Style)FindResource(styleKey),
				MinWidth = 90,
				Margin = new Thickness(SPButtons.Children.Count == 0 ? 0 : 8, 0, 0, 0),
				IsDefault = primary,
				IsCancel = isCancelKey,
			};

			// The result is recorded before Close, so the dismissal handlers below find _result
			// already set and keep it.
			btn.Click += (_, __) =>
			{
				_result = result;
				Close();
			};

			SPButtons.Children.Add(btn);
		}

		private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => VisualTreeUtil.TitleBarDrag(this, e);
		private void BtnX_Click(object sender, RoutedEventArgs e) { if (_result == MessageBoxResult.None) _result = _cancelResult; Close(); }
		private void Window_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) { if (_result == MessageBoxResult.None) _result = _cancelResult; Close(); e.Handled = true; } }
		/// <summary>
		/// Switching to another window also dismisses the dialog with _cancelResult unless a result
		/// is already set; any error from Close here is swallowed.
		/// </summary>
		private void Window_Deactivated(object sender, EventArgs e) { if (_result == MessageBoxResult.None) _result = _cancelResult; try { Close(); } catch { } }
	}
}
