/*
 * Builds a two-sided trade proposal for one recipient. The offer side is filled from the current
 * user's wallet and the ask side from the full item catalog, either with per-row buttons or by
 * dragging rows between list views. On Loaded, the handler awaits item names, trade rules and the
 * wallet before filling any list, so the lookups and banned-key checks see loaded data. Both sides
 * are dictionaries keyed by "mainKey.subKey" that every add, remove and render goes through, and
 * each render recomputes whether Send is enabled. Send parses both silver boxes, converts both
 * dictionaries to TradeItem lists and posts them with the message, closing only on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows.Market
{
    /// <summary>
    /// Compose a direct trade with one member. Drag a wallet row (mine) or a catalog
    /// row (them) into the matching side, or use the per-row buttons of each list.
    /// Send submits the proposal to the server.
    /// </summary>
    public partial class ProposeTradeWindow : Window
    {
        private readonly string _recipientUserId;
        private readonly string _recipientDisplay;
        /// <summary>
        /// Null until LoadWalletAsync succeeds; stays null if the call returns null or throws,
        /// which leaves the wallet list empty and makes BtnAddOffer_Click find no row.
        /// </summary>
        private MyWallet _wallet;
        // Full catalog cache: pulled once per open. Filtering is in-memory.
        private IReadOnlyList<(int Key, string Name)> _catalogAll;

        // Side state. Each row keyed by mainId+subId so the same item can be added at
        // a different subId (different enchant) without colliding.
        private readonly Dictionary<string, OfferRow> _offer = new Dictionary<string, OfferRow>();
        /// <summary>
        /// Ask quantities are summed without a cap in AddCatalogItemToAsk, unlike the offer side,
        /// which is clamped to the wallet count.
        /// </summary>
        private readonly Dictionary<string, OfferRow> _ask = new Dictionary<string, OfferRow>();

        // Drag tracking.
        private Point _dragStart;
        /// <summary>
        /// Holds the anonymous row object built by ApplyWalletFilter or ApplyCatalogFilter; the
        /// drop handlers read its Inner and Key properties by reflection, so those property names
        /// must stay in both filters.
        /// </summary>
        private object _dragRow;          // list row under the mouse (wallet or catalog)
        private string _dragSource;       // "Wallet" | "Catalog"
        /// <summary>
        /// Checked by UpdateSendEnabled and TBSilver_KeyDown so neither a click nor Enter can start
        /// a second request while one is awaited.
        /// </summary>
        private bool _sending;            // true while a proposal request is pending
        /// <summary>
        /// Two distinct formats are what let each drop target accept rows from its own list and
        /// refuse rows from the other.
        /// </summary>
        private const string DragFormatWallet  = "ProposeTradeWalletRow";
        private const string DragFormatCatalog = "ProposeTradeCatalogRow";

        public ProposeTradeWindow(string recipientUserId, string recipientDisplay)
        {
            InitializeComponent();
            // A null id becomes an empty string, so the create-trade call never receives null for
            // the recipient.
            _recipientUserId  = recipientUserId ?? "";
            _recipientDisplay = PlayerNames.Display(recipientDisplay, recipientUserId);
            TBTitle.Text      = "to " + _recipientDisplay;
            // Sets the first Send state before the silver handlers below are attached; each later
            // render calls it again.
            UpdateSendEnabled();

            TBOfferSilver.TextChanged += (_, _) => UpdateSendEnabled();
            TBAskSilver.TextChanged   += (_, _) => UpdateSendEnabled();
            // These lambdas only toggle the placeholder text; they do not filter the lists.
            TBWalletSearch.TextChanged  += (_, _) => SyncPlaceholder(TBWalletSearch, TBWalletSearchPlaceholder);
            TBCatalogSearch.TextChanged += (_, _) => SyncPlaceholder(TBCatalogSearch, TBCatalogSearchPlaceholder);

            // The order matters: names and trade rules must be loaded before the filters call
            // Lookup and IsBanned. The two renders then show the empty-side hints and status.
            Loaded += async (_, _) =>
            {
                await MarketItemNames.EnsureLoadedAsync();
                await TradeRules.EnsureLoadedAsync();
                await LoadWalletAsync();
                LoadCatalog();
                RenderOffer();
                RenderAsk();
            };
        }

        private static void SyncPlaceholder(TextBox tb, TextBlock placeholder)
        {
            placeholder.Visibility = string.IsNullOrEmpty(tb.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---------------------------------------------------------------------
        // Window chrome
        // ---------------------------------------------------------------------
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => VisualTreeUtil.TitleBarDrag(this, e);
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        // ---------------------------------------------------------------------
        // Wallet load (your pockets — needed for offer side drag source AND to enforce
        // quantity caps when adding to offer).
        // ---------------------------------------------------------------------
        private async Task LoadWalletAsync()
        {
            try
            {
                _wallet = await ApiHandler.MarketMyWalletAsync();
                // A null reply shows "(unavailable)" and returns before the list is filled, so the
                // wallet list stays empty.
                if (_wallet == null) { TBWalletSilver.Text = "(unavailable)"; return; }
                TBWalletSilver.Text = AmountParse.Format(_wallet.Silver);
                // An empty query shows every wallet row that passes the count and ban checks.
                ApplyWalletFilter("");
                // Backfill enchant lookups so the rows show proper labels.
                foreach (MyWalletItem it in _wallet.Items ?? new List<MyWalletItem>())
                    EnchantNames.RememberMax(it.MainKey, it.SubKey);
            }
            catch (Exception ex)
            {
                Logger.Warn("Wallet load for propose-trade failed", ex);
                TBWalletSilver.Text = "(unavailable)";
            }
        }

        private void LoadCatalog()
        {
            try
            {
                // Reads from the name table already loaded in the Loaded handler, so no network
                // call happens here.
                _catalogAll = MarketItemNames.AllSorted();
                TBCatalogCount.Text = _catalogAll.Count.ToString("N0") + " items";
                ApplyCatalogFilter("");
            }
            catch (Exception ex)
            {
                Logger.Warn("Catalog load failed", ex);
                // An empty array rather than null means later searches produce an empty list
                // instead of returning early.
                _catalogAll = Array.Empty<(int, string)>();
                TBCatalogCount.Text = "(unavailable)";
            }
        }

        // ---------------------------------------------------------------------
        // Wallet list — your pocket contents, with name + enchant.
        // ---------------------------------------------------------------------
        private void TBWalletSearch_TextChanged(object sender, TextChangedEventArgs e)
            => ApplyWalletFilter(TBWalletSearch.Text ?? "");

        private void ApplyWalletFilter(string q)
        {
            // Before the wallet is loaded, or if it failed to load, the list is cleared rather
            // than left stale.
            if (_wallet?.Items == null) { LVWallet.ItemsSource = null; return; }
            q = (q ?? "").Trim();
            // Rows with zero count or a banned main key are dropped before the name match. Key
            // uses the same "main.sub" format as the offer dictionary and BtnAddOffer_Click, e.g.
            // main 10, sub 3 gives "10.3".
            var rows = _wallet.Items
                .Where(i => i.Count > 0 && !TradeRules.IsBanned(i.MainKey))
                .Select(i =>
                {
                    string name = MarketItemNames.Lookup(i.MainKey);
                    string ench = EnchantNames.LabelFor(i.MainKey, i.SubKey);
                    // Inner carries the original MyWalletItem, which MyOffer_Drop pulls back out
                    // by reflection after a drag.
                    return new
                    {
                        Inner = i,
                        Key   = i.MainKey.ToString() + "." + i.SubKey.ToString(),
                        MainKey = i.MainKey,
                        SubKey = i.SubKey,
                        Name  = name,
                        Enchant = ench,
                        HaveDisplay = "×" + i.Count.ToString("N0")
                    };
                })
                .Where(r => q.Length == 0 || r.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(r => r.Name)
                .ToList();
            // The query matches only the item name, not the enchant label, and the result is
            // sorted by name.
            LVWallet.ItemsSource = rows;
        }

        // ---------------------------------------------------------------------
        // Catalog list — full item directory; search by name.
        // ---------------------------------------------------------------------
        private void TBCatalogSearch_TextChanged(object sender, TextChangedEventArgs e)
            => ApplyCatalogFilter(TBCatalogSearch.Text ?? "");

        private void ApplyCatalogFilter(string q)
        {
            // Typing before the catalog is loaded leaves the list untouched.
            if (_catalogAll == null) return;
            q = (q ?? "").Trim();
            // Cap at 600 visible rows so the panel doesn't render thousands at once.
            const int Cap = 600;
            var filtered = new List<object>(Cap);
            // The cap counts only rows that pass both checks. A broad query therefore shows the
            // first 600 matches in catalog order, and banned keys never use up a slot.
            foreach (var (key, name) in _catalogAll)
            {
                if (q.Length > 0 && name.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Hide keys closed for trading.
                if (TradeRules.IsBanned(key)) continue;
                // Key here is the bare main key, with no sub part; BtnAddAsk_Click and Ask_Drop
                // parse it back to an int.
                filtered.Add(new { Inner = (key, name), Key = key.ToString(), MainKey = key, Name = name, KeyText = key.ToString() });
                if (filtered.Count >= Cap) break;
            }
            LVCatalog.ItemsSource = filtered;
        }

        // ---------------------------------------------------------------------
        // Add/remove handlers — wired up via per-row button Tag = row Key.
        // ---------------------------------------------------------------------
        private void BtnAddOffer_Click(object sender, RoutedEventArgs e)
        {
            // The Tag is expected to be the wallet row's "main.sub" Key string.
            string key = (sender as FrameworkElement)?.Tag as string;
            if (key == null) return;
            // Lookup wallet row by Key to pick up the available count.
            MyWalletItem row = (_wallet?.Items ?? new List<MyWalletItem>())
                .FirstOrDefault(i => (i.MainKey.ToString() + "." + i.SubKey.ToString()) == key);
            // If no wallet item matches, for example because the wallet is not loaded, the click
            // does nothing.
            if (row == null) return;
            AddWalletItemToOffer(row);
        }

        private void BtnAddAsk_Click(object sender, RoutedEventArgs e)
        {
            string tag = (sender as FrameworkElement)?.Tag as string;
            if (tag == null) return;
            // Catalog rows carry only the main key; the AskItemDialog collects the
            // actual sub key and quantity.
            if (!int.TryParse(tag, out int mainKey)) return;
            // The sub key is not taken from the row; AskItemDialog chooses it.
            AddCatalogItemToAsk(mainKey);
        }

        private void BtnRemoveOffer_Click(object sender, RoutedEventArgs e)
        {
            string tag = (sender as FrameworkElement)?.Tag as string;
            if (tag == null) return;
            // Remove returns false for an unknown tag, which skips a needless re-render.
            if (_offer.Remove(tag)) RenderOffer();
        }

        private void BtnRemoveAsk_Click(object sender, RoutedEventArgs e)
        {
            string tag = (sender as FrameworkElement)?.Tag as string;
            if (tag == null) return;
            if (_ask.Remove(tag)) RenderAsk();
        }

        /// <summary>Add a wallet item to your offer side. Asks for qty (1 → max).</summary>
        private void AddWalletItemToOffer(MyWalletItem walletRow)
        {
            // The cap is the count from the wallet as loaded when the window opened.
            long maxQty = walletRow.Count;
            string name = MarketItemNames.Lookup(walletRow.MainKey);
            string ench = EnchantNames.LabelFor(walletRow.MainKey, walletRow.SubKey);
            string display = name + (string.IsNullOrEmpty(ench) ? "" : " (" + ench + ")");
            BitmapSource icon = LauncherAssets.GetIcon(walletRow.MainKey);
            // The dialog starts at 1 when more than one is held, otherwise at the full count. For
            // example, 5 held gives an initial value of 1 and a maximum of 5.
            var dlg = new QuantityDialog(display, icon, maxQty, initial: maxQty > 1 ? 1L : maxQty,
                                         saveButtonText: "Add to offer") { Owner = this };
            if (dlg.ShowDialog() != true) return;
            long q = dlg.SelectedQuantity;
            if (q <= 0) return;
            string key = walletRow.MainKey.ToString() + "." + walletRow.SubKey.ToString();
            // Adding the same item again merges and clamps to the holding. With 5 held, 3 already
            // offered and 4 more added, the result is Math.Min(5, 7) = 5.
            if (_offer.TryGetValue(key, out OfferRow existing))
                existing.Qty = Math.Min(maxQty, existing.Qty + q);
            else
                _offer[key] = new OfferRow { MainKey = walletRow.MainKey, SubKey = walletRow.SubKey,
                                             Qty = q, Name = name };
            RenderOffer();
        }

        /// <summary>Add a catalog item to the asking side, picking subId + quantity.</summary>
        private void AddCatalogItemToAsk(int mainKey, int presetSub = -1)
        {
            string name = MarketItemNames.Lookup(mainKey);
            var dlg = new AskItemDialog(mainKey, name) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            int subId = dlg.SelectedSubKey;
            long qty = dlg.SelectedQuantity;
            // A zero or negative quantity becomes 1 here, whereas the offer side simply ignores
            // such a value.
            if (qty <= 0) qty = 1;
            string key = mainKey.ToString() + "." + subId.ToString();
            // Repeated asks add up with no limit, e.g. 2 then 3 gives 5.
            if (_ask.TryGetValue(key, out OfferRow existing))
                existing.Qty += qty;
            else
                _ask[key] = new OfferRow { MainKey = mainKey, SubKey = subId, Qty = qty, Name = name };
            RenderAsk();
        }

        // ---------------------------------------------------------------------
        // Render both sides. Two ListViews (mine / theirs) share the same row type.
        // ---------------------------------------------------------------------
        private void RenderOffer() => RenderSide(_offer, LVMyOffer, TBOfferHint, TBMyOfferStatus);
        private void RenderAsk()   => RenderSide(_ask,   LVAsk,   TBAskHint,   TBAskStatus);

        /// <summary>
        /// Both sides use this projection, so the row properties (Key, Name, Enchant, QtyDisplay)
        /// must match what both list views bind to. The hint is shown only when the side is empty.
        /// </summary>
        private void RenderSide(Dictionary<string, OfferRow> source, ListView list, TextBlock hint, TextBlock status)
        {
            // Name falls back to a fresh lookup when the stored name is null.
            var rows = source.Values.Select(o => new
            {
                Key    = o.MainKey.ToString() + "." + o.SubKey.ToString(),
                MainKey = o.MainKey,
                SubKey  = o.SubKey,
                Name   = o.Name ?? MarketItemNames.Lookup(o.MainKey),
                Enchant = EnchantNames.LabelFor(o.MainKey, o.SubKey),
                QtyDisplay = "×" + o.Qty.ToString("N0")
            }).ToList();
            list.ItemsSource = rows;
            hint.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Gives an empty string for no rows, "1 item" for one, and for example "3 items" for
            // three.
            status.Text = rows.Count == 0 ? "" : (rows.Count.ToString() + (rows.Count == 1 ? " item" : " items"));
            UpdateSendEnabled();
        }

        private void UpdateSendEnabled()
        {
            // Silver counts only if it parses and is above zero; an unparsable box counts as no
            // silver.
            bool offerSilverOk = AmountParse.TryParse(TBOfferSilver.Text, out long offerSilver) && offerSilver > 0;
            bool askSilverOk   = AmountParse.TryParse(TBAskSilver.Text, out long askSilver) && askSilver > 0;
            bool someOffer     = _offer.Count > 0 || offerSilverOk;
            bool someAsk       = _ask.Count > 0 || askSilverOk;
            // Send is enabled when either side holds an item or positive silver, and no proposal is
            // pending. This mirrors the refusal check in BtnPropose_Click.
            BtnPropose.IsEnabled = !_sending && (someOffer || someAsk);
        }

        // ---------------------------------------------------------------------
        // Drag-and-drop sources
        // ---------------------------------------------------------------------
        private void LVWallet_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Records the press point and the row under the cursor. Pressing on empty space clears
            // _dragSource, so a later mouse move starts no drag.
            _dragStart = e.GetPosition(LVWallet);
            ListViewItem row = LVWallet.ContainerFromElement(e.OriginalSource as DependencyObject) as ListViewItem;
            _dragRow    = row?.Content;
            _dragSource = _dragRow != null ? "Wallet" : null;
        }
        private void LVWallet_PreviewMouseMove(object sender, MouseEventArgs e)
            => MaybeStartDrag(LVWallet, e, DragFormatWallet, "Wallet");

        private void LVCatalog_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStart = e.GetPosition(LVCatalog);
            ListViewItem row = LVCatalog.ContainerFromElement(e.OriginalSource as DependencyObject) as ListViewItem;
            _dragRow    = row?.Content;
            _dragSource = _dragRow != null ? "Catalog" : null;
        }
        private void LVCatalog_PreviewMouseMove(object sender, MouseEventArgs e)
            => MaybeStartDrag(LVCatalog, e, DragFormatCatalog, "Catalog");

        /// <summary>
        /// A drag starts only while the left button is held, the recorded row came from this same
        /// list, and the cursor has moved at least the system minimum on either axis. For example,
        /// with both minimums at 4 pixels, moving 3 right and 5 down starts a drag.
        /// </summary>
        private void MaybeStartDrag(IInputElement source, MouseEventArgs e, string format, string expectedSource)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (_dragRow == null || _dragSource != expectedSource) return;
            Point p = e.GetPosition(source);
            if (Math.Abs(p.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(p.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            try
            {
                // The payload is the anonymous row object itself, not a copy of its fields.
                DataObject data = new DataObject(format, _dragRow);
                // DoDragDrop returns only when the drag ends, so the drop handler, including any
                // dialog it opens, runs before the finally block clears the drag state.
                DragDrop.DoDragDrop((DependencyObject)source, data, DragDropEffects.Copy);
            }
            catch (Exception ex) { Logger.Debug("DoDragDrop failed: " + ex.Message); }
            finally { _dragRow = null; _dragSource = null; }
        }

        // ---------------------------------------------------------------------
        // Drop targets — symmetric: wallet → my offer, catalog → their ask.
        // Wrong-format drops are refused at the side they were dropped on so you
        // can't accidentally offer your stuff for asking (or vice versa).
        // ---------------------------------------------------------------------
        private void MyOffer_DragEnter(object sender, DragEventArgs e)
        {
            // The border is highlighted whatever the format; only the effect changes, and catalog
            // rows get None, which shows the no-drop cursor.
            e.Effects = e.Data.GetDataPresent(DragFormatWallet) ? DragDropEffects.Copy : DragDropEffects.None;
            MyOfferDrop.BorderBrush = Res("GoldBrush");
            e.Handled = true;
        }
        private void MyOffer_DragLeave(object sender, DragEventArgs e)
            => MyOfferDrop.BorderBrush = Res("Gold55");
        private void MyOffer_Drop(object sender, DragEventArgs e)
        {
            // The border is reset first so a refused drop still clears the highlight.
            MyOfferDrop.BorderBrush = Res("Gold55");
            if (!e.Data.GetDataPresent(DragFormatWallet)) return;
            var o = e.Data.GetData(DragFormatWallet);
            // The row is an anonymous type, so Inner is read by reflection; a payload without that
            // property yields null and the drop is ignored.
            var pi = o?.GetType().GetProperty("Inner");
            MyWalletItem row = pi?.GetValue(o) as MyWalletItem;
            if (row != null) AddWalletItemToOffer(row);
        }

        private void Ask_DragEnter(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DragFormatCatalog) ? DragDropEffects.Copy : DragDropEffects.None;
            AskDrop.BorderBrush = Res("SteelBrush");
            e.Handled = true;
        }
        private void Ask_DragLeave(object sender, DragEventArgs e)
            => AskDrop.BorderBrush = Res("Steel55");
        private void Ask_Drop(object sender, DragEventArgs e)
        {
            AskDrop.BorderBrush = Res("Steel55");
            if (!e.Data.GetDataPresent(DragFormatCatalog)) return;
            var o = e.Data.GetData(DragFormatCatalog);
            // For catalog rows, Key is the bare main key string that is parsed below.
            var pi = o?.GetType().GetProperty("Key");
            string tag = pi?.GetValue(o) as string;
            if (tag != null && int.TryParse(tag, out int mainKey)) AddCatalogItemToAsk(mainKey);
        }

        // ---------------------------------------------------------------------
        // Message + send.
        // ---------------------------------------------------------------------
        private void TBMessage_TextChanged(object sender, TextChangedEventArgs e)
        {
            TBMessagePlaceholder.Visibility = string.IsNullOrEmpty(TBMessage.Text) ? Visibility.Visible : Visibility.Collapsed;
            // Shows the current length against 240 but does not itself limit input.
            TBMessageCounter.Text = (TBMessage.Text?.Length ?? 0).ToString() + "/240";
        }

        private void TBSilver_KeyDown(object sender, KeyEventArgs e)
        {
            // Pressing Enter in a silver box submits. The null event args are fine because
            // BtnPropose_Click never reads them.
            if (e.Key == Key.Return && !_sending) BtnPropose_Click(sender, null);
        }

        private async void BtnPropose_Click(object sender, RoutedEventArgs e)
        {
            // Both silver boxes must parse before anything else is checked.
            if (!AmountParse.TryParse(TBOfferSilver.Text, out long osilver))
            { ThemedDialog.Show(this, "Offer silver doesn't look right (try 1b, 500m, 250k).", "Propose"); return; }
            if (!AmountParse.TryParse(TBAskSilver.Text, out long asilver))
            { ThemedDialog.Show(this, "Asking silver doesn't look right.", "Propose"); return; }
            // Refuses only when neither silver amount is above zero and both item sides are empty,
            // matching the someOffer || someAsk test in UpdateSendEnabled.
            if (osilver <= 0 && asilver <= 0 && _offer.Count == 0 && _ask.Count == 0)
            { ThemedDialog.Show(this, "Add at least one item or some silver to either side first.", "Propose"); return; }

            // Only main key, sub key and quantity are sent; the cached names and dictionary keys
            // stay local.
            List<TradeItem> offer = _offer.Values.Select(o => new TradeItem { MainKey = o.MainKey, SubKey = o.SubKey, Quantity = o.Qty }).ToList();
            List<TradeItem> ask   = _ask.Values.Select(o   => new TradeItem { MainKey = o.MainKey, SubKey = o.SubKey, Quantity = o.Qty }).ToList();

            // Both are set before the await so the button and the Enter key are blocked for the
            // whole request.
            BtnPropose.IsEnabled = false;
            _sending = true;
            // The finally block clears _sending and recomputes the button state even on an early
            // return or an exception, so Send never stays disabled.
            try
            {
                CreateTradeResult r = await ApiHandler.MarketCreateTradeAsync(
                    _recipientUserId, osilver, asilver, TBMessage.Text ?? "", offer, ask);
                // A null result is treated as no reply, and the window stays open so the user can
                // retry with the same contents.
                if (r == null)
                { ThemedDialog.Show(this, "No reply from the server. Try again in a moment.", "Propose"); return; }
                // The server's message is preferred; the local text is used only when it is null.
                ThemedDialog.Show(this, r.Message ?? (r.Success ? "Proposal sent." : "Failed."),
                                  "Propose",
                                  MessageBoxButton.OK,
                                  r.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
                // Closes only on success; after a failure both sides and the message are kept for
                // another attempt.
                if (r.Success) Close();
            }
            finally { _sending = false; UpdateSendEnabled(); }
        }

        // ---------------------------------------------------------------------
        private Brush Res(string key) => (Brush)Application.Current.FindResource(key);

        /// <summary>
        /// Mutable so that merges in AddWalletItemToOffer and AddCatalogItemToAsk can change Qty in
        /// place inside the dictionary. Name caches the lookup made when the row was added.
        /// </summary>
        private sealed class OfferRow
        {
            public int MainKey, SubKey;
            public long Qty;
            public string Name;
        }
    }
}
