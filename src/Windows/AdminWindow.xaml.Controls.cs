/*
 * Admin window handlers for four tabs: a kill-feed tail, player trades with trade bans, patch
 * notes, and the server shop. Most tabs follow one path: a refresh method fetches rows through
 * ApiHandler, keeps the raw list in a field, and binds the list view to anonymous display rows
 * projected from it in the same order. Double-click and row-button handlers then find the raw row
 * again, either by SelectedIndex or by an id carried on the button's Tag. Item names come from
 * MarketItemNames, which the trades and shop paths load before rendering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows
{
    public partial class AdminWindow
    {
        // =====================================================================
        // Kill log tab
        //
        // Auto-tails the global kill feed. The cursor is the highest killNo
        // we've seen, so each poll only asks for rows newer than the last one.
        // A fresh load starts from cursor 0 with a batch of up to 200 rows.
        // =====================================================================

        // Finds the launcher account whose in-game user number is [userNo]
        // and opens that player's profile. Kill rows and masstrades log the
        // raw user number, so we search the admin listing for it and match
        // GameUserNo.
        private async Task OpenProfileByGameUserNoAsync(long userNo, string who)
        {
            // The user number is sent as search text with a limit of 25, so the results can
            // include accounts matched some other way. The next line keeps only an exact
            // GameUserNo match, and an account outside those 25 rows is reported as missing.
            var page = await ApiHandler.AdminListUsersAsync(userNo.ToString(), limit: 25);
            var hit = page?.FirstOrDefault(x => x.GameUserNo == userNo);

            if (hit is null)
            {
                ThemedDialog.Show(this, "No launcher account has " + who + "'s family.",
                    "Open profile");
                return;
            }

            // The profile title uses the nickname and falls back to the login id when the nickname
            // is blank or whitespace.
            await OpenUserAsync(hit.AccountId,
                string.IsNullOrWhiteSpace(hit.Nickname) ? hit.UserId : hit.Nickname);
        }

        /// <summary>
        /// A full reload resets the cursor to 0 and rebinds LVKill to _killRows. The search
        /// handlers below skip the rebind and rely on this binding already being in place.
        /// </summary>
        private async Task RefreshKillLogAsync()
        {
            _killRows.Clear();
            LVKill.ItemsSource = _killRows;
            _killCursor = 0;
            await PullKillBatch();
        }

        private async Task PullKillBatch()
        {
            try
            {
                var player = TBKillPlayer.Text?.Trim();
                // The player filter is the trimmed box text. It is null only when Text is null,
                // and an empty box sends an empty string.
                var page = await ApiHandler.AdminGetKillsAsync(_killCursor, limit: 200, player: player);
                if (page is null) return;

                // Newest-first, so we prepend the batch in reverse order.
                var newRows = new List<object>(page.Count);
                foreach (var k in page)
                {
                    // The cursor becomes the largest KillNo seen, whatever order the page arrives
                    // in. Example: cursor 500 and a page with 510, 509 and 508 leaves the cursor
                    // at 510.
                    if (k.KillNo > _killCursor) _killCursor = k.KillNo;
                    newRows.Add(new
                    {
                        When        = k.When.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                        Killer      = k.Killer ?? "?",
                        KillerGuild = k.KillerGuild ?? "",
                        Victim      = k.Victim ?? "?",
                        VictimGuild = k.VictimGuild ?? "",
                        Streak      = k.KillStreak.ToString()
                    });
                }

                // Inserting at index 0 from the back keeps the page's own order at the top. For
                // the page [510, 509, 508], 508 goes in first, then 509 above it, then 510, so 510
                // ends up first and the older rows stay below.
                for (int i = newRows.Count - 1; i >= 0; i--)
                    _killRows.Insert(0, newRows[i]);

                // The table is capped at 1000 rows. Trimming from the end drops the oldest rows,
                // because new ones are always inserted at the top.
                while (_killRows.Count > 1000)
                    _killRows.RemoveAt(_killRows.Count - 1);

                if (TBKillStatus is not null)
                    TBKillStatus.Text = $"{_killRows.Count} row(s), cursor {_killCursor}";
            }
            catch (Exception ex)
            {
                // A failed poll is logged only at debug level and leaves the rows and cursor as
                // they were. The timer, if running, tries again on its next tick.
                Logger.Debug("Kill tail tick failed: " + ex.Message);
            }
        }

        private async void BtnKillSearch_Click(object sender, RoutedEventArgs e)
        {
            // Clearing rows and resetting the cursor makes the next pull a fresh load under the
            // current player filter.
            _killRows.Clear();
            _killCursor = 0;
            await PullKillBatch();
        }

        private async void TBKillPlayer_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only the Return key starts a search; every other key passes through.
            if (e.Key != System.Windows.Input.Key.Return) return;
            _killRows.Clear();
            _killCursor = 0;
            await PullKillBatch();
        }

        private void CBKillAutoTail_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is already updated by the time Click fires, so read
            // the current state directly and just bring the timer in line.
            if (CBKillAutoTail.IsChecked == true)
            {
                // The timer is built once and then reused. Attaching Tick only at creation means
                // unchecking and rechecking the box never stacks a second handler, so each
                // 4-second tick runs a single pull.
                if (_killTimer is null)
                {
                    _killTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
                    _killTimer.Tick += async (_, __) => await PullKillBatch();
                }
                _killTimer.Start();
            }
            else
            {
                StopKillTail();
            }
        }

        /// <summary>
        /// Stops the timer and unchecks the box, so the checkbox matches the timer state.
        /// Exceptions from Stop are swallowed.
        /// </summary>
        private void StopKillTail()
        {
            try { _killTimer?.Stop(); } catch { }
            if (CBKillAutoTail is not null) CBKillAutoTail.IsChecked = false;
        }

        // ===== Trades tab =====
        private async Task RefreshAdminTradesAsync()
        {
            try
            {
                // Make sure item-name lookups are warm before we render rows.
                await MarketItemNames.EnsureLoadedAsync();

                // Pull current trading-enabled flag first so the button label
                // and status text reflect it before the table populates.
                var controls = await ApiHandler.AdminGetTradeControlsAsync();
                if (controls is not null)
                {
                    // The button text shows the action a click would take, which is the opposite
                    // of the current flag.
                    BtnToggleTrading.Content = controls.TradingEnabled
                        ? "Disable trading" : "Enable trading";
                    TBTradeKillStatus.Text = controls.TradingEnabled
                        ? "All player-to-player trade proposals + accepts are processing normally."
                        : "All new proposals and accepts are being refused server-side. "
                          + "Existing pending trades stay until you re-enable.";

                    // Stash the current state on the button so the click
                    // handler doesn't have to re-fetch.
                    BtnToggleTrading.Tag = controls.TradingEnabled;
                }

                // The filter is the selected item's text and defaults to "All" when nothing is
                // selected.
                var filter = (CBTradeFilter.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "All";

                // Grab both proposal logs in parallel, render to grid.
                var tradesTask = ApiHandler.AdminListTradesAsync(filter);
                var liveTradesTask = ApiHandler.AdminListLiveTradesAsync(filter);

                // _adminTradesRaw keeps the same order as the projected rows.
                // LVAdminTrades_MouseDoubleClick depends on this to map SelectedIndex back to the
                // full TradeRow.
                _adminTradesRaw = (await tradesTask) ?? new List<TradeRow>();
                LVAdminTrades.ItemsSource = _adminTradesRaw
                    .Select(t => new
                    {
                        When       = t.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                        FromUser   = t.FromNickname ?? t.FromUserId ?? "?",
                        ToUser     = t.ToNickname ?? t.ToUserId ?? "?",
                        Offer      = FormatTradePayload(t.OfferedSilver, t.OfferItems),
                        Ask        = FormatTradePayload(t.AskingSilver, t.AskItems),
                        Status     = t.Status,
                        Reason     = t.StatusReason ?? ""
                    })
                    .ToList();

                // Like the proposal list, _adminLiveTradesRaw lines up index-for-index with
                // LVAdminLiveTrades for the double-click lookup.
                _adminLiveTradesRaw = (await liveTradesTask) ?? new List<LiveTradeState>();
                LVAdminLiveTrades.ItemsSource = _adminLiveTradesRaw
                    .Select(s => new
                    {
                        When      = s.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                        SideA     = s.NickA ?? s.UserAId ?? "?",
                        AGave     = FormatLivePayload(s.SilverA, s.ItemsA),
                        SideB     = s.NickB ?? s.UserBId ?? "?",
                        BGave     = FormatLivePayload(s.SilverB, s.ItemsB),
                        Status    = s.Status,
                        Reason    = s.StatusReason ?? ""
                    })
                    .ToList();

                TBAdminTradesStatus.Text = $"{_adminTradesRaw.Count} proposed • {_adminLiveTradesRaw.Count} live";
            }
            catch (Exception ex) { Logger.Warn("Admin trades refresh failed", ex); }
        }

        /// <summary>Items banned from player trading, by main key.</summary>
        private async Task RefreshTradeBansAsync()
        {
            try
            {
                // The list shows every banned item with its main key, resolved name, reason and
                // the local time it was added.
                var bans = await ApiHandler.AdminListTradeBansAsync();
                // On a null result the rows already shown stay.
                if (bans is null) { TBTradeBansStatus.Text = "Couldn't load the trade bans."; return; }
                // Items missing from the name table show as "#" plus their main key.
                LVTradeBans.ItemsSource = bans.Select(b => new
                {
                    b.MainKey,
                    Item = MarketItemNames.Lookup(b.MainKey) ?? "#" + b.MainKey,
                    Reason = b.Reason ?? "",
                    Added = b.AddedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                }).ToList();
                // Status is "1 item" for a single ban and "N items" otherwise, including "0
                // items".
                TBTradeBansStatus.Text = bans.Count == 1 ? "1 item" : bans.Count + " items";
            }
            catch (Exception ex) { Logger.Warn("Trade bans refresh failed", ex); }
        }

        private async void BtnTradeBanAdd_Click(object sender, RoutedEventArgs e)
        {
            string raw = (TBTradeBanItem.Text ?? "").Trim();
            // A number is taken as the main key; other text takes the first name match, as mail does.
            int key = int.TryParse(raw, out int n) ? n : raw.Length > 0 ? MarketItemNames.SearchKeys(raw, 1).FirstOrDefault() : 0;
            if (key <= 0)
            {
                ThemedDialog.Show(this, "Type an item name or its main key.", "Trade bans", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The reason is the trimmed box text and may be null.
            var r = await ApiHandler.AdminAddTradeBanAsync(key, TBTradeBanReason.Text?.Trim());
            Report(r, "Trade bans");
            // The inputs are cleared only on success so a failed entry can be corrected. The list
            // is refreshed in either case.
            if (r.Success) { TBTradeBanItem.Clear(); TBTradeBanReason.Clear(); }
            await RefreshTradeBansAsync();
        }

        private async void BtnTradeBanRemove_Click(object sender, RoutedEventArgs e)
        {
            // Each row's remove button carries the banned main key as an int in its Tag. The item
            // name is resolved again for the confirmation text.
            if ((sender as FrameworkElement)?.Tag is not int key) return;
            if (ThemedDialog.Show(this, "Let " + (MarketItemNames.Lookup(key) ?? "#" + key) + " be traded again?", "Trade bans",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            Report(await ApiHandler.AdminRemoveTradeBanAsync(key), "Trade bans");
            await RefreshTradeBansAsync();
        }

        /// <summary>
        /// Joins the silver amount (only when above zero) and each item as "quantity× name" with
        /// commas. Example: 0 silver and a null or empty list gives "(nothing)". An unknown MainKey
        /// gives Lookup null, which interpolates as empty, leaving "3× " with no name.
        /// </summary>
        private static string FormatTradePayload(long silver, List<TradeItem> items)
        {
            var parts = new List<string>();
            if (silver > 0) parts.Add(AmountParse.Format(silver) + " silver");
            if (items is not null)
                foreach (var i in items)
                    parts.Add($"{i.Quantity:N0}× {MarketItemNames.Lookup(i.MainKey)}");
            return parts.Count == 0 ? "(nothing)" : string.Join(", ", parts);
        }

        /// <summary>
        /// Same formatting as FormatTradePayload, but for the live trade item type.
        /// </summary>
        private static string FormatLivePayload(long silver, List<LiveTradeItem> items)
        {
            var parts = new List<string>();
            if (silver > 0) parts.Add(AmountParse.Format(silver) + " silver");
            if (items is not null)
                foreach (var i in items)
                    parts.Add($"{i.Quantity:N0}× {MarketItemNames.Lookup(i.MainKey)}");
            return parts.Count == 0 ? "(nothing)" : string.Join(", ", parts);
        }

        private void LVAdminTrades_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var idx = LVAdminTrades.SelectedIndex;
            // The bounds check covers having no selection (-1) and an index the current raw list
            // no longer has.
            if (idx < 0 || idx >= _adminTradesRaw.Count) return;
            // The detail window is opened without awaiting.
            TradeDetailWindow.ShowAsync(this, _adminTradesRaw[idx]);
        }

        private void LVAdminLiveTrades_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var idx = LVAdminLiveTrades.SelectedIndex;
            if (idx < 0 || idx >= _adminLiveTradesRaw.Count) return;
            TradeDetailWindow.ShowLive(this, _adminLiveTradesRaw[idx]);
        }

        private async void BtnRefreshAdminTrades_Click(object sender, RoutedEventArgs e)
            => await RefreshAdminTradesAsync();

        private async void CBTradeFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while the window is still being built. Until it is loaded
            // and the list view exists, the refresh is skipped.
            if (!IsLoaded || LVAdminTrades is null) return;
            await RefreshAdminTradesAsync();
        }

        // =====================================================================
        // Patch Notes tab
        // =====================================================================

        private async Task RefreshPatchNotesAsync()
        {
            try
            {
                // Fetches up to 200 notes; a null result becomes an empty list so the counts below
                // stay valid.
                _patchNotesRaw = await ApiHandler.AdminListPatchNotesAsync(200)
                                 ?? new List<AdminPatchNoteRow>();
                // Each display row carries Id so the edit, publish and delete buttons can read it
                // as a Guid from their Tag. StatusBrush uses the "GreenBright" resource for
                // published notes and "Text3" for drafts.
                LVPatchNotes.ItemsSource = _patchNotesRaw
                    .Select(r => new
                    {
                        r.Id,
                        PinIcon     = r.Pinned ? "★" : "",
                        StatusBadge = r.IsPublished ? "PUB"   : "DRAFT",
                        StatusTone  = r.IsPublished ? "green" : "neutral",
                        StatusBrush = r.IsPublished
                            ? Res("GreenBright")
                            : Res("Text3"),
                        TitleDisplay       = r.Title ?? "",
                        Version            = r.Version ?? "",
                        PublishedDisplay   = r.PublishedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                        Tags               = r.Tags ?? "",
                        PublishToggleLabel = r.IsPublished ? "Unpublish" : "Publish"
                    })
                    .ToList();
                // Example: 5 notes with 3 published reads "5 note(s) — 3 published, 2 draft".
                TBPatchNotesStatus.Text = $"{_patchNotesRaw.Count} note(s) — "
                    + $"{_patchNotesRaw.Count(r => r.IsPublished)} published, "
                    + $"{_patchNotesRaw.Count(r => !r.IsPublished)} draft";
            }
            catch (Exception ex)
            {
                Logger.Warn("Patch notes admin refresh failed", ex);
                // On failure the previous rows stay bound and only the status text shows "error".
                TBPatchNotesStatus.Text = "error";
            }
        }

        private async void BtnRefreshPatchNotes_Click(object sender, RoutedEventArgs e)
            => await RefreshPatchNotesAsync();

        private async void BtnNewPatchNote_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new PatchNoteEditor { Owner = this };
            // The list is reloaded only when the editor closes with a true result.
            if (dlg.ShowDialog() == true) await RefreshPatchNotesAsync();
        }

        private async void BtnEditPatchNote_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not Guid id) return;
            var existing = _patchNotesRaw.FirstOrDefault(r => r.Id == id);
            if (existing is null) return;
            var dlg = new PatchNoteEditor(existing) { Owner = this };
            if (dlg.ShowDialog() == true) await RefreshPatchNotesAsync();
        }

        private void LVPatchNotes_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var idx = LVPatchNotes.SelectedIndex;
            if (idx < 0 || idx >= _patchNotesRaw.Count) return;
            var dlg = new PatchNoteEditor(_patchNotesRaw[idx]) { Owner = this };
            // This handler is not async, so the refresh is started and discarded rather than
            // awaited.
            if (dlg.ShowDialog() == true) _ = RefreshPatchNotesAsync();
        }

        private async void BtnPublishTogglePatchNote_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not Guid id) return;
            var existing = _patchNotesRaw.FirstOrDefault(r => r.Id == id);
            if (existing is null) return;
            // The new state is the opposite of the cached IsPublished from the last refresh, not a
            // freshly fetched value.
            var r = await ApiHandler.AdminPublishPatchNoteAsync(id, !existing.IsPublished);
            if (!r.Success) ThemedDialog.Show(r.Message ?? "Failed.", "Patch note");
            await RefreshPatchNotesAsync();
        }

        private async void BtnDeletePatchNote_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not Guid id) return;
            // If the id is missing from the cached list or the note has no title, the prompt says
            // "this note".
            var title = _patchNotesRaw.FirstOrDefault(r => r.Id == id)?.Title ?? "this note";
            var ok = ThemedDialog.Show(
                $"Delete \"{title}\"? This can't be undone.",
                "Delete",
                MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes;
            if (!ok) return;
            var r = await ApiHandler.AdminDeletePatchNoteAsync(id);
            if (!r.Success) ThemedDialog.Show(r.Message ?? "Failed.", "Delete");
            await RefreshPatchNotesAsync();
        }

        // =====================================================================
        // Server shop tab
        // =====================================================================

        private async Task RefreshServerShopAsync()
        {
            try
            {
                // Names are loaded first so ShopRowName and the purchase rows can resolve item
                // names.
                await Libs.MarketItemNames.EnsureLoadedAsync();

                var rowsTask = ApiHandler.AdminServerShopListAsync();
                var buysTask = ApiHandler.AdminServerShopPurchasesAsync(null, limit: 100);
                // If either request throws, WhenAll throws into the catch and neither list is
                // updated.
                await Task.WhenAll(rowsTask, buysTask);

                // Reading Result here does not block, because WhenAll has already finished both
                // tasks.
                var rows = rowsTask.Result;
                // A null shop list stops the refresh before the purchase list is touched, so the
                // old purchases stay.
                if (rows is null) { TBServerShopStats.Text = "Couldn't load the shop."; return; }

                // The fetched list is cached so search and the on-sale filter can re-render
                // without another request.
                _serverShop = rows;
                RenderServerShop();

                // The latest buys, so a dispute over a delivery is one lookup away.
                var buys = buysTask.Result;
                // A null purchase result sets ItemsSource to null, which empties the list.
                // AccountId is carried on each row so a double-click can open the buyer.
                LVServerShopPurchases.ItemsSource = buys?.Select(p =>
                {
                    var item = MarketItemNames.Lookup(p.MainKey) ?? "#" + p.MainKey;
                    return new
                    {
                        AccountId = p.AccountId,
                        When = p.PurchasedAt.ToLocalTime().ToString("MM-dd HH:mm"),
                        Player = p.UserId ?? p.AccountId.ToString(),
                        Item = item + (p.SubKey > 0 ? "  " + EnchantNames.LabelFor(p.MainKey, p.SubKey) : ""),
                        Qty = p.Quantity.ToString("N0"),
                        Each = p.UnitPrice.ToString("N0"),
                        Spent = p.Spent.ToString("N0"),
                    };
                }).ToList();
            }
            catch (Exception ex) { Logger.Warn("Server shop refresh failed", ex); }
        }

        private async void LVServerShopPurchases_MouseDoubleClick(object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            if (LVServerShopPurchases.SelectedItem is null) return;
            // Reads AccountId from the anonymous row by name. Guid.Empty counts as no account.
            var accountId = RowValue<Guid>(LVServerShopPurchases.SelectedItem, "AccountId");
            if (accountId != Guid.Empty)
                await OpenUserAsync(accountId, RowValue<string>(LVServerShopPurchases.SelectedItem, "Player"));
        }

        /// <summary>
        /// Filters the cached shop on the client only. With the on-sale box checked, only active
        /// rows are kept. Text that parses as an int matches MainKey exactly, so "123" finds key
        /// 123 but no name containing "123". Any other text is a case-insensitive substring match
        /// on the row name.
        /// </summary>
        private void RenderServerShop()
        {
            if (_serverShop is null) return;

            IEnumerable<ServerShopItem> shown = _serverShop;

            // Controls are read with null-conditionals because TextChanged and Click can reach
            // this before every element exists.
            if (CBServerShopOnSale?.IsChecked == true)
                shown = shown.Where(r => r.IsActive);

            var filter = TBServerShopSearch?.Text?.Trim() ?? "";
            if (filter.Length > 0)
            {
                shown = int.TryParse(filter, out var id)
                    ? shown.Where(r => r.MainKey == id)
                    : shown.Where(r => ShopRowName(r).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            var rows = shown.ToList();

            LVServerShop.ItemsSource = rows.Select(r => new
            {
                r.Id,
                r.MainKey,
                r.SubKey,
                ItemName = ShopRowName(r) + (r.SubKey > 0 ? "  " + EnchantNames.LabelFor(r.MainKey, r.SubKey) : ""),
                MarketDisplay = r.MarketPrice.HasValue ? AmountParse.Format(r.MarketPrice.Value) : "not listed",
                MarketTip = r.MarketPrice.HasValue
                              ? r.MarketPrice.Value.ToString("N0") + " silver on the Central Market now"
                              : "Not on the Central Market, so it has no price.",
                MultiplierDisplay = r.MarketMultiplier.HasValue ? "×" + r.MarketMultiplier.Value.ToString("0.####") : "—",
                PriceDisplay = r.UnitPrice > 0 ? r.UnitPrice.ToString("N0") : "no price",
                PriceTip = r.UnitPrice > 0 ? AmountParse.Format(r.UnitPrice) + " each" : "Players can't buy it until it has a market price.",
                PriceBrush = Res(r.UnitPrice > 0 ? "GoldBrush" : "AmberBright"),
                CapDisplay = r.MaxPerPurchase.HasValue ? r.MaxPerPurchase.Value.ToString("N0") : "—",
                DailyDisplay = r.DailyLimit.HasValue ? r.DailyLimit.Value.ToString("N0") : "—",
                SoldTodayDisplay = r.SoldToday > 0 ? r.SoldToday.ToString("N0") : "—",
                Notes = r.Notes ?? "",
                NotesVisibility = string.IsNullOrWhiteSpace(r.Notes) ? Visibility.Collapsed : Visibility.Visible,
                ActiveDisplay = r.IsActive ? "● On" : "○ Off",
            }).ToList();

            // The totals count the whole cached list, while "shown" counts the filtered rows.
            // Example: 10 items, 7 active with 2 unpriced, filtered to 3, reads "7 on sale · 3 off
            // · 3 shown · 2 without a market price".
            var onSale = _serverShop.Count(r => r.IsActive);
            var unpriced = _serverShop.Count(r => r.IsActive && r.UnitPrice <= 0);
            TBServerShopStats.Text =
                $"{onSale} on sale · {_serverShop.Count - onSale} off · {rows.Count} shown" +
                (unpriced > 0 ? $" · {unpriced} without a market price" : "");
        }

        /// <summary>
        /// Uses the server-supplied name when it is not blank, then the market name table, and
        /// otherwise an empty string.
        /// </summary>
        private static string ShopRowName(ServerShopItem r) =>
            !string.IsNullOrWhiteSpace(r.ItemName) ? r.ItemName! :
            (MarketItemNames.Lookup(r.MainKey) ?? "");

        private void TBServerShopSearch_TextChanged(object sender, TextChangedEventArgs e) => RenderServerShop();
        private void CBServerShopOnSale_Click(object sender, RoutedEventArgs e) => RenderServerShop();

        private async void BtnRefreshServerShop_Click(object sender, RoutedEventArgs e)
            => await RefreshServerShopAsync();

        private async void BtnAddServerShopItem_Click(object sender, RoutedEventArgs e)
            => await EditServerShopItemAsync(null);

        private async void BtnEditServerShopItem_Click(object sender, RoutedEventArgs e)
        {
            // If the id is not in the cached list, FirstOrDefault passes null, which opens the
            // dialog just as the add button does.
            if ((sender as FrameworkElement)?.Tag is not int id) return;
            await EditServerShopItemAsync(_serverShop?.FirstOrDefault(r => r.Id == id));
        }

        private async void LVServerShop_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Reads Id by reflection because display rows are anonymous types. A missing property
            // or non-int value does nothing.
            var id = LVServerShop.SelectedItem?.GetType().GetProperty("Id")?.GetValue(LVServerShop.SelectedItem);
            if (id is int itemId) await EditServerShopItemAsync(_serverShop?.FirstOrDefault(r => r.Id == itemId));
        }

        private async Task EditServerShopItemAsync(ServerShopItem existing)
        {
            // Names are loaded so the dialog can look up items. The shop list is reloaded only
            // when the dialog returns true.
            await MarketItemNames.EnsureLoadedAsync();
            var dlg = new ServerShopItemDialog(existing) { Owner = this };
            if (dlg.ShowDialog() == true) await RefreshServerShopAsync();
        }
    }
}
