/*
 * Shows a modal dialog for an open flag and a positive base price, and separately cancels a game
 * account's coin exchange orders through ApiHandler. The price box is checked on every edit by
 * TryParsePrice, which turns Save on or off and fills in the example text. Save checks the price
 * again and only then sets Open and BasePrice, so a caller should read them only after ShowDialog
 * returns true. The order cancel runs on its own and does not close the dialog.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Quavilia.Libs;

namespace Quavilia.Windows.Market
{
    public partial class CoinExchangeDialog : Window
    {
        public bool Open { get; private set; }
        public long BasePrice { get; private set; }

        public CoinExchangeDialog(bool open, long basePrice)
        {
            InitializeComponent();
            CBOpen.IsChecked = open;
            // N0 adds comma group separators, for example 2500000 becomes "2,500,000", and
            // TryParsePrice accepts them through AllowThousands, so the starting text parses back.
            TBBase.Text = basePrice.ToString("N0", CultureInfo.InvariantCulture);
            Loaded += (_, _) =>
            {
                TBBase.Focus();
                TBBase.SelectAll();
            };
        }

        /// <summary>
        /// Null counts as empty and fails. Commas are allowed, but a sign or a decimal point is
        /// not, and zero is rejected by the price &gt; 0 check.
        /// </summary>
        public static bool TryParsePrice(string text, out long price)
        {
            return long.TryParse((text ?? string.Empty).Trim(),
                NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out price) && price > 0;
        }

        private void TBBase_TextChanged(object sender, TextChangedEventArgs e)
        {
            bool ok = TryParsePrice(TBBase.Text, out long price);
            BtnSave.IsEnabled = ok;
            // Worked example: 2,500,000 / 1,000,000 = 2.5, shown as "2.5". Format "0.##" drops
            // trailing zeros and keeps at most two decimals.
            TBExample.Text = ok
                ? "1,000 A Coin = " + ((decimal)price / 1000000).ToString("0.##", CultureInfo.InvariantCulture)
                  + "B. Orders go in 7.5% either side of it. An order left outside waits until its owner changes it."
                : "Enter a price above 0.";
        }

        private async void BtnCancelOrders_Click(object sender, RoutedEventArgs e)
        {
            // NumberStyles.None accepts digits only after the trim, with no sign or separators,
            // and the <= 0 check also rejects zero.
            if (!long.TryParse((TBUserNo.Text ?? string.Empty).Trim(),
                NumberStyles.None, CultureInfo.InvariantCulture, out long userNo) || userNo <= 0)
            {
                TBCancelResult.Text = "Enter a game account number.";
                return;
            }

            // The button stays disabled while the request is running, so repeated clicks cannot
            // send overlapping cancels. It is turned back on after the result is shown.
            BtnCancelOrders.IsEnabled = false;
            var result = await ApiHandler.MarketCancelCoinExchangeOrdersAsync(userNo);
            // A null result falls back to the text from DescribeRecentFailure.
            TBCancelResult.Text = result?.Message ?? ApiHandler.DescribeRecentFailure();
            BtnCancelOrders.IsEnabled = true;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            VisualTreeUtil.TitleBarDrag(this, e);
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // This repeats the check that enables BtnSave, so invalid text can never reach
            // BasePrice.
            if (!TryParsePrice(TBBase.Text, out long price))
            {
                return;
            }
            // An indeterminate (null) checkbox counts as closed.
            Open = CBOpen.IsChecked == true;
            BasePrice = price;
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
