/*
 * Runs the market admin window, which has two modes. Items mode browses market summaries by
 * category or name, inspects one item's market entries, edits prices and blocking, posts listings
 * and broadcasts, and acts on sell listings and buy pre-orders. Players mode searches players and
 * edits their market wallet and silver. Every change goes through ApiHandler: a null reply counts
 * as failure and is reported through Fail. The selection fields (_selItem, _selPlayer,
 * _selListing, _selWalletRow) link the grids to the action panels, and async loads re-check them
 * after awaiting so a late reply cannot overwrite a newer selection. A counted busy overlay,
 * debounced search boxes and one cancellable icon batch are shared by every load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows.Market
{
    public partial class MarketAdminWindow : Window
    {
        // ======================== view-models ========================

        public sealed class ItemRow : System.ComponentModel.INotifyPropertyChanged
        {
            /// <summary>
            /// Row for the Items grid. Only Icon raises PropertyChanged, because icons arrive from
            /// ResolveIconsAsync after the list is already bound. The other values are set once
            /// when ReloadItemsAsync builds the row.
            /// </summary>
            private BitmapSource? _icon;
            public int MainKey { get; set; }
            public string Name { get; set; } = "";
            public long BasePrice { get; set; }
            public long TotalStock { get; set; }
            public long PreOrderTotal { get; set; }
            public int VariantCount { get; set; }
            public string KeyText => "key " + MainKey;
            /// <summary>
            /// Display strings use invariant N0, so 1234567 shows as "1,234,567" whatever the
            /// machine culture is.
            /// </summary>
            public string BaseDisplay => BasePrice.ToString("N0", CultureInfo.InvariantCulture);
            public string StockDisplay => TotalStock.ToString("N0", CultureInfo.InvariantCulture);
            public string PreDisplay => PreOrderTotal.ToString("N0", CultureInfo.InvariantCulture);
            public BitmapSource? Icon { get => _icon; set { _icon = value; Changed(nameof(Icon)); } }
            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
            /// <summary>
            /// Raising with the property name lets a binding on Icon pick up a bitmap that arrives
            /// after the row was shown.
            /// </summary>
            private void Changed(string n) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
        }

        /// <summary>
        /// One row of the listings grid, for either a sell listing (IsSell true) or a buy
        /// pre-order. LoadListingsAsync fills Filled, Pending and Escrow differently for each kind,
        /// so their meaning depends on IsSell.
        /// </summary>
        public sealed class ListingRow
        {
            public bool IsSell { get; set; }
            public long Id { get; set; }
            public int MainKey { get; set; }
            public int SubKey { get; set; }
            public int Level { get; set; }
            public long Price { get; set; }
            public long Left { get; set; }
            public long Filled { get; set; }
            public long Pending { get; set; }
            public long Escrow { get; set; }
            public long UserNo { get; set; }
            public string? Nickname { get; set; }
            public DateTime? When { get; set; }
            public bool Active { get; set; }

            public string KindLabel => IsSell ? "SELL" : "BUY";
            /// <summary>
            /// An enchant level takes priority over the entry key. Level 0 with SubKey 5 reads
            /// "entry 5"; with both zero it shows a dash.
            /// </summary>
            public string SubDisplay => Level != 0
                ? EnchantNames.LabelFor(MainKey, Level)
                : (SubKey != 0 ? "entry " + SubKey : "—");
            public string PriceDisplay => Price.ToString("N0", CultureInfo.InvariantCulture);
            public string LeftDisplay => Left.ToString("N0", CultureInfo.InvariantCulture);
            public string FilledDisplay => Filled.ToString("N0", CultureInfo.InvariantCulture);
            public string UserDisplay => !string.IsNullOrEmpty(Nickname) ? Nickname : "userNo " + UserNo;
            /// <summary>
            /// An inactive sell row with any sold count shows FILLED. Buy rows are active exactly
            /// while LeftCount is above zero, so an inactive buy row always reads INACTIVE.
            /// </summary>
            public string StatusText => Active ? "ACTIVE" : (IsSell && Filled > 0 ? "FILLED" : "INACTIVE");
            /// <summary>
            /// A null date gives an empty cell; otherwise the UTC-or-unspecified value is converted
            /// to local time before formatting.
            /// </summary>
            public string WhenDisplay => When?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "";
            public Brush KindBg => IsSell ? Res("GreenSoft", "#1F49C86A") : Res("BlurpleSoft", "#1F5865F2");
            public Brush KindFg => IsSell ? Res("GreenBrush", "#49C86A") : Res("Blurple", "#8891F2");
            public Brush StatusFg => Active ? Res("GreenBrush", "#49C86A") : Res("Text5", "#7A8189");
            /// <summary>
            /// Looks the key up in the application's resources. When there is no current
            /// Application, or the key is missing or is not a Brush, the given colour string is
            /// parsed instead. A new fallback brush is built on each call.
            /// </summary>
            private static Brush Res(string key, string fallback) =>
                Application.Current?.TryFindResource(key) as Brush
                ?? (Brush)new BrushConverter().ConvertFromString(fallback)!;
        }

        /// <summary>
        /// Row for the Players grid, built by ReloadPlayersAsync.
        /// </summary>
        public sealed class PlayerRow
        {
            public long UserNo { get; set; }
            public string Nickname { get; set; } = "";
            public string? UserId { get; set; }
            public string? DiscordId { get; set; }
            public long Silver { get; set; }
            public int WalletRows { get; set; }
            /// <summary>
            /// Uses the first character, upper-cased. Because ReloadPlayersAsync replaces an empty
            /// nickname with "userNo N", unnamed players show "U" here rather than "?".
            /// </summary>
            public string Initial => !string.IsNullOrEmpty(Nickname) ? Nickname.Substring(0, 1).ToUpperInvariant() : "?";
            public string SubLine => (UserId ?? "—") + "  ·  " + WalletRows + " rows";
            public string SilverCompact => AmountParse.FormatCompact(Silver);
        }

        /// <summary>
        /// Row for the wallet grid. Like ItemRow, only Icon notifies, because icons are filled in
        /// later by the icon batch.
        /// </summary>
        public sealed class WalletRow : System.ComponentModel.INotifyPropertyChanged
        {
            private BitmapSource? _icon;
            public int MainKey { get; set; }
            public int SubKey { get; set; }
            public long Count { get; set; }
            public bool Sealed { get; set; }
            public string DisplayName { get; set; } = "";
            /// <summary>
            /// For MainKey 44, SubKey 3, sealed, this gives "key 44  ·  +3  ·  sealed". A SubKey of
            /// 0 drops the middle part.
            /// </summary>
            public string KeysText => "key " + MainKey + (SubKey == 0 ? "" : "  ·  +" + SubKey)
                + (Sealed ? "  ·  sealed" : "");
            public string CountDisplay => Count.ToString("N0", CultureInfo.InvariantCulture);
            public BitmapSource? Icon { get => _icon; set { _icon = value; Changed(nameof(Icon)); } }
            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
            private void Changed(string n) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
        }

        /// <summary>
        /// One entry in the add-item suggestion popup, built from a MarketItemNames.Search result
        /// pair.
        /// </summary>
        public sealed class SuggestRow
        {
            public int Key { get; set; }
            public string Name { get; set; } = "";
            public string KeyText => "key " + Key;
        }

        /// <summary>
        /// Item of the entry combo box (CBSubKey). ToString returns Label so the combo shows it,
        /// and TryGetSelectedSubKey reads Info.SubKey back out of it.
        /// </summary>
        internal sealed class GroupChoice
        {
            public MarketGroupInfo Info { get; set; } = null!;
            public string Label { get; set; } = "";
            public override string ToString() => Label;
        }

        /// <summary>
        /// Item of the post-listing level combo (CBListLevel), built by LoadSubKeyAsync from a
        /// group's level range.
        /// </summary>
        internal sealed class LevelChoice
        {
            public int Level { get; set; }
            public string Label { get; set; } = "";
            public override string ToString() => Label;
        }

        // ======================== state ========================

        private int? _selMain;
        /// <summary>
        /// Category filter from the tree, together with _selMain. A null main means all categories,
        /// and a null sub means the whole main category. Both are passed straight to
        /// MarketSummariesAsync.
        /// </summary>
        private int? _selSub;
        /// <summary>
        /// Compared by reference after awaits in the inspector loaders, so a reply for a row that
        /// is no longer selected is dropped.
        /// </summary>
        private ItemRow? _selItem;
        private ListingRow? _selListing;
        private PlayerRow? _selPlayer;
        private WalletRow? _selWalletRow;

        /// <summary>
        /// Its RealMinPrice and RealMaxPrice gate the base-price save, and its Blocked flag decides
        /// which way the block toggle goes. It is null after a failed load or when the inspector is
        /// cleared.
        /// </summary>
        private MarketItem? _loadedItem;          // the entry the price editor is showing
        /// <summary>
        /// Last silver value read from the wallet or successfully written. Escape and failed
        /// commits restore the Silver box to it, and an equal entry skips the server call.
        /// </summary>
        private long _loadedSilver;

        /// <summary>
        /// Shared by the items grid and the wallet grid. Starting either one's icon batch cancels
        /// the other's pending icon assignments.
        /// </summary>
        private System.Threading.CancellationTokenSource? _iconCts;     // icon batch
        private System.Threading.CancellationTokenSource? _searchCts;   // item load
        /// <summary>
        /// Zero means no key is picked. Every keystroke in the add box resets it; a suggestion pick
        /// or a numeric entry sets it.
        /// </summary>
        private int _addItemKey;                  // parsed key from the add-item box, if any
        /// <summary>
        /// Number of operations in progress. The busy overlay stays visible while it is above zero.
        /// </summary>
        private int _busy;

        /// <summary>
        /// The three debouncers are created in the constructor. Each one calls its reload once,
        /// after the input has been quiet for its interval.
        /// </summary>
        private DispatcherTimerDebounce _itemSearchDebounce;
        private DispatcherTimerDebounce _userSearchDebounce;
        private DispatcherTimerDebounce _suggestDebounce;

        /// <summary>Icon requests in flight at once within one batch.</summary>
        private const int MaxIconsInFlight = 8;

        /// <summary>Silver is kept in the player's market wallet as item key 1, so the Silver
        /// box edits it through the ordinary wallet-set call.</summary>
        private const int SilverMainKey = 1;
        /// <summary>
        /// Both Enter and LostFocus on the Silver box call CommitSilverAsync. While a write is
        /// awaiting the server, this flag makes any further call return without acting.
        /// </summary>
        private bool _silverCommitting;

        // ======================== ctor ========================

        public MarketAdminWindow()
        {
            InitializeComponent();
            // Clamps the designed size to the desktop work area, so the window fits on smaller
            // screens.
            Height = Math.Min(Height, SystemParameters.WorkArea.Height);
            Width = Math.Min(Width, SystemParameters.WorkArea.Width);
            BuildCategoryTree();

            // Searches wait 220 ms after the last keystroke and suggestions wait 160 ms. The
            // returned Tasks are discarded because each reload reports its own status.
            _itemSearchDebounce = new DispatcherTimerDebounce(220, () => ReloadItemsAsync());
            _userSearchDebounce = new DispatcherTimerDebounce(220, () => ReloadPlayersAsync());
            _suggestDebounce = new DispatcherTimerDebounce(160, () => RefreshSuggestionsAsync());

            // Handled at window level in the preview phase, so F5 and Esc work whichever child
            // control has focus.
            PreviewKeyDown += OnWindowKeyDown;
            // The startup steps are awaited one after another, so each request starts only after
            // the previous one has finished.
            Loaded += async (_, __) =>
            {
                // Names first, so the first grid already shows them.
                Status("Loading item names…");
                // Name search and every row's display name go through MarketItemNames, so the name
                // table must be ready before the first grid is built.
                await MarketItemNames.EnsureLoadedAsync();
                StatusRight(MarketItemNames.Count.ToString("N0", CultureInfo.InvariantCulture) + " item names");
                await ReloadItemsAsync();
                await ReloadPlayersAsync();
                await RefreshWebTradingAsync();
                await RefreshSellToServerAsync();
            };
        }

        // ======================== website trading ========================

        private MarketWebTrading? _webTrading;

        /// <summary>
        /// Reads the website-trading switch. On failure the label shows "?" and the tooltip carries
        /// the last failure description. _webTrading keeps the last good reply for the click
        /// handler.
        /// </summary>
        private async Task RefreshWebTradingAsync()
        {
            _webTrading = await ApiHandler.MarketWebTradingAsync();
            if (_webTrading == null)
            {
                TBWebTrading.Text = "Website trading: ?";
                BtnWebTrading.ToolTip = ApiHandler.DescribeRecentFailure();
                return;
            }

            var d = _webTrading.Data;
            // Enabled with data loaded but not verified gives "Website trading: ON  ·  data not
            // ready". When Data is null no suffix is added.
            TBWebTrading.Text = "Website trading: "
                + (_webTrading.Enabled ? "ON" : "OFF")
                + (d != null && !(d.Loaded && d.Verified) ? "  ·  data not ready" : "");
            TBWebTrading.Foreground = (Brush)TryFindResource(_webTrading.Enabled ? "GreenBrush" : "Text3");
            // With Data null the tooltip is null. Otherwise it holds the load or verification
            // line, then a second line with the data directory or a placeholder when it is unset.
            BtnWebTrading.ToolTip = (d == null
                ? null
                : (d.Loaded
                    ? "Trade server item data: " + d.Items.ToString("N0") + " item levels"
                      + (d.Verified ? ", matches TblWorldMarket" : ", not yet checked against TblWorldMarket")
                    : "Trade server item data not loaded: " + (d.Error ?? "unknown"))
                + "\n" + (d.Directory ?? "(GameMarket:DataDirectory not set)"));
        }

        /// <summary>
        /// With no known state, a click only retries the read. Otherwise it asks to flip the
        /// last-read state. It refreshes afterwards whether the change succeeded or not, so the
        /// label shows what the server reports.
        /// </summary>
        private async void BtnWebTrading_Click(object sender, RoutedEventArgs e)
        {
            if (_webTrading == null) { await RefreshWebTradingAsync(); return; }

            var turningOn = !_webTrading.Enabled;
            var text = turningOn
                ? "Turn ON buying and selling from the website and launcher?\n\n"
                  + "Every order runs through the game's own market procedures and is logged."
                : "Turn OFF buying and selling from the website and launcher? Browsing keeps working; nothing in game changes.";
            if (ThemedDialog.Show(this, text, "Website trading",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // The reply's Enabled is used in the status text, not the requested value.
            var r = await ApiHandler.MarketSetWebTradingAsync(turningOn);
            if (r == null) Fail("Couldn't change website trading");
            else Status("Website trading is now " + (r.Enabled ? "on." : "off."));
            await RefreshWebTradingAsync();
        }

        /// <summary>
        /// Reads the A Coin Exchange state into the label and a multi-line statistics tooltip. On
        /// failure the label shows "?" in the muted brush.
        /// </summary>
        private async Task RefreshCoinExchangeAsync()
        {
            var c = await ApiHandler.MarketCoinExchangeAsync();
            if (c == null)
            {
                TBCoinExchange.Text = "A Coin Exchange: ?";
                TBCoinExchange.Foreground = (Brush)TryFindResource("Text3");
                BtnCoinExchange.ToolTip = ApiHandler.DescribeRecentFailure();
                return;
            }
            // Decimal division avoids truncation: a base of 2,500,000 shows "2.5M" and 3,000,000
            // shows "3M". A closed exchange shows "OFF".
            TBCoinExchange.Text = "A Coin Exchange: " + (c.Enabled ? (c.BasePrice / 1_000_000m).ToString("0.##", CultureInfo.InvariantCulture) + "M" : "OFF");
            TBCoinExchange.Foreground = (Brush)TryFindResource(c.Enabled ? "GreenBrush" : "Text3");
            BtnCoinExchange.ToolTip =
                  "Base " + FormatN0(c.BasePrice) + " silver per A Coin. Orders from " + FormatN0(c.Low) + " to " + FormatN0(c.High) + ". Click to change it.\n"
                + "Listed: " + FormatN0(c.ListedCoins) + " A Coin on " + FormatN0(c.Listings) + " listing(s)" + "\n"
                + "Pre-ordered: " + FormatN0(c.PreorderedCoins) + " A Coin on " + FormatN0(c.Preorders) + " pre-order(s), holding " + FormatN0(c.HeldSilver) + " silver" + "\n"
                + "Last 24 h: " + FormatN0(c.Coins24h) + " A Coin for " + FormatN0(c.Silver24h) + " silver" + "\n"
                + "All time: " + FormatN0(c.Trades) + " trades, " + FormatN0(c.TradedCoins) + " A Coin, " + FormatN0(c.TradedSilver) + " silver";
        }

        /// <summary>
        /// Reads the current state fresh instead of from the label, so the dialog opens with the
        /// server's real values.
        /// </summary>
        private async void BtnCoinExchange_Click(object sender, RoutedEventArgs e)
        {
            var cur = await ApiHandler.MarketCoinExchangeAsync();
            if (cur == null) { Fail("Couldn't read the A Coin Exchange"); await RefreshCoinExchangeAsync(); return; }

            var dlg = new CoinExchangeDialog(cur.Enabled, cur.BasePrice) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            var r = await ApiHandler.MarketSetCoinExchangeAsync(dlg.Open, dlg.BasePrice);
            // A reply whose base price differs from the one requested is also reported as a
            // failure, even though the server answered.
            if (r == null || r.BasePrice != dlg.BasePrice)
                Fail("Couldn't change the A Coin Exchange. " + ApiHandler.DescribeRecentFailure());
            else
                Status(r.Enabled
                    ? "The A Coin Exchange is open, base " + r.BasePrice.ToString("N0", CultureInfo.InvariantCulture) + " silver per A Coin."
                    : "The A Coin Exchange is closed. Cancels still work.");
            await RefreshCoinExchangeAsync();
        }

        /// <summary>
        /// Reads the Sell to Server settings into the label and a detailed tooltip. On failure it
        /// shows "?" with the last failure description.
        /// </summary>
        private async Task RefreshSellToServerAsync()
        {
            var v = await ApiHandler.MarketSellToServerAsync();
            if (v == null)
            {
                TBSellToServer.Text = "Sell to Server: ?";
                TBSellToServer.Foreground = (Brush)TryFindResource("Text3");
                BtnSellToServer.ToolTip = ApiHandler.DescribeRecentFailure();
                return;
            }
            // Shows OFF when disabled, "not ready" when enabled but not Working, and otherwise the
            // percentage, e.g. a rate of 0.35 reads "35%".
            TBSellToServer.Text = "Sell to Server: "
                + (!v.Enabled ? "OFF" : !v.Working ? "not ready" : Pct(v.Rate) + "%");
            TBSellToServer.Foreground = (Brush)TryFindResource(v.Enabled && v.Working ? "GreenBrush" : "Text3");
            BtnSellToServer.ToolTip =
                  (v.Enabled && !v.Working ? "On, but the server can't use it: the rate is out of range, or the NPC price list (migration 058) is missing.\n" : "")
                + "Pays " + Pct(v.Rate) + "% of the market price, with no tax. Click to change it.\n"
                + "Wait before a listing can sell: " + (v.WaitHours > 0 ? v.WaitHours + " h" : "none") + "\n"
                + "Limit per family per day: " + (v.DailyLimit > 0 ? v.DailyLimit.ToString("N0", CultureInfo.InvariantCulture) + " silver" : "none") + "\n"
                + "Refused market categories: " + (string.IsNullOrEmpty(v.RefuseCategories) ? "none" : v.RefuseCategories) + "\n"
                + "NPC prices it checks against: " + v.NpcPrices.ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a fraction to a percent with at most two decimals: 0.355 gives "35.5" and 0.5
        /// gives "50".
        /// </summary>
        private static string Pct(decimal rate) => (rate * 100m).ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Only the rate is edited here. The dialog starts from the current percent, or from 0 when
        /// the feature is disabled.
        /// </summary>
        private async void BtnSellToServer_Click(object sender, RoutedEventArgs e)
        {
            var cur = await ApiHandler.MarketSellToServerAsync();
            if (cur == null) { Fail("Couldn't read Sell to Server"); await RefreshSellToServerAsync(); return; }

            var dlg = new SellToServerDialog(cur.Enabled ? cur.Rate * 100m : 0m) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            // Turning it off is the same as setting it to zero; turning it on needs a usable rate.
            var enabled = dlg.Percent > 0m;
            // Wait hours, daily limit and refused categories are sent back exactly as just read,
            // so they are kept. When turning off, the old rate is sent along so it is not lost.
            var r = await ApiHandler.MarketSetSellToServerAsync(enabled, enabled ? dlg.Percent / 100m : cur.Rate, cur.WaitHours, cur.DailyLimit, cur.RefuseCategories);
            if (r == null) Fail("Couldn't change Sell to Server");
            else Status(enabled
                ? "Sell to Server now pays " + Pct(r.Rate) + "% of the market price."
                : "Sell to Server is off.");
            await RefreshSellToServerAsync();
        }

        /// <summary>
        /// Asks for up to 100 log rows and shows the first 40. With 100 rows the dialog ends with
        /// "… and 60 more."
        /// </summary>
        private async void BtnWebLog_Click(object sender, RoutedEventArgs e)
        {
            var rows = await ApiHandler.MarketWebLogAsync(limit: 100);
            if (rows == null) { Fail("Couldn't load the web trade log"); return; }

            if (rows.Count == 0)
            {
                ThemedDialog.Show(this, "Nothing has been traded from outside the game yet.", "Web trade log");
                return;
            }
            // Each line joins only the parts that are set. For example, an item part appears only
            // for a positive MainKey, and a level label only for a positive Level.
            var lines = rows.Take(40).Select(r =>
                r.At.ToLocalTime().ToString("MM-dd HH:mm", CultureInfo.InvariantCulture)
                + "  userNo " + r.UserNo + "  " + r.Action
                + (r.MainKey > 0 ? "  " + MarketItemNames.Lookup(r.MainKey)
                    + (r.Level > 0 ? " " + EnchantNames.LabelFor(r.MainKey, r.Level) : "") : "")
                + (r.OrderNo > 0 ? "  #" + r.OrderNo : "")
                + (r.Quantity > 0 ? "  ×" + r.Quantity.ToString("N0", CultureInfo.InvariantCulture) : "")
                + (r.Price > 0 ? " @ " + r.Price.ToString("N0", CultureInfo.InvariantCulture) : "")
                + (r.Success ? "  OK" : "  REFUSED")
                + ": " + r.Result);
            ThemedDialog.Show(this,
                string.Join("\n", lines) + (rows.Count > 40 ? "\n… and " + (rows.Count - 40) + " more." : ""),
                "Web trade log (newest first)");
        }

        /// <summary>
        /// The entry combo can hold GroupChoice items or plain integers. It returns false when
        /// nothing usable is selected, and the price, block and listing handlers then do nothing.
        /// </summary>
        private bool TryGetSelectedSubKey(out int subKey)
        {
            subKey = 0;
            if (CBSubKey.SelectedItem is GroupChoice gc) { subKey = gc.Info.SubKey; return true; }
            if (CBSubKey.SelectedItem is int i) { subKey = i; return true; }
            return false;
        }

        // ======================== chrome ========================

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => VisualTreeUtil.TitleBarDrag(this, e);
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void TabItems_Click(object sender, RoutedEventArgs e) => SetMode(items: true);

        private void TabUsers_Click(object sender, RoutedEventArgs e) => SetMode(items: false);

        /// <summary>
        /// Only switches the tab buttons and bodies. Nothing is reloaded, so each body keeps its
        /// last loaded state.
        /// </summary>
        private void SetMode(bool items)
        {
            TabItems.IsChecked = items;
            TabUsers.IsChecked = !items;
            ItemsBody.Visibility = items ? Visibility.Visible : Visibility.Collapsed;
            UsersBody.Visibility = items ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            // F5 refreshes the visible list; Esc closes an open suggestion popup.
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                // Which list reloads depends on which body is visible. The Task is discarded
                // because the reload reports its own status.
                if (ItemsBody.Visibility == Visibility.Visible) _ = ReloadItemsAsync();
                else _ = ReloadPlayersAsync();
            }
            else if (e.Key == Key.Escape && POPSuggest.IsOpen)
            {
                e.Handled = true;
                POPSuggest.IsOpen = false;
            }
        }

        // ======================== status / busy ========================

        private void Status(string s) => TBStatus.Text = s ?? "";
        private void StatusRight(string s) => TBStatusRight.Text = s ?? "";

        /// <summary>
        /// Puts "what — detail" in the status bar when ApiHandler has a failure description, or
        /// just the given text otherwise.
        /// </summary>
        private void Fail(string what)
        {
            var detail = ApiHandler.DescribeRecentFailure();
            Status(detail == null ? what : what + " — " + detail);
        }

        /// <summary>
        /// Only the first of several overlapping operations shows the overlay. Later ones just
        /// raise the count.
        /// </summary>
        private void BusyEnter()
        {
            if (Interlocked.Increment(ref _busy) == 1) BBusy.Visibility = Visibility.Visible;
        }

        private void BusyLeave()
        {
            // With two loads in flight the first leave brings the count to 1 and the overlay
            // stays. The overlay is hidden at zero or below, and the count is reset to 0 so an
            // unmatched leave cannot leave it negative.
            if (Interlocked.Decrement(ref _busy) <= 0)
            {
                Volatile.Write(ref _busy, 0);
                BBusy.Visibility = Visibility.Collapsed;
            }
        }

        // ======================== icons ========================

        /// <summary>Resolves icons for a batch of rows, with at most <see cref="MaxIconsInFlight"/>
        /// requests at once. A newer batch cancels this one through <see cref="NewIconBatch"/>.</summary>
        private async Task ResolveIconsAsync(IReadOnlyList<object> rows, System.Threading.CancellationToken ct)
        {
            // An empty or null batch ends at once. Only ItemRow and WalletRow rows with a positive
            // MainKey ask for an icon.
            if (rows == null || rows.Count == 0) return;
            // Eight slots. Each worker releases its slot in finally, so a failed fetch still frees
            // room for the next row.
            using var gate = new System.Threading.SemaphoreSlim(MaxIconsInFlight, MaxIconsInFlight);
            var tasks = new List<Task>(rows.Count);
            try
            {
                foreach (var row in rows)
                {
                    // Checked before each row, so a superseded batch stops queuing work. Tasks
                    // already started still finish.
                    if (ct.IsCancellationRequested) break;
                    var mk = row is ItemRow ir ? ir.MainKey : (row is WalletRow wr ? wr.MainKey : 0);
                    if (mk <= 0) continue;
                    // If the batch is cancelled while waiting for a slot, WaitAsync throws
                    // OperationCanceledException, which the catch below turns into ending the
                    // loop. ConfigureAwait(true) keeps the loop on the UI thread.
                    await gate.WaitAsync(ct).ConfigureAwait(true);
                    var captured = row;
                    tasks.Add(Task.Run(async () =>
                    {
                        try
                        {
                            // The fetch runs off the UI thread. A missing bitmap, or a batch
                            // cancelled meanwhile, leaves the row's icon as it was.
                            var bmp = await LauncherAssets.GetIconAsync(mk).ConfigureAwait(false);
                            if (bmp == null || ct.IsCancellationRequested) return;
                            // Icon is bound in the UI, so it is set through the dispatcher.
                            // Cancellation is checked again because a newer batch may have started
                            // while the bitmap was loading.
                            await Dispatcher.InvokeAsync(() =>
                            {
                                if (ct.IsCancellationRequested) return;
                                if (captured is ItemRow a) a.Icon = bmp;
                                else if (captured is WalletRow b) b.Icon = bmp;
                            });
                        }
                        finally { gate.Release(); }
                    }));
                }
            }
            catch (System.OperationCanceledException) { /* superseded */ }
            // Waiting for every started worker before the method returns keeps the using-scoped
            // semaphore alive until the last Release. Cancellations are ignored and other errors
            // are only logged at debug level.
            try { await Task.WhenAll(tasks).ConfigureAwait(true); }
            catch (System.OperationCanceledException) { /* superseded mid-batch */ }
            catch (Exception e) { Logger.Debug("Icon batch: " + e.Message); }
        }

        /// <summary>
        /// Cancels the previous batch's source and hands out a token from a fresh one. Both the
        /// items grid and the wallet grid use it, so either load cancels the other's pending icons.
        /// </summary>
        private System.Threading.CancellationToken NewIconBatch()
        {
            try { _iconCts?.Cancel(); } catch { }
            _iconCts = new System.Threading.CancellationTokenSource();
            return _iconCts.Token;
        }

        // ======================== items tree ========================

        private void BuildCategoryTree()
        {
            // Node tags use three shapes: null for "All categories", ("main", key) for a main
            // category, and ("sub", mainKey, subKey) for a sub category.
            // TVCats_SelectedItemChanged pattern-matches exactly these.
            TVCats.Items.Clear();
            TVCats.Items.Add(new TreeViewItem { Header = "All categories", Tag = null, IsSelected = true });
            foreach (var kv in MarketCategories.Main)
            {
                var main = new TreeViewItem { Header = kv.Value, Tag = ("main", kv.Key) };
                if (MarketCategories.Sub.TryGetValue(kv.Key, out var subs))
                    foreach (var s in subs)
                        main.Items.Add(new TreeViewItem { Header = s.Value, Tag = ("sub", kv.Key, s.Key) });
                TVCats.Items.Add(main);
            }
        }

        private async void TVCats_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // A tag of any other shape leaves the previous filter in place, though the list still
            // reloads.
            if (TVCats.SelectedItem is not TreeViewItem tvi) return;
            if (tvi.Tag == null) { _selMain = null; _selSub = null; }
            else if (tvi.Tag is ValueTuple<string, int> m && m.Item1 == "main") { _selMain = m.Item2; _selSub = null; }
            else if (tvi.Tag is ValueTuple<string, int, int> s && s.Item1 == "sub") { _selMain = s.Item2; _selSub = s.Item3; }
            await ReloadItemsAsync();
        }

        // ======================== items grid ========================

        private void TBItemSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Bump restarts the 220 ms timer, so a load starts only once typing pauses.
            var has = !string.IsNullOrEmpty(TBItemSearch.Text);
            TBItemSearchPh.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
            BtnClearItemSearch.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            _itemSearchDebounce.Bump();
        }

        private void TBItemSearch_KeyDown(object sender, KeyEventArgs e)
        {
            // Stopping the timer first means a pending tick does not start a second load right
            // after this one.
            if (e.Key == Key.Enter) { _itemSearchDebounce.Cancel(); _ = ReloadItemsAsync(); }
        }

        private void BtnClearItemSearch_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the text raises TextChanged, which schedules the reload through the
            // debouncer.
            TBItemSearch.Text = "";
            TBItemSearch.Focus();
        }

        private void CBActiveOnly_Click(object sender, RoutedEventArgs e) => _ = ReloadItemsAsync();

        private void BtnRefreshItems_Click(object sender, RoutedEventArgs e) => _ = ReloadItemsAsync();

        private async Task ReloadItemsAsync()
        {
            // Supersede any in-flight load.
            try { _searchCts?.Cancel(); } catch { }
            // Every earlier load sees its token cancelled at its next check and returns without
            // touching the grid. Its finally still calls BusyLeave, so the busy count stays
            // balanced.
            _searchCts = new System.Threading.CancellationTokenSource();
            var ct = _searchCts.Token;
            BusyEnter();
            try
            {
                Status("Loading items…");
                var query = TBItemSearch.Text?.Trim() ?? "";

                // ---- name search: turn the client's own names into keys, then ask the server by key.
                string? numeric = null;
                List<int>? keys = null;
                var nameMatches = 0;     // all matches, not just the capped few asked for
                var shownMatches = 0;    // the capped few asked for
                if (!string.IsNullOrWhiteSpace(query))
                {
                    // A query that parses as a whole integer is sent to the server as a numeric
                    // filter: "12345" goes this way, while "12a" falls through to name search.
                    if (int.TryParse(query, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                    {
                        numeric = query;
                    }
                    else
                    {
                        // The client turns names into keys: at most 400 keys are sent to the
                        // server, while CountMatches counts every match so the label can say how
                        // many were left out. If the load is cancelled before either Task.Run
                        // starts, the OperationCanceledException is caught below.
                        var matches = await Task.Run(() => MarketItemNames.Search(query, 400), ct).ConfigureAwait(true);
                        if (ct.IsCancellationRequested) return;
                        nameMatches = await Task.Run(() => MarketItemNames.CountMatches(query), ct).ConfigureAwait(true);
                        if (ct.IsCancellationRequested) return;
                        // When no names match, the server is not asked at all.
                        if (matches.Count == 0)
                        {
                            ShowItems(new List<ItemRow>());
                            ShowItemsEmpty("Nothing matched “" + query + "”",
                                "Item names come from the client's own languagedata_en.loc. Try fewer words, or paste a numeric key.");
                            Status("No item names matched.");
                            return;
                        }
                        keys = matches.Select(r => r.Item1).ToList();
                        shownMatches = matches.Count;
                    }
                }

                // The server gets the category filter, either the numeric text or the key list
                // (never both), and the active-only flag.
                var rows = await ApiHandler.MarketSummariesAsync(
                    _selMain, _selSub, numeric, keys, CBActiveOnly.IsChecked == true);
                if (ct.IsCancellationRequested) return;
                // Null means the call failed, so the empty banner shows the failure description
                // instead of a "no rows" message.
                if (rows == null)
                {
                    ShowItems(new List<ItemRow>());
                    ShowItemsEmpty("Couldn't load items", ApiHandler.DescribeRecentFailure() ?? "The server didn't answer.");
                    Fail("Load failed");
                    return;
                }

                // Shown in the server's order.
                var list = rows.Select(r => new ItemRow
                {
                    MainKey = r.MainKey,
                    Name = MarketItemNames.Lookup(r.MainKey),
                    BasePrice = r.BasePrice,
                    TotalStock = r.TotalStock,
                    PreOrderTotal = r.PreOrderTotal,
                    VariantCount = r.VariantCount,
                    Icon = ItemIconPaths.TryGetCached(r.MainKey),
                }).ToList();

                // Rows already carry any cached icon. The rest are filled in by the icon batch
                // started at the end of this method.
                ShowItems(list);
                UpdateBreadcrumb();
                if (list.Count == 0)
                    ShowItemsEmpty("No market rows here",
                        string.IsNullOrWhiteSpace(query)
                            ? "This category has no registered market items. “New item” adds one."
                            : "Those item names exist, but none of them are registered on the market.");
                // If the server returned 37 rows for the best 400 of 1,250 name matches, this
                // reads "37 shown · best 400 of 1,250 name matches". Otherwise it shows "1 item"
                // or "37 items".
                TBItemCount.Text = shownMatches > 0 && nameMatches > shownMatches
                    ? list.Count.ToString("N0") + " shown · best " + shownMatches + " of " + nameMatches.ToString("N0") + " name matches"
                    : list.Count.ToString("N0") + (list.Count == 1 ? " item" : " items");
                Status("Loaded " + list.Count.ToString("N0") + " item(s).");
                // Starting a new batch cancels icon work for the list that was just replaced.
                _ = ResolveIconsAsync(list.Cast<object>().ToList(), NewIconBatch());
            }
            catch (System.OperationCanceledException) { }
            catch (Exception e)
            {
                Status("Load error: " + e.Message);
                Logger.Warn("ReloadItems failed", e);
            }
            finally { BusyLeave(); }
        }

        /// <summary>
        /// Hides the empty banner, and callers show it again with a reason when they need it. An
        /// empty list also clears the inspector, since no row can stay selected.
        /// </summary>
        private void ShowItems(List<ItemRow> rows)
        {
            LVItems.ItemsSource = rows;
            BItemsEmpty.Visibility = Visibility.Collapsed;
            if (rows.Count == 0) ClearInspector();
        }

        /// <summary>Names the reason the grid is empty.</summary>
        private void ShowItemsEmpty(string title, string hint)
        {
            TBItemsEmptyTitle.Text = title;
            TBItemsEmptyHint.Text = hint ?? "";
            BItemsEmpty.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Both labels come from MarketCategories, which receives the current nullable filter
        /// values.
        /// </summary>
        private void UpdateBreadcrumb()
            => TBBreadcrumb.Text = MarketCategories.LabelForMain(_selMain) + "  /  " + MarketCategories.LabelForSub(_selMain, _selSub);

        // ======================== inspector ========================

        private async void LVItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Loads the item's entries first and then its listings, one after the other. A null
            // selection clears both panels.
            _selItem = LVItems.SelectedItem as ItemRow;
            if (_selItem == null) { ClearInspector(); return; }
            await LoadItemDetailAsync(_selItem);
            await LoadListingsAsync(_selItem.MainKey);
        }

        /// <summary>
        /// Resets the inspector and the listings panel together and drops _loadedItem, so the price
        /// and block actions have no stale entry to work on.
        /// </summary>
        private void ClearInspector()
        {
            _selItem = null;
            _loadedItem = null;
            SVInspector.Visibility = Visibility.Collapsed;
            TBInspectorEmpty.Visibility = Visibility.Visible;
            LVListings.ItemsSource = null;
            BListingsEmpty.Visibility = Visibility.Visible;
            TBListingsEmpty.Text = "Select an item to see its listings.";
            TBListingsFor.Text = "";
            BtnRefreshListings.Visibility = Visibility.Collapsed;
            BRowAction.Visibility = Visibility.Collapsed;
        }

        private async Task LoadItemDetailAsync(ItemRow row)
        {
            SVInspector.Visibility = Visibility.Visible;
            TBInspectorEmpty.Visibility = Visibility.Collapsed;
            TBInspName.Text = row.Name;
            TBInspKey.Text = "mainKey " + row.MainKey;
            // Uses the row's icon, then the cache, and fetches only as a last resort.
            IMGInspector.Source = row.Icon ?? ItemIconPaths.TryGetCached(row.MainKey);
            if (IMGInspector.Source == null)
            {
                var ic = await LauncherAssets.GetIconAsync(row.MainKey);
                // Set only if the same row is still selected, so a slow fetch for an earlier row
                // does not replace the current icon.
                if (ReferenceEquals(_selItem, row)) IMGInspector.Source = ic;
            }

            BusyEnter();
            try
            {
                var groups = await ApiHandler.MarketGroupsAsync(row.MainKey);
                // A reply that arrives after the selection changed is ignored.
                if (_selItem != row) return;
                // Null is a failed call. An empty list is reported as the item missing from the
                // trade server's item file. Either way the entry combo is emptied.
                if (groups == null || groups.Count == 0)
                {
                    Fail(groups == null
                        ? "Couldn't load the item's market entries"
                        : "This item isn't in the trade server's item file, so the game can't trade it");
                    CBSubKey.ItemsSource = null;
                    return;
                }

                // Enchant span = server-provided max over all this item's groups.
                var span = groups.Max(g => g.MaxLevel);
                EnchantNames.RememberMax(row.MainKey, span);
                CBSubKey.ItemsSource = groups.Select(g =>
                {
                    // A span of 0 labels every level "standard", and level 0 is "+0". A group from
                    // 0 to 5 under entry 2 reads "+0 ~ <label of 5>   (entry 2)", with "— not on
                    // the market" or "— BLOCKED" appended when those apply.
                    Func<int, string> lvl = lv => span > 0 ? (lv == 0 ? "+0" : EnchantNames.LabelFor(row.MainKey, lv, span)) : "standard";
                    return new GroupChoice
                    {
                        Info = g,
                        Label = (g.MinLevel == g.MaxLevel ? lvl(g.MinLevel) : lvl(g.MinLevel) + " ~ " + lvl(g.MaxLevel))
                              + "   (entry " + g.SubKey + ")"
                              + (g.OnMarket ? "" : "  — not on the market")
                              + (g.Blocked ? "  — BLOCKED" : ""),
                    };
                }).ToList();
                // Selecting the first entry raises SelectionChanged, which loads that entry
                // through LoadSubKeyAsync.
                CBSubKey.SelectedIndex = 0;
            }
            finally { BusyLeave(); }
        }

        private async void CBSubKey_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            await LoadSubKeyAsync();
        }

        private async Task LoadSubKeyAsync()
        {
            // Needs both a selected item and a readable entry key; otherwise nothing happens.
            if (_selItem == null || !TryGetSelectedSubKey(out var sk)) return;
            BusyEnter();
            try
            {
                var group = (CBSubKey.SelectedItem as GroupChoice)?.Info;

                // Post-listing levels come from the server's MinLevel..MaxLevel across this group.
                var levels = new List<LevelChoice>();
                if (group != null)
                {
                    // Prefers the span remembered for the whole item, so every entry uses one
                    // label scale. It falls back to this group's MaxLevel.
                    var span = EnchantNames.KnownMax(_selItem.MainKey) ?? group.MaxLevel;
                    // The range is inclusive: a group from 1 to 3 gives three level choices. A
                    // plain integer selection has no group, so the list stays empty.
                    for (var lv = group.MinLevel; lv <= group.MaxLevel; lv++)
                        levels.Add(new LevelChoice
                        {
                            Level = lv,
                            Label = span <= 0 ? "standard" : lv == 0 ? "+0" : EnchantNames.LabelFor(_selItem.MainKey, lv, span),
                        });
                }
                CBListLevel.ItemsSource = levels;
                CBListLevel.SelectedIndex = levels.Count > 0 ? 0 : -1;
                // The level picker is shown only when there is a real choice. With one level, that
                // level is preselected but hidden.
                CBListLevel.Visibility = levels.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

                var item = await ApiHandler.MarketGetItemAsync(_selItem.MainKey, sk);
                if (item == null)
                {
                    _loadedItem = null;
                    // A failed load of an entry marked not on the market gets a hint to register
                    // it; any other failure gets a generic message.
                    Fail(group is { OnMarket: false }
                        ? "This entry isn't on the market yet — use New item to register it from the item file"
                        : "Couldn't load that entry");
                    return;
                }

                _loadedItem = item;
                // The RealMinPrice and RealMaxPrice shown here are the same bounds
                // BtnSaveBase_Click checks before sending.
                TBPriceBounds.Text = "The game keeps this entry between "
                    + item.RealMinPrice.ToString("N0", CultureInfo.InvariantCulture) + " and "
                    + item.RealMaxPrice.ToString("N0", CultureInfo.InvariantCulture)
                    + " silver; prices snap to the market's steps. Min/max come from the trade server's item file."
                    + (item.PriceGroupKey > 0 ? " This item moves with price group " + item.PriceGroupKey + "." : "");
                // Both the new-base box and the listing-price box start at the current base price.
                TBNewBase.Text = item.BasePrice.ToString(CultureInfo.InvariantCulture);
                TBListPrice.Text = item.BasePrice.ToString(CultureInfo.InvariantCulture);

                // Trend code 1 means rising, 2 means falling, and any other value reads as stable.
                // FluctuationType picks a "+" or "-" sign the same way.
                var trend = item.CurrentTrend == 1 ? "↑ rising" : item.CurrentTrend == 2 ? "↓ falling" : "→ stable";
                var fluc = item.FluctuationType == 1 ? "+" : item.FluctuationType == 2 ? "-" : "";
                TBStatTrend.Text = "Trend: " + trend
                    + (item.FluctuationPrice > 0 ? "  (fluctuation " + fluc + item.FluctuationPrice.ToString("N0") + ")" : "");
                TBStatLastTrade.Text = item.LastTradeTime.HasValue
                    ? "Last traded " + item.LastTradeTime.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + " at " + item.LastTradePrice.ToString("N0")
                    : "Never traded.";
                TBStatLifetime.Text = "Lifetime: " + item.TotalTradeCount.ToString("N0") + " trades, " + item.AccumulateBiddingCount.ToString("N0") + " bids.";
                TBStatSums.Text = "Volume: " + item.SumTradeCount.ToString("N0") + " units for " + item.SumTradePrice.ToString("N0") + " silver.";
                // The pill shows open when the entry is not blocked, and its button offers the
                // opposite action.
                ApplyVisibilityPill(!item.Blocked);
            }
            finally { BusyLeave(); }
        }

        /// <summary>
        /// Sets the pill text, colours and the toggle button caption. The border thickness is set
        /// here too, so the pill always has a visible edge.
        /// </summary>
        private void ApplyVisibilityPill(bool open)
        {
            TBVisPill.Text = open ? "TRADING OPEN" : "TRADING BLOCKED";
            BVisPill.Background = (Brush)TryFindResource(open ? "GreenSoft" : "RedSoft");
            BVisPill.BorderBrush = (Brush)TryFindResource(open ? "Green55" : "Red55");
            BVisPill.BorderThickness = new Thickness(1);
            TBVisPill.Foreground = (Brush)TryFindResource(open ? "GreenBrush" : "RedBrush");
            BtnToggleVisible.Content = open ? "Block trading" : "Unblock trading";
        }

        private void BtnRefreshListings_Click(object sender, RoutedEventArgs e)
        {
            if (_selItem != null) _ = LoadListingsAsync(_selItem.MainKey);
        }

        // ======================== price editing ========================

        private void TBNewBase_KeyDown(object sender, KeyEventArgs e)
        {
            // Calls the save handler directly, which does not read its event arguments, so Enter
            // in the box saves just like the button.
            if (e.Key == Key.Enter) { e.Handled = true; BtnSaveBase_Click(sender, null!); }
        }

        private async void BtnSaveBase_Click(object sender, RoutedEventArgs e)
        {
            // The price is parsed with AmountParse, so suffix forms are accepted. It must come out
            // positive.
            if (_selItem == null || !TryGetSelectedSubKey(out var sk)) return;
            if (!AmountParse.TryParse(TBNewBase.Text, out var newBase) || newBase <= 0)
            { Warn("Enter a positive price. Suffixes like 1k / 5m / 2b work."); return; }
            // Checked only when an entry is loaded. With bounds of 1,000 to 50,000, entering 60k
            // warns and sends nothing.
            if (_loadedItem != null && (newBase < _loadedItem.RealMinPrice || newBase > _loadedItem.RealMaxPrice))
            { Warn(newBase.ToString("N0") + " is outside what the game allows for this entry ("
                + _loadedItem.RealMinPrice.ToString("N0") + " – " + _loadedItem.RealMaxPrice.ToString("N0") + ")."); return; }

            BusyEnter();
            try
            {
                var r = await ApiHandler.MarketModifyItemAsync(_selItem.MainKey, sk, newBase);
                // Returning inside the try skips both reloads below, so the view refreshes only
                // after an accepted change.
                if (r == null) { Fail("Price update refused"); return; }
                Status(r.Message ?? ("Price of entry " + sk + " set to " + newBase.ToString("N0") + "."));
            }
            finally { BusyLeave(); }
            // Reloads the entry for its new bounds and base, then reloads the grid while keeping
            // the same item selected.
            await LoadSubKeyAsync();
            await ReloadItemsPreservingSelectionAsync();
        }

        private async void BtnAdjustAll_Click(object sender, RoutedEventArgs e)
        {
            if (_selItem == null) return;
            // The percentage is parsed with the invariant culture, so "5.5" works and "5,5" does
            // not. Zero is refused.
            if (!double.TryParse(TBAdjustPct.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var pct) || pct == 0)
            { Warn("Enter a non-zero percentage, e.g. -10 or 5.5."); return; }
            if (ThemedDialog.Show(this,
                    "Move the current price of EVERY market entry of " + _selItem.Name + " by "
                    + pct.ToString(CultureInfo.InvariantCulture) + "%? Each lands on a valid price step inside the game's limits.",
                    "Confirm bulk adjust", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            BusyEnter();
            try
            {
                // One call covers every entry of the selected item, with the entered percentage
                // passed unchanged.
                var r = await ApiHandler.MarketAdjustAllAsync(_selItem.MainKey, pct);
                if (r == null) { Fail("Adjust refused"); return; }
                Status(r.Message ?? ("Adjusted by " + pct.ToString(CultureInfo.InvariantCulture) + "%."));
            }
            finally { BusyLeave(); }
            await LoadSubKeyAsync();
            await ReloadItemsPreservingSelectionAsync();
        }

        private async void BtnToggleVisible_Click(object sender, RoutedEventArgs e)
        {
            if (_selItem == null || _loadedItem == null || !TryGetSelectedSubKey(out var sk)) return;
            // The direction comes from the loaded entry's Blocked flag. Only blocking asks for
            // confirmation.
            var block = !_loadedItem.Blocked;
            if (block && ThemedDialog.Show(this,
                    "Block trading of this entry? Nobody can buy or sell it, in game or from the website, until you unblock it. "
                    + "Existing orders stay and can still be cancelled or collected.",
                    "Block trading", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            BusyEnter();
            try
            {
                var r = await ApiHandler.MarketSetBlockedAsync(_selItem.MainKey, sk, block);
                if (r == null) { Fail("Block refused"); return; }
                Status(r.Message ?? (block ? "Blocked." : "Unblocked."));
            }
            finally { BusyLeave(); }
            // Reloads just the entry so the pill and button match the server. The grid is not
            // reloaded.
            await LoadSubKeyAsync();
        }

        // ======================== listing on behalf of a player ========================

        private async void BtnPostListing_Click(object sender, RoutedEventArgs e)
        {
            if (_selItem == null || !TryGetSelectedSubKey(out var sk)) return;
            if (!AmountParse.TryParse(TBListPrice.Text, out var price) || price <= 0)
            { Warn("Enter a positive price."); return; }
            if (!AmountParse.TryParse(TBListQty.Text, out var qty) || qty <= 0)
            { Warn("Enter a positive quantity."); return; }

            // Uses the chosen level, or falls back to the entry key when the level list is empty;
            // an entry 3 with no levels posts at level 3.
            var level = ((CBListLevel.SelectedItem as LevelChoice)?.Level) ?? sk;
            BusyEnter();
            try
            {
                var r = await ApiHandler.MarketCreateListingAsync(_selItem.MainKey, sk, level, qty, price);
                if (r == null) { Fail("Listing refused"); return; }
                Status(r.Message ?? ("Listed " + qty.ToString("N0") + " × " + _selItem.Name + " at " + price.ToString("N0") + " each."));
            }
            finally { BusyLeave(); }
            // Refreshes the listings first, so the new listing appears, then reloads the grid for
            // the changed stock totals.
            await LoadListingsAsync(_selItem.MainKey);
            await ReloadItemsPreservingSelectionAsync();
        }

        private async void BtnBroadcast_Click(object sender, RoutedEventArgs e)
        {
            if (_selItem == null || !TryGetSelectedSubKey(out var sk)) return;
            // Uses the same level fallback as posting. A positive level adds its enchant label to
            // the confirmation text.
            var level = (CBListLevel.SelectedItem as LevelChoice)?.Level ?? sk;
            if (!AmountParse.TryParse(TBBroadcastQty.Text, out var qty) || qty <= 0)
            { Warn("Enter a positive quantity."); return; }
            if (ThemedDialog.Show(this,
                    "Give " + qty.ToString("N0") + " × " + _selItem.Name + (level > 0 ? " " + EnchantNames.LabelFor(_selItem.MainKey, level) : "")
                    + " to EVERY account in the game database?\n\nThis cannot be undone.",
                    "Confirm broadcast", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            BusyEnter();
            try
            {
                // The reply's Affected count is reported as the number of accounts that received
                // the item.
                var res = await ApiHandler.MarketBroadcastAsync(_selItem.MainKey, level, qty);
                if (res == null) { Fail("Broadcast failed"); return; }
                Status("Broadcast complete — " + res.Affected.ToString("N0") + " account(s) received it.");
            }
            finally { BusyLeave(); }
        }

        private async void BtnNewItem_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts from the current category filter, or 0 for a part that is unset.
            var dlg = new NewMarketItemPrompt(_selMain ?? 0, _selSub ?? 0) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            BusyEnter();
            try
            {
                var r = await ApiHandler.MarketCreateItemAsync(dlg.MainCategory, dlg.SubCategory, dlg.MainKey, dlg.SubKey, dlg.BasePrice);
                if (r == null) { Fail("Register refused"); return; }
                Status(MarketItemNames.Lookup(dlg.MainKey) + ": " + (r.Message ?? "registered on the market."));
            }
            finally { BusyLeave(); }
            // A plain reload is used here, so the current item selection is not kept.
            await ReloadItemsAsync();
        }

        // ======================== members ========================

        private void TBUserSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Same debounce pattern as the item search: the player list reloads 220 ms after
            // typing stops.
            TBUserSearchPh.Visibility = string.IsNullOrEmpty(TBUserSearch.Text) ? Visibility.Visible : Visibility.Collapsed;
            _userSearchDebounce.Bump();
        }

        private void TBUserSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { _userSearchDebounce.Cancel(); _ = ReloadPlayersAsync(); }
        }

        private async Task ReloadPlayersAsync()
        {
            BusyEnter();
            try
            {
                Status("Loading players…");
                // Sends the trimmed search text and asks for at most 500 players.
                var users = await ApiHandler.MarketListUsersAsync(TBUserSearch.Text?.Trim(), 500);
                if (users == null) { Fail("Couldn't load players"); TBUserCount.Text = "—"; return; }
                // Unnamed players get "userNo N" as their nickname, which is also what the
                // inspector heading and wallet title show.
                var list = users.Select(u => new PlayerRow
                {
                    UserNo = u.UserNo,
                    Nickname = string.IsNullOrEmpty(u.Nickname) ? "userNo " + u.UserNo : u.Nickname,
                    UserId = u.UserId,
                    DiscordId = u.DiscordId,
                    Silver = u.Silver,
                    WalletRows = u.WalletRows,
                }).ToList();
                LVUsers.ItemsSource = list;
                TBUserCount.Text = list.Count.ToString("N0") + (list.Count == 1 ? " player" : " players");
                Status("Loaded " + list.Count.ToString("N0") + " player(s).");
            }
            finally { BusyLeave(); }
        }

        private async void LVUsers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selPlayer = LVUsers.SelectedItem as PlayerRow;
            if (_selPlayer == null)
            {
                SVUserInspector.Visibility = Visibility.Collapsed;
                TBUserInspEmpty.Visibility = Visibility.Visible;
                LVWallet.ItemsSource = null;
                BWalletEmpty.Visibility = Visibility.Visible;
                return;
            }
            SVUserInspector.Visibility = Visibility.Visible;
            TBUserInspEmpty.Visibility = Visibility.Collapsed;
            TBUserName.Text = _selPlayer.Nickname;
            TBUserIds.Text = "userNo " + _selPlayer.UserNo + "\n" + (_selPlayer.UserId ?? "—") + "\ndiscord " + (_selPlayer.DiscordId ?? "—");
            TBUserAvatar.Text = _selPlayer.Initial;

            // Drops the previous wallet row selection before the new wallet loads, so the delete
            // action cannot target the old player's row.
            BSelectedRowCard.Visibility = Visibility.Collapsed;
            _selWalletRow = null;
            await LoadWalletAsync();
        }

        private async Task LoadWalletAsync()
        {
            // The player is captured before the await. If the selection changes meanwhile, the
            // reply is dropped.
            var who = _selPlayer;
            if (who == null) return;
            TBWalletHeading.Text = "Wallet — " + who.Nickname;
            BusyEnter();
            try
            {
                var w = await ApiHandler.MarketGetWalletAsync(who.UserNo);
                if (!ReferenceEquals(_selPlayer, who)) return;
                if (w == null)
                {
                    Fail("Wallet load failed");
                    LVWallet.ItemsSource = null;
                    TBWalletEmpty.Text = ApiHandler.DescribeRecentFailure() ?? "Couldn't load this wallet.";
                    BWalletEmpty.Visibility = Visibility.Visible;
                    return;
                }

                // Stores the loaded silver as the reference value that the Silver box compares
                // against and restores.
                _loadedSilver = w.Silver;
                TBUserSilver.Text = w.Silver.ToString("N0", CultureInfo.InvariantCulture);

                // The silver row (key 1, sub 0) is left out because the Silver box edits it. The
                // other rows are sorted by display name, ignoring case.
                var list = (w.Items ?? new List<WalletItem>())
                    .Where(i => !(i.MainKey == SilverMainKey && i.SubKey == 0))
                    .Select(i => new WalletRow
                    {
                        MainKey = i.MainKey,
                        SubKey = i.SubKey,
                        Count = i.Count,
                        Sealed = i.Sealed,
                        DisplayName = MarketItemNames.Lookup(i.MainKey) + (i.Sealed ? " (sealed)" : ""),
                        Icon = ItemIconPaths.TryGetCached(i.MainKey),
                    })
                    .OrderBy(r => r.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                LVWallet.ItemsSource = list;
                BWalletEmpty.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                if (list.Count == 0) TBWalletEmpty.Text = "This player's wallet is empty.";
                TBWalletCount.Text = list.Count.ToString("N0") + (list.Count == 1 ? " stack" : " stacks");
                Status("Wallet: " + list.Count.ToString("N0") + " row(s), " + w.Silver.ToString("N0") + " silver.");
                // Starting this batch cancels any icon batch still running for the items grid.
                _ = ResolveIconsAsync(list.Cast<object>().ToList(), NewIconBatch());
            }
            finally { BusyLeave(); }
        }

        private void LVWallet_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Shows a summary card for the picked stack, which BtnWalletDelete_Click acts on.
            _selWalletRow = LVWallet.SelectedItem as WalletRow;
            if (_selWalletRow == null) { BSelectedRowCard.Visibility = Visibility.Collapsed; return; }
            BSelectedRowCard.Visibility = Visibility.Visible;
            TBSelWalletRow.Text = _selWalletRow.DisplayName + "\n" + _selWalletRow.KeysText + "\ncount " + _selWalletRow.CountDisplay;
        }

        // ---- inline count editing ----

        private void WalletCount_KeyDown(object sender, KeyEventArgs e)
        {
            // The sender is a count box in a wallet row, and its Tag holds that row. Enter
            // commits; Escape restores the last loaded count and drops focus.
            var tb = (TextBox)sender;
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Keyboard.ClearFocus();
                _ = CommitWalletCountAsync(tb);
            }
            else if (e.Key == Key.Escape)
            {
                if (tb.Tag is WalletRow vm)
                {
                    tb.Text = vm.CountDisplay;
                    Keyboard.ClearFocus();
                }
            }
        }

        private void WalletCount_LostFocus(object sender, RoutedEventArgs e)
            => _ = CommitWalletCountAsync((TextBox)sender);

        /// <summary>
        /// Holds the count boxes whose write is in flight. A second commit for the same box, for
        /// example from LostFocus after Enter, returns at once.
        /// </summary>
        private readonly HashSet<TextBox> _committing = new();

        private async Task CommitWalletCountAsync(TextBox? tb)
        {
            if (tb == null || _selPlayer == null || !(tb.Tag is WalletRow vm)) return;
            if (_committing.Contains(tb)) return;

            // The count must parse as zero or more. Otherwise the box goes back to the loaded
            // count.
            if (!AmountParse.TryParse(tb.Text, out var newCount) || newCount < 0)
            {
                Warn("Count must be zero or more. Suffixes like 1k / 5m / 2b work.");
                tb.Text = vm.CountDisplay;
                return;
            }
            // Compared with the count from the last wallet load, so re-entering the same number
            // sends nothing.
            if (newCount == vm.Count) { tb.Text = vm.CountDisplay; return; }
            if (vm.Sealed) { Warn("Sealed stacks can't be edited here."); tb.Text = vm.CountDisplay; return; }
            // Zero removes the row, so it needs confirmation. Declining restores the box.
            if (newCount == 0 && ThemedDialog.Show(this,
                    "Set " + vm.DisplayName + " to 0? That removes the row from the wallet.",
                    "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            { tb.Text = vm.CountDisplay; return; }

            _committing.Add(tb);
            BusyEnter();
            try
            {
                var res = await ApiHandler.MarketSetWalletItemAsync(_selPlayer.UserNo, vm.MainKey, vm.SubKey, newCount);
                // On failure the box goes back to the loaded value. On success the whole wallet
                // reloads below, rebuilding every row from the server.
                if (res == null) { Fail("Couldn't set count"); tb.Text = vm.CountDisplay; return; }
                Status(vm.DisplayName + ": " + vm.Count.ToString("N0") + " → " + newCount.ToString("N0") + ".");
            }
            finally
            {
                _committing.Remove(tb);
                BusyLeave();
            }
            await LoadWalletAsync();
        }

        // ---- silver ----

        private void TBUserSilver_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { e.Handled = true; Keyboard.ClearFocus(); _ = CommitSilverAsync(); }
            else if (e.Key == Key.Escape)
            {
                // Escape restores the last loaded or committed silver and drops focus, so
                // LostFocus has nothing new to commit.
                TBUserSilver.Text = _loadedSilver.ToString("N0", CultureInfo.InvariantCulture);
                Keyboard.ClearFocus();
            }
        }

        private void TBUserSilver_LostFocus(object sender, RoutedEventArgs e) => _ = CommitSilverAsync();

        private async Task CommitSilverAsync()
        {
            if (_silverCommitting || _selPlayer == null) return;
            // Negative is allowed: central-market silver may go negative.
            if (!AmountParse.TryParseSigned(TBUserSilver.Text, out var newSilver))
            {
                Warn("Enter a number. Suffixes like 1k / 5m / 2b work, and a leading minus is allowed — central-market silver may go negative.");
                TBUserSilver.Text = _loadedSilver.ToString("N0", CultureInfo.InvariantCulture);
                return;
            }
            // An unchanged value only reformats the box, so a LostFocus without an edit sends
            // nothing.
            if (newSilver == _loadedSilver)
            {
                TBUserSilver.Text = _loadedSilver.ToString("N0", CultureInfo.InvariantCulture);
                return;
            }
            // Only negative values need confirmation; positive changes are sent straight away.
            if (newSilver < 0 && ThemedDialog.Show(this,
                    "Set " + _selPlayer.Nickname + "'s silver to " + newSilver.ToString("N0") + "?"
                    + Environment.NewLine + Environment.NewLine
                    + "Negative is allowed by the game, but a stray minus sign looks the same as a deliberate one — confirming so it cannot happen by accident.",
                    "Negative silver", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            { TBUserSilver.Text = _loadedSilver.ToString("N0", CultureInfo.InvariantCulture); return; }

            _silverCommitting = true;
            BusyEnter();
            try
            {
                // Silver is written as wallet item key 1, sub 0, through the same call that sets
                // item counts.
                var res = await ApiHandler.MarketSetWalletItemAsync(_selPlayer.UserNo, SilverMainKey, 0, newSilver);
                if (res == null) { Fail("Couldn't set silver"); TBUserSilver.Text = _loadedSilver.ToString("N0", CultureInfo.InvariantCulture); return; }
                Status("Silver: " + _loadedSilver.ToString("N0") + " → " + newSilver.ToString("N0") + ".");
                // Updated only after success, so Escape and the next comparison use the new value.
                _loadedSilver = newSilver;
            }
            finally { _silverCommitting = false; BusyLeave(); }
            await LoadWalletAsync();
        }

        // ---- add ----

        private void TBAddItemSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Typing drops a picked key; suggestions are debounced.
            _addItemKey = 0;
            // Restarts the 160 ms suggestion timer.
            _suggestDebounce.Bump();
        }

        private async Task RefreshSuggestionsAsync()
        {
            var q = TBAddItemSearch.Text?.Trim() ?? "";
            // An empty box closes the popup and sends no search.
            if (string.IsNullOrEmpty(q)) { POPSuggest.IsOpen = false; return; }

            // A whole integer is taken as the key right away and no popup is shown, so
            // BtnWalletAdd_Click can use it directly.
            if (int.TryParse(q, NumberStyles.Integer, CultureInfo.InvariantCulture, out var num))
            {
                // Numeric → treat as a direct key; the suggestion popup would only add noise.
                _addItemKey = num;
                POPSuggest.IsOpen = false;
                return;
            }

            // At most 25 name matches, searched off the UI thread.
            var matches = await Task.Run(() => MarketItemNames.Search(q, 25));
            // Drop the result if the user kept typing meanwhile.
            if (!string.Equals(q, TBAddItemSearch.Text?.Trim(), StringComparison.Ordinal)) return;

            var rows = matches.Select(r => new SuggestRow { Key = r.Item1, Name = r.Item2 }).ToList();
            LBSuggest.ItemsSource = rows;
            // The popup opens only when there is at least one match.
            POPSuggest.IsOpen = rows.Count > 0;
        }

        private void LBSuggest_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(LBSuggest.SelectedItem is SuggestRow row)) return;
            // Setting the text raises TextChanged, which clears _addItemKey and restarts the
            // debounce. So the key is stored after this line, and the timer is cancelled so the
            // popup does not reopen for the picked name.
            TBAddItemSearch.Text = row.Name;
            _addItemKey = row.Key;
            _suggestDebounce.Cancel();
            TBAddItemSearch.CaretIndex = TBAddItemSearch.Text.Length;
            POPSuggest.IsOpen = false;
            // Clearing the selection lets the same suggestion fire SelectionChanged again if it is
            // picked next time.
            LBSuggest.SelectedItem = null;
        }

        private async void BtnWalletAdd_Click(object sender, RoutedEventArgs e)
        {
            if (_selPlayer == null) { Status("Pick a player first."); return; }

            // A picked suggestion or a typed number from RefreshSuggestionsAsync is used first.
            var mk = _addItemKey;

            // No suggestion picked: a pasted number is still a direct key.
            if (mk <= 0)
            {
                var raw = TBAddItemSearch.Text?.Trim() ?? "";
                if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out mk))
                {
                    // As the user typed, pick the suggestion if it is the only exact name match.
                    var exact = MarketItemNames.Search(raw, 1);
                    // Search returns at most one result here, and it counts only if its name
                    // equals the typed text, ignoring case. A partial name gives 0.
                    mk = exact.Count == 1 && string.Equals(exact[0].Item2, raw, StringComparison.OrdinalIgnoreCase) ? exact[0].Item1 : 0;
                }
            }
            if (mk <= 0) { Warn("Pick an item from the suggestions, or paste its numeric key."); return; }

            // An entry that is not an integer, including an empty one, falls back to sub key 0.
            if (!int.TryParse(TBAddSubKey.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sk)) sk = 0;
            if (!AmountParse.TryParse(TBAddQty.Text, out var qty) || qty <= 0)
            { Warn("Enter a positive quantity."); return; }

            BusyEnter();
            try
            {
                var res = await ApiHandler.MarketAddWalletItemAsync(_selPlayer.UserNo, mk, sk, qty);
                // This call returns a bool rather than a reply object, and false is reported as a
                // failure.
                if (!res) { Fail("Add failed"); return; }
                Status("Added " + qty.ToString("N0") + " × " + MarketItemNames.Lookup(mk) + " to " + _selPlayer.Nickname + ".");
            }
            finally { BusyLeave(); }
            await LoadWalletAsync();
        }

        private async void BtnWalletDelete_Click(object sender, RoutedEventArgs e)
        {
            if (_selPlayer == null || _selWalletRow == null) return;
            // Sealed stacks are refused before the confirmation dialog is shown.
            if (_selWalletRow.Sealed) { Warn("Sealed stacks can't be removed here."); return; }
            if (ThemedDialog.Show(this,
                    "Remove " + _selWalletRow.DisplayName + " (" + _selWalletRow.CountDisplay + ") from "
                    + _selPlayer.Nickname + "'s wallet?",
                    "Confirm delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            BusyEnter();
            try
            {
                // The row is identified by the player plus the stack's main and sub keys.
                var res = await ApiHandler.MarketDeleteWalletItemAsync(_selPlayer.UserNo, _selWalletRow.MainKey, _selWalletRow.SubKey);
                if (res == null) { Fail("Delete failed"); return; }
                Status("Removed " + _selWalletRow.DisplayName + ".");
            }
            finally { BusyLeave(); }
            await LoadWalletAsync();
        }

        // ======================== pending-order helpers ========================

        private async Task LoadListingsAsync(int mainKey)
        {
            // Hides the action panel and drops the selected listing, so no action can run against
            // a row from the previous list.
            BRowAction.Visibility = Visibility.Collapsed;
            _selListing = null;
            BtnRefreshListings.Visibility = Visibility.Visible;
            TBListingsFor.Text = "· " + MarketItemNames.Lookup(mainKey);
            BusyEnter();
            try
            {
                var v = await ApiHandler.MarketVariantsAsync(mainKey);
                // The reply is dropped if the inspector has moved to another item or been cleared.
                if (_selItem == null || _selItem.MainKey != mainKey) return;
                if (v == null)
                {
                    LVListings.ItemsSource = null;
                    TBListingsEmpty.Text = ApiHandler.DescribeRecentFailure() ?? "Couldn't load listings.";
                    BListingsEmpty.Visibility = Visibility.Visible;
                    return;
                }
                var rows = new List<ListingRow>();
                // For sell rows, Filled is the sold count and Pending is the silver waiting to be
                // collected (AccumulateMoney).
                if (v.Sells != null)
                    foreach (var s in v.Sells)
                        rows.Add(new ListingRow
                        {
                            IsSell = true, Id = s.SellNo, MainKey = s.MainKey, SubKey = s.SubKey, Level = s.Level,
                            Price = s.PricePerOne, Left = s.LeftCount, Filled = s.SoldCount, Pending = s.AccumulateMoney,
                            UserNo = s.UserNo, Nickname = s.Nickname, When = s.RegisterDate, Active = s.IsActive,
                        });
                // Buy rows get their Active flag from LeftCount above zero, since no active flag
                // is read for them.
                if (v.Buys != null)
                    foreach (var b in v.Buys)
                        rows.Add(new ListingRow
                        {
                            IsSell = false, Id = b.BuyNo, MainKey = b.MainKey, SubKey = b.SubKey, Level = b.Level,
                            Price = b.PricePerOne, Left = b.LeftCount, Filled = b.BoughtCount,
                            Pending = b.BoughtCount,                 // items the pre-order has bought
                            Escrow = b.Escrow,                        // silver still held for it
                            UserNo = b.UserNo, Nickname = b.Nickname, When = b.RegisterDate, Active = b.LeftCount > 0,
                        });
                // Active first, then highest price.
                rows = rows.OrderByDescending(r => r.Active).ThenByDescending(r => r.Price).ToList();
                // Rows were ordered with active ones first, then by price from highest to lowest,
                // across both kinds.
                LVListings.ItemsSource = rows;
                BListingsEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                if (rows.Count == 0) TBListingsEmpty.Text = "No listings or pre-orders for this item.";
                // Shows the count of each kind, e.g. "3 sell · 2 buy".
                StatusRight(rows.Count(r => r.IsSell) + " sell · " + rows.Count(r => !r.IsSell) + " buy");
            }
            finally { BusyLeave(); }
        }

        private void LVListings_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selListing = LVListings.SelectedItem as ListingRow;
            if (_selListing == null) { BRowAction.Visibility = Visibility.Collapsed; return; }
            BRowAction.Visibility = Visibility.Visible;
            TBRowActionTitle.Text = _selListing.IsSell
                ? "Server buys from listing #" + _selListing.Id
                : "Server fills pre-order #" + _selListing.Id;
            // The detail line depends on the kind. Sell rows add silver waiting to be collected
            // when there is any. Buy rows add items bought but not yet collected when there are
            // any, and always add the silver held.
            TBRowActionInfo.Text = _selListing.PriceDisplay + " silver each · " + _selListing.LeftDisplay + " left · " + _selListing.UserDisplay
                + (_selListing.IsSell
                    ? (_selListing.Pending > 0 ? " · " + _selListing.Pending.ToString("N0") + " silver to collect" : "")
                    : (_selListing.Pending > 0 ? " · " + _selListing.Pending.ToString("N0") + " bought to collect" : "")
                      + " · " + _selListing.Escrow.ToString("N0") + " held")
                + ". Recorded as a market trade, like the game's own system buy.";
            // The quantity starts at 1, and BtnRowMax_Click fills in the full remaining count.
            TBRowActionQty.Text = "1";
            BtnRowConfirm.Content = _selListing.IsSell ? "Server buys" : "Server fills";
            // A row with nothing left cannot be bought from or filled, so the confirm button is
            // disabled.
            BtnRowConfirm.IsEnabled = _selListing.Left > 0;
            BtnRowCancel.Content = "Close for owner";
            BtnRowCancel.ToolTip = _selListing.IsSell
                ? "Collects what sold (paid to the seller after tax, as if they collected) and returns the unsold items to their market wallet."
                : "Delivers what the pre-order bought and refunds the silver still held, to the buyer.";
        }

        private void BtnRowMax_Click(object sender, RoutedEventArgs e)
        {
            if (_selListing != null) TBRowActionQty.Text = _selListing.Left.ToString(CultureInfo.InvariantCulture);
        }

        private async void BtnRowConfirm_Click(object sender, RoutedEventArgs e)
        {
            var row = _selListing;
            if (row == null) return;
            // The quantity is parsed as a plain integer, so suffixes are not accepted here. It is
            // capped by the Left value from the last listings load.
            if (!long.TryParse(TBRowActionQty.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var qty) || qty <= 0)
            { Warn("Enter a positive quantity."); return; }
            if (qty > row.Left) { Warn("Only " + row.LeftDisplay + " left on that row."); return; }

            BusyEnter();
            try
            {
                // Sell rows are bought by the server and buy rows are filled by it, both keyed by
                // the row's Id.
                var reply = row.IsSell
                    ? await ApiHandler.MarketBuyFromSellAsync(row.Id, qty)
                    : await ApiHandler.MarketFillPreorderAsync(row.Id, qty);
                if (reply == null) { Fail(row.IsSell ? "Server buy refused" : "Server fill refused"); return; }
                Status(reply.Message ?? ((row.IsSell ? "Bought " : "Filled ") + qty.ToString("N0") + " on #" + row.Id + "."));
            }
            finally { BusyLeave(); }
            // Reloads the listings for the row's own item, then the grid for the changed totals.
            await LoadListingsAsync(row.MainKey);
            await ReloadItemsPreservingSelectionAsync();
        }

        private async void BtnRowCancel_Click(object sender, RoutedEventArgs e)
        {
            var row = _selListing;
            if (row == null) return;
            // The message lists only the steps that apply. A sell row with no pending silver skips
            // the collect sentence, and one with nothing left skips the return sentence.
            var msg = row.IsSell
                ? "Close listing #" + row.Id + " for " + row.UserDisplay + "?\n\n"
                  + (row.Pending > 0 ? "First its " + row.Pending.ToString("N0") + " silver from what sold is collected for them (after market tax, as if they collected it). " : "")
                  + (row.Left > 0 ? "Then the " + row.LeftDisplay + " unsold go back to their market wallet." : "")
                : "Close pre-order #" + row.Id + " for " + row.UserDisplay + "?\n\n"
                  + (row.Pending > 0 ? "First the " + row.Pending.ToString("N0") + " item(s) it bought are delivered to them. " : "")
                  + (row.Left > 0 ? "Then the silver still held for the other " + row.LeftDisplay + " is refunded." : "");
            if (ThemedDialog.Show(this, msg, "Close for owner", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            BusyEnter();
            try
            {
                if (row.IsSell)
                {
                    var r = await ApiHandler.MarketCancelListingAsync(row.Id);
                    // A reply that affected no rows is also treated as refused.
                    if (r == null || r.Rows == 0) { Fail("Close refused"); return; }
                    Status(r.Message ?? ("Closed #" + row.Id + " — returned " + r.RefundedQty.ToString("N0") + " item(s) to userNo " + r.UserNo + "."));
                }
                else
                {
                    var r = await ApiHandler.MarketCancelPreorderAsync(row.Id);
                    if (r == null || r.Rows == 0) { Fail("Close refused"); return; }
                    Status(r.Message ?? ("Closed #" + row.Id + " — refunded " + r.RefundedSilver.ToString("N0") + " silver to userNo " + r.UserNo + "."));
                }
            }
            finally { BusyLeave(); }
            await LoadListingsAsync(row.MainKey);
            await ReloadItemsPreservingSelectionAsync();
        }

        // ======================== small helpers ========================

        private async Task ReloadItemsPreservingSelectionAsync()
        {
            // The main key is taken before reloading, because the reload replaces every row
            // object.
            var keepKey = _selItem?.MainKey ?? 0;
            await ReloadItemsAsync();
            if (keepKey <= 0 || !(LVItems.ItemsSource is List<ItemRow> list)) return;
            var match = list.FirstOrDefault(r => r.MainKey == keepKey);
            // Matching by key finds the new row. Selecting it raises SelectionChanged, which
            // reloads the inspector and the listings.
            if (match != null) LVItems.SelectedItem = match;
        }

        /// <summary>
        /// Shows a modal warning with an OK button under the window's title.
        /// </summary>
        private void Warn(string msg)
            => ThemedDialog.Show(this, msg, "Market Admin", MessageBoxButton.OK, MessageBoxImage.Warning);

        private void DigitOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            foreach (var c in e.Text)
            {
                // Rejects the whole input as soon as any character is not 0 to 9.
                if (c < '0' || c > '9') { e.Handled = true; return; }
            }
        }

        private void DigitOrSignedDecimal_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            foreach (var c in e.Text)
            {
                // Allows minus and dot anywhere in the text. The parser used on commit decides
                // whether the result is a valid number.
                if ((c >= '0' && c <= '9') || c == '-' || c == '.') continue;
                e.Handled = true;
                return;
            }
        }

        // ----- count formatting -----

        internal static string FormatN0(long v) => v.ToString("N0", CultureInfo.InvariantCulture);

        // ---- debounce ----

        private sealed class DispatcherTimerDebounce
        {
            /// <summary>
            /// Shared by the three search boxes: it calls the action once, after Bump calls stop
            /// for the timer's interval.
            /// </summary>
            private readonly DispatcherTimer _timer;
            private readonly Action _run;
            public DispatcherTimerDebounce(int ms, Action run)
            {
                _run = run;
                _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
                // The timer is stopped before running the action, so each pause in typing runs it
                // only once.
                _timer.Tick += (_, __) => { _timer.Stop(); _run(); };
            }
            /// <summary>
            /// Restarting resets the countdown: with a 220 ms interval and a keystroke every 100
            /// ms, nothing runs until 220 ms after the last key.
            /// </summary>
            public void Bump() { _timer.Stop(); _timer.Start(); }
            public void Cancel() => _timer.Stop();
        }
    }
}
