using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Quavilia.Windows.Market
{
    /// <summary>
    /// Quantity picker popup. Slider is draggable for jumps; step buttons do
    /// precise small adjustments. Cap is the available stack count passed in
    /// at construction.
    /// </summary>
    public partial class QuantityDialog : Window
    {
        public long Available { get; }
        public long SelectedQuantity { get; private set; }

        // Step set adapts to the highest meaningful increment so small stacks
        // still get sensible +/- values.
        private long[] _activeSteps;
        /// <summary>
        /// Indexed in parallel with _activeSteps.
        /// </summary>
        private Button[] _chipButtons;

        private static readonly long[] _stepsSmall = new long[] { -10L, -5L, -1L, 1L, 5L, 10L };
        private static readonly long[] _stepsMed = new long[] { -100L, -10L, -1L, 1L, 10L, 100L };
        private static readonly long[] _stepsLarge = new long[] { -1000L, -100L, -10L, 10L, 100L, 1000L };

        public QuantityDialog(string itemName, BitmapSource icon, long available, long initial = 1L, string saveButtonText = null)
            : this(itemName, icon, available, initial, saveButtonText, 0, null, null) { }

        // Optional sub-key badge (e.g. "+6" enchant). Hidden when subKey <= 0.
        // Header context label ("Buy price", "Reward", "Refund") is separated
        // from the item name by a small middot.
        // Primary CTA icon kind ("plus", "minus", "coin", "spark", "cart", "check") lets
        // the dialog reflect its action without forcing the literal label.
        public QuantityDialog(string itemName, BitmapSource icon, long available, long initial,
                              string saveButtonText, int subKey, string context = null, string saveButtonIcon = null)
        {
            InitializeComponent();

            // Clamped to at least 1 so the slider range 1..Available is never empty and Half never
            // shows 0. For example, available 0 or -5 becomes 1.
            Available = available < 1 ? 1 : available;

            TBName.Text = itemName ?? "Item";
            // The leading space separates the number from the "Available:" label.
            TBAvailable.Text = " " + Available.ToString("N0", CultureInfo.InvariantCulture);
            if (icon != null) ImgIcon.Source = icon;

            if (!string.IsNullOrWhiteSpace(context))
            {
                TBContext.Text = context;
                TBContext.Visibility = Visibility.Visible;
                TBDot.Visibility = Visibility.Visible;
            }
            if (subKey > 0)
            {
                BEnchBadge.Visibility = Visibility.Visible;
                TBEnchBadge.Text = "+" + subKey;
            }

            // Custom Save-button label (eg "Buy", "Sell", "Save", "Confirm").
            // Falls back to the XAML default ("Save") when null/empty.
            if (!string.IsNullOrWhiteSpace(saveButtonText)) TBSaveLabel.Text = saveButtonText;
            ApplyPrimaryIcon(saveButtonIcon);

            QtySlider.Maximum = Available;
            QtySlider.Minimum = 1;
            // Tick frequency keeps the slider visually readable on big stacks.
            QtySlider.TickFrequency = Available > 1000 ? Math.Max(1, Available / 1000) : 1;

            // Clamp the starting value into 1..Available. For example, initial 0 becomes 1, and
            // initial 500 with 200 available becomes 200.
            long startValue = initial < 1 ? 1 : (initial > Available ? Available : initial);
            // Setting Value raises QtySlider_ValueChanged, so the readout is already updated here.
            QtySlider.Value = startValue;

            TBSlideMin.Text = "1";
            TBSlideMax.Text = Available.ToString("N0", CultureInfo.InvariantCulture);
            TBQtyMax.Text = Available.ToString("N0", CultureInfo.InvariantCulture);

            // Half button shows actual half, not literal "½".
            long halfVal = Math.Max(1, Available / 2);
            TBHalfValue.Text = halfVal.ToString("N0", CultureInfo.InvariantCulture);

            // Max shows actual available so the user always knows the cap.
            TBMaxValue.Text = Available.ToString("N0", CultureInfo.InvariantCulture);

            BuildStepChips();
            UpdateReadout(startValue);
            RefreshChipDisabled();
        }

        // Step chips adapt to the available stack size — small stacks get
        // fine-grained -10/-5/-1/+1/+5/+10, big stacks get -100/-1000 ranges.
        private void BuildStepChips()
        {
            // Under 100 uses the small set, 100 to 9999 the medium set, and 10000 or more the
            // large set, which has no ±1 steps.
            _activeSteps = Available < 100 ? _stepsSmall : (Available >= 10000 ? _stepsLarge : _stepsMed);

            UPChips.Children.Clear();
            _chipButtons = new Button[_activeSteps.Length];
            for (int i = 0; i < _activeSteps.Length; i++)
            {
                long s = _activeSteps[i];
                // Negative steps already carry their own minus sign.
                string label = (s > 0 ? "+" : "") + s.ToString(CultureInfo.InvariantCulture);

                var btn = new Button
                {
                    Style = (Style)FindResource("QdStepChip"),
                    Content = label,
                    Tag = s > 0 ? "pos" : "neg",
                    Margin = new Thickness(i == 0 ? 0 : 3, 0, i == _activeSteps.Length - 1 ? 0 : 3, 0)
                };
                btn.Click += (_, __) => ApplyDelta(s);
                UPChips.Children.Add(btn);
                _chipButtons[i] = btn;
            }
        }

        // Disable any step chips that would push the value off the valid range.
        // Matches the slider's existing clamp behaviour but prevents the user
        // from clicking a chip that does nothing.
        private void RefreshChipDisabled()
        {
            // The slider's ValueChanged fires while the constructor sets Value, before
            // BuildStepChips has created the chips.
            if (_chipButtons == null) return;
            // Slider.Value is a double and dragging can leave fractions, so it is rounded to match
            // what the readout shows.
            long cur = (long)Math.Round(QtySlider.Value);
            for (int i = 0; i < _chipButtons.Length; i++)
            {
                long proposed = cur + _activeSteps[i];
                // A chip is enabled only if its result stays within 1..Available. For example, at
                // 3 the -5 chip (giving -2) is disabled.
                _chipButtons[i].IsEnabled = proposed >= 1 && proposed <= Available;
            }
        }

        // Swap the primary CTA glyph to match the action. Defaults to
        // confirm-check for callers that don't pass a key.
        private void ApplyPrimaryIcon(string icon)
        {
            string key;
            switch ((icon ?? string.Empty).ToLowerInvariant())
            {
                case "plus":  key = "QdPlus";  break;
                case "minus": key = "QdMinus"; break;
                case "coin":  key = "QdCoin";  break;
                case "spark": key = "QdSpark"; break;
                case "cart":  key = "QdCart";  break;
                case "check": key = "QdCheck"; break;
                // A null or unrecognised key falls back to the check glyph.
                default:      key = "QdCheck"; break;
            }
            // FindResource throws if the key is missing, so every key above must exist in the
            // window's resources.
            PPrimaryIcon.Data = (System.Windows.Media.Geometry)FindResource(key);
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Quavilia.Libs.VisualTreeUtil.TitleBarDrag(this, e);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { DialogResult = false; Close(); e.Handled = true; }
        }

        private void QtySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            long v = (long)Math.Round(e.NewValue);
            UpdateReadout(v);
            RefreshChipDisabled();
        }

        private void BtnHalf_Click(object sender, RoutedEventArgs e)
        {
            // Integer division rounds down. For example, 7 gives 3, and 1 gives 1 through the Max
            // guard.
            SetValue(Math.Max(1L, Available / 2));
        }

        private void BtnMax_Click(object sender, RoutedEventArgs e)
        {
            SetValue(Available);
        }

        private void ApplyDelta(long delta)
        {
            long cur = (long)Math.Round(QtySlider.Value);
            SetValue(cur + delta);
        }

        private void SetValue(long v)
        {
            if (v < 1) v = 1;
            if (v > Available) v = Available;
            // If v equals the current value, ValueChanged does not fire, so the readout and chips
            // are refreshed explicitly below.
            QtySlider.Value = v;
            UpdateReadout(v);
            RefreshChipDisabled();
        }

        private void UpdateReadout(long v)
        {
            // Callers read this after the dialog closes with a true result.
            SelectedQuantity = v;
            TBQty.Text = v.ToString("N0", CultureInfo.InvariantCulture);
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult only works when the window was opened with ShowDialog.
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
