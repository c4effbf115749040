/*
 * Builds the three purchase sections of an admin's user profile panel and handles the Discord
 * "require link" toggle. The cash shop, Buy from Server and in-game Pearl Shop histories are
 * requested together and awaited once. Each result becomes a title with a count, followed by a red
 * note if it failed, a "None." note if empty, or a framed table. Only the cash shop table gets a
 * refund button, which runs several checks before handing off to RefundFlow. The Discord toggle
 * asks for confirmation, sends the new setting and then reloads the settings from the server so
 * the checkbox matches them.
 */
using Quavilia.Libs;
using static Quavilia.Libs.Newton;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Quavilia.Windows
{
    public partial class AdminWindow : Window
    {
        /// <summary>
        /// Sections are appended to SPUserDetail in a fixed order. The stale callback is checked
        /// after every await, so a profile that was replaced during loading gets no rows added.
        /// </summary>
        private async System.Threading.Tasks.Task FillProfilePurchasesAsync(Quavilia.Libs.Newton.AdminUserDetail d, System.Func<bool> stale)
        {
            var id = d.AccountId;
            var cashTask = ApiHandler.AdminGetUserPurchasesAsync(id, 100);
            var bfsTask = ApiHandler.AdminServerShopPurchasesAsync(id, 100);
            var inGameTask = ApiHandler.AdminGetUserInGamePurchasesAsync(id, 100);
            // If any task fails, WhenAll throws; the exception is only logged. Each section then
            // checks its own task's status, so one failed request doesn't hide the other two.
            try { await System.Threading.Tasks.Task.WhenAll(cashTask, bfsTask, inGameTask); } catch (Exception ex) { Logger.Debug($"Profile purchases: {ex.Message}"); }
            if (stale()) return;

            // A faulted task yields null, which gives a null count in the title and the red
            // "Couldn't load" note.
            var cash = cashTask.Status == TaskStatus.RanToCompletion ? cashTask.Result : null;
            SPUserDetail.Children.Add(SectionTitle("Cash shop", cash?.Count.ToString()));
            if (cash == null) SPUserDetail.Children.Add(Note("Couldn't load cash shop purchases.", "RedBrush"));
            else if (cash.Count == 0) SPUserDetail.Children.Add(Note("None.", "Text4"));
            else
            {
                // Id is kept on each row without a column so the refund handler can find the
                // purchase. A refund date takes precedence over the delivery status, and a missing
                // status shows as a dash.
                var cashRows = cash.Select(x => new
                    {
                        Id = x.Id,
                        When = x.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                        Item = x.ItemName,
                        Qty = x.Quantity.ToString("N0"),
                        Price = x.PricePaid.ToString("N0"),
                        Status = x.RefundedAt is not null ? "Refunded" : (x.DeliveryStatus ?? "—")
                    })
                    .ToList();
                // Each tuple pairs a column header with a row property name and a width.
                var lv = MakeTable(cashRows, RowsHeight(cashRows.Count), ("When", "When", 140), ("Item", "Item", 360), ("Qty", "Qty", 80), ("Price", "Price", 120), ("Status", "Status", 200));
                SPUserDetail.Children.Add(Framed(lv));
                var refund = new Button { Content = "Refund selected", Style = (Style)FindResource("DialogSecondaryButton"), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
                // The handler captures this cash list and this table. Its checks run in order: a
                // row is selected, the purchase isn't already refunded, and it was delivered.
                refund.Click += (_, __) =>
                {
                    // The rows are projections, so the purchase is found again in the list by its Id.
                    var sel = lv.SelectedItem == null ? null : cash.FirstOrDefault(x => x.Id == RowValue<Guid>(lv.SelectedItem, "Id"));
                    if (sel is null) { ThemedDialog.Show(this, "Select a purchase first.", "Refund", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                    if (sel.RefundedAt is not null) { ThemedDialog.Show(this, "That purchase is already refunded.", "Refund", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                    // The comparison with true rejects a null status as well as a non-DONE one.
                    // For example, "done_ok" passes, while "PENDING" or null shows the message.
                    if (sel.DeliveryStatus?.StartsWith("DONE", StringComparison.OrdinalIgnoreCase) != true)
                    { ThemedDialog.Show(this, $"{sel.ItemName} never got delivered ({sel.DeliveryStatus ?? "status unknown"}) — not refunding; fix the delivery instead.", "Refund", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                    // RefundFlow confirms, refunds and reloads the profile so the list shows it as Refunded.
                    RefundFlow(lv, id);
                };
                SPUserDetail.Children.Add(refund);
            }

            var bfs = bfsTask.Status == TaskStatus.RanToCompletion ? bfsTask.Result : null;
            SPUserDetail.Children.Add(SectionTitle("Buy from Server", bfs?.Count.ToString()));
            if (bfs == null) SPUserDetail.Children.Add(Note("Couldn't load Buy from Server purchases.", "RedBrush"));
            else if (bfs.Count == 0) SPUserDetail.Children.Add(Note("None.", "Text4"));
            else
            {
                // Item names are loaded only when there are rows to show. This await is why stale
                // is checked again.
                await MarketItemNames.EnsureLoadedAsync();
                if (stale()) return;
                // An unknown MainKey such as 1234 shows as "#1234". A SubKey above zero appends
                // the enchant label after two spaces.
                var bfsRows = bfs.Select(x => new
                    {
                        When = x.PurchasedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                        Item = (MarketItemNames.Lookup(x.MainKey) ?? $"#{x.MainKey}") + (x.SubKey > 0 ? "  " + EnchantNames.LabelFor(x.MainKey, x.SubKey) : ""),
                        Qty = x.Quantity.ToString("N0"),
                        Each = x.UnitPrice.ToString("N0"),
                        Spent = x.Spent.ToString("N0")
                    })
                    .ToList();
                SPUserDetail.Children.Add(Framed(MakeTable(bfsRows, RowsHeight(bfsRows.Count), ("When", "When", 140), ("Item", "Item", 360), ("Qty", "Qty", 80), ("Each", "Each", 140), ("Spent silver", "Spent", 180))));
            }

            var ig = inGameTask.Status == TaskStatus.RanToCompletion ? inGameTask.Result : null;
            SPUserDetail.Children.Add(SectionTitle("Pearl Shop in game", ig?.Count.ToString()));
            if (ig == null) SPUserDetail.Children.Add(Note("Couldn't load in-game purchases.", "RedBrush"));
            else if (ig.Count == 0) SPUserDetail.Children.Add(Note("None.", "Text4"));
            else
            {
                // An empty product name falls back to "#" plus CashProductNo. GiftTo is filled
                // only for gifts that name a recipient character.
                var inGameRows = ig.Select(x => new
                    {
                        When = x.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                        Item = string.IsNullOrWhiteSpace(x.ProductName) ? $"#{x.CashProductNo}" : x.ProductName,
                        Qty = x.Quantity.ToString("N0"),
                        Price = x.TotalPrice.ToString("N0"),
                        Character = string.IsNullOrWhiteSpace(x.CharacterName) ? "—" : x.CharacterName,
                        GiftTo = x.IsGift && !string.IsNullOrWhiteSpace(x.ToCharacterName) ? x.ToCharacterName : ""
                    })
                    .ToList();
                SPUserDetail.Children.Add(Framed(MakeTable(inGameRows, RowsHeight(inGameRows.Count), ("When", "When", 140), ("Item", "Item", 300), ("Qty", "Qty", 70), ("Price", "Price", 100), ("Character", "Character", 160), ("Gift to", "GiftTo", 130))));
            }
        }

        private void TBDscRequireLink_Click(object sender, RoutedEventArgs e) => OnRequireLinkChanged();

        /// <summary>
        /// WPF has already flipped the checkbox when this runs, so on is the requested new state.
        /// Declining the dialog puts the checkbox back.
        /// </summary>
        private async void OnRequireLinkChanged()
        {
            bool on = TBDscRequireLink.IsChecked == true;
            var s = _dscSettings;
            // The unlinked counts appear only when the cached settings exist and UnlinkedPlayers
            // is above zero.
            string affectsText = $"Require a linked Discord to download and play?\n\n" + (s is not null && s.UnlinkedPlayers > 0 ? $"{s.UnlinkedPlayers:N0} player account(s) aren't linked yet ({s.UnlinkedRecentPlayers:N0} active in the last two weeks). " : "") + "They'll be walked through linking the next time they click UPDATE or PLAY, and can't download or play until they do. Staff are exempt.";
            string msg = on ? affectsText : "Stop requiring a linked Discord?\n\nEveryone will be able to download and play without one again.";
            if (ThemedDialog.Show(this, msg, "Discord", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) { TBDscRequireLink.IsChecked = !on; return; }
            // The toggle stays disabled until the finally block has reloaded the settings.
            TBDscRequireLink.IsEnabled = false;
            // A result without a message falls back to "Done." or "Failed." based on Success.
            try { var r = await Quavilia.Libs.ApiHandler.AdminSetDiscordRequireLinkAsync(on); ThemedDialog.Show(this, r.Message ?? (r.Success ? "Done." : "Failed."), "Discord", MessageBoxButton.OK, r.Success ? MessageBoxImage.Information : MessageBoxImage.Warning); }
            finally
            {
                // This runs even if the set request throws. If the reload returns null, the
                // checkbox goes back to the cached RequireLink value, or false if nothing is
                // cached, and is enabled again here. Otherwise the fresh settings go to
                // ApplyRequireLink.
                var fresh = await Quavilia.Libs.ApiHandler.AdminGetDiscordSettingsAsync();
                if (fresh is not null) ApplyRequireLink(fresh); else { TBDscRequireLink.IsChecked = _dscSettings?.RequireLink ?? false; TBDscRequireLink.IsEnabled = true; }
            }
        }
    }
}
