/*
 * Admin window helpers that back the tile buttons, right-click menus and list handlers. Kick,
 * mute, cash and refund flows ask through ThemedDialog first, call ApiHandler, pass the result to
 * Report, then refresh the user list or the open profile. Alt-link text is built from a
 * Guid-to-name map, and alt, device-change and mute-result menus are filled through small builders
 * that wrap Func<Task> actions. Copy actions put text on the clipboard and show a toast.
 * DetailStale reads the shared _userDetailRenderToken and _profile fields so that an async profile
 * render can stop once it is out of date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Quavilia.Windows
{
    public partial class AdminWindow : Window
    {
        #region Helpers
        // Kick from a family tile: confirm, kick, then refresh the live list.
        private async Task KickUserFromGame(Guid accountId, string family)
        {
            // Any answer other than Yes, including closing the dialog, returns before a request is
            // sent.
            if (ThemedDialog.Show(this, "Kick " + family + "? Their game closes within a few seconds.",
                "Kick", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            Report(await ApiHandler.AdminKickAsync(accountId), "Kick");
            // The live list is refreshed after every kick attempt, whether it succeeded or failed.
            await RefreshUsersAsync();
        }

        // Mute from a family tile; nothing to do without a character in game.
        private async Task MuteUserFromGame(int? gameUserNo, string family)
        {
            // With no in-game user number the call silently does nothing, with no dialog shown.
            if (gameUserNo.HasValue) await MuteFlowAsync(gameUserNo.Value, family);
        }

        // Account names for a link's ids; "?" where the name isn't known.
        private static string AltNames(Dictionary<Guid, string> names, IEnumerable<Guid> ids) =>
            string.Join(", ", (ids ?? Enumerable.Empty<Guid>()).Select(id => names.TryGetValue(id, out string n) ? n : "?"));

        /// <summary>
        /// Only the Kind part of the tuple is compared.
        /// </summary>
        private static bool AltHasKind(List<AltLink> links, (string Kind, string Label) k) =>
            links.Any(l => l.Kind == k.Kind);

        // "hardware" shows its label alone; other kinds add the single value or a count.
        private static string AltKindSummary(List<AltLink> links, (string Kind, string Label) k)
        {
            List<AltLink> matching = links.Where(l => l.Kind == k.Kind).ToList();
            // Hardware returns its bare label however many links match, so the list built above
            // goes unused for it.
            if (k.Kind == "hardware") return k.Label;
            // For example, two links of one kind labelled "IP" give "IP ×2", while a single link
            // gives "IP " plus its AltShort text.
            return k.Label + " " + (matching.Count == 1 ? AltShort(matching[0].Kind, matching[0].Value) : "×" + matching.Count);
        }

        /// <summary>
        /// Expects AccountId to be a key in names and InGameServerNo to be set, because the indexer
        /// and .Value throw otherwise.
        /// </summary>
        private static string AltInGame(Dictionary<Guid, string> names, AltAccount a) =>
            names[a.AccountId] + " on " + GameNames.Server(a.InGameServerNo.Value);

        /// <summary>
        /// Account names come from AltNames, so ids missing from names show as "?".
        /// </summary>
        private static string AltLinkLine(Dictionary<Guid, string> names, AltLink l) =>
            AltKindLabel(l.Kind) + " " + l.Value + ": " + AltNames(names, l.Accounts);

        private void AltRow_Menu(ContextMenu menu, string header, Func<Task> act)
        {
            var m = new MenuItem { Header = header };
            // The handler awaits the action, so each click starts its own run of act.
            m.Click += async (_, _) => await act();
            menu.Items.Add(m);
        }

        private Task AltRowOpenProfileAsync(AltRowView row) => OpenUserFromAsync("alts", row.AccountId, row.Title);

        private Task AltRowCopyLogin(AltRowView row)
        {
            try
            {
                // Any exception from the clipboard is caught and dropped, so a failed copy simply
                // shows no toast.
                Clipboard.SetText(row.Login);
                Toast("Login copied.", "GreenBright");
            }
            catch { }
            // Returns a finished task so these synchronous copies fit the Func<Task> menu action.
            return Task.CompletedTask;
        }

        private Task AltRowCopyId(AltRowView row)
        {
            try
            {
                Clipboard.SetText(row.AccountId.ToString());
                Toast("Account ID copied.", "GreenBright");
            }
            catch { }
            return Task.CompletedTask;
        }

        // Device change right-click menu: account profile, mark as reviewed, copy HWIDs/IPs.
        private void HwidRow_Open(ContextMenu menu, string header, Func<Task> act, bool enabled = true)
        {
            // A disabled item is greyed out and cannot be clicked.
            var m = new MenuItem { Header = header, IsEnabled = enabled };
            m.Click += async (_, _) => await act();
            menu.Items.Add(m);
        }

        private Task HwidRowOpenProfileAsync(HwidChange c, HwidChangeView v) =>
            OpenUserFromAsync("hwidchanges", c.AccountId, v.Title);

        /// <summary>
        /// The single id is wrapped in an array because MarkHwidSeenAsync takes a batch of ids.
        /// </summary>
        private Task HwidRowMarkSeenAsync(HwidChange c) => MarkHwidSeenAsync(new long[] { c.Id });

        private Task HwidRowCopyHwids(HwidChange c)
        {
            try
            {
                // Missing ends get placeholder text; a null FromHwid with ToHwid "ABC" copies
                // "(not on file) → ABC".
                Clipboard.SetText((c.FromHwid ?? "(not on file)") + " → " + (c.ToHwid ?? "(not on file)"));
                Toast("HWIDs copied.", "GreenBright");
            }
            catch { }
            return Task.CompletedTask;
        }

        private Task HwidRowCopyIps(HwidChange c)
        {
            try
            {
                Clipboard.SetText((c.FromIp ?? "(not recorded)") + " → " + (c.ToIp ?? "(not recorded)"));
                Toast("Addresses copied.", "GreenBright");
            }
            catch { }
            return Task.CompletedTask;
        }

        // Shop filters by category and subcategory.
        private static Func<AdminShopItem, bool> InCategory(AdminCategory cat) => i => i.CategoryId == cat.Id;

        /// <summary>
        /// These predicates are built per category or subcategory and match by id only.
        /// </summary>
        private static Func<AdminSubcategory, bool> SubOf(AdminCategory cat) => s => s.CategoryId == cat.Id;

        private static Func<AdminShopItem, bool> InSubcategory(AdminSubcategory sub) => i => i.SubCategoryId == sub.Id;

        private void ResultRow_Menu(ContextMenu menu, string header, Func<Task> act)
        {
            var m = new MenuItem { Header = header };
            m.Click += async (_, _) => await act();
            menu.Items.Add(m);
        }

        private Task MuteRowMuteAsync(long userNo, string who) => MuteFlowAsync(userNo, who);

        private Task MuteRowUnmuteAsync(long userNo, string who) => UnmuteFlowAsync(userNo, who);

        private Task MuteRowOpenProfileAsync(long userNo, string who) => OpenProfileByGameUserNoAsync(userNo, who);

        // True once another render has started or the open profile changed.
        private Func<bool> DetailStale(int token, AdminUserDetail d) =>
            () => token != _userDetailRenderToken || !ReferenceEquals(_profile, d);

        // "just now", "5m ago", "3h ago", "4d ago" or the date.
        private static string Ago(DateTime t) => AmountParse.RelativeTime(t);

        // One label/value column of the cash tile.
        private FrameworkElement Stat(string label, string value, int col)
        {
            // A small muted label sits above a larger gold value in the monospace font from the
            // window resources.
            var panel = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = label, Foreground = Res("Text4"), FontSize = 11 },
                    new TextBlock { Text = value, Foreground = Res("GoldBrush"), FontSize = 17, FontWeight = FontWeights.SemiBold, FontFamily = (FontFamily)FindResource("FontMono"), Margin = new Thickness(0, 2, 0, 0) }
                }
            };
            // The column setting only takes effect once the caller adds the panel to a Grid.
            Grid.SetColumn(panel, col);
            return panel;
        }

        // Set an absolute balance; the server takes the difference as a grant.
        private async void SetCashFlow(Button setBtn, TextBox box, int current, AdminUserDetail d, Guid id)
        {
            // Returns at once if the button is disabled, which is the case while an earlier
            // request is still running.
            if (!setBtn.IsEnabled) return;
            // Holding the value to 0..int.MaxValue keeps the int casts below from wrapping.
            if (!AmountParse.TryParse(box.Text, out long value) || value < 0 || value > int.MaxValue)
            {
                ThemedDialog.Show(this, "Enter a balance of 0 or more, like 5000 or 1.5m.", "Cash", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            // The server takes a grant, so the difference is sent: current 5000 and a new value of
            // 8000 give +3000, and a new value of 2000 gives -3000.
            int delta = (int)value - current;
            // An unchanged balance sends nothing.
            if (delta == 0) return;
            if (ThemedDialog.Show(this, string.Format("Change {0}'s cash from {1:N0} to {2:N0}?", d.UserId, current, (int)value),
                "Cash", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // The button is re-enabled only on failure; on success it stays disabled while
            // AfterProfileChangeAsync runs.
            setBtn.IsEnabled = false;
            ApiResult r = await ApiHandler.AdminGrantCashAsync(id, delta, string.Format("Admin set balance {0:N0} -> {1:N0}", current, (int)value), 0L);
            if (!r.Success)
            {
                setBtn.IsEnabled = true;
                Report(r, "Cash");
                return;
            }
            await AfterProfileChangeAsync(id);
        }

        // Enter in the box clicks its button.
        private static void MuteAdd_Search(Button btn, KeyEventArgs e)
        {
            // Raising ClickEvent runs the button's Click handlers, and marking Enter handled keeps
            // the key from being processed further.
            if (e.Key == Key.Enter) { e.Handled = true; btn.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); }
        }

        private async void RefundFlow(ListView lv, Guid id)
        {
            if (lv.SelectedItem == null) { ThemedDialog.Show(this, "Pick a purchase first.", "Refund"); return; }
            // A row with no readable Id gives Guid.Empty, which makes the next line return without
            // a message.
            Guid purchaseId = RowValue<Guid>(lv.SelectedItem, "Id", default(Guid));
            if (purchaseId == Guid.Empty) return;
            if (ThemedDialog.Show(this, "Refund this purchase? They get the cash back.", "Refund",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            ApiResult r = await ApiHandler.AdminRefundPurchaseAsync(purchaseId);
            Report(r, "Refund");
            // Unlike a kick, the profile is reloaded only when the refund succeeded.
            if (r.Success) await AfterProfileChangeAsync(id);
        }

        // Offer to clear a user's device / HWID bans.
        private async void ShowProfileHwids(AdminUserDetail d) => await ClearDeviceBansFlowAsync(d.AccountId, d.UserId, false);

        private async void ResultsList_Open(ListView lv)
        {
            if (lv.SelectedItem == null) return;
            Guid id = RowValue<Guid>(lv.SelectedItem, "AccountId", default(Guid));
            // The row's UserId, or null when it has none, is passed along with the account id.
            if (id != Guid.Empty) await OpenProfileAsync(id, RowValue<string>(lv.SelectedItem, "UserId", null));
        }

        private void CrashList_Open(ListView lv)
        {
            // Selected rows of any other type are ignored.
            if (lv.SelectedItem is LaunchCrashView c) ShowCrash(c.Inner);
        }
        #endregion
    }
}
