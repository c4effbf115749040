/*
 * Drives a market window for one item. ReloadAsync fetches the item's detail, the wallet and the
 * user's orders together, builds the list of level entries, and passes the chosen entry to
 * ShowEntryAsync. ShowEntryAsync fills the price table, the level choices and the price ladder,
 * then calls Recompute. Recompute is the one place that checks the form, estimates fills by
 * walking the entry's price table, and enables submit; every input handler ends there unless
 * _suppress is set during updates made in code. BtnGo_Click confirms the order, sends the sell or
 * buy (with a relist number when an existing order is being changed), raises Changed, then reloads
 * or closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows.Market
{
    // Sell an item or buy it (submit one price - buys match best-priced-first
    // and pre-order what the market can't fill).
    // Whatever you can buy or sell now happens; the rest stays open.
    public partial class MarketItemWindow : Window
    {
        /// <summary>
        /// Used only to pick which radio button starts checked; after that the mode is read from
        /// RBSell.
        /// </summary>
        public enum Mode { Buy, Sell }

        /// <summary>
        /// Raised after every order reply, successful or not, so a listener can refresh its own
        /// view of the orders.
        /// </summary>
        public event Action? Changed;

        /// <summary>
        /// The item key that every fetch, wallet match and order match below filters on.
        /// </summary>
        private readonly int _mainKey;
        /// <summary>
        /// The level asked for by the opener. It picks the first entry whose MinLevel..MaxLevel
        /// range contains it and preselects the level, but only until the user has a selection of
        /// their own.
        /// </summary>
        private readonly int? _wantLevel;
        /// <summary>
        /// Non-zero when an existing listing (sell) or pre-order (buy) is being changed. The number
        /// is sent with the order and also feeds Held or Spendable.
        /// </summary>
        private readonly long _relistSellNo;
        private readonly long _relistBuyNo;
        private readonly bool _relistSealed;
        /// <summary>
        /// _initialQty and _initialPrice seed the form once. _initialApplied turns true after the
        /// first ShowEntryAsync, so later refreshes keep what the user has typed.
        /// </summary>
        private readonly long? _initialQty;
        private readonly long? _initialPrice;
        private bool _initialApplied;
        /// <summary>
        /// _item, _wallet and _orders are replaced as a set on each completed reload; _entry is the
        /// entry currently shown, or null when the item has none.
        /// </summary>
        private MarketItemDetail? _item;
        private MyWallet? _wallet;
        private MarketOrders? _orders;
        private MarketEntry? _entry;
        /// <summary>
        /// The highest MaxLevel across all entries. It stays 0 until a load succeeds, and the label
        /// methods treat 0 as not loaded.
        /// </summary>
        private int _maxLevelOverall;
        /// <summary>
        /// True while an order request is out. It blocks a second submit, and Recompute keeps BtnGo
        /// disabled while it is set.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set around changes made in code so the change handlers neither run Recompute nor
        /// reselect anything halfway through an update.
        /// </summary>
        private bool _suppress;
        private bool Relisting => _relistSellNo > 0 || _relistBuyNo > 0;

        /// <summary>
        /// Fallback count of units left on the listing being changed. RelistLeftNow uses it only
        /// when that listing isn't found in the loaded orders.
        /// </summary>
        public long RelistLeft { get; set; }
        /// <summary>
        /// Bumped by each ReloadAsync. A load whose number no longer matches after its awaits is
        /// dropped.
        /// </summary>
        private int _reloadGen;
        /// <summary>
        /// The level the user had before a reload. The next ShowEntryAsync uses it once and clears
        /// it.
        /// </summary>
        private int? _keepLevel;

        public MarketItemWindow(int mainKey, Mode mode = Mode.Buy, int? level = null,
            long relistSellNo = 0, long relistBuyNo = 0, bool sealedItem = false,
            long? quantity = null, long? price = null)
        {
            InitializeComponent();
            _mainKey = mainKey;
            _wantLevel = level;
            _relistSellNo = relistSellNo;
            _relistBuyNo = relistBuyNo;
            _relistSealed = sealedItem;
            _initialQty = quantity;
            _initialPrice = price;
            // Guards the initial check-state assignments so their Checked handlers don't call
            // Recompute before any data exists. Recompute would return anyway, because _entry is
            // still null.
            _suppress = true;
            RBBuy.IsChecked = mode == Mode.Buy;
            RBSell.IsChecked = mode == Mode.Sell;
            CBSealed.IsChecked = sealedItem;
            // Changing a pre-order needs pre-ordering on, and the checkbox is disabled below, so
            // it stays on.
            if (_relistBuyNo > 0) CBPreorder.IsChecked = true;
            _suppress = false;
            TBName.Text = MarketItemNames.Lookup(mainKey);
            TitleIcon.MainKey = mainKey;
            // The icon starts at the requested level, or 0. Recompute later keeps it in step with
            // the selected level.
            TitleIcon.SubKey = level ?? 0;
            if (Relisting)
            {
                // Changing a listing or a pre-order: the order is cancelled and
                // put back up at the new price. The form is fixed to what it was.
                RBBuy.IsEnabled = _relistBuyNo > 0;
                RBSell.IsEnabled = _relistSellNo > 0;
                CBLevel.IsEnabled = false;
                CBSealed.IsEnabled = false;
                CBPreorder.IsEnabled = false;
                LBEntries.IsEnabled = false;
                TBRelist.Text = _relistSellNo > 0
                    ? $"Changing listing #{_relistSellNo}. It will be relisted at the new price."
                    : $"Changing pre-order #{_relistBuyNo}. It will be placed again at the new price.";
                TBRelist.Visibility = Visibility.Visible;
            }
            // Data loads once the window is shown. The same ReloadAsync serves Refresh and runs
            // after each order.
            Loaded += async (_, _) => await ReloadAsync();
        }

        /// <summary>
        /// Opens the window without blocking. Show returns at once, so the caller gets the window
        /// back and can subscribe to Changed or set RelistLeft on it.
        /// </summary>
        public static MarketItemWindow Open(Window owner, int mainKey, Mode mode = Mode.Buy, int? level = null,
            long relistSellNo = 0, long relistBuyNo = 0, bool sealedItem = false,
            long? quantity = null, long? price = null)
        {
            var w = new MarketItemWindow(mainKey, mode, level, relistSellNo, relistBuyNo, sealedItem,
                quantity, price) { Owner = owner };
            w.Show();
            return w;
        }

        // ---------- data ----------

        private async System.Threading.Tasks.Task ReloadAsync()
        {
            // Takes a new generation number before any await. If another reload starts during the
            // fetches, this older call sees a mismatch after WhenAll and stops without touching
            // the form.
            int gen = ++_reloadGen;
            TBResult.Text = "";
            // Populate the per-item name table from the catalogue so an odd
            // MainKey labels correctly.
            await MarketItemNames.EnsureLoadedAsync();
            // The three requests start before anything is awaited, so they run at the same time.
            // TradeRules loads alongside them because Recompute asks it whether the item is
            // banned.
            var itemTask = ApiHandler.MarketItemDetailAsync(_mainKey);
            var walletTask = ApiHandler.MarketMyWalletAsync();
            var ordersTask = ApiHandler.MarketOrdersAsync();
            await System.Threading.Tasks.Task.WhenAll(itemTask, walletTask, ordersTask, TradeRules.EnsureLoadedAsync());
            if (gen != _reloadGen) return; // user selection changed while we waited - stale
            // Reading Result doesn't block here, because WhenAll has already completed every task.
            _item = itemTask.Result;
            _wallet = walletTask.Result;
            _orders = ordersTask.Result;

            // With no entries there is nothing to trade. The window shows the last recorded API
            // failure if there is one, clears _entry so Recompute and submit do nothing, and
            // disables the button.
            if (_item == null || _item.Entries == null || _item.Entries.Count == 0)
            {
                TBSub.Text = "Item #" + _mainKey;
                TBSummary.Text = ApiHandler.DescribeRecentFailure() ?? "This item isn't on the market.";
                _entry = null;
                BtnGo.IsEnabled = false;
                return;
            }

            // The item's true top level (e.g. +10). The grid only lists what is
            // for sale or wanted right now, so without this the summary would
            // call a +10 piece Std.
            _maxLevelOverall = _item.Entries.Max(e => e.MaxLevel);
            // Tell the rest of the launcher this item's naming scheme, so its
            // name elsewhere reads the same - 1-8 for a Pen, 1-7 for an Armor.
            if (_item.RomanFrom.HasValue)
                EnchantNames.RememberScheme(_mainKey, _maxLevelOverall, _item.RomanFrom.Value);
            else
                EnchantNames.RememberMax(_mainKey, _maxLevelOverall);

            TBSub.Text = $"Item #{_mainKey}  ·  {MarketCategories.LabelForMain(_item.MainCategory)} ▸ "
                         + $"{MarketCategories.LabelForSub(_item.MainCategory, _item.SubCategory)}"
                         + (_item.IsPearlItem ? "  ·  pearl item" : "");
            ShowAccount();

            // Remember which level the buyer had, so a refresh doesn't reset it.
            int keepSub = (LBEntries.SelectedItem as EntryRow)?.Entry.SubKey ?? -1;
            _keepLevel = keepSub < 0 ? (int?)null : Level();

            // Each row keeps its source entry, so a selection can be turned back into a
            // MarketEntry.
            var rows = _item.Entries.Select(e => new EntryRow
            {
                Entry = e,
                Label = EntryLabel(e),
                PriceText = e.PricePerOne.ToString("N0"),
                CountsText = e.ForSale.ToString("N0") + " for sale · " + e.Wanted.ToString("N0") + " wanted",
                BlockedText = e.Blocked ? "BLOCKED" : ""
            }).ToList();

            // Keep the level the buyer already chose when it's still here, then
            // honour what was asked for, then fall back to the first.
            var pick = rows.FirstOrDefault(r => r.Entry.SubKey == keepSub)
                       ?? (_wantLevel != null
                           ? rows.FirstOrDefault(r => r.Entry.MinLevel <= _wantLevel && _wantLevel <= r.Entry.MaxLevel)
                           : null)
                       ?? rows[0];

            // _suppress stops LBEntries_SelectionChanged from running ShowEntryAsync a second
            // time; it runs once, below. Example: with no prior selection and _wantLevel 3, an
            // entry with MinLevel 1 and MaxLevel 5 is picked; with neither, the first row is.
            _suppress = true;
            LBEntries.ItemsSource = rows;
            LBEntries.SelectedItem = pick;
            _suppress = false;
            await ShowEntryAsync(pick.Entry);
        }

        /// <summary>
        /// Three gates in turn: no wallet, game not linked, market account not ready. Each one
        /// leaves a hint and returns before the Value Pack and tax line.
        /// </summary>
        private void ShowAccount()
        {
            var a = _wallet?.Market;
            if (_wallet == null) { TBAccount.Text = "Couldn't read your market wallet."; TBSilver.Text = ""; return; }
            if (!_wallet.GameLinked) { TBAccount.Text = "Launch the game once so your character gets linked."; TBSilver.Text = ""; return; }
            TBSilver.Text = "Market wallet: " + _wallet.Silver.ToString("N0") + " silver";
            if (a == null || !a.Ready)
            {
                TBAccount.Text = "Open the Central Market in game once to set up your market account.";
                TBAccount.Foreground = Res("AmberBright");
                return;
            }
            // Resets the colour, because an earlier load may have turned it amber. Example: a
            // SaleKeepRate of 0.8455 shows as 84.55%.
            TBAccount.Foreground = Res("Text4");
            TBAccount.Text = (a.ValuePackActive
                                 ? "Value Pack until " + a.ValuePackUntil?.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.InvariantCulture)
                                 : "No Value Pack")
                             + "  ·  you keep " + (a.SaleKeepRate * 100).ToString("0.##", CultureInfo.InvariantCulture) + "% of a sale after tax";
        }

        private async void LBEntries_SelectionChanged(object? sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Ignores selections made in code during ReloadAsync, which shows the picked entry
            // itself.
            if (_suppress || LBEntries.SelectedItem is not EntryRow row) return;
            await ShowEntryAsync(row.Entry);
        }

        private async System.Threading.Tasks.Task ShowEntryAsync(MarketEntry e)
        {
            // _entry is set before the await below, so the reference check afterwards can tell
            // whether another entry was picked in the meantime.
            _entry = e;
            TBPrice.Text = e.PricePerOne.ToString("N0");
            TBBand.Text = "Today's price range: " + e.TradeLow.ToString("N0") + " – " + e.TradeHigh.ToString("N0");
            TBLastTrade.Text = e.LastTradePrice > 0 ? e.LastTradePrice.ToString("N0") : "—";
            TBLastTradeWhen.Text = e.LastTradeTime == null ? "Never traded" : AmountParse.RelativeTime(e.LastTradeTime.Value);
            TBCounts.Text = e.ForSale.ToString("N0") + " / " + e.Wanted.ToString("N0");
            TBTrades.Text = "for sale / wanted  ·  " + e.TotalTrades.ToString("N0") + " traded all time";

            // Every price that's open right now, highest first, like the game's table.
            var table = (e.PriceTable ?? new List<MarketPriceRow>())
                .OrderByDescending(p => p.Price)
                .Select(p =>
                {
                    // The row whose price equals PricePerOne is tagged "current" and drawn bold in
                    // gold. Price stays numeric so a click can be matched against the ladder.
                    var r = new TableRow
                    {
                        Price = p.Price,
                        PriceText = p.Price.ToString("N0") + (p.Price == e.PricePerOne ? "   current" : ""),
                        SaleText = p.ForSale > 0 ? p.ForSale.ToString("N0") : "—",
                        WantText = p.Wanted > 0 ? p.Wanted.ToString("N0") : "—",
                    };
                    r.PriceBrush = p.Price == e.PricePerOne ? Res("GoldBrush") : Res("TextMain");
                    r.Weight = p.Price == e.PricePerOne ? FontWeights.Bold : FontWeights.Normal;
                    return r;
                }).ToList();
            // Keeps LVPrices_SelectionChanged from moving the price choice while the list is
            // swapped.
            _suppress = true;
            LVPrices.ItemsSource = table;
            _suppress = false;
            // The placeholder shows when the entry has no open prices, including when PriceTable
            // is null.
            TBTableEmpty.Visibility = table.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Each level carries a per-item materials surcharge (ExtraPerOne). Recompute adds it
            // to the price for buys and sells alike.
            var levels = (e.Levels ?? new List<MarketLevel>()).Select(l => new LevelRow
            {
                Level = l.Level,
                Extra = l.ExtraPerOne,
                Label = LevelLabel(l.Level) + (l.ExtraPerOne > 0 ? "   (+" + l.ExtraPerOne.ToString("N0") + " materials)" : "")
            }).ToList();
            _suppress = true;
            CBLevel.ItemsSource = levels;
            // Re-selecting the level the buyer had would overwrite whatever
            // was typed in Quantity and Price, because Choice_Changed fires on
            // every ItemsSource swap. _initialApplied keeps the relist numbers.
            var pickLevel = _keepLevel ?? _wantLevel;
            // Cleared once used, so a later entry change by the user doesn't bring back an old
            // level.
            _keepLevel = null;
            // Falls back to the first level when the wanted one isn't offered, and to null when
            // Levels is empty. In that case Level() uses the entry's SubKey.
            CBLevel.SelectedItem = levels.FirstOrDefault(l => pickLevel != null && l.Level == pickLevel)
                                   ?? levels.FirstOrDefault();
            // A single level offers no choice. Recompute and BtnGo_Click also check this
            // visibility to decide whether to add a level label to their texts.
            SPLevel.Visibility = levels.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            _suppress = false;

            // Buys fill from the whole table, not just the top two rows, so the
            // price list comes from the level's own order book.
            var lvl = await ApiHandler.MarketPriceLevelsAsync(_mainKey, e.SubKey);
            // Another entry may have been picked while the ladder was loading. Its own
            // ShowEntryAsync now owns the form, so this one stops.
            if (!ReferenceEquals(_entry, e)) return;
            // When the ladder can't be fetched or comes back empty, the entry's current price is
            // the only choice.
            var prices = lvl?.Success == true && lvl.Prices is { Count: > 0 }
                ? lvl.Prices
                : new List<long> { e.PricePerOne };
            var priceChoices = prices.Select(p => new PriceChoice
            {
                Price = p,
                Label = p.ToString("N0") + (p == e.PricePerOne ? "   (current)" : "")
            }).ToList();
            // Only the very first fill aims at the opener's price. Later fills aim at the current
            // price.
            long want = !_initialApplied && _initialPrice != null ? _initialPrice.Value : e.PricePerOne;
            _suppress = true;
            CBPrice.ItemsSource = priceChoices;
            // Picks the ladder price nearest to want. Example: ladder 900, 1,000, 1,100 with want
            // 1,040 picks 1,000 (40 away against 60); on a tie the earlier entry wins.
            CBPrice.SelectedItem = priceChoices.OrderBy(p => Math.Abs(p.Price - want)).FirstOrDefault();
            if (!_initialApplied && _initialQty != null) TBQty.Text = _initialQty.Value.ToString(CultureInfo.InvariantCulture);
            _initialApplied = true;
            _suppress = false;
            // One Recompute once every control has been updated, since all the updates above ran
            // under _suppress.
            Recompute();
        }

        /// <summary>
        /// Every input change just reruns Recompute, except while _suppress is set.
        /// </summary>
        private void Mode_Checked(object sender, RoutedEventArgs e) { if (!_suppress) Recompute(); }
        private void Inputs_Changed(object sender, RoutedEventArgs e) { if (!_suppress) Recompute(); }
        private void Choice_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { if (!_suppress) Recompute(); }
        private void TBQty_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) { if (!_suppress) Recompute(); }

        /// <summary>
        /// A click on a table row selects the same price in CBPrice when the ladder has it. Prices
        /// missing from the ladder leave the choice as it was.
        /// </summary>
        private void LVPrices_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_suppress || LVPrices.SelectedItem is not TableRow row
                || CBPrice.ItemsSource is not List<PriceChoice> choices) return;
            var match = choices.FirstOrDefault(p => p.Price == row.Price);
            if (match != null) CBPrice.SelectedItem = match;
        }

        private void BtnPriceStep_Click(object sender, RoutedEventArgs e)
        {
            if (CBPrice.ItemsSource is not List<PriceChoice> choices || choices.Count == 0) return;
            int step = int.Parse((string)((System.Windows.Controls.Button)sender).Tag, CultureInfo.InvariantCulture);
            // Moves by the step from the button's Tag, held as an invariant-culture integer. The
            // index is clamped, so stepping past either end stays on the first or last price, and
            // an unselected index of -1 plus 1 lands on 0.
            CBPrice.SelectedIndex = Math.Max(0, Math.Min(choices.Count - 1, CBPrice.SelectedIndex + step));
        }

        private void BtnMax_Click(object sender, RoutedEventArgs e)
        {
            // Sets Quantity to the most the current form allows: all held units for a sell, or as
            // many as the silver covers for a buy.
            if (_entry == null) return;
            long max;
            if (RBSell.IsChecked == true)
            {
                max = Held();
            }
            else
            {
                // All your market silver at the price you've chosen, after the
                // materials per item for the level.
                long cost = Price() + Extra();
                // Integer division rounds down. Example: 10,000 spendable at price 3,000 plus 200
                // extra gives 3. A zero cost or a missing wallet gives 0.
                max = cost > 0 && _wallet != null ? Math.Max(0, Spendable() / cost) : 0;
                // A buy at a price already listed fills for sale first, so the
                // surplus is just a pre-order - only offer it when that's on.
                if (CBPreorder.IsChecked != true) max = Math.Min(max, ForSaleAtOrBelow(Price()));
            }
            TBQty.Text = Math.Max(0, max).ToString(CultureInfo.InvariantCulture);
        }

        // ---------- maths ----------

        private long Price() => (CBPrice.SelectedItem as PriceChoice)?.Price ?? 0;
        /// <summary>
        /// Falls back to the entry's SubKey when no level row is selected, and to 0 when there is
        /// no entry.
        /// </summary>
        private int Level() => (CBLevel.SelectedItem as LevelRow)?.Level ?? _entry?.SubKey ?? 0;
        private long Extra() => (CBLevel.SelectedItem as LevelRow)?.Extra ?? 0;
        /// <summary>
        /// Text that can't be parsed counts as 0, which Recompute reports as a missing quantity.
        /// </summary>
        private long Qty() => AmountParse.TryParse(TBQty.Text, out long n) ? n : 0;
        private bool SealedSell() => CBSealed.IsChecked == true;
        /// <summary>
        /// Sums wallet stacks that match this item, the selected level and the sealed choice, plus
        /// the units still listed when a listing is being changed.
        /// </summary>
        private long Held() => (_wallet?.Items?
                                   .Where(i => i.MainKey == _mainKey && i.SubKey == Level()
                                                                    && i.Sealed == SealedSell())
                                   .Sum(i => i.Count) ?? 0)
                               + (_relistSellNo > 0 ? RelistLeftNow() : 0);

        // Units still up for sale on the order being changed: the server hands
        // them back once this one is cancelled.
        private MarketListingView? RelistListing() => _relistSellNo > 0
            ? _orders?.Listings?.FirstOrDefault(l => l.SellNo == _relistSellNo) : null;

        /// <summary>
        /// Found by BuyNo in the loaded orders. It is null when orders aren't loaded or the
        /// pre-order is gone, and Recompute reports the latter.
        /// </summary>
        private MarketPreorderView? RelistPreorder() => _relistBuyNo > 0
            ? _orders?.Preorders?.FirstOrDefault(p => p.BuyNo == _relistBuyNo) : null;

        /// <summary>
        /// Prefers the live count from the loaded orders and falls back to RelistLeft.
        /// </summary>
        private long RelistLeftNow() => RelistListing()?.Left ?? RelistLeft;

        // Silver frozen on the pre-order being changed: the server refunds it
        // once this one is cancelled, so it is spendable on the new one.
        private long RelistEscrow() => RelistPreorder()?.Escrow ?? 0;
        /// <summary>
        /// Example: 50,000 in the wallet and 20,000 held on the pre-order being changed gives
        /// 70,000 to spend.
        /// </summary>
        private long Spendable() => (_wallet?.Silver ?? 0) + RelistEscrow();

        /// <summary>
        /// The first of the user's listings, and below the first pre-order, for this item at the
        /// shown entry's SubKey. Recompute uses them to allow one order at a time.
        /// </summary>
        private MarketListingView? MyListingHere() => _entry == null ? null
            : _orders?.Listings?.FirstOrDefault(l => l.MainKey == _mainKey && l.SubKey == _entry.SubKey);

        private MarketPreorderView? MyPreorderHere() => _entry == null ? null
            : _orders?.Preorders?.FirstOrDefault(p => p.MainKey == _mainKey && p.SubKey == _entry.SubKey);

        // How many are up for sale at this price or lower - what a buy at that
        // price would take straight away.
        private long ForSaleAtOrBelow(long price) =>
            _entry?.PriceTable?.Where(p => p.Price <= price).Sum(p => p.ForSale) ?? 0;

        /// <summary>
        /// Rebuilds the warnings, estimates, hints and button state from the current inputs. ok
        /// starts true and any failed check clears it. The checks don't stop at the first failure,
        /// so TBSummary lists every reason together with the estimates.
        /// </summary>
        private void Recompute()
        {
            if (_entry == null) return;
            bool sell = RBSell.IsChecked == true;
            GPreorder.Visibility = sell ? Visibility.Collapsed : Visibility.Visible;
            // The sealed option appears only for sells, and only when the wallet holds sealed
            // units at this level or the listing being changed is sealed.
            bool showSealed = sell && (_wallet?.Items?.Any(i => i.MainKey == _mainKey && i.SubKey == Level() && i.Sealed) == true || _relistSealed);
            GSealed.Visibility = showSealed ? Visibility.Visible : Visibility.Collapsed;
            TitleIcon.SubKey = Level();
            long price = Price();
            long qty = Qty();
            long extra = Extra();
            var acct = _wallet?.Market;

            var warnings = new List<string>();
            bool ok = true;

            // Orders that aren't loaded don't block here. Only an explicit TradingOpen of false
            // does.
            if (_orders is { TradingOpen: false })
            {
                warnings.Add((_orders.TradingClosedReason ?? "Launcher trading is off right now.") + " You can still trade in game.");
                ok = false;
            }
            // Blocked and banned are chained, so at most one of the two messages shows.
            if (_entry.Blocked)
            {
                warnings.Add("This item can't be traded right now.");
                ok = false;
            }
            else if (TradeRules.IsBanned(_mainKey))
            {
                warnings.Add("This item can't be traded from the launcher. You can still trade it in game.");
                ok = false;
            }
            if (_wallet == null || !_wallet.GameLinked)
            {
                warnings.Add("Launch the game once so your character gets linked.");
                ok = false;
            }
            else if (acct == null || !acct.Ready)
            {
                warnings.Add("Open the Central Market in game once first.");
                ok = false;
            }

            // One order at a time, same as the game: sell / change / cancel a
            // listing, or buy / change / cancel a pre-order.
            var mine = MyListingHere();
            var buying = MyPreorderHere();
            // An else-if chain, so at most one order-conflict message appears and a vanished
            // relist target is reported first. The relist checks need _orders loaded; otherwise a
            // failed orders fetch would look like a missing order.
            if (_relistSellNo > 0 && _orders != null && RelistListing() == null)
            {
                warnings.Add($"Listing #{_relistSellNo} no longer exists. Check My Orders.");
                ok = false;
            }
            else if (_relistBuyNo > 0 && _orders != null && RelistPreorder() == null)
            {
                warnings.Add($"Pre-order #{_relistBuyNo} no longer exists. Check My Orders.");
                ok = false;
            }
            else if (!sell && mine != null)
            {
                warnings.Add($"You can't buy an item you're selling (listing #{mine.SellNo}).");
                ok = false;
            }
            else if (sell && !Relisting && mine != null)
            {
                warnings.Add($"You already have a listing for this item (#{mine.SellNo} at {mine.PricePerOne:N0}). Change it in My Orders.");
                ok = false;
            }
            else if (sell && buying != null)
            {
                warnings.Add($"You can't sell an item you've pre-ordered (pre-order #{buying.BuyNo}).");
                ok = false;
            }
            else if (!sell && !Relisting && buying != null && CBPreorder.IsChecked == true)
            {
                warnings.Add($"You already have a pre-order for this item (#{buying.BuyNo} at {buying.PricePerOne:N0}). Change it in My Orders, or turn off pre-order.");
                ok = false;
            }

            // A price of 0 (nothing selected in the ladder) disables submit without a message of
            // its own.
            if (price <= 0) ok = false;
            if (qty <= 0)
            {
                warnings.Add("Enter a quantity of 1 or more.");
                ok = false;
            }

            string lvl = SPLevel.Visibility == Visibility.Visible ? " " + LevelLabel(Level()) : "";

            // ---- price / level hints ----
            TBPriceHint.Text = extra <= 0
                ? "Today's price range: " + _entry.TradeLow.ToString("N0") + " – " + _entry.TradeHigh.ToString("N0") + "."
                : (sell ? "You're also credited " : "You also pay ") + extra.ToString("N0") + " in materials per item for" + lvl + ".";
            // Always cleared here; nothing in this window fills it.
            TBLevelHint.Text = "";

            // ---- estimate ----
            if (!sell)
            {
                // A buy fills from the cheapest for-sale rows up to this price,
                // *then* submits the rest as a pre-order (or reports "not for
                // sale" when Pre-order is off).
                long remaining = qty;
                // Walks the rows at or below the price, cheapest first. Example: qty 5, price
                // 1,100, rows 1,000×2 and 1,100×1 for sale, extra 0: fills 2 at 1,000 and 1 at
                // 1,100, so fillQty is 3, cost 3,100 and remaining 2.
                long fillQty = 0, cost = 0;
                foreach (var pr in (_entry.PriceTable ?? new List<MarketPriceRow>())
                         .Where(p => p.Price <= price)
                         .OrderBy(p => p.Price))
                {
                    if (remaining <= 0) break;
                    long fill = Math.Min(remaining, pr.ForSale);
                    fillQty += fill;
                    cost += fill * (pr.Price + extra);
                    remaining -= fill;
                }
                if (fillQty > 0)
                    warnings.Add("About " + fillQty.ToString("N0") + " for sale at " + price.ToString("N0") + " or less now, for about " + cost.ToString("N0") + " silver.");
                if (remaining > 0)
                {
                    // The held silver is price × remaining, without the materials extra. When the
                    // chosen level differs from the entry's base SubKey, the message notes that
                    // pre-orders fill at the base level.
                    if (CBPreorder.IsChecked == true)
                        warnings.Add("The other " + remaining.ToString("N0") + " will be pre-ordered at " + price.ToString("N0") + ". " + (price * remaining).ToString("N0") + " silver is held until it fills or you cancel." + (Level() != _entry.SubKey ? " Pre-orders fill at the base level (" + LevelLabel(_entry.SubKey) + ")." : ""));
                    else
                        warnings.Add(remaining.ToString("N0") + " aren't for sale at this price.");
                }

                // Charges the full submitted price for every unit, although some units fill
                // cheaper, so this is the most the buy can cost. It includes the extra. For the
                // example above: 5 × 1,100 = 5,500.
                long total = (price + extra) * Math.Max(0, qty);
                long spendable = Spendable();
                warnings.Add("Total cost: " + total.ToString("N0") + " silver. You have " + spendable.ToString("N0") + ".");
                // Submit is blocked when that total exceeds the spendable silver, and when
                // Pre-order is off and nothing fills at all.
                if (qty > 0 && total > spendable) ok = false;
                if (qty > 0 && fillQty == 0 && CBPreorder.IsChecked != true) ok = false;

                TBQtyHint.Text = "";
                BtnGo.Content = Relisting ? "Change price" : CBPreorder.IsChecked == true ? "Buy / pre-order" : "Buy";
            }
            else
            {
                // The fraction of proceeds kept: 1.0 for a sealed sale, a fixed 0.65 for pearl
                // items, otherwise the account's SaleKeepRate, with 0.65 when no account is
                // loaded.
                double keep = SealedSell() ? 1.0 : (_item.IsPearlItem ? 0.65 : (acct?.SaleKeepRate ?? 0.65));
                long held = Held();

                // A sell fills pre-orders at this price or higher, highest bid
                // first, then puts whatever is left up for sale.
                long left = qty;
                long immediate = 0, gross = 0;
                // Walks the wanted rows at or above the price, highest first. Example: qty 4,
                // price 1,000, wanted 1,200×1 and 1,000×2, extra 0, keep 0.65: 3 sell at once for
                // 3,200 gross, shown as 2,080, and 1 is listed at about 650 per sale.
                foreach (var pr in (_entry.PriceTable ?? new List<MarketPriceRow>())
                         .Where(p => p.Price >= price && p.Wanted > 0)
                         .OrderByDescending(p => p.Price))
                {
                    if (left <= 0) break;
                    long fill = Math.Min(left, pr.Wanted);
                    immediate += fill;
                    gross += fill * (pr.Price + extra);
                    left -= fill;
                }
                if (immediate > 0)
                    warnings.Add("About " + immediate.ToString("N0") + " sell at once to pre-orders, for about " + ((long)(gross * keep)).ToString("N0") + " silver after tax.");
                if (left > 0)
                    warnings.Add((immediate > 0 ? "The other " : "") + left.ToString("N0") + " will be listed at " + price.ToString("N0") + ". Each sale pays about " + ((long)((price + extra) * keep)).ToString("N0") + " after tax.");

                TBQtyHint.Text = "You have " + held.ToString("N0") + (SealedSell() ? " sealed" : "") + " in your market wallet.";
                // Held already includes the units on a listing being changed, so relisting the
                // same amount passes.
                if (qty > held)
                {
                    warnings.Add("That's more than you have.");
                    ok = false;
                }
                // The pearl cap applies to a single sell, however many are held.
                if (_item.IsPearlItem && qty > 100)
                {
                    warnings.Add("Pearl items list at most 100 at a time.");
                    ok = false;
                }

                BtnGo.Content = Relisting ? "Change price" : "Sell";
            }

            // Messages are separated by blank lines and appear in the order they were added.
            TBSummary.Text = string.Join(Environment.NewLine + Environment.NewLine, warnings);
            // _busy keeps the button off while a request is out, even when every check passes.
            BtnGo.IsEnabled = ok && !_busy;
        }

        private async void BtnGo_Click(object sender, RoutedEventArgs e)
        {
            // Price, quantity and level are read once, before the confirmation dialog, and these
            // values are sent. The dialog repeats the current summary beneath the question.
            if (_entry == null || _busy) return;
            bool sell = RBSell.IsChecked == true;
            long price = Price();
            long qty = Qty();
            // The selected level is sent next to the entry's SubKey; the two can differ when an
            // entry spans several levels.
            int candidateLevel = Level();
            string lvl = SPLevel.Visibility == Visibility.Visible ? " " + LevelLabel(candidateLevel) : "";
            string what = qty.ToString("N0") + "× " + MarketItemNames.Lookup(_mainKey) + lvl;
            string msg = (sell ? "Sell " + what + " at " + price.ToString("N0") + " each?" : "Buy " + what + " at up to " + price.ToString("N0") + " each?")
                         + Environment.NewLine + Environment.NewLine + TBSummary.Text;
            if (ThemedDialog.Show(this, msg, Relisting ? "Change price" : (sell ? "Sell" : "Buy"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            // Set before the first await, so a second click during the request returns at the top.
            _busy = true;
            BtnGo.IsEnabled = false;
            try
            {
                string reply;
                bool ok;
                if (sell)
                {
                    var r = await ApiHandler.MarketSellAsync(_mainKey, _entry.SubKey, candidateLevel, SealedSell(), price, qty, _relistSellNo);
                    // A null reply counts as failure. The message then falls back to the last
                    // recorded API failure, then to a generic text.
                    ok = r?.Success == true;
                    reply = r?.Message ?? ApiHandler.DescribeRecentFailure() ?? "Didn't hear back from the server.";
                }
                else
                {
                    var r = await ApiHandler.MarketBuyAsync(_mainKey, _entry.SubKey, candidateLevel, price, qty, CBPreorder.IsChecked == true, _relistBuyNo);
                    ok = r?.Success == true;
                    reply = r?.Message ?? ApiHandler.DescribeRecentFailure() ?? "Didn't hear back from the server.";
                }
                TBResult.Text = reply;
                TBResult.Foreground = ok ? Res("GreenBright") : Res("AmberBright");
                ThemedDialog.Show(this, reply, ok ? "Done" : "Not done",
                    MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
                // Fires after any reply, since even a failed order may have changed state on the
                // server.
                Changed?.Invoke();
                // A successful change of a listing or pre-order closes the window. Any other
                // outcome reloads, so wallet, orders and entries show the result.
                if (ok && Relisting)
                {
                    Close();
                    return;
                }
                await ReloadAsync();
            }
            catch (Exception ex)
            {
                // Logs and shows a generic error; the finally block still clears _busy.
                Logger.Warn("Market order failed", ex);
                ThemedDialog.Show(this, "Something went wrong. Check your orders and try again.", "Market",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every path, including the return after Close. Recompute turns submit
                // back on when the form is valid.
                _busy = false;
                Recompute();
            }
        }

        // ---------- labels ----------

        private string LevelLabel(int level)
        {
            // Labels depend on the item's top level. Before any load that is 0 and the text stays
            // generic; levels at or below 0 read +0, and EnchantNames names the rest.
            if (_maxLevelOverall <= 0) return "standard"; // item not loaded yet
            if (level <= 0) return "+0";                  // not enchanted
            return EnchantNames.LabelFor(_mainKey, level, _maxLevelOverall);
        }

        private string EntryLabel(MarketEntry e)
        {
            if (_maxLevelOverall <= 0) return "Standard";
            // An entry covering several levels shows as a range, e.g. the labels for 1 and 5
            // joined by " ~ ".
            if (e.MinLevel != e.MaxLevel) return LevelLabel(e.MinLevel) + " ~ " + LevelLabel(e.MaxLevel);
            return LevelLabel(e.MinLevel);
        }

        /// <summary>
        /// The row bound to LBEntries. It keeps the source MarketEntry so a selection leads back to
        /// it.
        /// </summary>
        private sealed class EntryRow
        {
            public MarketEntry Entry { get; set; } = null!;
            public string Label { get; set; } = "";
            public string PriceText { get; set; } = "";
            public string CountsText { get; set; } = "";
            public string BlockedText { get; set; } = "";
        }

        /// <summary>
        /// The item behind CBLevel, with the per-item materials extra. ToString supplies the text
        /// the combo box shows.
        /// </summary>
        private sealed class LevelRow
        {
            public int Level { get; set; }
            public long Extra { get; set; }
            public string Label { get; set; } = "";
            public override string ToString() => Label;
        }

        /// <summary>
        /// The item behind CBPrice. LVPrices_SelectionChanged matches table rows to it by Price.
        /// </summary>
        private sealed class PriceChoice
        {
            public long Price { get; set; }
            public string Label { get; set; } = "";
            public override string ToString() => Label; // ComboBox shows this
        }

        /// <summary>
        /// A row of the open-price table. The brush and weight mark the current-price row.
        /// </summary>
        private sealed class TableRow
        {
            public long Price { get; set; }
            public string PriceText { get; set; } = "";
            public string SaleText { get; set; } = "";
            public string WantText { get; set; } = "";
            public Brush PriceBrush { get; set; } = null!;
            public FontWeight Weight { get; set; } = FontWeights.Normal;
        }

        // ---------- chrome ----------

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => VisualTreeUtil.TitleBarDrag(this, e);
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
        private async void BtnRefresh_Click(object sender, RoutedEventArgs e) => await ReloadAsync();
        /// <summary>
        /// Escape closes the window and is marked handled so it goes no further.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) { e.Handled = true; Close(); } }
        /// <summary>
        /// Looks up a themed brush by resource key on behalf of this window.
        /// </summary>
        private Brush Res(string key) => ResourceLookup.Brush(this, key);
    }
}
