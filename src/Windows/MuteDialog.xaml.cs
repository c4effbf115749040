/*
 * A WPF dialog that collects a mute length in minutes and a reason, and exposes them through
 * Minutes and Reason after the Mute button sets DialogResult to true. The reason comes from the
 * text box or from one of five preset chips. The length comes from a radio-style group of duration
 * chips or from a typed whole number of hours, and typed hours win. The hint, the summary and
 * Mute_Click all read CurrentMinutes, so they always agree on the length. Two suppress flags keep
 * the code's own text writes from being handled as user edits.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Quavilia.Libs;

namespace Quavilia.Windows
{
	/// <summary>
	/// The create/edit-mute dialog.
	/// </summary>
	public partial class MuteDialog : Window
	{
		/// <summary>
		/// Any length at or above this is shown and labelled as permanent, and typed hours are
		/// capped to it.
		/// </summary>
		public const int PermanentMinutes = 5256000;

		/// <summary>
		/// Minutes and Reason are set only in Mute_Click, so callers should read them only after
		/// the dialog returns true.
		/// </summary>
		public int Minutes { get; private set; }
		public string Reason { get; private set; } = string.Empty;

		/// <summary>
		/// The preset chip whose text is in the reason box; it is reset to null as soon as the user
		/// edits that text.
		/// </summary>
		private ToggleButton _activeReasonChip;
		/// <summary>
		/// Both flags are raised only around text written by the code, so the TextChanged handlers
		/// can tell it apart from typing.
		/// </summary>
		private bool _suppressReasonChange;
		private bool _suppressHoursChange;

		public MuteDialog(string family, DateTime? currentUntilUtc = null, string currentReason = null)
		{
			InitializeComponent();

			TBFamilyChip.Text = string.IsNullOrWhiteSpace(family) ? "(unknown)" : family;

			if (currentUntilUtc.HasValue)
			{
				TBTitle.Text = "Change mute";
				BCurrent.Visibility = Visibility.Visible;
				TBCurrent.Text = "Muted " + Until(currentUntilUtc.Value) + "."
					+ (string.IsNullOrWhiteSpace(currentReason) ? "" : " Reason: " + currentReason.Trim().TrimEnd('.') + ".")
					+ " The new length starts now.";
			}

			// Setting IsChecked in code raises no Click, so the hint and summary are refreshed
			// explicitly just below.
			Dur1h.IsChecked = true;

			RefreshDurationHint();
			RefreshSummary();

			Loaded += (_, _) => TBReason.Focus();
		}

		private static string Until(DateTime utc)
			=> utc - DateTime.UtcNow > TimeSpan.FromDays(3000) ? "permanently" : "until " + utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

		private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => VisualTreeUtil.TitleBarDrag(this, e);

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}

		// ── Reason ──
		private void TBReason_TextChanged(object sender, TextChangedEventArgs e)
		{
			TBReasonPlaceholder.Visibility = string.IsNullOrEmpty(TBReason.Text) ? Visibility.Visible : Visibility.Collapsed;
			if (!_suppressReasonChange && _activeReasonChip != null) // they typed their own, so the chip no longer applies.
			{
				_activeReasonChip.IsChecked = false;
				_activeReasonChip = null;
			}
			RefreshSummary();
		}

		private void ReasonChip_Click(object sender, RoutedEventArgs e)
		{
			if (sender is not ToggleButton chip)
				return;

			if (ReferenceEquals(chip, _activeReasonChip) && chip.IsChecked == false) // toggled off → clears the text. WPF still auto-toggles the sender's own IsChecked before this handler runs.
			{
				_activeReasonChip = null;
				_suppressReasonChange = true;
				TBReason.Clear();
				_suppressReasonChange = false;
				RefreshSummary();
				return;
			}

			// Radio behaviour is done by hand, so that clicking the active chip again can clear
			// it.
			foreach (var c in ReasonChips())
				if (!ReferenceEquals(c, chip))
					c.IsChecked = false;
			chip.IsChecked = true;
			_activeReasonChip = chip;

			// Without the flag, TBReason_TextChanged would drop the chip that was just selected;
			// the caret moves to the end so the user can keep typing.
			_suppressReasonChange = true;
			TBReason.Text = chip.Content as string ?? string.Empty;
			TBReason.CaretIndex = TBReason.Text.Length;
			_suppressReasonChange = false;

			RefreshSummary();
		}

		private IEnumerable<ToggleButton> ReasonChips()
		{
			yield return ChipSpam;
			yield return ChipHarass;
			yield return ChipHate;
			yield return ChipAds;
			yield return ChipLanguage;
		}

		// ── Duration ──
		private IEnumerable<(ToggleButton Chip, int Minutes)> DurationChips()
		{
			yield return (Dur10m, 10);
			yield return (Dur30m, 30);
			yield return (Dur1h, 60);
			yield return (Dur6h, 360);
			yield return (Dur1d, 1440);
			yield return (Dur3d, 4320);
			yield return (Dur7d, 10080);
			yield return (Dur30d, 60 * 24 * 30);
			yield return (DurPerm, PermanentMinutes);
		}

		private void DurationChip_Click(object sender, RoutedEventArgs e)
		{
			if (sender is not ToggleButton chip)
				return;

			// radio behaviour: only the clicked chip stays checked.
			foreach (var (c, _) in DurationChips())
				c.IsChecked = ReferenceEquals(c, chip);

			// The hours box is cleared because CurrentMinutes prefers any non-empty hours text
			// over the chips.
			_suppressHoursChange = true;
			TBHours.Text = string.Empty;
			_suppressHoursChange = false;

			RefreshDurationHint();
			RefreshSummary();
		}

		private void TBHours_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (_suppressHoursChange)
				return;

			// Typed hours check the matching chip, if there is one. For example, 6 gives 360 and
			// checks Dur6h, while 5 matches no chip and unchecks them all.
			if (int.TryParse(TBHours.Text, out var h) && h > 0)
			{
				foreach (var (c, chipMinutes) in DurationChips())
					c.IsChecked = chipMinutes == h * 60;
			}
			else if (string.IsNullOrEmpty(TBHours.Text) && CurrentMinutes() == 0)
			{
				Dur1h.IsChecked = true; // never leave the radio group with nothing selected when the box is blanked out.
			}

			RefreshDurationHint();
			RefreshSummary();
		}

		private int CurrentMinutes()
		{
			// The multiply is done in long before the cap. For example, 100000 hours gives 6000000
			// minutes, which is capped to 5256000. Text such as "0" gives 0, which disables Mute.
			if (!string.IsNullOrEmpty(TBHours.Text))
				return int.TryParse(TBHours.Text, out var h) && h > 0 ? (int)Math.Min(h * 60L, PermanentMinutes) : 0;

			foreach (var (c, chipMinutes) in DurationChips())
				if (c.IsChecked == true)
					return chipMinutes;
			return 0;
		}

		/// <summary>
		/// The largest unit that divides evenly is used: 4320 gives "for 3 days", 120 gives "for 2
		/// hours", and 90 gives "for 90 minutes".
		/// </summary>
		private static string Length(int minutes)
		{
			if (minutes >= PermanentMinutes)
				return "permanently";
			if (minutes % 1440 == 0)
			{
				int days = minutes / 1440;
				return "for " + days + (days == 1 ? " day" : " days");
			}
			if (minutes % 60 == 0)
			{
				int hours = minutes / 60;
				return "for " + hours + (hours == 1 ? " hour" : " hours");
			}
			return "for " + minutes + (minutes == 1 ? " minute" : " minutes");
		}

		private void RefreshDurationHint()
		{
			int m = CurrentMinutes();
			// The hint is blank when there is no usable length, and it is measured from local now.
			TBDurationHint.Text = m == 0 ? "" : (m >= PermanentMinutes ? "permanent · until unmuted" : "ends " + DateTime.Now.AddMinutes(m).ToString("yyyy-MM-dd HH:mm"));
			TBDurationHint.Foreground = (Brush)FindResource(m >= PermanentMinutes ? "AmberBright" : "Text5");
		}

		private void RefreshSummary()
		{
			string reason = (TBReason.Text ?? string.Empty).Trim();
			int minutes = CurrentMinutes();
			// The same rule, a trimmed reason of at least three characters and a positive length,
			// is checked again in Mute_Click.
			bool valid = reason.Length >= 3 && minutes > 0;

			BtnMute.IsEnabled = valid;
			BtnMute.ToolTip = valid ? null : (reason.Length < 3 ? "Add a reason to mute." : "Pick a length.");
			TBMuteLabel.Text = minutes >= PermanentMinutes ? "Mute permanently" : "Mute";

			TBSummary.Inlines.Clear();

			if (!valid)
			{
				TBSummary.Inlines.Add(new System.Windows.Documents.Run(reason.Length < 3 ? "Add a reason to mute." : "Pick a length.")
				{
					Foreground = (Brush)FindResource("Text4"),
				});
				return;
			}

			TBSummary.Inlines.Add(new System.Windows.Documents.Run("Can't chat in game "));
			TBSummary.Inlines.Add(new System.Windows.Documents.Run(Length(minutes))
			{
				Foreground = (Brush)FindResource(minutes >= PermanentMinutes ? "AmberBright" : "Text2"),
				FontWeight = FontWeights.SemiBold,
			});
			TBSummary.Inlines.Add(new System.Windows.Documents.Run(". Their lines are starred in Discord and the launcher too."));
		}

		private void Mute_Click(object sender, RoutedEventArgs e)
		{
			Reason = (TBReason.Text ?? string.Empty).Trim();
			Minutes = CurrentMinutes();
			// If the rule fails, the dialog stays open and DialogResult is left unset.
			if (Reason.Length < 3 || Minutes <= 0)
				return;

			DialogResult = true;
			Close();
		}

		private void DigitOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			// A composition is rejected as a whole if any of its characters is not an ASCII digit.
			foreach (char c in e.Text)
				if (c is < '0' or > '9')
				{
					e.Handled = true;
					return;
				}
		}
	}
}
