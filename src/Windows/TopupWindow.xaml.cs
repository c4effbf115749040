/*
 * Shows the account's cash balance and a list of top-up packages, fetched from the server once the
 * window has loaded. LoadAsync replaces a loading note with one of three things: an error note, an
 * empty note, or one card per package built by BuildRow followed by a button that opens the
 * support Discord link. BuildRow and Note look up brushes by key in the application resources, so
 * those keys must exist when the window loads. WithClick, declared at the end, gives a button
 * built in code its click handler in one expression, and other windows in this namespace use it
 * too.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows
{
    /// <summary>
    /// Themed list of the account's top-up packages. Every row shows what the player receives
    /// (cash, plus the bonus being added) and the price they pay, formatted out of the server's
    /// own table. Purchases are arranged through Discord, so the purchase button hands off to
    /// the support Discord.
    /// </summary>
    public partial class TopupWindow : Window
    {
        public TopupWindow()
        {
            InitializeComponent();
            // The balance is read once here and is not refreshed while the window stays open. N0
            // uses the current culture, so 12500 shows as "12,500" under en-US.
            TBBalanceNote.Text = $"You currently have {Session.Current.CashBalance:N0} cash";
            TBFooterNote.Text = "Prices are in USD. Purchases are arranged through Discord.";

            // The window paints before the fetch returns; rows appear in place once it lands.
            Loaded += async (_, __) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            // Clearing first means a second call replaces the list instead of adding to it.
            PackageHost.Children.Clear();
            PackageHost.Children.Add(Note("Loading packages…"));

            List<TopupPackage> packages;
            // A thrown exception is turned into the same null case, so a failed call and a null
            // reply both end on the connection note below.
            try { packages = await ApiHandler.GetTopupPackagesAsync(); }
            catch (Exception ex)
            {
                Logger.Warn("Top-up package fetch threw", ex);
                packages = null;
            }

            // Removes the loading note whatever the result.
            PackageHost.Children.Clear();
            if (packages == null)
            {
                PackageHost.Children.Add(Note("Couldn't reach the server to load packages. Check your connection and try again."));
                return;
            }
            if (packages.Count == 0)
            {
                PackageHost.Children.Add(Note("There are no top-up packages available right now."));
                return;
            }

            // Only the first card gets a zero top margin. Each later card sits 8 units below the
            // one before it.
            var first = true;
            foreach (var p in packages)
            {
                PackageHost.Children.Add(BuildRow(p, first));
                first = false;
            }

            // The buy path: it opens the support Discord.
            PackageHost.Children.Add(new Button
            {
                Content = "Ask about buying cash on Discord",
                Style = (Style)Application.Current.FindResource("QuaviliaButton.Secondary"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 18, 0, 0),
                Cursor = Cursors.Hand,
            }.WithClick((_, __) => Links.OpenLink(Links.LinkType.SupportDiscord)));
        }

        /// <summary>
        /// One package as a themed row: a bordered card with the name + cash breakdown (the
        /// bonus called out in gold) on the left and the price on the right. Money is
        /// formatted as en-US dollars (package prices aren't localized).
        /// </summary>
        private Border BuildRow(TopupPackage p, bool isFirst)
        {
            var gold = (Brush)Application.Current.FindResource("GoldBrush");
            var textMain = (Brush)Application.Current.FindResource("TextMain");
            var text4 = (Brush)Application.Current.FindResource("Text4");

            var grid = new Grid();
            // The star column gives the spare width to the name and breakdown, while the Auto
            // column sizes itself to the price so the price is never squeezed.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel();
            // A blank or whitespace name falls back to the cash amount, so Cash 500 gives "500
            // cash".
            left.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(p.Name) ? $"{p.Cash:N0} cash" : p.Name,
                Foreground = textMain,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            });

            // "100 cash + 10 bonus = 110": the breakdown always shows, with the bonus in gold.
            var breakdown = p.CashBonus > 0
                ? $"{p.Cash:N0} cash  +  {p.CashBonus:N0} bonus  =  {p.Total:N0}"
                : $"{p.Cash:N0} cash";
            // Gold marks rows that carry a bonus, and rows without one use Text4. The total shown
            // is read from the package's Total; this method does not add it up.
            left.Children.Add(new TextBlock
            {
                Text = breakdown,
                Foreground = p.CashBonus > 0 ? gold : text4,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                Margin = new Thickness(0, 3, 0, 0),
            });
            Grid.SetColumn(left, 0);
            grid.Children.Add(left);

            // "C2" under en-US always gives a dollar sign and two decimals, whatever the player's
            // locale, so 4.5 becomes "$4.50".
            var price = new TextBlock
            {
                Text = p.PriceUsd.ToString("C2", CultureInfo.GetCultureInfo("en-US")),
                Foreground = gold,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(14, 0, 0, 0),
            };
            Grid.SetColumn(price, 1);
            grid.Children.Add(price);

            return new Border
            {
                Background = (Brush)Application.Current.FindResource("White04"),
                BorderBrush = (Brush)Application.Current.FindResource("White06"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 11, 14, 11),
                Margin = new Thickness(0, isFirst ? 0 : 8, 0, 0),
                Child = grid,
            };
        }

        /// <summary>
        /// Used for the loading, error and empty states. It wraps so a long message fits the list
        /// width.
        /// </summary>
        private TextBlock Note(string text) => new TextBlock
        {
            Text = text,
            Foreground = (Brush)Application.Current.FindResource("Text4"),
            FontSize = 12,
            LineHeight = 19,
            TextWrapping = TextWrapping.Wrap,
        };

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            => VisualTreeUtil.TitleBarDrag(this, e);

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }

    /// <summary>Wires a click handler onto a button built in code and hands the button back.</summary>
    internal static class ButtonClickExtensions
    {
        /// <summary>
        /// Returns the same button so the call can end an object initializer. Handlers add up, so
        /// calling it twice on one button runs both handlers.
        /// </summary>
        public static Button WithClick(this Button b, RoutedEventHandler handler)
        {
            b.Click += handler;
            return b;
        }
    }
}
