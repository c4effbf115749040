/*
 * Builds and drives the per-player admin tools: muting and unmuting chat, sending mail and direct
 * messages, listing anti-cheat alerts with Dismiss and Ban buttons, listing characters with a
 * title-grant box, and showing a cash card with balance, donation entry and ledger history. Each
 * render method appends its controls to SPUserDetail in call order. The async render methods check
 * the caller's stale() callback after every awaited fetch, so a profile that is no longer current
 * gets nothing added. Actions follow one pattern: confirm with ThemedDialog, call ApiHandler,
 * report the outcome, then redraw through AfterProfileChangeAsync or ReloadProfileAsync. Alert
 * rendering and the alert handlers read the shared _profileAlerts and _profileId fields.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;
using Newtonsoft.Json.Linq;

namespace Quavilia.Windows
{
    public partial class AdminWindow : Window
    {
        /// <summary>
        /// Returns false without calling the API when the user answers anything but Yes. Otherwise
        /// it returns the API's Success flag, so callers redraw the profile only after a real
        /// unmute.
        /// </summary>
        internal async Task<bool> UnmuteFlowAsync(long gameUserNo, string family)
        {
            if (ThemedDialog.Show(this, "Unmute " + family + "?", "Unmute",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return false;
            var r = await ApiHandler.AdminChatUnmuteAsync(gameUserNo);
            MuteReport(r, "Unmute");
            return r.Success;
        }

        /// <summary>
        /// Shows a mute or unmute result in one of three ways. A failure opens a warning dialog,
        /// with "Failed." when there is no message. A success whose Via is "database" opens a modal
        /// information dialog. Any other success shows a green toast.
        /// </summary>
        private void MuteReport(AdminChatMuteResult r, string title)
        {
            if (!r.Success)
            {
                ThemedDialog.Show(this, r.Message ?? "Failed.", title,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (r.Via == "database")
            {
                ThemedDialog.Show(this, r.Message, title, MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            // The ?? binds looser than +, so a null message with title "Unmute" produces the toast
            // "Unmute: done.".
            Toast(r.Message ?? title + ": done.", "GreenBright");
        }

        /// <summary>
        /// Needs both a game link and a GameUserNo, and warns instead of proceeding when either is
        /// missing. The family label falls back to UserId when Nickname is blank. The profile is
        /// redrawn only when MuteFlowAsync returns true.
        /// </summary>
        private async Task MuteProfileAsync(AdminUserDetail d)
        {
            if (!d.GameLinked || d.GameUserNo is null)
            {
                ThemedDialog.Show(this, "They haven't launched the game yet, so there's no family to mute.", "Mute",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            string fam = string.IsNullOrWhiteSpace(d.Nickname) ? d.UserId : d.Nickname!;
            if (await MuteFlowAsync(d.GameUserNo.Value, fam))
                await AfterProfileChangeAsync(d.AccountId);
        }

        private async Task UnmuteProfileAsync(AdminUserDetail d)
        {
            // Unlike muting, this path returns silently when GameUserNo is null and does not check
            // GameLinked.
            if (d.GameUserNo is null) return;
            string fam = string.IsNullOrWhiteSpace(d.Nickname) ? d.UserId : d.Nickname!;
            if (await UnmuteFlowAsync(d.GameUserNo.Value, fam))
                await AfterProfileChangeAsync(d.AccountId);
        }

        /// <summary>
        /// Any expiry more than 3000 days ahead is shown as permanent. For example, an expiry about
        /// 3650 days out gives "permanently", while one 30 days out gives "until " plus the local
        /// time in yyyy-MM-dd HH:mm. Past times produce a negative day count and also take the
        /// "until" branch.
        /// </summary>
        private static string MutedUntil(DateTime utc)
        {
            return (utc - DateTime.UtcNow).TotalDays > 3000
                ? "permanently"
                : "until " + utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        }

        private async Task SendProfileMailAsync(AdminUserDetail d)
        {
            // This load is awaited before SendMailDialog is constructed.
            await MarketItemNames.EnsureLoadedAsync();
            // A blank nickname is treated as "no character yet", which changes the toast to say
            // the mail is queued rather than sent.
            bool pending = string.IsNullOrWhiteSpace(d.Nickname);
            string name = pending ? d.UserId : d.Nickname!;
            var dlg = new SendMailDialog(d.UserId, name) { Owner = this };
            bool? res = dlg.ShowDialog();
            // ShowDialog returns null or false on cancel or close, and neither case produces a
            // toast.
            if (res == true)
                Toast(pending
                    ? "Queued for " + d.UserId + ": mailed once they make a character."
                    : "Mail sent to " + d.Nickname + ".", "GreenBright");
        }

        private async Task SendProfileMessageAsync(AdminUserDetail d)
        {
            string who = string.IsNullOrWhiteSpace(d.Nickname) ? d.UserId : d.Nickname!;
            var dlg = new SimpleEditDialog("Message " + who, new[] { ("Message", "") }) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // The text is trimmed, so cancelling, leaving the field empty or entering only
            // whitespace sends nothing.
            string text = (dlg.Values[0] ?? "").Trim();
            if (text.Length == 0) return;
            // The recipient is the account id converted to a string, not the display name.
            var r = await ApiHandler.SendMessageAsync(d.AccountId.ToString(), text);
            Report(r, "Message");
        }

        /// <summary>
        /// Reads _profileAlerts. A null list means the alerts could not be loaded, and an empty
        /// list gets a "no alerts" note. Both cases return before any header or table is built.
        /// </summary>
        private void RenderAlerts(AdminUserDetail d)
        {
            var alerts = _profileAlerts;
            if (alerts is null)
            {
                SPUserDetail.Children.Add(Note("Couldn't load this player's alerts.", "RedBrush"));
                return;
            }
            if (alerts.Count == 0)
            {
                SPUserDetail.Children.Add(Note("No anti-cheat alerts for this player.", "Text4"));
                return;
            }
            int nPending = AlertCount("pending"), nBanned = AlertCount("banned"), nDismissed = AlertCount("dismissed");
            SPUserDetail.Children.Add(SectionTitle("Anti-cheat alerts",
                $"{nPending} pending · {nBanned} banned · {nDismissed} dismissed"));

            // Seven fixed columns, with reordering disabled. Kind and Status use pill templates,
            // and the unnamed last column holds the per-row action buttons.
            var view = new GridView { AllowsColumnReorder = false, ColumnHeaderContainerStyle = (Style)FindResource("QuaviliaDataGridHeader") };
            view.Columns.Add(new GridViewColumn { Header = "When", Width = 120, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(AlertRow.When)) });
            view.Columns.Add(new GridViewColumn { Header = "Kind", Width = 170, CellTemplate = PillCell(nameof(AlertRow.KindLabel), nameof(AlertRow.KindTone), nameof(AlertRow.KindBrush)) });
            view.Columns.Add(new GridViewColumn { Header = "Detail", Width = 260, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(AlertRow.Detail)) });
            view.Columns.Add(new GridViewColumn { Header = "Mem. integrity", Width = 96, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(AlertRow.Mi)) });
            view.Columns.Add(new GridViewColumn { Header = "Hits", Width = 50, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(AlertRow.Hits)) });
            view.Columns.Add(new GridViewColumn { Header = "Status", Width = 86, CellTemplate = PillCell(nameof(AlertRow.StatusLabel), nameof(AlertRow.StatusTone), nameof(AlertRow.StatusBrush)) });
            view.Columns.Add(new GridViewColumn { Header = "", Width = 130, CellTemplate = AlertActionsCell() });

            // Each JSON alert becomes an AlertRow with fallbacks for missing fields. The id
            // defaults to 0, the kind label to "?", and the hit count to 1. The status defaults to
            // "pending", so its action buttons show.
            var rows = alerts.Select(t =>
            {
                string status = (string?)t["status"] ?? "pending";
                // Only an explicit true marks a hard alert (red). A false or missing isHard gives
                // amber.
                bool hard = (bool?)t["isHard"] == true;
                string? mi = (string?)t["memIntegrity"];
                return new AlertRow
                {
                    Id = (long?)t["id"] ?? 0,
                    When = ((DateTime?)t["createdAt"])?.ToLocalTime().ToString("MM-dd HH:mm") ?? "",
                    KindLabel = (string?)t["kindLabel"] ?? "?",
                    KindTone = hard ? "red" : "amber",
                    KindBrush = Res(hard ? "RedBrush" : "AmberBrush"),
                    Detail = (string?)t["value"] ?? "",
                    Mi = mi == "on" ? "on" : mi == "off" ? "off" : "—",
                    Hits = ((int?)t["hitCount"] ?? 1).ToString(),
                    Status = status,
                    StatusLabel = status.ToUpperInvariant(),
                    StatusTone = status == "banned" ? "red" : status == "dismissed" ? "neutral" : "gold",
                    StatusBrush = Res(status == "banned" ? "RedBrush" : status == "dismissed" ? "Text4" : "GoldBrush"),
                    ActionsVisibility = status == "pending" ? Visibility.Visible : Visibility.Collapsed,
                };
            }).ToList();

            // The list height is computed by RowsHeight from the row count. The list is then
            // wrapped in Framed before being added to the panel.
            var tbl = new ListView
            {
                View = view, Style = (Style)FindResource("QuaviliaDataGridListViewSm"),
                Height = RowsHeight(rows.Count, 40, 120, 440),
                ItemsSource = rows,
            };
            WheelBubble.Attach(tbl);
            SPUserDetail.Children.Add(Framed(tbl));
            SPUserDetail.Children.Add(Note("Dismiss = reviewed, no action. Ban = the same ban the anti-cheat places.", "Text4"));
        }

        /// <summary>
        /// Builds a cell template whose Border takes the QuaviliaPill style. The row's tone string
        /// is bound into Border.Tag for that style to use. Text and foreground are bound to the
        /// named row properties, so the same template serves both the Kind and Status columns.
        /// </summary>
        private DataTemplate PillCell(string textPath, string tonePath, string brushPath)
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(FrameworkElement.StyleProperty, FindResource("QuaviliaPill"));
            border.SetBinding(FrameworkElement.TagProperty, new System.Windows.Data.Binding(tonePath));
            border.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetValue(FrameworkElement.StyleProperty, FindResource("QuaviliaPillText"));
            text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(textPath));
            text.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding(brushPath));
            border.AppendChild(text);
            return new DataTemplate { VisualTree = border };
        }

        /// <summary>
        /// The whole button panel's Visibility is bound to ActionsVisibility, so rows that are not
        /// pending render no buttons. Both buttons bind Tag to the row's Id. That is how the click
        /// handlers learn which alert was clicked, since the handlers are shared by every row.
        /// </summary>
        private DataTemplate AlertActionsCell()
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            panel.SetBinding(VisibilityProperty, new System.Windows.Data.Binding(nameof(AlertRow.ActionsVisibility)));
            var dismiss = new FrameworkElementFactory(typeof(Button));
            dismiss.SetValue(ContentProperty, "Dismiss");
            dismiss.SetValue(StyleProperty, FindResource("AdmBtnSecondarySm"));
            dismiss.SetValue(MarginProperty, new Thickness(0, 0, 4, 0));
            dismiss.SetBinding(TagProperty, new System.Windows.Data.Binding(nameof(AlertRow.Id)));
            dismiss.AddHandler(Button.ClickEvent, new RoutedEventHandler(AlertDismiss_Click));
            panel.AppendChild(dismiss);
            var ban = new FrameworkElementFactory(typeof(Button));
            ban.SetValue(ContentProperty, "Ban");
            ban.SetValue(StyleProperty, FindResource("AdmBtnDangerSm"));
            ban.SetBinding(TagProperty, new System.Windows.Data.Binding(nameof(AlertRow.Id)));
            ban.AddHandler(Button.ClickEvent, new RoutedEventHandler(AlertBan_Click));
            panel.AppendChild(ban);
            return new DataTemplate { VisualTree = panel };
        }

        private async void AlertDismiss_Click(object sender, RoutedEventArgs e)
        {
            // Returns when the Tag is not a boxed long or no profile is open. In either case no
            // request is made.
            if ((sender as FrameworkElement)?.Tag is not long id || _profileId is null) return;
            bool ok = await ApiHandler.AdminAntiCheatDismissAsync(id, "Dismissed from the player's profile");
            if (!ok)
            {
                ThemedDialog.Show(this, "Couldn't dismiss it. Try again.", "Alerts");
                return;
            }
            // A successful dismiss reloads the open profile by id and then refreshes the
            // anti-cheat badge.
            await ReloadProfileAsync(_profileId.Value);
            RefreshAntiCheatBadgeAsync();
        }

        private async void AlertBan_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not long id || _profileId is null) return;
            // Confirmation is required before the promote call. The text warns that other accounts
            // on the same PC are banned too.
            var ask = ThemedDialog.Show(this,
                "Ban this account for this alert? Other accounts on the same PC are banned too. The player only sees a Terms of Service message.",
                "Ban", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (ask != MessageBoxResult.Yes) return;
            bool ok = await ApiHandler.AdminAntiCheatPromoteAsync(id);
            if (!ok)
            {
                ThemedDialog.Show(this, "Couldn't ban. Try again.", "Ban");
                return;
            }
            // A successful ban redraws through AfterProfileChangeAsync rather than the plain
            // reload used by dismiss.
            await AfterProfileChangeAsync(_profileId.Value);
            RefreshAntiCheatBadgeAsync();
        }

        /// <summary>
        /// When the account has no game link, only a note is added and the method returns. The
        /// title-grant section is also skipped in that case.
        /// </summary>
        private async Task RenderCharactersAsync(AdminUserDetail d, Func<bool> stale)
        {
            if (!d.GameLinked)
            {
                SPUserDetail.Children.Add(Note("They haven't launched the game yet.", "Text4"));
                return;
            }
            var chars = await ApiHandler.AdminListCharactersAsync(d.AccountId);
            // This check runs before touching SPUserDetail, so a stale profile adds nothing. A
            // failed fetch (null) also returns before the title section.
            if (stale()) return;
            if (chars is null)
            {
                SPUserDetail.Children.Add(Note("Couldn't load characters.", "RedBrush"));
                return;
            }
            // The section count is shown even when it is 0.
            SPUserDetail.Children.Add(SectionTitle("Characters", chars.Count.ToString()));
            if (chars.Count == 0)
            {
                SPUserDetail.Children.Add(Note("No characters yet.", "Text4"));
            }
            else
            {
                // Characters are sorted highest level first. A null LastLoginTime shows as
                // "never", and the status column is filled only for characters currently online.
                var rows = chars.OrderByDescending(c => c.Level)
                    .Select(c => new { Name = c.Name, ClassName = GameNames.Class(c.ClassType),
                        Level = c.Level.ToString(), ServerName = GameNames.Server(c.LastServerNo),
                        LastLogin = c.LastLoginTime?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "never",
                        Status = c.CurrentlyOnline ? "ONLINE" : "" })
                    .ToList();
                SPUserDetail.Children.Add(Framed(MakeTable(rows, RowsHeight(rows.Count, 38, 92, 340),
                    ("Name", "Name", 230), ("Class", "ClassName", 170), ("Level", "Level", 70),
                    ("Server", "ServerName", 150), ("Last login", "LastLogin", 170), ("", "Status", 110))));
            }

            // One-off title grants.
            SPUserDetail.Children.Add(SectionTitle("Grant a title"));
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
            var titleBox = new TextBox { Width = 140, Style = (Style)FindResource("DialogField"), ToolTip = "Title key" };
            var titleBtn = new Button
            {
                Content = "Grant title", MinWidth = 110,
                Style = (Style)FindResource("DialogSecondaryButton"), Margin = new Thickness(8, 0, 0, 0),
            };
            titleBtn.Click += async (_, _) =>
            {
                // Only a positive integer is accepted, so "0", "-3" and "abc" all get the warning.
                if (!int.TryParse(titleBox.Text, out int key) || key <= 0)
                {
                    ThemedDialog.Show(this, "Enter a title key.", "Title", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The button is disabled for the duration of the request so a second click cannot
                // send a duplicate grant. It is re-enabled whatever the result, and the box is
                // cleared only on success.
                titleBtn.IsEnabled = false;
                var r = await ApiHandler.AdminAddTitleAsync(d.AccountId, key);
                Report(r, "Title");
                titleBtn.IsEnabled = true;
                if (r.Success) titleBox.Text = string.Empty;
            };
            titleRow.Children.Add(titleBox);
            titleRow.Children.Add(titleBtn);
            SPUserDetail.Children.Add(titleRow);
        }

        // Cash and what it has been spent on.
        private async Task RenderMoneyAsync(AdminUserDetail d, Func<bool> stale)
        {
            // The balance is cast to int here. This value is both what the card displays and the
            // baseline passed to SetCashFlow.
            var id = d.AccountId;
            int current = (int)d.CashBalance;

            var bal = new StackPanel();
            bal.Children.Add(new TextBlock
            {
                Text = "CASH", Foreground = Res("Text4"), FontSize = 10,
                FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8),
            });
            var stats = new Grid();
            // Three equal star-width columns hold the balance, lifetime received and lifetime
            // donated stats.
            for (int c = 0; c < 3; c++)
                stats.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            stats.Children.Add(Stat("Balance", current.ToString("N0"), 0));
            stats.Children.Add(Stat("Lifetime received", d.TotalCashEver.ToString("N0"), 1));
            stats.Children.Add(Stat("Lifetime donated", DonationChart.FormatUsd(d.TotalCashDonated), 2));
            bal.Children.Add(stats);

            var setRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            var box = new TextBox
            {
                Width = 170, Style = (Style)FindResource("DialogField"),
                Text = current.ToString("N0"), ToolTip = "New balance: 5k, 1.5m and so on work",
            };
            var setBtn = new Button
            {
                Content = "Set balance", MinWidth = 110,
                Style = (Style)FindResource("DialogSecondaryButton"), Margin = new Thickness(8, 0, 0, 0),
            };
            // SetCashFlow sends the difference from the current balance as a grant.
            setBtn.Click += (_, _) => SetCashFlow(setBtn, box, current, d, id);
            // Pressing Enter in the box raises the button's Click event, so it takes the same path
            // as a mouse click.
            box.KeyDown += (_, k) =>
            {
                if (k.Key == Key.Return) { k.Handled = true; setBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); }
            };
            setRow.Children.Add(box);
            setRow.Children.Add(setBtn);
            bal.Children.Add(setRow);

            bal.Children.Add(DonationRow(d));

            // The cash card is added before the ledger is awaited. The balance and donation
            // controls therefore appear even when the ledger fails to load.
            SPUserDetail.Children.Add(new Border
            {
                Style = (Style)FindResource("AdmCard"), Child = bal, Margin = new Thickness(0, 0, 0, 6),
            });

            var entries = await ApiHandler.AdminGetUserLedgerAsync(id, 100);
            // A stale profile stops here, leaving the card in place but adding no ledger section.
            if (stale()) return;
            SPUserDetail.Children.Add(SectionTitle("Cash activity", entries?.Count.ToString()));
            if (entries is null)
            {
                SPUserDetail.Children.Add(Note("Couldn't load cash activity.", "RedBrush"));
                return;
            }
            if (entries.Count == 0)
            {
                SPUserDetail.Children.Add(Note("Nothing yet.", "Text4"));
                return;
            }
            // Delta uses a three-section format string. For example, 1500 becomes "+1,500", -250
            // becomes "-250" and 0 becomes "0". Because the negative section has an explicit
            // minus, no second sign is added.
            var rows = entries.Select(le => new {
                When = le.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                Reason = CashReasons.Friendly(le.Reason),
                Detail = (le.Note ?? string.Empty).Trim(),
                Delta = le.DeltaSigned.ToString("+#,##0;-#,##0;0"),
                Balance = le.BalanceAfter.ToString("N0") }).ToList();
            SPUserDetail.Children.Add(Framed(MakeTable(rows, RowsHeight(rows.Count, 38, 120, 440),
                ("When", "When", 140), ("Reason", "Reason", 170), ("Detail", "Detail", 380),
                ("Change", "Delta", 100), ("Balance", "Balance", 110))));
        }

        /// <summary>
        /// Builds the donation row: a dollar label, an amount box, an Add button and a live
        /// preview. The preview shows the cash the entered amount would grant. Typing only updates
        /// the preview, and the button sends the grant.
        /// </summary>
        private FrameworkElement DonationRow(AdminUserDetail d)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 8, 0, 0),
            };
            var usd = new TextBlock
            {
                Text = "$",
                Width = 16,
                Foreground = Res("Text4"),
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var box = new TextBox
            {
                Width = 154,
                Style = (Style)FindResource("DialogField"),
            };
            var addBtn = new Button
            {
                Content = "Add donation",
                MinWidth = 110,
                Style = (Style)FindResource("DialogSecondaryButton"),
                Margin = new Thickness(8, 0, 0, 0),
            };
            var cashText = new TextBlock
            {
                Foreground = Res("GoldBrush"),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                FontFamily = (FontFamily)FindResource("FontMono"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
            };
            box.TextChanged += (_, _) =>
            {
                // Unparseable input blanks the preview instead of showing a stale number.
                if (!DonationChart.TryParseCents(box.Text, out long cents))
                {
                    cashText.Text = "";
                    return;
                }
                int bonus = DonationChart.BonusPercent(cents);
                // The bonus suffix is appended only when BonusPercent returns more than zero.
                cashText.Text = DonationChart.Cash(cents).ToString("N0")
                    + (bonus > 0 ? $"  (+{bonus}%)" : "");
            };
            addBtn.Click += async (_, _) =>
            {
                // Enter raises ClickEvent directly on the button. This check keeps a second grant
                // from starting while an earlier one has the button disabled.
                if (!addBtn.IsEnabled) return;
                if (!DonationChart.TryParseCents(box.Text, out long cents))
                {
                    ThemedDialog.Show(this, "Enter the dollars donated, like 25 or 27.50.", "Donation",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                long cash = DonationChart.Cash(cents);
                string usdText = DonationChart.FormatUsd(cents);
                string who = string.IsNullOrWhiteSpace(d.Nickname) ? d.UserId : d.Nickname!;
                // Positive cents ask to add cash. Any other parsed amount is worded as a
                // correction, and negating cash and cents makes the prompt show the amounts as
                // positive numbers.
                string why = cents > 0
                    ? $"{who} donated {usdText}. Add {cash:N0} cash?"
                    : $"Take {-cash:N0} cash from {who} and {DonationChart.FormatUsd(-cents)} off their donations?";
                if (ThemedDialog.Show(this, why, "Donation", MessageBoxButton.YesNo, MessageBoxImage.Question)
                    != MessageBoxResult.Yes)
                    return;
                addBtn.IsEnabled = false;
                // Cash is cast to int for the API, and the raw cents are sent alongside it. The
                // note reads "Donated …" for positive amounts and "Donation correction …"
                // otherwise.
                var r = await ApiHandler.AdminGrantCashAsync(d.AccountId, (int)cash,
                    cents > 0 ? "Donated " + usdText : $"Donation correction {usdText}", cents);
                Report(r, "Donation");
                // On success the whole profile is redrawn. On failure only the button is
                // re-enabled, so the entered amount stays in the box for a retry.
                if (r.Success) await AfterProfileChangeAsync(d.AccountId);
                else addBtn.IsEnabled = true;
            };
            box.KeyDown += (_, e) =>
            {
                // Enter is marked handled and routed to the Add button's Click, which runs the
                // same validation and confirmation.
                if (e.Key == Key.Return)
                {
                    e.Handled = true;
                    addBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }
            };
            row.Children.Add(usd);
            row.Children.Add(box);
            row.Children.Add(addBtn);
            row.Children.Add(cashText);
            return row;
        }
    }
}
