/*
 * Fills one modal dialog with either a stored trade proposal or a live trade session, then blocks
 * in ShowDialog until the window closes. Each static entry point builds the window and fills its
 * text blocks and its two item lists. Only ShowTrade can reveal the action buttons: Accept and
 * Reject go to the recipient and Cancel to the sender, and only while the proposal is Pending.
 * Every button click goes through ActAsync, which sets _acted when the server agrees, so
 * ShowAsyncWithActions can report it once the dialog returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows
{
    /// <summary>
    /// One trade in full: both sides' silver and items, the message, status and dates. For a
    /// pending proposal opened with actions, the recipient may accept or reject it and the sender
    /// cancel it. Also shows a live trade session, read-only, for staff.
    /// </summary>
    internal partial class TradeDetailWindow : Window
    {
        /// <summary>
        /// Set by ShowTrade, and the click handlers read its Id. ShowLive leaves it null, and only
        /// ShowTrade reveals the buttons whose handlers read it.
        /// </summary>
        private TradeRow _trade;
        /// <summary>Set when an action went through, so the caller refreshes trades and wallet.</summary>
        private bool _acted;

        private TradeDetailWindow(Window owner)
        {
            InitializeComponent();
            Owner = owner;
        }

        /// <summary>A proposed trade, read-only. Completes when the window closes.</summary>
        public static Task ShowAsync(Window owner, TradeRow trade)
        {
            var w = new TradeDetailWindow(owner);
            w.ShowTrade(trade, actions: false);
            w.ShowDialog();
            // ShowDialog blocks until the window closes, so the returned task is already complete
            // and nothing here runs in the background.
            return Task.CompletedTask;
        }

        /// <summary>
        /// A proposed trade with the actions its viewer may take. True when one of them went
        /// through.
        /// </summary>
        public static Task<bool> ShowAsyncWithActions(Window owner, TradeRow trade)
        {
            var w = new TradeDetailWindow(owner);
            w.ShowTrade(trade, actions: true);
            w.ShowDialog();
            // Read after ShowDialog returns. By then ActAsync has set the flag before closing the
            // window if an action went through.
            return Task.FromResult(w._acted);
        }

        /// <summary>A live trade session, read-only.</summary>
        public static void ShowLive(Window owner, LiveTradeState state)
        {
            var w = new TradeDetailWindow(owner);
            // A missing nickname falls back to the user id, for each side.
            string a = state.NickA ?? state.UserAId, b = state.NickB ?? state.UserBId;
            w.TBTitle.Text = "Live trade";
            w.TBParties.Text = a + " ↔ " + b;
            // For example, status "Pending" with no reason and revision 3 reads "Pending  ·  rev
            // 3".
            w.TBStatus.Text = Status(state.Status, state.StatusReason) + "  ·  rev " + state.Revision;
            w.TBDates.Text = "Started " + When(state.CreatedAt) + "  ·  updated " + When(state.UpdatedAt)
                             + "  ·  expires " + When(state.ExpiresAt);
            w.TBLeftHeader.Text = a + " gives" + Flags(state.LockedA, state.AcceptedA);
            w.TBRightHeader.Text = b + " gives" + Flags(state.LockedB, state.AcceptedB);
            w.TBLeftSilver.Text = Silver(state.SilverA);
            w.TBRightSilver.Text = Silver(state.SilverB);
            // The items are projected onto the tuple that Rows takes. A null list becomes an empty
            // column rather than an error.
            w.ICLeft.ItemsSource = Rows(state.ItemsA?.Select(i => (i.MainKey, i.SubKey, i.Quantity)));
            w.ICRight.ItemsSource = Rows(state.ItemsB?.Select(i => (i.MainKey, i.SubKey, i.Quantity)));
            w.ShowDialog();
        }

        private void ShowTrade(TradeRow t, bool actions)
        {
            _trade = t;
            string from = t.FromNickname ?? t.FromUserId, to = t.ToNickname ?? t.ToUserId;
            TBTitle.Text = "Trade proposal";
            TBParties.Text = "From " + from + Game(t.FromGameUserNo) + " to " + to + Game(t.ToGameUserNo);
            TBStatus.Text = Status(t.Status, t.StatusReason);
            TBDates.Text = "Sent " + When(t.CreatedAt)
                           + (t.RespondedAt.HasValue ? "  ·  answered " + When(t.RespondedAt.Value) : "  ·  expires " + When(t.ExpiresAt));
            TBLeftHeader.Text = from + " offers";
            // Both columns are seen from the sender's side: the left is what the sender gives and
            // the right is what the sender wants from the recipient.
            TBRightHeader.Text = from + " asks for";
            TBLeftSilver.Text = Silver(t.OfferedSilver);
            TBRightSilver.Text = Silver(t.AskingSilver);
            ICLeft.ItemsSource = Rows(t.OfferItems?.Select(i => (i.MainKey, i.SubKey, i.Quantity)));
            ICRight.ItemsSource = Rows(t.AskItems?.Select(i => (i.MainKey, i.SubKey, i.Quantity)));
            // A blank or whitespace-only message leaves the message block as the XAML sets it.
            if (!string.IsNullOrWhiteSpace(t.Message))
            {
                TBMessage.Text = "“" + t.Message + "”";
                TBMessage.Visibility = Visibility.Visible;
            }

            // The comparison is exact and case-sensitive, so any other status, or "pending" in
            // lower case, shows no buttons.
            if (!actions || t.Status != "Pending") return;
            var me = Session.Current.UserId;
            // Ids are compared ignoring case. The recipient check runs first, so a viewer who
            // matches both ids gets Accept and Reject but never Cancel.
            if (string.Equals(t.ToUserId, me, StringComparison.OrdinalIgnoreCase))
            {
                BtnAccept.Visibility = Visibility.Visible;
                BtnReject.Visibility = Visibility.Visible;
            }
            else if (string.Equals(t.FromUserId, me, StringComparison.OrdinalIgnoreCase))
            {
                BtnCancelTrade.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Accepting asks for confirmation first because it moves the goods at once. Reject asks
        /// nothing.
        /// </summary>
        private async void BtnAccept_Click(object sender, RoutedEventArgs e)
        {
            if (ThemedDialog.Show(this, "Accept this trade? The items and silver change hands at once.", "Accept trade",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // The request starts here, as the argument. ActAsync then disables the buttons and
            // awaits it.
            await ActAsync(ApiHandler.MarketAcceptTradeAsync(_trade.Id), "Trade accepted.");
        }

        private async void BtnReject_Click(object sender, RoutedEventArgs e)
            => await ActAsync(ApiHandler.MarketRejectTradeAsync(_trade.Id), "Trade rejected.");

        private async void BtnCancelTrade_Click(object sender, RoutedEventArgs e)
        {
            if (ThemedDialog.Show(this, "Withdraw this trade proposal?", "Cancel trade",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            await ActAsync(ApiHandler.MarketCancelTradeAsync(_trade.Id), "Trade cancelled.");
        }

        /// <summary>The buttons stay off while the call runs; a refusal keeps the window open.</summary>
        private async Task ActAsync(Task<ApiResult> call, string done)
        {
            // All three buttons are disabled, hidden ones included, so that no second action can
            // start while a call is in flight.
            BtnAccept.IsEnabled = BtnReject.IsEnabled = BtnCancelTrade.IsEnabled = false;
            var r = await call;
            // A null result counts as a failure. The server's message is shown if there is one,
            // and otherwise a generic text.
            if (r == null || !r.Success)
            {
                ThemedDialog.Show(this, r?.Message ?? "Request failed.", "Trade", MessageBoxButton.OK, MessageBoxImage.Warning);
                // After a refusal the buttons are re-enabled and the window stays open, so the
                // user can retry or close it.
                BtnAccept.IsEnabled = BtnReject.IsEnabled = BtnCancelTrade.IsEnabled = true;
                return;
            }
            // The flag is set before the dialog and Close, so the caller sees it once ShowDialog
            // returns.
            _acted = true;
            ThemedDialog.Show(this, r.Message ?? done, "Trade", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }

        /// <summary>
        /// Builds anonymous rows with MainKey, SubKey and Label for the item lists to bind to. For
        /// example, quantity 1500 with SubKey 0 gives "1,500× " followed by the looked-up name (N0
        /// follows the current culture). A SubKey above 0 appends the enchant label after two
        /// spaces.
        /// </summary>
        private static List<object> Rows(IEnumerable<(int MainKey, int SubKey, long Quantity)> items)
            => (items ?? Enumerable.Empty<(int, int, long)>()).Select(i => (object)new
            {
                i.MainKey,
                i.SubKey,
                Label = i.Quantity.ToString("N0") + "× " + MarketItemNames.Lookup(i.MainKey)
                        + (i.SubKey > 0 ? "  " + EnchantNames.LabelFor(i.MainKey, i.SubKey) : ""),
            }).ToList();

        /// <summary>
        /// Zero or a negative amount shows "No silver". Otherwise AmountParse.Format gives the
        /// number.
        /// </summary>
        private static string Silver(long s) => s > 0 ? AmountParse.Format(s) + " silver" : "No silver";
        /// <summary>
        /// User numbers of zero or less are left out. For example, 42 gives " (#42)".
        /// </summary>
        private static string Game(long userNo) => userNo > 0 ? " (#" + userNo + ")" : "";
        /// <summary>
        /// DateTime.MinValue stands for an unset time and shows a dash. Other values go through
        /// ToLocalTime, which treats an Unspecified kind as UTC.
        /// </summary>
        private static string When(DateTime t) => t == DateTime.MinValue ? "—" : t.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        /// <summary>
        /// A null status shows "—". A non-blank reason is appended, as in "Rejected — expired".
        /// </summary>
        private static string Status(string status, string reason)
            => (status ?? "—") + (string.IsNullOrWhiteSpace(reason) ? "" : " — " + reason);
        /// <summary>
        /// Accepted takes precedence over locked, so an accepted side never shows "(locked in)".
        /// </summary>
        private static string Flags(bool locked, bool accepted)
            => accepted ? "  (accepted)" : locked ? "  (locked in)" : "";

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            => VisualTreeUtil.TitleBarDrag(this, e);

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
