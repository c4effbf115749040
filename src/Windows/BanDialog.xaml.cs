/*
 * A WPF modal window that collects the settings for banning one user: a reason, typed freely or
 * filled from a preset chip, a duration in days or permanent, which supplied identifiers (IP, MAC,
 * HWID) to ban as well, and whether to post to the Wall of Shame. Each input handler ends in
 * RefreshSummary, and the duration handlers also call RefreshDurationHint; both recompute their
 * display from the current control state. RefreshSummary enables the Ban button only once the
 * trimmed reason has at least three characters. The two suppress flags let code write into the
 * text boxes without those writes being treated as user typing. Ban_Click copies the choices into
 * the read-only public properties and closes with DialogResult true, while Cancel closes with
 * false and leaves the properties at their defaults.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Quavilia.Windows
{
    public partial class BanDialog : Window
    {
        /// <summary>
        /// Null means permanent. This and the other result properties are set only in Ban_Click.
        /// </summary>
        public int? DurationDays { get; private set; }
        public bool BanIp { get; private set; }
        public bool BanMac { get; private set; }
        public bool BanHwid { get; private set; }
        public bool PostToWallOfShame { get; private set; }
        public string Reason { get; private set; } = string.Empty;

        /// <summary>
        /// Fixed at construction from whether each identifier string was non-blank. Ban_Click and
        /// RefreshSummary AND these with the checkboxes, so a missing identifier is never reported
        /// as banned.
        /// </summary>
        private readonly bool _hasIp;
        private readonly bool _hasMac;
        private readonly bool _hasHwid;

        // only one reason preset can be lit at a time
        private ToggleButton? _activeReasonChip;
        /// <summary>
        /// True while ReasonChip_Click writes TBReason. TBReason_TextChanged then does not mistake
        /// that write for user typing and deselect the chip that was just picked.
        /// </summary>
        private bool _suppressReasonChange;
        /// <summary>
        /// True while DurationChip_Click writes TBDays. TBDays_TextChanged then only refreshes and
        /// skips re-deriving which chip is lit.
        /// </summary>
        private bool _suppressDaysChange;

        public BanDialog(string userId, string ip, string mac, string hwid)
        {
            InitializeComponent();

            // A blank or whitespace-only id is shown as "(unknown)".
            TBUserChip.Text = string.IsNullOrWhiteSpace(userId) ? "(unknown)" : userId;

            // Whitespace-only values count as missing, the same as null.
            _hasIp   = !string.IsNullOrWhiteSpace(ip);
            _hasMac  = !string.IsNullOrWhiteSpace(mac);
            _hasHwid = !string.IsNullOrWhiteSpace(hwid);

            ConfigureIdRow(RowIp,   CBBanIp,   PillIpMissing,   TBIpSub,   ChipIp,   TBIpValue,   _hasIp,   ip);
            ConfigureIdRow(RowMac,  CBBanMac,  PillMacMissing,  TBMacSub,  ChipMac,  TBMacValue,  _hasMac,  mac);
            ConfigureIdRow(RowHwid, CBBanHwid, PillHwidMissing, TBHwidSub, ChipHwid, TBHwidValue, _hasHwid, hwid);

            // The dialog opens on permanent with an empty day box, which CurrentDays reads as
            // null.
            DurPerm.IsChecked = true;
            RefreshDurationHint();
            // At this point the reason is empty, so the Ban button starts disabled.
            RefreshSummary();
        }

        /// <summary>
        /// For callers that only know whether each identifier exists. A present one is passed as
        /// the display text "(captured)" so the value chip still shows, and a missing one is passed
        /// as null.
        /// </summary>
        public BanDialog(string userId, bool hasIp, bool hasMac, bool hasHwid)
            : this(userId, hasIp ? "(captured)" : null, hasMac ? "(captured)" : null, hasHwid ? "(captured)" : null)
        { }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => Libs.VisualTreeUtil.TitleBarDrag(this, e);

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        // ----- reason chips ---------------------------------------------------
        private void TBReason_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only a truly empty box shows the placeholder; whitespace counts as text.
            TBReasonPlaceholder.Visibility = string.IsNullOrEmpty(TBReason.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;

            // If the user is typing their own text, deselect any preset.
            if (!_suppressReasonChange && _activeReasonChip is not null)
            {
                _activeReasonChip.IsChecked = false;
                _activeReasonChip = null;
            }

            RefreshSummary();
        }

        private void ReasonChip_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton clicked) return;

            // Allow clicking the active preset again to deselect it.
            if (clicked == _activeReasonChip && clicked.IsChecked == false)
            {
                // WPF has already flipped IsChecked before Click fires, so the active chip reading
                // false means the user toggled it off. The text is then cleared under suppression
                // so the deselection is not repeated.
                _activeReasonChip = null;
                _suppressReasonChange = true;
                TBReason.Clear();
                _suppressReasonChange = false;
                RefreshSummary();
                return;
            }

            // Single selection is enforced by hand, since the chips are independent ToggleButtons.
            foreach (var chip in EnumerateReasonChips())
                if (chip != clicked) chip.IsChecked = false;

            // Forces the chip on even if this click toggled it off, for example a chip that was
            // checked but not tracked as active.
            clicked.IsChecked = true;
            _activeReasonChip = clicked;

            _suppressReasonChange = true;
            // Chip Content becomes the reason text, and non-string content gives an empty reason.
            // The caret moves to the end so further typing appends to the preset.
            TBReason.Text       = clicked.Content as string ?? string.Empty;
            TBReason.CaretIndex = TBReason.Text.Length;
            _suppressReasonChange = false;

            RefreshSummary();
        }

        private IEnumerable<ToggleButton> EnumerateReasonChips()
        {
            yield return ChipCheating;
            yield return ChipRmt;
            yield return ChipExploit;
            yield return ChipHarass;
            yield return ChipCompromised;
            yield return ChipInvestigation;
        }

        // ----- duration chips -------------------------------------------------
        private void DurationChip_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton clicked) return;

            // Unchecks every other duration chip, so at most one is lit.
            foreach (var chip in EnumerateDurationChips())
                if (chip != clicked) chip.IsChecked = false;
            clicked.IsChecked = true;

            // TBDays_TextChanged still refreshes while suppressed. The refresh calls after this
            // block repeat that work harmlessly.
            _suppressDaysChange = true;
            if (clicked == DurPerm)
                TBDays.Text = string.Empty;
            else
                TBDays.Text = ChipDays(clicked)?.ToString() ?? string.Empty;
            _suppressDaysChange = false;

            RefreshDurationHint();
            RefreshSummary();
        }

        private void TBDays_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressDaysChange)
            {
                RefreshDurationHint();
                RefreshSummary();
                return;
            }

            // Mirror the typed value into the matching chip, if any.
            var raw = TBDays.Text ?? string.Empty;
            // A failed parse leaves typed at 0, and the typed > 0 test keeps that from matching
            // any chip.
            int.TryParse(raw, out var typed);

            ToggleButton? match = null;
            foreach (var chip in EnumerateDurationChips())
            {
                if (chip == DurPerm) continue;
                if (ChipDays(chip) is { } d && d == typed && typed > 0)
                {
                    match = chip;
                    break;
                }
            }

            // For example, "7" lights DurP7, "10" lights nothing, and an empty box lights DurPerm.
            foreach (var chip in EnumerateDurationChips()) chip.IsChecked = false;
            if (string.IsNullOrEmpty(raw))
                DurPerm.IsChecked = true;
            else if (match is not null)
                match.IsChecked = true;

            RefreshDurationHint();
            RefreshSummary();
        }

        private IEnumerable<ToggleButton> EnumerateDurationChips()
        {
            yield return DurP1;
            yield return DurP3;
            yield return DurP7;
            yield return DurP14;
            yield return DurP30;
            yield return DurP90;
            yield return DurPerm;
        }

        /// <summary>
        /// Returns null for DurPerm and for any button that is not a preset.
        /// </summary>
        private int? ChipDays(ToggleButton c)
        {
            if (c == DurP1)  return 1;
            if (c == DurP3)  return 3;
            if (c == DurP7)  return 7;
            if (c == DurP14) return 14;
            if (c == DurP30) return 30;
            if (c == DurP90) return 90;
            return null;
        }

        /// <summary>
        /// Order of precedence: permanent with an empty box gives null, then a positive typed
        /// number, then a checked preset chip. For example, "0" fails the n &gt; 0 test, no chip is
        /// lit after TBDays_TextChanged, so the result is null, meaning permanent.
        /// </summary>
        private int? CurrentDays()
        {
            if (DurPerm.IsChecked == true && string.IsNullOrEmpty(TBDays.Text))
                return null;
            if (int.TryParse(TBDays.Text, out var n) && n > 0)
                return n;
            // fallback to whichever chip is checked (or null if perm)
            foreach (var c in EnumerateDurationChips())
                if (c.IsChecked == true && c != DurPerm)
                    return ChipDays(c);
            return null;
        }

        // ----- hints + summary ------------------------------------------------
        private void RefreshDurationHint()
        {
            var days = CurrentDays();
            if (days is null)
            {
                TBDurationHint.Text       = "permanent · no auto-unlock";
                TBDurationHint.Foreground = (Brush)FindResource("RedBrush");
                TBDurationHint.FontFamily = (FontFamily)FindResource("FontMono");
            }
            else
            {
                // Uses local time. For example, 7 days shows the date one week from today.
                var until = DateTime.Now.AddDays(days.Value);
                TBDurationHint.Text       = $"lifts until {until:yyyy-MM-dd}";
                TBDurationHint.Foreground = (Brush)FindResource("Text5");
                TBDurationHint.FontFamily = (FontFamily)FindResource("FontMono");
            }
        }

        /// <summary>
        /// Runs once per identifier from the constructor. When the value is present, sub keeps its
        /// XAML text. When it is absent, the toggle is disabled and unchecked, the missing pill
        /// replaces the value chip, and the row is dimmed.
        /// </summary>
        private void ConfigureIdRow(Border row, CheckBox toggle, Border missingPill, TextBlock sub,
                                    Border valueChip, TextBlock valueText, bool has, string? value)
        {
            if (has)
            {
                toggle.IsEnabled             = true;
                missingPill.Visibility       = Visibility.Collapsed;
                valueChip.Visibility         = Visibility.Visible;
                valueText.Text               = value!;
                row.Opacity                  = 1.0;
                row.Cursor                   = null;
            }
            else
            {
                toggle.IsEnabled   = false;
                toggle.IsChecked   = false;
                missingPill.Visibility = Visibility.Visible;
                valueChip.Visibility   = Visibility.Collapsed;
                sub.Text               = "Captured automatically the next time this user opens the launcher.";
                row.Opacity            = 0.5;
                row.Cursor             = System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <summary>
        /// All three rows are recoloured whichever checkbox fired, since they share this handler.
        /// </summary>
        private void IdToggle_Click(object sender, RoutedEventArgs e)
        {
            UpdateIdRowSurface(RowIp,   CBBanIp,   _hasIp);
            UpdateIdRowSurface(RowMac,  CBBanMac,  _hasMac);
            UpdateIdRowSurface(RowHwid, CBBanHwid, _hasHwid);
            RefreshSummary();
        }

        private void ShameToggle_Click(object sender, RoutedEventArgs e)
        {
            // The shame row is always treated as available.
            UpdateIdRowSurface(RowShame, CBWallOfShame, true);
            RefreshSummary();
        }

        /// <summary>
        /// A row whose identifier is unavailable stays neutral even if its checkbox is checked.
        /// Otherwise the red fill follows the checkbox.
        /// </summary>
        private void UpdateIdRowSurface(Border row, CheckBox toggle, bool available)
        {
            if (!available)
            {
                row.Background   = (Brush)FindResource("Panel2");
                row.BorderBrush  = (Brush)FindResource("StrokeBrush");
                return;
            }

            if (toggle.IsChecked == true)
            {
                row.Background  = (Brush)FindResource("BanRed12");
                row.BorderBrush = (Brush)FindResource("BanRed33");
            }
            else
            {
                row.Background  = (Brush)FindResource("Panel2");
                row.BorderBrush = (Brush)FindResource("StrokeBrush");
            }
        }

        private void RefreshSummary()
        {
            // The same three-character trimmed threshold is checked again in Ban_Click.
            var reasonOk = (TBReason.Text?.Trim().Length ?? 0) >= 3;
            BtnBan.IsEnabled = reasonOk;
            BtnBan.ToolTip   = reasonOk ? null : "Add a reason to enable the ban.";

            var days = CurrentDays();
            // Only the wording changes between permanent and timed bans.
            TBBanLabel.Text = days is null ? "Ban permanently" : "Ban account";

            if (!reasonOk)
            {
                TBSummary.Inlines.Clear();
                TBSummary.Inlines.Add(new Run("Add a reason to enable the ban.")
                {
                    Foreground = (Brush)FindResource("Text4"),
                });
                return;
            }

            // The summary is rebuilt from scratch as coloured Runs each time. For example, a 1-day
            // ban reads "for 1 day" and a 3-day ban reads "for 3 days".
            var inlines = TBSummary.Inlines;
            inlines.Clear();
            inlines.Add(new Run("Will be banned "));

            if (days is null)
                inlines.Add(new Run("permanently") { Foreground = (Brush)FindResource("RedBrush"), FontWeight = FontWeights.SemiBold });
            else
                inlines.Add(new Run($"for {days} day" + (days == 1 ? "" : "s")) { Foreground = (Brush)FindResource("Text2"), FontWeight = FontWeights.SemiBold });

            // Lists only identifiers that are both available and checked. For example, IP and HWID
            // checked gives "also IP + HWID".
            var capturedTargets = new List<string>();
            if (CBBanIp.IsChecked   == true && _hasIp)   capturedTargets.Add("IP");
            if (CBBanMac.IsChecked  == true && _hasMac)  capturedTargets.Add("MAC");
            if (CBBanHwid.IsChecked == true && _hasHwid) capturedTargets.Add("HWID");

            if (capturedTargets.Count > 0)
            {
                inlines.Add(new Run(" · also "));
                inlines.Add(new Run(string.Join(" + ", capturedTargets)) { Foreground = (Brush)FindResource("Text2"), FontWeight = FontWeights.SemiBold });
            }

            // The null-conditional guards against calls made before this checkbox exists.
            if (CBWallOfShame?.IsChecked == true)
            {
                inlines.Add(new Run(" · posts to the "));
                inlines.Add(new Run("Wall of Shame") { Foreground = (Brush)FindResource("RedBrush"), FontWeight = FontWeights.SemiBold });
            }
        }

        private void Ban_Click(object sender, RoutedEventArgs e)
        {
            // Returns silently on a short reason and leaves the dialog open. The button is
            // normally disabled in that state anyway.
            Reason = (TBReason.Text ?? string.Empty).Trim();
            if (Reason.Length < 3)
                return;

            // Reads the same CurrentDays logic that drove the hint and summary, so the result
            // matches what the user saw.
            DurationDays       = CurrentDays();
            BanIp              = _hasIp   && CBBanIp.IsChecked   == true;
            BanMac             = _hasMac  && CBBanMac.IsChecked  == true;
            BanHwid            = _hasHwid && CBBanHwid.IsChecked == true;
            PostToWallOfShame  = CBWallOfShame.IsChecked == true;

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Rejects the whole input if any character is outside the ASCII digits 0 to 9. This blocks
        /// minus signs, spaces and non-ASCII digits typed into the day box.
        /// </summary>
        private void DigitOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            foreach (var ch in e.Text)
                if (ch < '0' || ch > '9') { e.Handled = true; return; }
        }
    }
}
