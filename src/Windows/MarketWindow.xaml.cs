/*
 * Runs the launcher's market window, a single non-modal instance with tabs for browsing items, the
 * player's own listings and pre-orders, the market wallet, a server shop, trades and a wishlist.
 * Each tab has a Refresh…Async method that awaits ApiHandler calls, projects the answers into row
 * objects for a ListView, writes counts and badges, and catches and logs its own exceptions. The
 * first load runs five of these together; after it, a five-second DispatcherTimer keeps the Trades
 * tab or its badge current until the window closes. Row buttons open MarketItemWindow, dialogs or
 * trade windows and reload the affected tabs when they report a change. _orders, _wallet,
 * _shopItems and the _last* trade lists cache the latest answers, so click handlers can find a
 * row's data without another request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;
using Quavilia.Windows.Market;

namespace Quavilia.Windows
{
    public partial class MarketWindow : Window
    {
        /// <summary>
        /// Holds the one open market window for OpenOrFocus; the Closed handler clears it only
        /// while it still points at this instance, so an older window closing never unregisters a
        /// newer one.
        /// </summary>
        private static MarketWindow _instance;

        // ===== Lifetime / positioning =====
        public MarketWindow()
        {
            // Creates the named XAML elements; BuildCategoryTree and every handler below touch
            // them, so this must run first.
            InitializeComponent();
            // The tree is filled in the constructor, before Loaded, so the first
            // RefreshBrowseAsync finds _selMain and _selSub still null, which means all
            // categories.
            BuildCategoryTree();     // build the tree once
            // The five refreshes run concurrently, and each catches and logs its own errors.
            // WhenAll therefore always completes, and the poll timer below then starts unless the
            // window has closed meanwhile, but only after the first load has finished.
            Loaded += async (_, _) =>
            {
                // Kick off the always-visible bits in parallel.
                await Task.WhenAll(RefreshBrowseAsync(), RefreshWalletAsync(), RefreshOrdersAsync(), RefreshTradesAsync(), RefreshWishlistAsync());
                // If the window closed while the first load was awaited, no timer is created, so
                // nothing goes on polling for a window that is gone.
                if (_closed) return;
                // Background poll so the Trades tab feels live.
                _tradesTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                // Each tick either reloads the whole Trades tab, about every 5 seconds while it is
                // checked, or at most once per 20 seconds refreshes only the badge. With
                // _lastBadgePoll at DateTime.MinValue, the first tick on another tab polls the
                // badge at once.
                _tradesTimer.Tick += async (_, _) =>
                {
                    // While the Trades tab is visible, poll fast so live sessions feel responsive.
                    if (RBTabTrades.IsChecked == true)
                        await RefreshTradesAsync();
                    else
                    {
                        // Otherwise poll the incoming-pending count every 20 seconds so the badge
                        // can tell the user something's waiting. We use a separate (cheaper) call
                        // rather than refreshing the whole tab — keeps network I/O light.
                        if ((DateTime.UtcNow - _lastBadgePoll).TotalSeconds >= 20)
                        {
                            // The time is stamped before the await, so ticks that arrive while a
                            // slow badge request is still running skip instead of starting more
                            // requests.
                            _lastBadgePoll = DateTime.UtcNow;
                            await RefreshTradesBadgeAsync();
                        }
                    }
                };
                // Started only after the first load, so the first poll comes 5 seconds after that
                // load finished.
                _tradesTimer.Start();
            };
            Closed += (_, _) =>
            {
                // Read by the Loaded handler after its first await.
                _closed = true;
                // The null check covers a window closed before the timer was created; the empty
                // catch keeps a failing Stop from skipping the _instance cleanup.
                try { _tradesTimer?.Stop(); } catch { }
                if (ReferenceEquals(_instance, this)) _instance = null;
            };
        }
        /// <summary>
        /// Created in the Loaded handler; stays null if the window closes before the first load
        /// ends.
        /// </summary>
        private DispatcherTimer _tradesTimer;
        /// <summary>
        /// Set once by the Closed handler and never reset.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Time of the last badge-only poll, compared against 20 seconds on each tick.
        /// </summary>
        private DateTime _lastBadgePoll = DateTime.MinValue;

        /// <summary>Open the market, or bring the one already open to the front.</summary>
        public static void OpenOrFocus(Window owner)
        {
            // A second call only activates the existing window. If Activate throws, the stale
            // reference is dropped and execution falls through to create a new window.
            if (_instance != null)
            {
                try { _instance.Activate(); return; }
                catch { _instance = null; }
            }
            // Owner is set before FitInsideOwner, which sizes from it, and before Show.
            _instance = new MarketWindow { Owner = owner };
            _instance.FitInsideOwner();
            _instance.Show();                                 // not ShowDialog — you can have your inventory open while browsing
        }

        /// <summary>
        /// Grow the window to the owner's size, less an inset on every side. The owner is
        /// already laid out by the time this is called.
        /// </summary>
        private void FitInsideOwner()
        {
            const double OwnerInset = 40; // px gap from the owner's edges

            var o = Owner;
            // Any of these means there is no measured owner to fit to: none, hidden, minimized, or
            // not yet laid out with a real size.
            if (o == null || !o.IsVisible || o.WindowState == WindowState.Minimized ||
                o.ActualWidth <= 0 || o.ActualHeight <= 0)
                return; // no usable owner: keep the size the XAML asked for

            // Width never drops below the window's current Width and height never below MinHeight.
            // Example: an owner measuring 1600×900 gives 1520 wide and 820 high, when those beat
            // the floors.
            Width = Math.Max(Width, o.ActualWidth - OwnerInset * 2);
            Height = Math.Max(MinHeight, o.ActualHeight - OwnerInset * 2);
        }

        // ===== Bits that repeat in almost every window =====
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => VisualTreeUtil.TitleBarDrag(this, e);
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        // ===== Tabs =====
        private async void Tab_Click(object sender, RoutedEventArgs e)
        {
            // All six panels are recomputed on every click, so each panel's visibility follows its
            // own radio button whichever button raised the event.
            PanelBrowse.Visibility  = RBTabBrowse.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelOrders.Visibility  = RBTabOrders.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelWallet.Visibility  = RBTabWallet.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelShop.Visibility    = RBTabShop.IsChecked == true   ? Visibility.Visible : Visibility.Collapsed;
            PanelTrades.Visibility  = RBTabTrades.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelWishlist.Visibility= RBTabWishlist.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            // Only Orders, Trades, Wishlist and Shop reload on entry; Browse and Wallet keep what
            // was last loaded. The checks run in turn, and only one matches when only one tab
            // button is checked.
            if (RBTabOrders.IsChecked == true)
                await RefreshOrdersAsync();
            if (RBTabTrades.IsChecked == true)
                await RefreshTradesAsync();
            if (RBTabWishlist.IsChecked == true)
                await RefreshWishlistAsync();
            // The shop buys against the wallet balance, so the wallet and the shop are
            // refreshed together.
            if (RBTabShop.IsChecked == true)
                await Task.WhenAll(RefreshWalletAsync(), RefreshShopAsync());
        }

        // ===== Browse (categories + item search) =====

        private int? _selMain;
        /// <summary>
        /// With _selMain, the active category filter: both null means all categories, a main key
        /// alone means that whole main category, both set means one sub-category. Passed to
        /// MarketBrowseAsync and read by UpdateBrowseBreadcrumb.
        /// </summary>
        private int? _selSub;

        /// <summary>
        /// The left-hand category tree: "All categories", then each main category with
        /// its sub-categories. Built once at startup.
        /// </summary>
        private void BuildCategoryTree()
        {
            // Cleared first so the tree holds only the nodes built here.
            TVBrowseCats.Items.Clear();

            // Top-level "All" node.
            var allNode = new TreeViewItem { Header = "All categories", Tag = null, IsExpanded = true };
            // The null Tag of this node is what TVBrowseCats_SelectedItemChanged reads as no
            // category filter.
            TVBrowseCats.Items.Add(allNode);

            foreach (var mainPair in MarketCategories.Main)
            {
                // Tags are tuples so the selection handler can tell node kinds apart: ("main",
                // mainKey) here, ("sub", mainKey, subKey) for children. The handler matches them
                // as ValueTuple<string, int> and ValueTuple<string, int, int>, so the keys must be
                // int for a selection to change the filter.
                var main = new TreeViewItem { Header = mainPair.Value, Tag = ("main", mainPair.Key) };
                // A main category with no entry in MarketCategories.Sub becomes a node without
                // children.
                if (MarketCategories.Sub.TryGetValue(mainPair.Key, out var subs))
                {
                    foreach (var subPair in subs)
                        main.Items.Add(new TreeViewItem { Header = subPair.Value, Tag = ("sub", mainPair.Key, subPair.Key) });
                }
                TVBrowseCats.Items.Add(main);
            }
            // Default-select "All categories" — first look at the full market.
            allNode.IsSelected = true;
        }

        private async void TVBrowseCats_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Ignores a null selection and anything that isn't a TreeViewItem.
            if (TVBrowseCats.SelectedItem is not TreeViewItem tvi) return;
            // The marker string is checked as well as the tuple's shape; a Tag that matches no
            // case leaves the previous filter in place, but the browse list still reloads.
            switch (tvi.Tag)
            {
                case null:
                    _selMain = null; _selSub = null;
                    break;
                case ValueTuple<string, int> main when main.Item1 == "main":
                    _selMain = main.Item2; _selSub = null;
                    break;
                case ValueTuple<string, int, int> sub when sub.Item1 == "sub":
                    _selMain = sub.Item2; _selSub = sub.Item3;
                    break;
            }
            await RefreshBrowseAsync();
        }

        private async void TBBrowseSearch_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Return starts a search; other keys just edit the box.
            if (e.Key == Key.Return) await RefreshBrowseAsync();
        }
        private async void BtnBrowseSearch_Click(object sender, RoutedEventArgs e) => await RefreshBrowseAsync();

        private async Task RefreshBrowseAsync()
        {
            try
            {
                // Replaced below by the count hint or a failure text, or by the catch.
                TBHeaderHint.Text = "loading…";
                // SearchKeys and Lookup below need the item names, so they are loaded first.
                await MarketItemNames.EnsureLoadedAsync();

                string search = TBBrowseSearch.Text?.Trim() ?? string.Empty;
                List<int> byKeys = null;        // server-side `keys` filter
                string idExact = null;          // search box holds an item ID
                // Text that parses as an int is sent as an exact item ID; any other non-blank text
                // becomes the keys of matching names. Example: "10210" sets idExact and leaves
                // byKeys null; "sword" fills byKeys; blank or whitespace leaves both null, so only
                // the category and in-stock filters apply.
                if (!string.IsNullOrWhiteSpace(search) && int.TryParse(search, out _))
                    idExact = search;
                else if (!string.IsNullOrWhiteSpace(search))
                    byKeys = MarketItemNames.SearchKeys(search).ToList(); // item keys whose names match the search

                // Updated before the request, so the breadcrumb names the filter being loaded even
                // if the request fails.
                UpdateBrowseBreadcrumb();

                // No name matched: an empty key list would go out unfiltered, so nothing is asked.
                var rows = byKeys is { Count: 0 } ? new List<MarketBrowseRow>()
                    : await ApiHandler.MarketBrowseAsync(idExact, byKeys, CBInStock.IsChecked == true, _selMain, _selSub);
                // A null answer sets ItemsSource to null and empties the list. Every row gets
                // SubKey 0 and Rarity "common"; items with no stock are dimmed with Text5, and "—"
                // stands for no pre-orders.
                LVBrowse.ItemsSource = rows?.Select(r => new BrowseRowVm
                {
                    Name = MarketItemNames.Lookup(r.MainKey),
                    MainKey = r.MainKey, SubKey = 0,
                    Rarity = "common",
                    PriceDisplay = r.BasePrice.ToString("N0"),
                    StockDisplay = r.TotalStock.ToString("N0"),
                    StockBrush   = r.TotalStock > 0 ? Res("Text2") : Res("Text5"),
                    PreDisplay   = r.PreOrderTotal > 0 ? r.PreOrderTotal.ToString("N0") : "—",
                    VariantCount = r.VariantCount,
                }).ToList();

                // A null answer shows "—" and the recent failure text; an empty list, such as an
                // unmatched name search, shows "0 items". Example: 1 row gives "1 item", 1234 rows
                // give "1,234 items" with the current culture's separator.
                int n = rows?.Count ?? 0;
                TBBrowseStatus.Text = rows == null ? "—" : n.ToString("N0") + (n == 1 ? " item" : " items");
                TBHeaderHint.Text = rows != null ? "double-click an item to trade it"
                    : ApiHandler.DescribeRecentFailure() ?? "couldn't load";
            }
            catch (Exception ex)
            {
                // Only exceptions end up here; a null answer from the API is handled above.
                Logger.Warn("Market browse failed", ex);
                TBHeaderHint.Text = "Couldn't load.";
            }
        }

        /// <summary>
        /// Double-click a row → open the item's detail window.
        /// </summary>
        private void LVBrowse_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Nothing happens without a selected BrowseRowVm.
            if (LVBrowse.SelectedItem is not BrowseRowVm row) return;
            OpenItem(row.MainKey);
        }

        /// <summary>
        /// Shared opener for MarketItemWindow. The defaults give a plain buy view of the item; a
        /// relist number, quantity and price prefill a sell or buy order, for example when changing
        /// an existing listing.
        /// </summary>
        private void OpenItem(int mainKey, MarketItemWindow.Mode mode = MarketItemWindow.Mode.Buy,
            int? level = null, long relistSellNo = 0, long relistBuyNo = 0, bool sealedItem = false,
            long? quantity = null, long? price = null, long relistLeft = 0)
        {
            // RelistLeft is not a constructor argument, so it is set in the initializer right
            // after construction.
            var w = new MarketItemWindow(mainKey, mode, level, relistSellNo, relistBuyNo, sealedItem, quantity, price)
            {
                Owner = this,
                RelistLeft = relistLeft,
            };
            // When the item window reports a change, wallet, orders and browse reload one after
            // another. The window is opened with Show, so several can be open, each with its own
            // handler.
            w.Changed += async () =>
            {
                await RefreshWalletAsync();
                await RefreshOrdersAsync();
                await RefreshBrowseAsync();
            };
            w.Show();
        }

        // ===== Central Market (its own accounts, listings, pre-orders and wallet) =====

        private MarketOrders _orders;

        private async void BtnOrdersRefresh_Click(object sender, RoutedEventArgs e) => await RefreshOrdersAsync();

        private async Task RefreshOrdersAsync()
        {
            try
            {
                await MarketItemNames.EnsureLoadedAsync();
                // A null answer keeps the previous lists and _orders and rewrites only the two
                // header texts.
                MarketOrders o = await ApiHandler.MarketOrdersAsync();
                if (o == null)
                {
                    TBOrdersAccount.Text = "Couldn't load your orders.";
                    TBOrdersHint.Text = ApiHandler.DescribeRecentFailure() ?? "";
                    return;
                }

                // Cached before the checks below; BtnCollectAll_Click walks this snapshot instead
                // of asking the server again.
                _orders = o;

                // Without a linked character the lists are emptied, Collect all is disabled and
                // the orders badge is hidden.
                if (!o.GameLinked)
                {
                    TBOrdersAccount.Text = "Game character not linked";
                    TBOrdersHint.Text = "Launch the game once and your character links automatically.";
                    LVMyListings.ItemsSource = null;
                    LVMyPreorders.ItemsSource = null;
                    BtnCollectAll.IsEnabled = false;
                    UpdateOrdersBadge(0);
                    return;
                }

                var acct = o.Account;
                // A missing account and one that isn't ready get the same message; the lists are
                // still rendered below.
                if (acct == null || !acct.Ready)
                {
                    TBOrdersAccount.Text = "Your market account isn't set up yet";
                    TBOrdersHint.Text = "Open the Central Market in game once to set up your market account.";
                }
                else
                {
                    // SaleKeepRate is a fraction shown with up to two decimals: 0.8455 gives
                    // "84.55%", 0.85 gives "85%". The Value Pack date is converted to local time
                    // first.
                    TBOrdersAccount.Text = "You keep " + (acct.SaleKeepRate * 100).ToString("0.##") + "% of a sale after the market's tax"
                        + (acct.ValuePackActive ? "  ·  Value Pack until " + acct.ValuePackUntil?.ToLocalTime().ToString("MMM d, yyyy") : "  ·  no Value Pack");
                    TBOrdersHint.Text = "Tax is taken when you collect.";
                }

                // A null TradingOpen counts as open; only an explicit false disables the row
                // actions and replaces the hint set above with the closed reason.
                bool open = o.TradingOpen != false;
                if (!open) TBOrdersHint.Text = (o.TradingClosedReason ?? "Launcher trading is off right now.") + " You can still manage your orders in game.";

                // Each row keeps its server view in View for the click handlers. Collect shows the
                // after-tax PayoutIfCollectedNow with the pre-tax silver in the sub-line. A
                // listing with Left 0 reads "Sold out" before the price band is checked.
                var listings = (o.Listings ?? new List<MarketListingView>()).Select(l => new ListingRowVm
                {
                    View = l,
                    MainKey = l.MainKey, SubKey = l.Level,
                    Name   = MarketItemNames.Lookup(l.MainKey),
                    Detail = "#" + l.SellNo + (l.Level > 0 ? "  ·  " + EnchantNames.LabelFor(l.MainKey, l.Level) : "") + (l.Sealed ? "  ·  sealed" : ""),
                    PriceText     = l.PricePerOne.ToString("N0"),
                    LeftText      = l.Left.ToString("N0"),
                    CollectText   = l.SilverToCollect > 0 ? l.PayoutIfCollectedNow.ToString("N0") : "—",
                    CollectSub    = l.SilverToCollect > 0 ? l.SoldToCollect.ToString("N0") + " sold · " + l.SilverToCollect.ToString("N0") + " before tax" : "",
                    CollectBrush  = l.SilverToCollect > 0 ? Res("GreenBright") : Res("Text5"),
                    StatusText    = l.Left == 0 ? "Sold out" : l.InBand ? "On the market" : "Outside today's price range",
                    StatusBrush   = l.Left == 0 ? Res("GreenBright") : l.InBand ? Res("Text2") : Res("AmberBright"),
                    StatusTip     = l.Left > 0 && !l.InBand ? "This price is outside today's range, so no one can buy it. Change the price." : null,
                    CanCollect    = open && l.SilverToCollect > 0,
                    CanCancel     = open && l.Left > 0,
                    CanChange     = open && l.Left > 0,
                }).ToList();

                // Same layout as the listings, but what waits is items (ItemsToCollect) rather
                // than silver, and Detail adds the silver held for the order.
                var preorders = (o.Preorders ?? new List<MarketPreorderView>()).Select(p => new PreorderRowVm
                {
                    View = p,
                    MainKey = p.MainKey, SubKey = p.Level,
                    Name   = MarketItemNames.Lookup(p.MainKey),
                    Detail = "#" + p.BuyNo + (p.Level > 0 ? "  ·  " + EnchantNames.LabelFor(p.MainKey, p.Level) : "") + "  ·  " + p.Escrow.ToString("N0") + " held",
                    PriceText     = p.PricePerOne.ToString("N0"),
                    LeftText      = p.Left.ToString("N0"),
                    CollectText   = p.ItemsToCollect > 0 ? "×" + p.ItemsToCollect.ToString("N0") : "—",
                    CollectSub    = p.ItemsToCollect > 0 ? "bought, waiting for you" : "",
                    CollectBrush  = p.ItemsToCollect > 0 ? Res("GreenBright") : Res("Text5"),
                    StatusText    = p.Left == 0 ? "Filled" : p.InBand ? "Waiting for sellers" : "Outside today's price range",
                    StatusBrush   = p.Left == 0 ? Res("GreenBright") : p.InBand ? Res("Text2") : Res("AmberBright"),
                    StatusTip     = p.Left > 0 && !p.InBand ? "This price is outside today's range, so no one can sell to it. Change the price." : null,
                    CanCollect    = open && p.ItemsToCollect > 0,
                    CanCancel     = open && p.Left > 0,
                    CanChange     = open && p.Left > 0,
                }).ToList();

                LVMyListings.ItemsSource = listings;
                LVMyPreorders.ItemsSource = preorders;
                TBMyListingsCount.Text = listings.Count.ToString();
                TBMyPreordersCount.Text = preorders.Count.ToString();
                TBNoListings.Visibility = listings.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                TBNoPreorders.Visibility = preorders.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

                // The badge counts rows with something to collect, not amounts: 2 listings with
                // silver plus 1 pre-order with items shows 3. Collect all needs trading open as
                // well as at least one such row.
                int attention = listings.Count(l => l.View.SilverToCollect > 0) + preorders.Count(p => p.View.ItemsToCollect > 0);
                BtnCollectAll.IsEnabled = open && attention > 0;
                UpdateOrdersBadge(attention);
            }
            catch (Exception ex)
            {
                Logger.Warn("Market orders refresh failed", ex);
            }
        }

        private async void BtnListingCollect_Click(object sender, RoutedEventArgs e)
        {
            // Each row button carries its ListingRowVm in Tag; a click from anything else is
            // ignored.
            if ((sender as FrameworkElement)?.Tag is not ListingRowVm row) return;
            MarketCollectResult r = await ApiHandler.MarketMyCollectListingAsync(row.View.SellNo);
            // A null result passes a null success and message, which ShowMarketResult turns into
            // the API's recent failure text.
            ShowMarketResult("Collect", r?.Success, r?.Message);
            // Orders and wallet reload whatever the result, so the lists follow the server even
            // after a failed collect.
            await AfterOrderChangeAsync();
        }

        private async void BtnListingCancel_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not ListingRowVm row) return;
            // Any answer but Yes stops here. The extra line appears only when part of the listing
            // has already sold.
            if (ThemedDialog.Show(this, "Take back the " + row.View.Left.ToString("N0") + " unsold " + row.Name + " into your market wallet?" +
                    (row.View.SilverToCollect > 0 ? Environment.NewLine + "What already sold stays to collect." : ""),
                "Cancel listing", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            MarketCollectResult r = await ApiHandler.MarketMyCancelListingAsync(row.View.SellNo);
            ShowMarketResult("Cancel listing", r?.Success, r?.Message);
            await AfterOrderChangeAsync();
        }

        /// <summary>
        /// The sell window is prefilled with the listing's level, sealed flag, price and remaining
        /// count, and passes SellNo and Left as the relist values.
        /// </summary>
        private void BtnListingChange_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not ListingRowVm row) return;
            var l = row.View;
            // Re-stating this same listing (with a different price or left) uses its own number
            OpenItem(l.MainKey, MarketItemWindow.Mode.Sell, level: l.Level,
                relistSellNo: l.SellNo, sealedItem: l.Sealed, quantity: l.Left, price: l.PricePerOne, relistLeft: l.Left);
        }

        /// <summary>
        /// The pre-order counterpart of collecting a listing: the result is shown and orders and
        /// wallet reload whatever it says.
        /// </summary>
        private async void BtnPreorderCollect_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not PreorderRowVm row) return;
            MarketCollectResult r = await ApiHandler.MarketMyCollectPreorderAsync(row.View.BuyNo);
            ShowMarketResult("Collect", r?.Success, r?.Message);
            await AfterOrderChangeAsync();
        }

        private async void BtnPreorderCancel_Click(object sender, RoutedEventArgs e)
        {
            // Any answer but Yes stops here; the extra line appears only when some items were
            // already bought.
            if ((sender as FrameworkElement)?.Tag is not PreorderRowVm row) return;
            if (ThemedDialog.Show(this, "Cancel the " + row.View.Left.ToString("N0") + " still waiting and get their silver back?" +
                    (row.View.ItemsToCollect > 0 ? Environment.NewLine + "Items already bought stay to collect." : ""),
                "Cancel pre-order", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            MarketCollectResult r = await ApiHandler.MarketMyCancelPreorderAsync(row.View.BuyNo);
            ShowMarketResult("Cancel pre-order", r?.Success, r?.Message);
            await AfterOrderChangeAsync();
        }

        /// <summary>
        /// The buy window is prefilled with level, remaining count and price and gets BuyNo as
        /// relistBuyNo; no sealed flag or relistLeft is passed.
        /// </summary>
        private void BtnPreorderChange_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not PreorderRowVm row) return;
            var p = row.View;
            OpenItem(p.MainKey, MarketItemWindow.Mode.Buy, level: p.Level,
                relistBuyNo: p.BuyNo, quantity: p.Left, price: p.PricePerOne);
        }

        private async void BtnCollectAll_Click(object sender, RoutedEventArgs e)
        {
            // Works from the snapshot of the last refresh; rows that gained something since then
            // wait for the next run.
            MarketOrders o = _orders;
            if (o == null) return;
            // Disabled for the run; the refresh in finally sets it again from the new state.
            BtnCollectAll.IsEnabled = false;
            // Totals count only successful answers: r.Silver for listings, r.Count for pre-orders.
            long silver = 0, items = 0;
            var problems = new List<string>();
            try
            {
                // Listings first, then pre-orders, one request at a time. A failure or null answer
                // adds a "name: message" line, or "no answer", and the loop goes on.
                foreach (var l in (o.Listings ?? new List<MarketListingView>()).Where(x => x.SilverToCollect > 0))
                {
                    MarketCollectResult r = await ApiHandler.MarketMyCollectListingAsync(l.SellNo);
                    if (r?.Success == true) silver += r.Silver;
                    else problems.Add(MarketItemNames.Lookup(l.MainKey) + ": " + (r?.Message ?? "no answer"));
                }
                foreach (var p in (o.Preorders ?? new List<MarketPreorderView>()).Where(x => x.ItemsToCollect > 0))
                {
                    MarketCollectResult r = await ApiHandler.MarketMyCollectPreorderAsync(p.BuyNo);
                    if (r?.Success == true) items += r.Count;
                    else problems.Add(MarketItemNames.Lookup(p.MainKey) + ": " + (r?.Message ?? "no answer"));
                }
            }
            finally
            {
                // Runs even if a request throws, so the lists and wallet show what was collected
                // up to that point.
                await AfterOrderChangeAsync();
            }
            // Only the first 10 problems are listed. Example: 3,000 silver, 2 items and no
            // problems gives "Collected 3,000 silver and 2 item(s)…" with an Information icon; any
            // problem makes it a Warning.
            string msg = "Collected " + silver.ToString("N0") + " silver and " + items.ToString("N0") + " item(s) into your market wallet." +
                (problems.Count > 0 ? Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, problems.Take(10)) : "");
            ShowMarketResult("Collect everything", problems.Count == 0, msg);
        }

        /// <summary>
        /// Orders first, then wallet, in sequence.
        /// </summary>
        private async Task AfterOrderChangeAsync()
        {
            await RefreshOrdersAsync();
            await RefreshWalletAsync();
        }

        private void ShowMarketResult(string title, bool? success, string message)
        {
            // No success flag and no message means no answer from the server, so the recent
            // failure text, or a generic retry text, is shown. A server message wins over
            // "Done."/"Not done.", and the icon is Information only when success is true.
            if (success == null && message == null)
                message = ApiHandler.DescribeRecentFailure() ?? "Didn't hear back from the server. Try again in a moment.";
            ThemedDialog.Show(this, message ?? (success == true ? "Done." : "Not done."), title, MessageBoxButton.OK,
                success == true ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        private void UpdateOrdersBadge(int waiting)
        {
            if (waiting > 0)
            {
                // Counts above 99 are capped, so 150 shows "99+".
                TBBadgeOrders.Text = waiting > 99 ? "99+" : waiting.ToString();
                BadgeOrders.Visibility = Visibility.Visible;
            }
            else BadgeOrders.Visibility = Visibility.Collapsed;
        }

        // ===== Wallet =====

        private MyWallet _wallet;

        private void BtnWalletSell_Click(object sender, RoutedEventArgs e)
        {
            // Open ONE sell window for ONE wallet row: one variant, its whole count offered.
            if ((sender as FrameworkElement)?.Tag is not WalletRowVm row) return;
            // SubKey goes in as the level and Count, the whole stack, as the quantity; no relist
            // number is passed.
            OpenItem(row.MainKey, MarketItemWindow.Mode.Sell, level: row.SubKey,
                sealedItem: row.Sealed, quantity: row.Count);
        }

        /// <summary>
        /// Pulls the latest balance + items of the market wallet and renders them.
        /// </summary>
        private async Task RefreshWalletAsync()
        {
            try
            {
                await MarketItemNames.EnsureLoadedAsync();
                MyWallet w = await ApiHandler.MarketMyWalletAsync();
                if (w == null)
                {
                    // Keep the last rendering rather than replacing it with an error.
                    if (_wallet == null)
                    {
                        TBWalletNick.Text = "Couldn't load your wallet";
                        TBWalletNo.Text = "Try again in a moment.";
                    }
                    return;
                }

                // Cached before the link check; the shop note and BtnShopBuy_Click read GameLinked
                // and Silver from it.
                _wallet = w;
                // Unlinked: every silver readout becomes "—" and the item list empties.
                if (!w.GameLinked)
                {
                    TBWalletSilver.Text = "—";
                    TBWalletNick.Text = "Game character not linked";
                    TBWalletNo.Text = "Launch the game once first.";
                    LVWallet.ItemsSource = null;
                    TBMySilver.Text = "—";   // Browse header
                    TBShopSilver.Text = "—";
                    return;
                }

                // The Wallet tab shows the full N0 figure; the Browse and Shop headers use
                // AmountParse.Format's compact form.
                TBWalletSilver.Text = w.Silver.ToString("N0");
                TBWalletNick.Text = w.Nickname ?? "?";
                TBWalletNo.Text = "ID " + w.UserNo;

                TBMySilver.Text = AmountParse.Format(w.Silver); // compact so the header pill doesn't sprawl
                TBShopSilver.Text = AmountParse.Format(w.Silver);

                // Remember which variants this player already owns so the +N picker isn't
                // clamped below them.
                if (w.Items != null)
                    foreach (var x in w.Items)
                        EnchantNames.RememberMax(x.MainKey, x.SubKey);

                // Name joins the item name, an enchant label when SubKey > 0 and "(sealed)".
                // KeyText is MainKey.SubKey, so keys 10 and 3 give "10.3". A null Items leaves
                // ItemsSource null.
                LVWallet.ItemsSource = w.Items?.Select(i => new WalletRowVm
                {
                    MainKey = i.MainKey, SubKey = i.SubKey, Sealed = i.Sealed, Count = i.Count,
                    Name = MarketItemNames.Lookup(i.MainKey) + (i.SubKey > 0 ? "  " + EnchantNames.LabelFor(i.MainKey, i.SubKey) : "") + (i.Sealed ? "  (sealed)" : ""),
                    KeyText = i.MainKey + "." + i.SubKey,
                    CountDisplay = "×" + i.Count.ToString("N0"),
                }).ToList();
            }
            catch (Exception ex)
            {
                Logger.Warn("Market wallet refresh failed", ex);
            }
        }

        // ===== Shop (server-side daily-stocked store) =====

        private List<ServerShopItem> _shopItems = new List<ServerShopItem>();

        /// <summary>
        /// Pulls today's product catalogue and renders it. Refreshed when the user enters the Shop tab and after every
        /// purchase so the stock figures are up-to-date.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshShopAsync()
        {
            try
            {
                await MarketItemNames.EnsureLoadedAsync();
                // A null answer keeps the previous rows and _shopItems and only shows a note.
                var items = await ApiHandler.ServerShopListAsync();
                if (items == null)
                {
                    ShowShopNote("Couldn't load the shop. Try again in a moment.");
                    return;
                }
                // BtnShopBuy_Click looks the clicked Id up in _shopItems, so it is replaced
                // together with the displayed rows.
                _shopItems = items;
                // BtnShopBuy_Click expects the Buy button's Tag as the row's int Id. A missing
                // LeftToday counts as 0 in the limit text: 3 left of 5 shows "3 / 5", and a
                // limited row with nothing left is dimmed with Text5.
                LVShop.ItemsSource = items.Select(r => new
                {
                    Id = r.Id, MainKey = r.MainKey, SubKey = r.SubKey,
                    ItemName = ShopName(r),
                    UnitPriceDisplay = r.UnitPrice > 0 ? r.UnitPrice.ToString("N0") : "—",
                    CapDisplay = r.MaxPerPurchase.HasValue ? "×" + r.MaxPerPurchase.Value.ToString("N0") : "—",
                    LimitDisplay = r.DailyLimit.HasValue ? string.Format("{0:N0} / {1:N0}", r.LeftToday ?? 0, r.DailyLimit.Value) : "—",
                    LimitBrush = (Brush)FindResource(r.DailyLimit.HasValue && (r.LeftToday ?? 0) == 0 ? "Text5" : "Text2"),
                    LimitTip = r.DailyLimit.HasValue ? string.Format("{0:N0} of {1:N0} left today. Resets {2}.", r.LeftToday ?? 0, r.DailyLimit.Value, ResetIn(r)) : null,
                    Notes = r.Notes ?? "",
                    NotesVisibility = string.IsNullOrWhiteSpace(r.Notes) ? Visibility.Collapsed : Visibility.Visible,
                }).ToList();

                // The link note wins over the empty note. Before the wallet loads,
                // _wallet?.GameLinked == false is false, so only the empty-shop note can show; a
                // null clears and hides the note.
                ShowShopNote(_wallet?.GameLinked == false
                    ? "Launch the game once so your character gets linked."
                    : (items.Count == 0 ? "Nothing is on sale right now." : null));
            }
            catch (Exception ex)
            {
                Logger.Warn("Shop list refresh failed", ex);
            }
        }

        private void ShowShopNote(string text)
        {
            TBShopNote.Text = text ?? "";
            TBShopNote.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private static string ResetIn(ServerShopItem r)
        {
            // Without a reset time from the server, a fixed midnight UTC text is shown.
            if (r.ResetsAt == null) return "at 00:00 UTC";
            // Both sides are UTC. Examples: 2 h 35 m ahead gives "in 2h 35m", 26 h gives "in 26h
            // 0m", 40 seconds gives "in 1m" because Minutes 0 is raised to 1, and a time already
            // past gives "now".
            var span = r.ResetsAt.Value.ToUniversalTime() - DateTime.UtcNow;
            if (span <= TimeSpan.Zero) return "now";
            return span.TotalHours >= 1
                ? $"in {(int)span.TotalHours}h {span.Minutes}m"
                : $"in {Math.Max(1, span.Minutes)}m";
        }

        private static string ShopName(ServerShopItem r)
        {
            // The server's ItemName wins; the local name table is the fallback.
            string baseName = !string.IsNullOrWhiteSpace(r.ItemName)
                ? r.ItemName
                : MarketItemNames.Lookup(r.MainKey);
            return baseName + (r.SubKey > 0 ? "  " + EnchantNames.LabelFor(r.MainKey, r.SubKey) : "");
        }

        private async void BtnShopBuy_Click(object sender, RoutedEventArgs e)
        {
            // The Tag must be the shop row's int Id; an Id no longer in _shopItems does nothing.
            if ((sender as FrameworkElement)?.Tag is not int id) return;
            ServerShopItem target = _shopItems.FirstOrDefault(x => x.Id == id);
            if (target == null) return;

            // Each check stops with its own message, in this order: unpriced item, daily limit
            // used up, wallet missing or unlinked, then not enough silver.
            if (target.UnitPrice <= 0)
            {
                ThemedDialog.Show(this, "This item can't be bought right now.", "Buy from Server");
                return;
            }
            // LeftToday is nullable: null, no daily limit, is not 0, so only a used-up limit stops
            // here.
            if (target.LeftToday == 0)
            {
                ThemedDialog.Show(this, "You've bought today's limit. It resets " + ResetIn(target) + ".", "Buy from Server");
                return;
            }
            if (_wallet == null || !_wallet.GameLinked)
            {
                ThemedDialog.Show(this, _wallet == null
                    ? "Your wallet hasn't loaded yet. Try again in a moment."
                    : "Launch the game once so your character gets linked.", "Buy from Server", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The most this balance can afford, which bounds what the dialog offers.
            long canAfford = _wallet.Silver / target.UnitPrice;
            // Integer division rounds down: 1,000 silver at 300 each affords 3; zero means not
            // even one.
            if (canAfford <= 0)
            {
                ThemedDialog.Show(this, "Your market wallet doesn't have enough silver for even one.", "Buy from Server", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // maxQty is the smallest of what the wallet affords, MaxPerPurchase and LeftToday,
            // each applied only when set. Example: afford 3, cap 5, 2 left today gives 2.
            long maxQty = target.MaxPerPurchase.HasValue ? Math.Min(canAfford, target.MaxPerPurchase.Value) : canAfford;
            if (target.LeftToday.HasValue) maxQty = Math.Min(maxQty, target.LeftToday.Value);

            string name = ShopName(target);
            // Like the game's buy window, but bounded by what you can afford / today's
            // per-purchase and per-day limits.
            var q = new QuantityDialog(name + "  ·  " + target.UnitPrice.ToString("N0") + " silver each",
                LauncherAssets.GetIcon(target.MainKey), maxQty, 1, "Buy", target.SubKey)
            { Owner = this };
            // Closing the quantity dialog without confirming ends the purchase.
            if (q.ShowDialog() != true) return;
            long qty = q.SelectedQuantity;

            // Computed from the cached unit price and balance, which is why the confirmation calls
            // the remaining balance approximate.
            long spend = target.UnitPrice * qty;
            var ok = ThemedDialog.Show(this, $"Buy {qty:N0}× {name} for {spend:N0} silver?" + Environment.NewLine +
                $"Your market wallet after: about {(_wallet.Silver - spend):N0} silver.",
                "Buy from Server", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ok != MessageBoxResult.Yes) return;

            // The unit price shown to the user is sent along with the order.
            ServerShopResult r = await ApiHandler.ServerShopBuyAsync(target.Id, qty, target.UnitPrice);
            // A null result can't say whether the purchase went through, hence the advice to check
            // the wallet before buying again.
            if (r == null)
            {
                ThemedDialog.Show(this, "Couldn't reach the server. Check your market wallet before buying again.", "Buy from Server", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // Headline first, then each server message on its own line.
                var lines = new List<string> { r.Headline };
                lines.AddRange(r.Messages ?? new List<string>());
                ThemedDialog.Show(this, string.Join(Environment.NewLine, lines), "Buy from Server", MessageBoxButton.OK,
                    r.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            // Refresh both — wallet balance changed, daily stock counter changed.
            await System.Threading.Tasks.Task.WhenAll(RefreshWalletAsync(), RefreshShopAsync());
        }

        // ===== Trades =====

        private List<TradeRow> _lastIncoming;
        /// <summary>
        /// With _lastIncoming and _lastLive, these cache the last answers; the double-click
        /// handlers look rows up here by Id, so a trade dropped by a refresh can no longer be
        /// opened.
        /// </summary>
        private List<TradeRow> _lastOutgoing;
        private List<LiveTradeState> _lastLive;

        private async void BtnRefreshTrades_Click(object sender, RoutedEventArgs e) => await RefreshTradesAsync();

        private async Task RefreshTradesAsync()
        {
            try
            {
                // All three requests start before any await, so they run concurrently; 50 is
                // passed to each.
                var innTask  = ApiHandler.MarketIncomingTradesAsync(50);
                var outTask  = ApiHandler.MarketOutgoingTradesAsync(50);
                var liveTask = ApiHandler.LiveTradeMineAsync(50);
                await Task.WhenAll(innTask, outTask, liveTask);

                // Reading Result doesn't block here, since WhenAll has already completed all
                // three.
                var inn  = innTask.Result;
                var outg = outTask.Result;
                var live = liveTask.Result;
                // Cached even when null, so a failed list also takes its rows out of the
                // double-click lookups.
                _lastIncoming = inn;
                _lastOutgoing = outg;
                _lastLive = live;

                // A null list empties its ListView and counts as 0 below.
                LVTradesIn.ItemsSource  = inn?.Select(t => ProjectTradeRow(t, incoming: true)).ToList();
                LVTradesOut.ItemsSource = outg?.Select(t => ProjectTradeRow(t, incoming: false)).ToList();
                LVTradesLive.ItemsSource = live?.Select(ProjectLiveTradeRow).ToList();

                int inCount = inn?.Count ?? 0;
                int outSent   = outg?.Count ?? 0;
                int liveCount = live?.Count ?? 0;
                // Only incoming trades with status "Pending" feed the badge.
                int invitesWaiting = inn?.Count(t => t.Status == "Pending") ?? 0;
                TBTradesInCount.Text   = inCount.ToString();
                TBTradesOutCount.Text  = outSent.ToString();
                TBTradesLiveCount.Text = liveCount.ToString();
                TBTradesStatus.Text    = inCount + " in · " + outSent + " out · " + liveCount + " live";
                UpdateTradesBadge(invitesWaiting);
            }
            catch (Exception ex)
            {
                // Logged at Debug level, unlike the other refreshes, which use Warn.
                Logger.Debug("Trade refresh failed: " + ex.Message);
            }
        }

        private async Task RefreshTradesBadgeAsync()
        {
            try
            {
                // Only the incoming list is fetched; a null answer leaves the badge as it was.
                var inn = await ApiHandler.MarketIncomingTradesAsync(50);
                if (inn != null)
                    UpdateTradesBadge(inn.Count(t => t.Status == "Pending"));
            }
            catch (Exception ex) { Logger.Debug("Trade badge refresh failed: " + ex.Message); }
        }

        private void UpdateBrowseBreadcrumb()
        {
            // Shows the main label alone, or "main ▸ sub" when a sub-category is also selected.
            if (_selMain is null) { TBBrowseBreadcrumb.Text = "All items"; return; }
            string main = MarketCategories.LabelForMain(_selMain);
            TBBrowseBreadcrumb.Text = _selSub is int
                ? $"{main} ▸ {MarketCategories.LabelForSub(_selMain, _selSub)}"
                : main;
        }

        /// <summary>Live trade row for the active-sessions list.</summary>
        private object ProjectLiveTradeRow(LiveTradeState s)
        {
            // Formats one side of a session: silver in compact form, then each item as "N× name",
            // joined with commas; nothing on a side gives "(nothing)".
            string Side(long silver, List<LiveTradeItem> items)
            {
                var bits = new List<string>();
                if (silver > 0) bits.Add(AmountParse.Format(silver) + " silver");
                if (items != null)
                    foreach (var it in items) bits.Add(it.Quantity.ToString("N0") + "× " + MarketItemNames.Lookup(it.MainKey));
                return bits.Count > 0 ? string.Join(", ", bits) : "(nothing)";
            }
            // The current user is side A when UserAId matches, ignoring case; otherwise the row is
            // read as side B, which decides Gave, Got and the counterparty.
            bool sideA = string.Equals(s.UserAId, Session.Current.UserId, StringComparison.OrdinalIgnoreCase);
            string mine = sideA ? Side(s.SilverA, s.ItemsA) : Side(s.SilverB, s.ItemsB);
            string theirs = sideA ? Side(s.SilverB, s.ItemsB) : Side(s.SilverA, s.ItemsA);
            // A pending live session reads "Invited"; an unknown status is shown as sent, or "—"
            // when null, in Text3.
            var (label, brushKey) = s.Status switch
            {
                "Completed" => ("Completed", "GreenBright"),
                "Cancelled" => ("Cancelled", "RedBrush"),
                "Expired"   => ("Expired", "Text5"),
                "Pending"   => ("Invited", "AmberBright"),
                "Active"    => ("In progress", "AmberBright"),
                _           => ((s.Status ?? "—"), "Text3"),
            };
            // Nickname first, user ID as fallback, "—" when both are null.
            string counterparty = sideA ? (s.NickB ?? s.UserBId) : (s.NickA ?? s.UserAId);
            // Anonymous row; LVTradesLive_DoubleClick reads its Id back by reflection.
            return new {
                Id          = s.Id,
                Counterparty = counterparty ?? "—",
                Gave        = mine,
                Got         = theirs,
                StatusLabel = label,
                StatusBrush = Res(brushKey),
                When        = AmountParse.RelativeTime(s.UpdatedAt),
            };
        }

        /// <summary>
        /// A pending trade reads "PENDING" in amber when it came to this user and "AWAITING" in
        /// neutral when this user sent it; unknown statuses are upper-cased.
        /// </summary>
        private object ProjectTradeRow(TradeRow t, bool incoming)
        {
            string Pay(long s, List<TradeItem> items)
            {
                var bits = new List<string>();
                if (s > 0) bits.Add(AmountParse.Format(s) + " silver");
                if (items != null)
                    foreach (var it in items) bits.Add(it.Quantity.ToString("N0") + "× " + MarketItemNames.Lookup(it.MainKey));
                return bits.Count > 0 ? string.Join(", ", bits) : "(nothing)";
            }
            // The tone rides along with the row and also picks the status colour.
            var (direction, tone) = t.Status switch
            {
                "Pending"  => (incoming ? "PENDING" : "AWAITING", incoming ? "amber" : "neutral"),
                "Accepted" => ("ACCEPTED",  "green"),
                "Rejected" => ("REJECTED",  "red"),
                "Cancelled"=> ("CANCELLED", "red"),
                "Expired"  => ("EXPIRED",   "neutral"),
                _          => ((t.Status ?? "—").ToUpperInvariant(), "neutral"),
            };
            // Incoming rows show the sender, outgoing rows the recipient, nickname before ID.
            string counterparty = incoming ? (t.FromNickname ?? t.FromUserId) : (t.ToNickname ?? t.ToUserId);
            // When is the creation time in local time as month-day and 24-hour clock;
            // OpenTradeDetail reads Id back by reflection.
            return new {
                Id           = t.Id,
                Counterparty = counterparty,
                Offer        = Pay(t.OfferedSilver, t.OfferItems),
                Ask          = Pay(t.AskingSilver,  t.AskItems),
                Status       = direction,
                StatusTone   = tone,
                StatusBrush  = ToneToTextBrush(tone),
                When         = t.CreatedAt.ToLocalTime().ToString("MM-dd HH:mm"),
            };
        }

        /// <summary>
        /// Both lists share one handler; the flag picks which cached list the Id is looked up in.
        /// </summary>
        private void LVTradesIn_DoubleClick(object sender, MouseButtonEventArgs e) => OpenTradeDetail(LVTradesIn.SelectedItem, incoming: true);
        private void LVTradesOut_DoubleClick(object sender, MouseButtonEventArgs e) => OpenTradeDetail(LVTradesOut.SelectedItem, incoming: false);

        /// <summary>Open the Accept/Cancel window for a row's trade. The row's `Id` prop is the GUID.</summary>
        private async void OpenTradeDetail(object listItem, bool incoming)
        {
            if (listItem == null) return;
            Guid id;
            // Reflection on the anonymous row type.
            if (listItem.GetType().GetProperty("Id")?.GetValue(listItem) is Guid g) id = g;
            else return;
            // The trade comes from the cache rather than the row, so the detail window gets the
            // full TradeRow.
            var source = incoming ? _lastIncoming : _lastOutgoing;
            var trade = source?.FirstOrDefault(t => t.Id == id);
            if (trade is null) return;
            // A true result means the trade changed, so trades and then wallet reload.
            if (await TradeDetailWindow.ShowAsyncWithActions(this, trade))
            {
                await RefreshTradesAsync();
                await RefreshWalletAsync();
            }
        }

        /// <summary>
        /// Opens a live session from its row. An invite to me (side B, still Pending) is accepted
        /// first, once the user agrees.
        /// </summary>
        private async void LVTradesLive_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            var row = LVTradesLive.SelectedItem;
            // Reads the Guid Id back from the anonymous row; any other row shape is ignored.
            if (!(row?.GetType().GetProperty("Id")?.GetValue(row) is Guid id)) return;
            var s = _lastLive?.FirstOrDefault(t => t.Id == id);
            // Finished sessions (completed, cancelled, expired or any other status) don't open.
            if (s is null || (s.Status != "Pending" && s.Status != "Active")) return;
            // A pending invite where this user is side B must be accepted first; a pending session
            // this user started, or an active one, opens the window directly.
            if (s.Status == "Pending" && string.Equals(s.UserBId, Session.Current.UserId, StringComparison.OrdinalIgnoreCase))
            {
                if (ThemedDialog.Show(this, "Join the live trade with " + (s.NickA ?? s.UserAId) + "?", "Live trade",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // The list reloads only when accepting succeeds; this branch doesn't open the live
                // window itself.
                if (await LiveTradeWindow.AcceptInviteAsync(this, id)) await RefreshTradesAsync();
                return;
            }
            // Opened with Show, so several sessions can be open at once.
            new LiveTradeWindow(id) { Owner = this }.Show();
        }

        // ===== Wishlist =====

        private async Task RefreshWishlistAsync()
        {
            try
            {
                await MarketItemNames.EnsureLoadedAsync();
                // The wish list and the alerts are fetched one after the other.
                var wishes = await ApiHandler.WishlistListAsync();
                var alerts = await ApiHandler.WishlistAlertsAsync();

                // A MaxPrice of 0 shows "any" dimmed, a set price shows in gold; a null
                // LastTrigger reads "never".
                LVWishlist.ItemsSource = (wishes ?? new List<WishlistEntry>()).Select(w => new {
                    MainKey          = w.MainKey,
                    Name             = MarketItemNames.Lookup(w.MainKey),
                    MaxPriceDisplay  = w.MaxPrice > 0 ? w.MaxPrice.ToString("N0") : "any",
                    MaxPriceBrush    = w.MaxPrice > 0 ? Res("GoldBrush") : Res("Text5"),
                    AddedAt          = w.AddedAt.ToLocalTime().ToString("MMM d, HH:mm"),
                    LastTrigger      = w.LastTrigger?.ToLocalTime().ToString("MMM d, HH:mm") ?? "never",
                    LastTriggerBrush = w.LastTrigger != null ? Res("Text3") : Res("Text5"),
                }).ToList();
                // An alert with no SeenAt gets the NEW marker.
                LVWishAlerts.ItemsSource = (alerts ?? new List<WishlistAlertRow>()).Select(a => new {
                    MainKey       = a.MainKey,
                    Name          = MarketItemNames.Lookup(a.MainKey),
                    PriceDisplay  = a.PricePerOne.ToString("N0"),
                    StockDisplay  = a.StockMatched.ToString("N0"),
                    WhenDisplay   = a.FiredAt.ToLocalTime().ToString("MMM d, HH:mm"),
                    NewVisibility = a.SeenAt == null ? Visibility.Visible : Visibility.Collapsed,
                }).ToList();

                int nWishes = wishes?.Count ?? 0;
                // Counts come from this load, before the mark-seen call below, so the badge and
                // NEW markers still show these alerts.
                int newAlerts = alerts?.Count(a => a.SeenAt == null) ?? 0;
                TBWishlistCount.Text   = nWishes.ToString();
                TBAlertsCount.Text     = (alerts?.Count ?? 0).ToString();
                TBWishStatus.Text      = nWishes + " tracked · " + newAlerts + " new alert(s)";
                UpdateWishlistBadge(newAlerts);

                // Mark seen as soon as the user views them — the badge has done its job.
                if (alerts != null && alerts.Any(a => a.SeenAt == null))
                    await ApiHandler.WishlistMarkSeenAsync();
            }
            catch (Exception ex)
            {
                Logger.Warn("Wishlist refresh failed", ex);
            }
        }

        private async void BtnWishRefresh_Click(object sender, RoutedEventArgs e) => await RefreshWishlistAsync();

        private void BtnWishBuy_Click(object sender, RoutedEventArgs e)
        {
            // Click an alert row → open that item's detail so the user can buy.
            if ((sender as FrameworkElement)?.Tag is int mk && mk > 0)
                OpenItem(mk);
        }

        private async void TBWish_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) await AddWishFromInputsAsync();
        }
        private async void BtnWishAdd_Click(object sender, RoutedEventArgs e) => await AddWishFromInputsAsync();

        private void BtnWishPickItem_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new ItemPickerDialog { Owner = this };
            // Closing the picker or picking nothing keeps the previous choice.
            if (dlg.ShowDialog() != true || dlg.PickedMainKey == null) return;
            _wishPickedMainKey = dlg.PickedMainKey.Value;
            TBWishPicked.Text = MarketItemNames.Lookup(_wishPickedMainKey.Value);
        }
        /// <summary>
        /// Set only by the picker and cleared after a successful add; AddWishFromInputsAsync
        /// refuses to run without it.
        /// </summary>
        private int? _wishPickedMainKey;

        private async System.Threading.Tasks.Task AddWishFromInputsAsync()
        {
            if (_wishPickedMainKey is not int mainKey)
            {
                ThemedDialog.Show(this, "Pick an item first.", "Wishlist", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The price box is optional — blank = alert on any listing of that item.
            long maxPrice = 0;
            // A blank box keeps maxPrice at 0; otherwise AmountParse.TryParse must succeed with a
            // non-negative value, or nothing is sent.
            string pt = (TBWishPrice.Text ?? "").Trim();
            if (pt.Length > 0 && (!AmountParse.TryParse(pt, out maxPrice) || maxPrice < 0))
            {
                ThemedDialog.Show(this, "Enter a max price (e.g. 1.5b, 250m, 999000) or leave blank to alert on any listing.", "Wishlist", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var r = await ApiHandler.WishlistUpsertAsync(mainKey, maxPrice);
            // The result's Message wins over the fallback "Saved."/"Failed." text.
            ThemedDialog.Show(this, r.Message ?? (r.Success ? "Saved." : "Failed."), "Wishlist", MessageBoxButton.OK,
                r.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            // Only a success clears the picker and price box and reloads the list; a failure keeps
            // the inputs for another try.
            if (r.Success)
            {
                _wishPickedMainKey = null;
                TBWishPicked.Text = "(none selected)";
                TBWishPrice.Text = "";
                await RefreshWishlistAsync();
            }
        }

        private async void BtnWishRemove_Click(object sender, RoutedEventArgs e)
        {
            // Tag holds the wish's int id; a failed removal reloads nothing and shows no message.
            if ((sender as FrameworkElement)?.Tag is not int id) return;
            var r = await ApiHandler.WishlistRemoveAsync(id);
            if (r.Success) await RefreshWishlistAsync();
        }

        // ===== Badge helpers =====

        private void UpdateTradesBadge(int pending)
        {
            // Same 99+ cap as the orders badge.
            if (pending > 0)
            {
                TBBadgeTrades.Text = pending > 99 ? "99+" : pending.ToString();
                BadgeTrades.Visibility = Visibility.Visible;
            }
            else
            {
                BadgeTrades.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Same 99+ cap; the count is the alerts without SeenAt from the last wishlist load.
        /// </summary>
        private void UpdateWishlistBadge(int newAlerts)
        {
            if (newAlerts > 0)
            {
                TBBadgeWishlist.Text = newAlerts > 99 ? "99+" : newAlerts.ToString();
                BadgeWishlist.Visibility = Visibility.Visible;
            }
            else
            {
                BadgeWishlist.Visibility = Visibility.Collapsed;
            }
        }

        // ===== Helpers =====

        private Brush Res(string key) => ResourceLookup.Brush(this, key);
        /// <summary>
        /// Maps the tones set by ProjectTradeRow: amber, green and red get their brushes, while
        /// "neutral" and any other value fall to Text3.
        /// </summary>
        private Brush ToneToTextBrush(string tone) => tone switch
        {
            "gold"    => Res("GoldBrush"),
            "green"   => Res("GreenBright"),
            "red"     => Res("RedBrush"),
            "amber"   => Res("AmberBright"),
            _         => Res("Text3"),
        };

        // ===== Children =====

        // Row view models for the LVBrowse/LVMyListings/LVMyPreorders/LVWallet items sources
        // assigned in RefreshBrowseAsync/RefreshOrdersAsync/RefreshWalletAsync.
        private sealed class BrowseRowVm
        {
            public string Name { get; set; }
            /// <summary>
            /// LVBrowse_MouseDoubleClick opens the item window with this key.
            /// </summary>
            public int MainKey { get; set; }
            public int SubKey { get; set; }
            public string Rarity { get; set; }
            public string PriceDisplay { get; set; }
            public string StockDisplay { get; set; }
            public Brush StockBrush { get; set; }
            public string PreDisplay { get; set; }
            /// <summary>
            /// Passed through unchanged from the browse answer.
            /// </summary>
            public int VariantCount { get; set; }
        }

        private sealed class ListingRowVm
        {
            /// <summary>
            /// The server view behind the row; the collect, cancel and change handlers read SellNo,
            /// Left, Level and the rest from here, not from the display strings.
            /// </summary>
            public MarketListingView View { get; set; }
            public int MainKey { get; set; }
            /// <summary>
            /// Holds the listing's Level.
            /// </summary>
            public int SubKey { get; set; }
            public string Name { get; set; }
            public string Detail { get; set; }
            public string PriceText { get; set; }
            public string LeftText { get; set; }
            public string CollectText { get; set; }
            public string CollectSub { get; set; }
            public Brush CollectBrush { get; set; }
            public string StatusText { get; set; }
            public Brush StatusBrush { get; set; }
            public string StatusTip { get; set; }
            /// <summary>
            /// Each Can flag is false while trading is closed; CanCancel and CanChange also need
            /// Left &gt; 0, CanCollect silver waiting.
            /// </summary>
            public bool CanCollect { get; set; }
            public bool CanCancel { get; set; }
            public bool CanChange { get; set; }
        }

        private sealed class PreorderRowVm
        {
            /// <summary>
            /// Source of BuyNo, Left, Level and ItemsToCollect for the pre-order handlers.
            /// </summary>
            public MarketPreorderView View { get; set; }
            public int MainKey { get; set; }
            public int SubKey { get; set; }
            public string Name { get; set; }
            public string Detail { get; set; }
            public string PriceText { get; set; }
            public string LeftText { get; set; }
            public string CollectText { get; set; }
            public string CollectSub { get; set; }
            public Brush CollectBrush { get; set; }
            public string StatusText { get; set; }
            public Brush StatusBrush { get; set; }
            public string StatusTip { get; set; }
            /// <summary>
            /// CanCollect needs items waiting, CanCancel and CanChange need Left &gt; 0, and all
            /// need trading open.
            /// </summary>
            public bool CanCollect { get; set; }
            public bool CanCancel { get; set; }
            public bool CanChange { get; set; }
        }

        private sealed class WalletRowVm
        {
            public int MainKey { get; set; }
            /// <summary>
            /// The enchant level; BtnWalletSell_Click passes it as level.
            /// </summary>
            public int SubKey { get; set; }
            public bool Sealed { get; set; }
            /// <summary>
            /// The whole stack, passed as the sell quantity.
            /// </summary>
            public long Count { get; set; }
            public string Name { get; set; }
            public string KeyText { get; set; }
            public string CountDisplay { get; set; }
        }
    }
}
