/*
 * Runs the Dashboard, Bans, Audit Log and Chat Log tabs of the admin window, turning server
 * results into anonymous row objects bound to list views. Bulk unban, audit CSV export and the
 * chat context menu read those row objects back by property name through reflection, so the
 * projections and their readers must keep the same property names. A _unbanningSelected flag stops
 * the selection bar from updating while a bulk removal reports its progress there. The chat filter
 * handlers share _chatRows and _chatCursor, clearing both before each PullChatBatch; an optional
 * timer repeats that pull every three seconds while search mode stops it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows
{
    /// <summary>
    /// Standalone admin/mod dashboard.
    /// </summary>
    public partial class AdminWindow : Window
    {
        // ============================================================
        // TAB: Dashboard
        // ============================================================

        private async void BtnSendMail_Click(object sender, RoutedEventArgs e)
        {
            // A null Text becomes an empty string, so the emptiness check below rejects a missing
            // or all-whitespace target.
            string target = TBMailTarget.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(target)) { TBMailResult.Text = "Enter a target (launcher userId or family name)."; TBMailResult.Foreground = (System.Windows.Media.Brush)FindResource("DialogError"); return; }
            // The guard is read once into a local, so the send below uses the instance that was
            // current when the click started, even if the field changes during the await.
            var guard = _mailGuard;
            long key = 0; int ench; long qty;
            // The item key is chosen in order: a stored resolved key if positive, else the typed
            // text as a numeric mainKey, else a name search that keeps only the top match.
            if (_mailResolvedKey is long resolved && resolved > 0) key = resolved;
            else
            {
                string rawItem = (TBMailItem.Text ?? string.Empty).Trim();
                // For example "12345" gives key 12345, while "0" or "-5" parse but fail the > 0
                // test and fall through to the name search because the text is not empty.
                if (long.TryParse(rawItem, out long numeric) && numeric > 0) key = numeric;
                else if (!string.IsNullOrEmpty(rawItem))
                {
                    // Only one result is requested; an empty result yields the default value,
                    // which fails the > 0 test and leaves key at 0 for the error below.
                    var hit = Quavilia.Libs.MarketItemNames.SearchKeys(rawItem, 1).FirstOrDefault();
                    if (hit > 0) key = hit;
                }
            }
            if (key <= 0) { TBMailResult.Text = "Pick an item (type a name and choose from the list, or paste a mainKey)."; TBMailResult.Foreground = (System.Windows.Media.Brush)FindResource("DialogError"); return; }
            // Bad input is corrected quietly rather than rejected: "abc" or "-2" for enchant
            // becomes 0, and "abc", "0" or "-3" for quantity becomes 1.
            if (!int.TryParse(TBMailEnch.Text, out ench) || ench < 0) ench = 0;
            if (!long.TryParse(TBMailQty.Text, out qty) || qty <= 0) qty = 1;

            // The button stays disabled across the await so a second click cannot start another
            // send, and the finally block re-enables it even if SendAsync throws.
            BtnSendMail.IsEnabled = false;
            try
            {
                // The callback shows interim messages in the neutral Text4 brush; the result lines
                // below then overwrite both the text and the colour.
                var r = await guard.SendAsync(target, null, key, ench, qty,
                    TBMailTitle.Text, TBMailContents.Text, msg => { TBMailResult.Text = msg; TBMailResult.Foreground = (System.Windows.Media.Brush)FindResource("Text4"); });
                TBMailResult.Foreground = r.Success ? (System.Windows.Media.Brush)FindResource("DialogSuccess") : (System.Windows.Media.Brush)FindResource("DialogError");
                TBMailResult.Text = r.Message ?? (r.Success ? "Sent." : "Failed.");
                // Deliveries are reloaded only after a successful send, once the result message is
                // already on screen.
                if (r.Success) await RefreshDeliveriesAsync();
            }
            finally { BtnSendMail.IsEnabled = true; }
        }

        /// <summary>
        /// Fills the stat tiles, top-items, top-donors and recent-audit lists from one dashboard
        /// call plus a donors call; a null dashboard returns early and leaves the previous values
        /// in place.
        /// </summary>
        private async Task RefreshDashboardAsync()
        {
            try
            {
                var stats = await ApiHandler.AdminGetDashboardAsync();
                if (stats == null) return;
                TBStatTotalUsers.Text = stats.TotalUsers.ToString("N0");
                TBStatActive7.Text = stats.ActiveLast7d.ToString("N0");
                TBStatActive30.Text = stats.ActiveLast30d.ToString("N0");
                TBStatPending.Text = stats.PendingDeliveries.ToString("N0");
                TBStatCirc.Text = stats.CashInCirculation.ToString("N0");
                TBStatIssued.Text = stats.LifetimeCashIssued.ToString("N0");
                TBStatPurch7.Text = stats.PurchasesLast7d.ToString("N0");
                TBStatRev7.Text = stats.RevenueLast7d.ToString("N0");
                // A null TopItems list sets ItemsSource to null and empties the view; N0 adds
                // group separators by current culture, e.g. 1234567 shows as "1,234,567" in en-US.
                LVTopItems.ItemsSource = stats.TopItems?.Select(t => new { t.Name, UnitsSold = t.UnitsSold.ToString("N0"), Revenue = t.Revenue.ToString("N0") }).ToList();
                // The donors fetch has its own try so a failure there is logged separately and the
                // audit list below is still filled.
                try
                {
                    var donors = await ApiHandler.GetTopDonorsAsync(20);
                    // Rank comes from the position in the returned list, starting at 1, so the
                    // server's order is taken as the ranking.
                    LVTopDonors.ItemsSource = donors?.Select((d, i) => new { Rank = (i + 1).ToString(), d.UserId, Nickname = d.Nickname ?? string.Empty, Total = DonationChart.FormatUsd(d.Total) }).ToList();
                }
                catch (Exception dx) { Logger.Warn("Top donors (admin) fetch failed", dx); }
                // Missing user ids show as an em dash, and UTC creation times are shown as local
                // time to the minute.
                LVAudit.ItemsSource = stats.RecentAuditEntries?.Select(a => new { When = a.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"), a.ActionType, ByUserId = a.ByUserId ?? "—", TargetUserId = a.TargetUserId ?? "—", Details = a.Details ?? "" }).ToList();
            }
            catch (Exception ex) { Logger.Warn("Dashboard refresh failed", ex); }
        }

        // ============================================================
        // TAB: Bans
        // ============================================================

        private async void BtnRefreshBans_Click(object sender, RoutedEventArgs e) => await RefreshBansAsync();

        /// <summary>
        /// Loads up to 500 bans into LVBans. Id is kept as a long property because
        /// BtnRemoveBan_Click takes it from a Tag and BtnUnbanSelected_Click reads it by
        /// reflection; a null ExpiresAt shows as "permanent".
        /// </summary>
        private async Task RefreshBansAsync()
        {
            try
            {
                var rows = await ApiHandler.AdminListBansAsync(500);
                LVBans.ItemsSource = rows?.Select(b => new
                {
                    b.Id,
                    Kind = b.Kind?.ToUpperInvariant(),
                    Value = b.Value,
                    Reason = b.Reason ?? string.Empty,
                    ByUserId = b.ByUserId ?? string.Empty,
                    CreatedDisplay = b.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                    ExpiresDisplay = b.ExpiresAt.HasValue ? b.ExpiresAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "permanent",
                }).ToList();
            }
            catch (Exception ex) { Logger.Warn("Bans refresh failed", ex); }
        }

        // Per-row Unban button handler.
        private async void BtnRemoveBan_Click(object sender, RoutedEventArgs e)
        {
            // The row's button Tag must hold a boxed long ban id; anything else makes the click do
            // nothing.
            if ((sender as FrameworkElement)?.Tag is not long id) return;
            var prompt = ThemedDialog.Show(this, "Remove this ban?", "Unban",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            if (prompt != System.Windows.MessageBoxResult.Yes) return;
            // The list is reloaded whether the removal succeeded or not, so it shows the server
            // state either way.
            var result = await ApiHandler.AdminRemoveBanAsync(id);
            if (!result.Success) ThemedDialog.Show(result.Message ?? "Failed.", "Unban", System.Windows.MessageBoxButton.OK);
            await RefreshBansAsync();
        }

        private void LVBans_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateBansActionsBar();

        // Selection bar is hidden when nothing's selected to keep the table clean.
        private void UpdateBansActionsBar()
        {
            // While a bulk unban runs, selection events are ignored so the progress text written
            // into TBBansSelected is not replaced by the count.
            if (_unbanningSelected) return;
            int n = LVBans.SelectedItems.Count;
            BansActionsBar.Visibility = n > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // One selection reads "1 ban selected", three read "3 bans selected"; with none the
            // bar is collapsed.
            TBBansSelected.Text = n == 1 ? "1 ban selected" : $"{n} bans selected";
        }
        private void BtnBansClearSelection_Click(object sender, RoutedEventArgs e) => LVBans.UnselectAll();

        // Multi-select bans (ctrl/shift-click the rows) and remove them one by one. Each selected row's kind
        // is shown in the confirm so the lot is reviewable.
        private async void BtnUnbanSelected_Click(object sender, RoutedEventArgs e)
        {
            if (_unbanningSelected) return;
            // Selected items are anonymous rows from RefreshBansAsync, so Id and Kind are read
            // through reflection, and any row whose Id is not a long is dropped.
            var rows = LVBans.SelectedItems.Cast<object>()
                .Select(o => (Id: o.GetType().GetProperty("Id")?.GetValue(o), Kind: o.GetType().GetProperty("Kind")?.GetValue(o) as string))
                .Where(r => r.Id is long)
                .Select(r => ((long)r.Id!, r.Kind))
                .ToList();
            if (rows.Count == 0) return;
            // Builds a per-kind tally sorted by kind, e.g. two IP rows and one HWID row give "1×
            // HWID, 2× IP"; a null kind counts as "?".
            var kinds = rows.GroupBy(r => r.Kind ?? "?").OrderBy(g => g.Key).Select(g => $"{g.Count()}× {g.Key}");
            string confirmMsg = (rows.Count == 1 ? "Remove this ban?" : $"Remove these {rows.Count} bans?")
                + "\n    " + string.Join(", ", kinds);
            var confirm = ThemedDialog.Show(this, confirmMsg, "Unban", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            if (confirm != System.Windows.MessageBoxResult.Yes) return;

            // The flag blocks a second bulk run through the early return above, and it freezes the
            // selection bar until the finally block clears it.
            _unbanningSelected = true;
            BtnUnbanSelected.IsEnabled = false;
            int removed = 0;
            string? firstError = null;
            try
            {
                // Removals run one at a time and each is awaited; a failure does not stop the
                // loop, and only the first failure message is kept.
                for (int i = 0; i < rows.Count; i++)
                {
                    TBBansSelected.Text = $"Removing {i + 1} of {rows.Count}…";
                    var r = await ApiHandler.AdminRemoveBanAsync(rows[i].Item1);
                    if (r.Success) removed++;
                    else if (firstError == null) firstError = r.Message ?? "Failed.";
                }
            }
            finally
            {
                _unbanningSelected = false;
                BtnUnbanSelected.IsEnabled = true;
            }
            // The warning appears only if at least one removal failed, e.g. five selected with
            // three removed gives "Removed 3 of 5 bans. The rest failed:" followed by the first
            // error.
            if (removed < rows.Count)
                ThemedDialog.Show(this, $"Removed {removed} of {rows.Count} bans. The rest failed: {firstError}", "Unban",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            await RefreshBansAsync();
            // Called explicitly because selection updates were ignored during the loop; it
            // recomputes the bar from whatever is selected after the reload.
            UpdateBansActionsBar();
        }

        // Lists the account's device / HWID bans and offers to remove the ones that match only this account;
        // bans that also match other accounts are kept. afterUnban only changes the wording and stays quiet
        // when nothing needs clearing.
        private async Task ClearDeviceBansFlowAsync(Guid accountId, string userId,
            bool afterUnban = false)
        {
            List<Quavilia.Libs.Newton.AdminAccountDeviceBan>? bans;
            // A thrown exception is logged and treated the same as a null result, so both lead to
            // the failure branch below.
            try { bans = await ApiHandler.AdminListAccountDeviceBansAsync(accountId); }
            catch (Exception ex) { Logger.Warn("Device-ban list failed", ex); bans = null; }
            if (bans == null)
            {
                // With afterUnban set, failures and empty results return without any dialog.
                if (!afterUnban) ThemedDialog.Show(this, "Couldn't load this account's device bans. See the launcher log.",
                    "HWID bans", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            if (bans.Count == 0)
            {
                if (!afterUnban) ThemedDialog.Show(this, "No device / HWID bans on file for this account.",
                    "HWID bans", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            // Summarises the bans per kind, sorted by kind, in the same "N× KIND" form used by the
            // bulk unban prompt.
            var kinds = bans.GroupBy(b => b.Kind).OrderBy(g => g.Key).Select(g => $"{g.Count()}× {g.Key}");
            int shared = bans.Count(b => b.Shared);      // also match OTHER accounts → left alone
            // For example four bans with one shared leave three that belong only to this account.
            int own = bans.Count - shared;
            var msg = new StringBuilder();
            msg.Append(afterUnban
                ? $"{userId} is unbanned, but still has {bans.Count} device / HWID ban(s) on file:\n"
                : $"{userId} has {bans.Count} device / HWID ban(s) on file:\n");
            msg.Append("    ").Append(string.Join(", ", kinds)).Append("\n\n");
            if (shared > 0)
            {
                msg.Append($"{shared} of them also match OTHER accounts (e.g. a shared IP) and will be KEPT, ");
                msg.Append("so you don't unblock someone else — remove those from the Bans tab if you really mean to.\n\n");
                // If every ban is shared, only an informational dialog is shown and the method
                // returns without asking to clear anything.
                if (own == 0)
                {
                    msg.Append("That leaves nothing safe to clear automatically.");
                    ThemedDialog.Show(this, msg.ToString(), "Clear HWID bans",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
                msg.Append($"Remove the {own} ban(s) unique to this account now?");
            }
            else msg.Append("Remove them all now? Nobody else matches these, so only this device is affected.");
            if (ThemedDialog.Show(this, msg.ToString(), "Clear HWID bans",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;

            // Only the account id and null are passed, not a list of bans; the counts above only
            // shape the wording of the prompt.
            var r = await ApiHandler.AdminClearAccountDeviceBansAsync(accountId, null);
            ThemedDialog.Show(this, r.Message ?? (r.Success ? "Done." : "Failed."),
                "Clear HWID bans", System.Windows.MessageBoxButton.OK,
                r.Success ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
            // On success both the bans table and this account's profile are reloaded so they match
            // the server.
            if (r.Success) { await RefreshBansAsync(); await ReloadProfileAsync(accountId); }
        }

        // ============================================================
        // TAB: Audit Log (extended search)
        // ============================================================

        private async Task RefreshAuditAsync()
        {
            // Populate facet dropdowns once. Manual entry is still allowed in the editable combobox in case
            // the user is searching for an action that isn't listed.
            try
            {
                // Each facet box is filled only while empty, so later refreshes do not add
                // duplicates; the sentinel entry is added and selected before the server list
                // arrives.
                if (CBAuditAction.Items.Count == 0)
                {
                    CBAuditAction.Items.Add("(any action)");
                    CBAuditAction.SelectedIndex = 0;
                    var types = await ApiHandler.AdminGetAuditActionTypesAsync();
                    if (types != null) foreach (var t in types) CBAuditAction.Items.Add(t);
                }
                if (CBAuditBy.Items.Count == 0)
                {
                    CBAuditBy.Items.Add("(anyone)");
                    CBAuditBy.SelectedIndex = 0;
                    var users = await ApiHandler.AdminGetAuditByUsersAsync();
                    if (users != null) foreach (var u in users) CBAuditBy.Items.Add(u);
                }
                // The search runs after the facets so it reads the sentinel selections rather than
                // empty boxes.
                await RunAuditSearch();
            }
            catch (Exception ex) { Logger.Warn("Audit refresh failed", ex); }
        }

        private async Task RunAuditSearch()
        {
            try
            {
                // A selected item wins; otherwise the typed text of the editable box is used, and
                // only the sentinel entry becomes null, so empty typed text is sent as an empty
                // string.
                string? action = CBAuditAction.SelectedItem as string ?? CBAuditAction.Text;
                if (action == "(any action)") action = null;
                string? by = CBAuditBy.SelectedItem as string ?? CBAuditBy.Text;
                if (by == "(anyone)") by = null;
                // Each bound is converted to UTC on its own; a blank or unreadable box sends null
                // for that bound.
                var from = ParseLocalToUtc(TBAuditFrom.Text);
                var to = ParseLocalToUtc(TBAuditTo.Text);
                // Only the first page is requested: at most 500 rows from offset 0.
                var rows = await ApiHandler.AdminSearchAuditAsync(action, by, TBAuditTarget.Text?.Trim(), TBAuditKeyword.Text?.Trim(), from, to, 500, 0);
                LVAuditFull.ItemsSource = rows?.Select(a => new { When = a.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), a.ActionType, ByUserId = a.ByUserId ?? "—", TargetUserId = a.TargetUserId ?? "—", Details = a.Details ?? string.Empty }).ToList();
            }
            catch (Exception ex) { Logger.Warn("Audit search failed", ex); }
        }

        // Parse a "yyyy-MM-dd" textbox as local time into UTC. Returns null for blank or unparseable
        // values so the API query simply omits that bound.
        private static DateTime? ParseLocalToUtc(string? s)
        {
            // Blank or whitespace input gives null before any parsing is tried.
            if (string.IsNullOrWhiteSpace(s)) return null;
            // The text is read in the current culture and treated as local time, so local midnight
            // in a UTC+2 zone becomes 22:00 UTC on the previous day.
            if (DateTime.TryParse(s.Trim(), System.Globalization.CultureInfo.CurrentCulture,
                    System.Globalization.DateTimeStyles.AssumeLocal, out var dt))
                return dt.ToUniversalTime();
            return null;
        }

        private async void BtnAuditSearch_Click(object sender, RoutedEventArgs e) => await RunAuditSearch();

        private void BtnAuditReset_Click(object sender, RoutedEventArgs e)
        {
            // Index 0 is the sentinel entry, which RunAuditSearch maps to no filter; the reset
            // does not run a new search.
            CBAuditAction.SelectedIndex = 0;
            CBAuditBy.SelectedIndex = 0;
            TBAuditTarget.Text = string.Empty;
            TBAuditKeyword.Text = string.Empty;
            TBAuditFrom.Text = string.Empty;
            TBAuditTo.Text = string.Empty;
        }

        // Export the currently-displayed audit rows to CSV at a location the user picks.
        private void BtnAuditExport_Click(object sender, RoutedEventArgs e)
        {
            // Every field is wrapped in quotes and inner quotes are doubled, e.g. say "hi" becomes
            // "say ""hi"""; null becomes an empty quoted field.
            static string CsvEsc(object? v) { var s = v?.ToString() ?? ""; return "\"" + s.Replace("\"", "\"\"") + "\""; }
            try
            {
                // Exports exactly the rows currently bound to the list, and ItemsSource is null
                // until a search has run.
                var src = LVAuditFull.ItemsSource as System.Collections.IEnumerable;
                if (src == null) { ThemedDialog.Show("Run a search first.", "Export"); return; }
                var dlg = new Microsoft.Win32.SaveFileDialog { FileName = $"audit-{DateTime.Now:yyyyMMdd-HHmmss}.csv", Filter = "CSV (*.csv)|*.csv" };
                if (dlg.ShowDialog() != true) return;
                // StreamWriter creates the chosen file or overwrites an existing one.
                using var sw = new System.IO.StreamWriter(dlg.FileName);
                sw.WriteLine("when,action,by,target,details");
                foreach (var item in src)
                {
                    // Properties are looked up by name on the anonymous row type built in
                    // RunAuditSearch; a renamed property makes First throw, which the catch below
                    // reports as a failed export.
                    var p = item!.GetType().GetProperties();
                    sw.WriteLine(string.Join(",",
                        CsvEsc(p.First(x => x.Name == "When").GetValue(item)),
                        CsvEsc(p.First(x => x.Name == "ActionType").GetValue(item)),
                        CsvEsc(p.First(x => x.Name == "ByUserId").GetValue(item)),
                        CsvEsc(p.First(x => x.Name == "TargetUserId").GetValue(item)),
                        CsvEsc(p.First(x => x.Name == "Details").GetValue(item))));
                }
                ThemedDialog.Show($"Saved {dlg.FileName}", "Export");
            }
            catch (Exception ex) { Logger.Warn("Audit CSV export failed", ex); ThemedDialog.Show("Export failed.", "Export"); }
        }

        // ============================================================
        // TAB: Chat Log
        // ============================================================

        private async Task RefreshChatLogAsync()
        {
            // Rebinds the list to the shared collection and zeroes the cursor before the first
            // pull, so the new batch is not appended to older rows.
            _chatRows.Clear();
            LVChat.ItemsSource = _chatRows;
            _chatCursor = 0;
            await PullChatBatch();
        }

        // A date range or keyword makes this a search rather than following the newest chat.
        private bool IsChatSearchActive() =>
            DPChatFrom != null && DPChatFrom.SelectedDate.HasValue
            || DPChatTo != null && DPChatTo.SelectedDate.HasValue
            || !string.IsNullOrWhiteSpace(TBChatKeyword?.Text);

        private async void BtnChatSearch_Click(object sender, RoutedEventArgs e)
        {
            // The tail is stopped only when a date or keyword is set; a plain re-run with no
            // filters leaves auto-tail running.
            if (IsChatSearchActive()) StopChatTail();      // see IsChatSearchActive(): the two modes don't mix
            _chatRows.Clear(); _chatCursor = 0L;
            await PullChatBatch();
        }
        private async void BtnChatClear_Click(object sender, RoutedEventArgs e)
        {
            // Clears every search filter and reloads, but does not restart auto-tail if it was
            // stopped earlier.
            DPChatFrom.SelectedDate = null;
            DPChatTo.SelectedDate = null;
            TBChatKeyword.Text = "";
            _chatRows.Clear(); _chatCursor = 0L;
            await PullChatBatch();
        }
        private async void TBChatPlayer_KeyDown(object sender, KeyEventArgs e)
        {
            // Unlike the keyword box this does not stop the tail, because the player filter is not
            // part of IsChatSearchActive.
            if (e.Key == Key.Return) { _chatRows.Clear(); _chatCursor = 0; await PullChatBatch(); }
        }
        private async void TBChatKeyword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (IsChatSearchActive()) StopChatTail();
                _chatRows.Clear(); _chatCursor = 0; await PullChatBatch();
            }
        }
        /// <summary>
        /// Events raised before the window has loaded, or before LVChat exists, are ignored by the
        /// guard below.
        /// </summary>
        private async void CBChatType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Filter changed — reset the cursor so the backend re-pages from the start with the new typeFilter.
            if (!IsLoaded || LVChat == null) return;
            _chatRows.Clear();
            _chatCursor = 0;
            await PullChatBatch();
        }
        private void CBChatAutoTail_Click(object sender, RoutedEventArgs e)
        {
            // Checking the box while a search is active is undone at once, with a message
            // explaining why.
            if (CBChatAutoTail.IsChecked == true && IsChatSearchActive())
            {   // auto-tail polls "the newest chat" and WOULD blow away date scope / search results every
                // tick, discarding the historical page the operator came to read — refuse and say why
                CBChatAutoTail.IsChecked = false;
                ThemedDialog.Show("Clear the date range and keyword first — auto-tail follows new chat as it arrives.",
                    "Auto-tail", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            if (CBChatAutoTail.IsChecked == true)
            {
                // The timer is created and its Tick handler attached only once, so turning tail
                // off and on again does not stack handlers; each tick pulls a batch every 3
                // seconds.
                if (_chatTimer == null)
                {
                    _chatTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                    _chatTimer.Tick += async (_, _) => await PullChatBatch();
                }
                _chatTimer.Start();
            }
            else { StopChatTail(); }
        }
        private void StopChatTail()
        {
            // Any error from stopping the timer is swallowed, and the box is unchecked so the UI
            // matches when search handlers stop the tail.
            try { _chatTimer?.Stop(); } catch { }
            if (CBChatAutoTail != null) CBChatAutoTail.IsChecked = false;
        }

        // Right-click on a chat row — mute / unmute the sender or open their profile, depending on permissions.
        private void LVChat_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The clicked element is resolved to its row item through Ancestor, and nothing
            // happens unless a row with a data context is found.
            var row = Ancestor<ListViewItem>(e.OriginalSource as DependencyObject);
            if (row?.DataContext == null) return;
            // UserNo is read from the row by name; a value of zero or less returns before the
            // event is marked handled.
            long userNo = RowValue<long>(row.DataContext, "UserNo");
            if (userNo <= 0) return;   // no sender account to act on (rare)
            // Marking the event handled stops it from travelling further once a real sender has
            // been found.
            e.Handled = true;
            // The row under the pointer is selected so the operator can see which line the menu
            // applies to.
            LVChat.SelectedItem = row.DataContext;
            // Without a nickname the sender appears as "#" plus the number, e.g. "#4521".
            string who = RowValue<string>(row.DataContext, "Nickname") ?? "#" + userNo;
            var menu = new ContextMenu { PlacementTarget = LVChat };
            // Items are added per permission string checked by Can; if neither check passes the
            // menu stays empty and is never opened.
            if (Can("chat.mute"))
            {
                Item($"Mute {who}…", () => MuteRowMuteAsync(userNo, who));
                Item($"Unmute {who}", () => MuteRowUnmuteAsync(userNo, who));
                menu.Items.Add(new Separator());
            }
            if (Can("players.view"))
                Item("Open profile", () => MuteRowOpenProfileAsync(userNo, who));
            if (menu.Items.Count == 0) return;
            menu.IsOpen = true;

            // Local helper that adds a menu item whose click handler awaits the given asynchronous
            // action.
            void Item(string header, Func<Task> run)
            {
                var mi = new MenuItem { Header = header };
                mi.Click += async (_, _) => await run();
                menu.Items.Add(mi);
            }
        }
    }
}
