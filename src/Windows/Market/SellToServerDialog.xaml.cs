/*
 * Shows a modal dialog that edits a percentage from 0 to MaxPercent. As the user types, it
 * previews what an item of a fixed example worth would pay. TryParsePercent decides both whether
 * Save is enabled and whether Save accepts the value. Percent is set only on a valid save with
 * DialogResult true.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Quavilia.Libs;

namespace Quavilia.Windows.Market
{
    public partial class SellToServerDialog : Window
    {
        /// <summary>
        /// This is an inclusive upper bound, so exactly 90 is accepted.
        /// </summary>
        public const decimal MaxPercent = 90m;
        private static readonly decimal ExampleWorth = 100000000m;

        public decimal Percent { get; private set; }

        public SellToServerDialog(decimal percent)
        {
            InitializeComponent();
            // "0.##" shows at most two decimals, so 12.3456 appears as "12.35".
            TBPercent.Text = percent.ToString("0.##", CultureInfo.InvariantCulture);
            Loaded += (_, _) =>
            {
                TBPercent.Focus();
                TBPercent.SelectAll();
            };
        }

        public static bool TryParsePercent(string text, out decimal percent)
        {
            // All trailing '%' signs are removed, then the text is trimmed again so "25 %" works.
            // AllowDecimalPoint rejects signs and commas, and any value above 90 fails.
            return decimal.TryParse((text ?? string.Empty).Trim().TrimEnd('%').Trim(),
                NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out percent)
                && percent >= 0m && percent <= MaxPercent;
        }

        private void TBPercent_TextChanged(object sender, TextChangedEventArgs e)
        {
            bool ok = TryParsePercent(TBPercent.Text, out decimal percent);
            BtnSave.IsEnabled = ok;
            if (!ok)
            {
                TBExample.Text = "Enter 0 to " + MaxPercent.ToString("0", CultureInfo.InvariantCulture) + ".";
                return;
            }

            // Zero is valid and can be saved. Only the preview text differs.
            if (percent == 0)
            {
                TBExample.Text = "0 turns the button off.";
                return;
            }

            // The result is truncated toward zero. For example, 12.3456789% of 100,000,000 is
            // 12,345,678.9, which is shown as 12,345,678.
            decimal pays = decimal.Truncate(ExampleWorth * percent / 100m);
            TBExample.Text = "An item worth "
                + ExampleWorth.ToString("N0", CultureInfo.InvariantCulture)
                + " on the market pays "
                + pays.ToString("N0", CultureInfo.InvariantCulture) + ".";
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            VisualTreeUtil.TitleBarDrag(this, e);
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // This repeats the same check that enables BtnSave, so Percent never holds a value
            // outside 0 to MaxPercent.
            if (!TryParsePercent(TBPercent.Text, out decimal percent))
            {
                return;
            }
            Percent = percent;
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
