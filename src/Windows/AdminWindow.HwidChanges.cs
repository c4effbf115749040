/*
 * Builds the admin views of hardware-ID (HWID) evidence: an account's possible alts, the PCs it
 * used and its HWID changes, all added to SPUserDetail, plus the HWID changes tab with its
 * unseen-count badge. HwidView turns each HwidChange record into an HwidChangeView row, and both
 * the account panel and LVHwidChanges use those rows. The tab loads through
 * RefreshHwidChangesAsync, which fetches using the two checkbox filters and passes the result to
 * RenderHwidChanges. RenderHwidChanges stores the rows in _hwidChanges and sets the badge from the
 * server's unseen count. Marking rows seen goes to the server first and then reloads the tab.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows
{
    public partial class AdminWindow
    {
        /// <summary>
        /// Adds three sections to SPUserDetail: alts, PCs used and HWID changes. Each section gets
        /// a title with its count, even when that count is zero. Returns false only for a null view
        /// and true once all three sections are added.
        /// </summary>
        private bool RenderAltView(AltAccountView v)
        {
            if (v == null) return false;

            // A null list counts as empty, so the section title still shows 0.
            var alts = v.Alts ?? new List<AltMatch>();
            SPUserDetail.Children.Add(SectionTitle("Possible alts", alts.Count.ToString(CultureInfo.InvariantCulture)));

            if (alts.Count == 0)
            {
                SPUserDetail.Children.Add(Note("No other account shares their HWID, hardware, MAC or IP.", "Text4"));
            }
            else
            {
                // Matches with a null Account are dropped here, so the table can hold fewer rows
                // than the count in the section title.
                var rows = alts.Where(m => m.Account != null).Select(m =>
                {
                    var matches = m.Matches ?? new List<AltMatchKind>();
                    // Hardware matches are left out of the shared-values text but still appear in
                    // "Matched on". If hardware was the only match, What falls back to the raw
                    // Value of the first match, or to an empty string.
                    var shows = matches.Where(x => x.Kind != "hardware")
                        .Select(x => AltKindLabel(x.Kind) + " " + AltShort(x.Kind, x.Value)).ToList();
                    // These property names are the binding paths in the column tuples below and
                    // the names RowValue reads in the double-click handler. Renaming one means
                    // changing those too.
                    return new
                    {
                        m.Account.AccountId,
                        Name = AltName(m.Account),
                        Player = AltName(m.Account) + (m.Account.Banned ? " (banned)" : ""),
                        m.Account.Login,
                        On = string.Join(" · ", AltKinds.Where(k => matches.Any(x => x.Kind == k.Item1)).Select(k => k.Item2)),
                        What = shows.Count > 0
                            ? string.Join("  ·  ", shows)
                            : matches.Select(x => x.Value).FirstOrDefault() ?? "",
                        Played = m.Account.PlayMinutes.HasValue ? PlayedText(m.Account.PlayMinutes.Value) : "—",
                        LastLogin = m.Account.LastLoginAt.HasValue ? Ago(m.Account.LastLoginAt.Value) : "never",
                    };
                }).ToList();
                var lv = MakeTable(rows, RowsHeight(rows.Count, 38, 92, 340), new[]
                {
                    ("Player", "Player", 200d), ("Login", "Login", 140d), ("Matched on", "On", 160d),
                    ("What they share", "What", 240d), ("Played", "Played", 60d), ("Last login", "LastLogin", 110d),
                });
                lv.ToolTip = "Double-click to open that account";
                // Opens the selected alt's profile. Rows whose AccountId reads as Guid.Empty are
                // ignored.
                lv.MouseDoubleClick += async (s, e) =>
                {
                    if (lv.SelectedItem == null) return;
                    var id = RowValue<Guid>(lv.SelectedItem, "AccountId");
                    if (id != Guid.Empty) await OpenProfileAsync(id, RowValue<string>(lv.SelectedItem, "Name"));
                };
                SPUserDetail.Children.Add(Framed(lv));
            }

            var machines = v.Machines ?? new List<AltMachine>();
            SPUserDetail.Children.Add(SectionTitle("PCs used", machines.Count.ToString(CultureInfo.InvariantCulture)));

            if (machines.Count == 0)
            {
                SPUserDetail.Children.Add(Note("None on file: they haven't signed in with a launcher that reports its hardware.", "Text4"));
            }
            else
            {
                // When Hwid is empty, the PC is shown by up to the first 8 characters of Hash.
                // Math.Min keeps Substring from throwing on a shorter hash, so Hash "abc" gives
                // "#abc", and a null Hash gives "(#)".
                var rows = machines.Select(m => new
                {
                    Pc = (string.IsNullOrEmpty(m.Hwid) ? "HWID not on file (#" + (m.Hash ?? "").Substring(0, Math.Min(8, (m.Hash ?? "").Length)) + ")" : m.Hwid)
                        + (m.Current ? "   (now)" : ""),
                    First = m.FirstSeen.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                    Last = m.LastSeen.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                    Ips = m.Ips == null || m.Ips.Count == 0 ? "—" : string.Join(", ", m.Ips),
                    Others = m.AlsoUsedBy == null || m.AlsoUsedBy.Count == 0 ? "—" : string.Join(", ", m.AlsoUsedBy.Select(HwidOtherName)),
                }).ToList();
                var t = MakeTable(rows, RowsHeight(rows.Count, 38, 92, 340), new[]
                {
                    ("PC (its HWID)", "Pc", 300d), ("First seen", "First", 120d), ("Last seen", "Last", 120d),
                    ("Addresses", "Ips", 180d), ("Also used by", "Others", 190d),
                });
                t.ToolTip = "Each Windows install they signed in from. (now) = the one they use now.";
                SPUserDetail.Children.Add(Framed(t));
            }

            // Changes are read before the Ready check, so the title shows their count even when
            // the note below says nothing is recorded.
            var changes = v.Changes ?? new List<HwidChange>();
            SPUserDetail.Children.Add(SectionTitle("HWID changes", changes.Count.ToString(CultureInfo.InvariantCulture)));

            if (!v.Ready)
            {
                SPUserDetail.Children.Add(Note("Migration 055 isn't applied yet, so no HWID change is on file.", "AmberBright"));
            }
            else if (changes.Count == 0)
            {
                // When the account has more than one PC on file but no change is recorded, the
                // note avoids claiming a single PC.
                SPUserDetail.Children.Add(Note(machines.Count > 1 ? "None on file yet." : "None: they've signed in from one PC.", "Text4"));
            }
            else
            {
                // Uses the same row builder as the HWID changes tab, so pills, brushes and texts
                // match that tab.
                var rows = changes.Select(HwidView).ToList();

                // HwidChangeView already has the colours the HWID changes tab uses.
                var grid = new GridView { AllowsColumnReorder = false, ColumnHeaderContainerStyle = (Style)FindResource("QuaviliaDataGridHeader") };
                grid.Columns.Add(new GridViewColumn { Header = "When", Width = 110, DisplayMemberBinding = new Binding("When") });
                // The Change column shows a pill bound to Label, Tone and ToneBrush, which
                // HwidView sets.
                grid.Columns.Add(new GridViewColumn { Header = "Change", Width = 200, CellTemplate = PillCell("Label", "Tone", "ToneBrush") });
                grid.Columns.Add(new GridViewColumn { Header = "Detail", Width = 240, DisplayMemberBinding = new Binding("Detail") });
                grid.Columns.Add(new GridViewColumn { Header = "Address", Width = 190, DisplayMemberBinding = new Binding("AddressLine") });
                grid.Columns.Add(new GridViewColumn { Header = "Others on that PC", Width = 170, DisplayMemberBinding = new Binding("Others") });

                var lv = new ListView
                {
                    View = grid,
                    Style = (Style)FindResource("QuaviliaDataGridListViewSm"),
                    Height = RowsHeight(rows.Count, 40, 120, 400),
                    ItemsSource = rows,
                    ToolTip = "The HWID changes tab has more on each.",
                };
                WheelBubble.Attach(lv);
                SPUserDetail.Children.Add(Framed(lv));
            }

            return true;
        }

        /// <summary>
        /// Shows Family when it isn't blank and Login otherwise, with " (banned)" added for banned
        /// accounts.
        /// </summary>
        private static string HwidOtherName(AltOther o)
        {
            return (string.IsNullOrWhiteSpace(o.Family) ? o.Login : o.Family) + (o.Banned ? " (banned)" : "");
        }

        /// <summary>
        /// Turns one HwidChange into display texts, tooltips and brushes. Seen decides emphasis: an
        /// unseen row has a gold time, a SemiBold title and "New" in its time tooltip.
        /// </summary>
        private HwidChangeView HwidView(HwidChange c)
        {
            var subject = string.IsNullOrWhiteSpace(c.Family) ? c.Login : c.Family;

            var tip = new List<string>();
            // Login goes in the subline only when Family is used as the title, so it is never
            // shown twice.
            if (!string.IsNullOrWhiteSpace(c.Family)) tip.Add(c.Login);
            // This is the account's age at the moment of the change (At minus AccountCreatedAt),
            // formatted by AgeText.
            tip.Add(AgeText(c.At - c.AccountCreatedAt) + " old");
            if (c.PlayMinutes.HasValue) tip.Add(PlayedText(c.PlayMinutes.Value) + " played");
            if (c.Banned) tip.Add("banned");

            var subTip = "Login " + c.Login
                + "\nAccount made " + c.AccountCreatedAt.ToLocalTime().ToString("yyyy-MM-dd")
                + ", " + AgeText(c.At - c.AccountCreatedAt) + " before this change"
                + (c.PlayMinutes.HasValue ? "\n" + PlayedText(c.PlayMinutes.Value) + " played in all" : "")
                + (c.Banned ? "\nBanned" : "");

            // Serial keys are mapped to labels through HwidSerialNames. Keys without a label are
            // shown as they are.
            var shared = (c.SharedHw ?? new List<string>()).Select(k => HwidSerialNames.TryGetValue(k, out var label) ? label : k).ToList();

            string kindLabel, tone, detail, detailTip;
            // Any Kind other than "newpc" or "back", including null, is treated as the same PC.
            switch (c.Kind)
            {
                case "newpc":
                    kindLabel = "NEW PC";
                    // A new PC whose hardware was read is red even if it shares parts. It is amber
                    // only when its hardware couldn't be read.
                    tone = c.HwRead ? "red" : "amber";
                    detail = !c.HwRead ? "its hardware couldn't be read"
                        : shared.Count == 0 ? "no hardware in common"
                        : "shares the " + string.Join(", ", shared);
                    break;

                case "back":
                    // With Hits 3 this becomes "BACK ON EARLIER PC ×3", and the detail adds how
                    // long ago the last switch was.
                    kindLabel = "BACK ON EARLIER PC" + (c.Hits > 1 ? " ×" + c.Hits : "");
                    tone = "amber";
                    detail = c.Hits > 1 ? "between 2 PCs, last " + Ago(c.LastAt) : "between 2 PCs";
                    break;

                default:   // same PC
                    kindLabel = "SAME PC, NEW WINDOWS";
                    tone = "neutral";
                    detail = shared.Count == 0 ? "the same motherboard" : "same " + string.Join(", ", shared);
                    break;
            }

            // A null HWID on either side is shown as "an HWID not on file" instead of being left
            // blank.
            detailTip = "Before: " + (c.FromHwid ?? "an HWID not on file")
                + "\nAfter:   " + (c.ToHwid ?? "an HWID not on file");
            // History-sourced changes get a suffix and a tooltip explaining that the time is
            // first-seen. The address block below then marks their missing addresses as "not
            // recorded".
            if (c.Source == "history")
            {
                detail += " · from the device records";
                detailTip += "\nFound in the device records, not seen at the sign-in: no addresses, and the time is when the PC was first seen.";
            }

            // When shows LastAt, so a repeated change sorts by its latest hit. WhenTip lists both
            // first and latest only when Hits is above 1.
            var row = new HwidChangeView
            {
                Inner = c,
                When = c.LastAt.ToLocalTime().ToString("MM-dd HH:mm"),
                WhenTip = (c.Hits > 1
                    ? "First " + c.At.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + "\nLatest " + c.LastAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                    : c.At.ToLocalTime().ToString("yyyy-MM-dd HH:mm"))
                    + (c.Seen ? "" : "\nNew"),
                WhenBrush = Res(c.Seen ? "Text4" : "GoldBrush"),
                Title = subject,
                TitleBrush = Res(c.Seen ? "Text3" : "TextMain"),
                TitleWeight = c.Seen ? FontWeights.Normal : FontWeights.SemiBold,
                Sub = string.Join(" · ", tip),
                SubTip = subTip,
                Label = kindLabel,
                Tone = tone,
                ToneBrush = Res(tone == "red" ? "RedBrush" : tone == "amber" ? "AmberBright" : "SteelBrush"),
                Detail = detail,
                DetailTip = detailTip,
            };

            // There are three address cases. If both addresses are null or empty, the row shows a
            // dash. The equality branch is only reached when both are non-empty and match,
            // ignoring case. Anything else is a new address, and a missing side shows as "?".
            if (string.IsNullOrEmpty(c.FromIp) && string.IsNullOrEmpty(c.ToIp))
            {
                row.Address = "—";
                row.AddressSub = c.Source == "history" ? "not recorded" : "";
                row.AddressBrush = Res("Text4");
                row.AddressTip = "No addresses for this one.";
                row.AddressLine = "—";
            }
            else if (string.Equals(c.FromIp, c.ToIp, StringComparison.OrdinalIgnoreCase))
            {
                row.Address = "same address";
                row.AddressSub = c.ToIp;
                row.AddressBrush = Res("Text3");
                row.AddressTip = "Before and after: " + c.ToIp;
                row.AddressLine = "same: " + c.ToIp;
            }
            else
            {
                row.Address = "new address";
                row.AddressSub = (c.FromIp ?? "?") + " → " + (c.ToIp ?? "?");
                row.AddressBrush = Res("AmberBright");
                row.AddressTip = "Before: " + (c.FromIp ?? "not recorded") + "\nAfter:   " + (c.ToIp ?? "not recorded");
                row.AddressLine = row.AddressSub;
            }

            var onNew = c.AlsoOnNew ?? new List<AltOther>();
            var onOld = c.AlsoOnOld ?? new List<AltOther>();
            // The column lists accounts on the PC the account moved to. It is red if any of them
            // is banned and amber otherwise. Accounts on the PC it left go only in the subline and
            // the tooltip.
            row.Others = onNew.Count == 0 ? "nobody" : string.Join(", ", onNew.Select(HwidOtherName));
            row.OthersBrush = Res(onNew.Count == 0 ? "Text4" : onNew.Any(o => o.Banned) ? "RedBrush" : "AmberBright");
            row.OthersSub = onOld.Count == 0 ? "" : "left: " + string.Join(", ", onOld.Select(HwidOtherName));
            row.OthersTip = "On the PC it moved to: " + (onNew.Count == 0 ? "no other account" : string.Join(", ", onNew.Select(HwidOtherName)))
                + "\nOn the PC it left: " + (onOld.Count == 0 ? "no other account" : string.Join(", ", onOld.Select(HwidOtherName)));

            // Only the first nearby event is named. With 3 events the subline reads "+2 more", and
            // with one event it gives that event's time relative to the change.
            var around = c.Around ?? new List<HwidAround>();
            if (around.Count == 0)
            {
                row.Around = "—";
                row.AroundBrush = Res("Text4");
                row.AroundTip = "No new password, recovery code or Discord from a day before to three days after.";
            }
            else
            {
                row.Around = around[0].What;
                row.AroundBrush = Res("AmberBright");
                row.AroundSub = around.Count > 1 ? "+" + (around.Count - 1) + " more" : RelativeText(around[0].At, c.At);
                row.AroundTip = string.Join("\n", around.Select(x => x.What + ", " + RelativeText(x.At, c.At)));
            }

            return row;
        }

        /// <summary>
        /// Rounds down to the largest unit that reaches 2: 50 hours gives "2 d", 36 hours gives "36
        /// h", and 90 minutes gives "90 min". Negative spans are clamped to "0 min".
        /// </summary>
        private static string AgeText(TimeSpan t)
        {
            if (t.TotalDays >= 2) return ((int)t.TotalDays) + " d";
            if (t.TotalHours >= 2) return ((int)t.TotalHours) + " h";
            return Math.Max(0, (int)t.TotalMinutes) + " min";
        }

        /// <summary>
        /// Gives the distance between two times, with its direction. For example, an event 90
        /// minutes before the change gives "1 h before". Under an hour it shows at least "1 min",
        /// so equal times read "1 min after".
        /// </summary>
        private static string RelativeText(DateTime at, DateTime change)
        {
            var d = at - change;
            var a = d.Duration();
            var txt = a.TotalHours < 1 ? Math.Max(1, (int)a.TotalMinutes) + " min"
                : a.TotalDays < 1 ? ((int)a.TotalHours) + " h"
                : ((int)a.TotalDays) + " d";
            return txt + (d < TimeSpan.Zero ? " before" : " after");
        }

        // ------------------------------------------------------------------ HWID changes

        // Only the count of changes not yet seen: the HWID button says how many
        // need looking at, not how many exist.
        private async Task RefreshHwidChangesBadgeAsync()
        {
            // Any failure is swallowed and the badge keeps its last value. A null response counts
            // as 0, which hides the badge.
            try
            {
                var c = await ApiHandler.AdminHwidChangeCountAsync();
                SetHwidBadge(c?.Unseen ?? 0);
            }
            catch { }
        }

        private void SetHwidBadge(int n)
        {
            TBBadgeHwidChanges.Text = BadgeText(n);
            BadgeHwidChanges.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private async Task RefreshHwidChangesAsync()
        {
            // When _hwidKeepOnce is set and rows are already held, this one refresh is skipped.
            // The flag is cleared either way, so the next call always loads.
            if (_hwidKeepOnce && _hwidChanges != null) { _hwidKeepOnce = false; return; }
            _hwidKeepOnce = false;
            TBHwidStats.Text = "Loading…";
            HwidChanges r = null;
            try { r = await ApiHandler.AdminHwidChangesAsync(CBHwidNew.IsChecked == true, CBHwidSamePc.IsChecked == true, 300); }
            catch (Exception ex) { Logger.Warn("HWID changes refresh failed", ex); }
            RenderHwidChanges(r);
        }

        private void RenderHwidChanges(HwidChanges r)
        {
            // A null result changes only the status text. The previous rows and badge stay on
            // screen.
            if (r == null)
            {
                TBHwidStats.Text = "Couldn't load. Is the auth server updated?";
                return;
            }
            // When the server reports not ready, the list is emptied, the badge is hidden and the
            // status explains why.
            if (!r.Ready)
            {
                _hwidChanges = new List<HwidChange>();
                LVHwidChanges.ItemsSource = null;
                TBHwidStats.Text = "Migration 055 isn't applied yet, so nothing is recorded.";
                SetHwidBadge(0);
                return;
            }
            _hwidChanges = r.Rows ?? new List<HwidChange>();
            LVHwidChanges.ItemsSource = _hwidChanges.Select(HwidView).ToList();
            // The empty message is used only when nothing is shown and nothing is unseen. Which
            // wording appears depends on the New filter.
            TBHwidStats.Text = _hwidChanges.Count == 0 && r.Unseen == 0
                ? (CBHwidNew.IsChecked == true ? "Nothing new." : "No account has signed in from a different PC yet.")
                : string.Format("{0} new · {1} shown", r.Unseen, _hwidChanges.Count);
            SetHwidBadge(r.Unseen);
        }

        private async void BtnHwidRefresh_Click(object sender, RoutedEventArgs e) => await RefreshHwidChangesAsync();
        private async void CBHwid_Click(object sender, RoutedEventArgs e) => await RefreshHwidChangesAsync();

        /// <summary>
        /// Passes null instead of a list of ids.
        /// </summary>
        private async void BtnHwidSeen_Click(object sender, RoutedEventArgs e) => await MarkHwidSeenAsync(null);

        /// <summary>
        /// On failure the result is reported and the tab isn't reloaded. On success the server's
        /// message, or a default text, is toasted before the reload.
        /// </summary>
        private async Task MarkHwidSeenAsync(IEnumerable<long> ids)
        {
            var r = await ApiHandler.AdminMarkHwidChangesSeenAsync(ids);
            if (!r.Success) { Report(r, "HWID changes"); return; }
            Toast(string.IsNullOrWhiteSpace(r.Message) ? "Marked as seen." : r.Message, "GreenBright");
            await RefreshHwidChangesAsync();
        }

        private async void LVHwidChanges_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the clicked element to its row, so clicks on headers or empty space do
            // nothing.
            var item = Ancestor<ListViewItem>(e.OriginalSource as DependencyObject);
            if (item?.DataContext is HwidChangeView v) await OpenUserFromAsync("hwidchanges", v.Inner.AccountId, v.Title);
        }

        private async void LVHwidChanges_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Return on a selected row opens the account. The key is marked handled so the
            // list doesn't process it further.
            if (e.Key != Key.Return || !(LVHwidChanges.SelectedItem is HwidChangeView v)) return;
            e.Handled = true;
            await OpenUserFromAsync("hwidchanges", v.Inner.AccountId, v.Title);
        }

        /// <summary>
        /// Selects the row under the cursor before building its context menu. Right-clicks outside
        /// a row are left unhandled.
        /// </summary>
        private void LVHwidChanges_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            var item = Ancestor<ListViewItem>(e.OriginalSource as DependencyObject);
            if (!(item?.DataContext is HwidChangeView v)) return;
            e.Handled = true;
            LVHwidChanges.SelectedItem = v;
            var c = v.Inner;
            // The menu is anchored to the list and opened by setting IsOpen, not through the
            // list's ContextMenu property.
            var menu = new ContextMenu { PlacementTarget = LVHwidChanges };
            HwidRow_Open(menu, "Open profile", () => HwidRowOpenProfileAsync(c, v));
            // The last argument passed to HwidRow_Open here is false for a row that is already
            // seen. The address copy below gets false when neither address is present.
            HwidRow_Open(menu, c.Seen ? "Seen" : "Mark seen", () => HwidRowMarkSeenAsync(c), !c.Seen);
            menu.Items.Add(new Separator());
            // A missing HWID copies as a placeholder.
            HwidRow_Open(menu, "Copy both HWIDs", () => HwidRowCopyHwids(c));
            HwidRow_Open(menu, "Copy both addresses", () => HwidRowCopyIps(c),
                !string.IsNullOrEmpty(c.FromIp) || !string.IsNullOrEmpty(c.ToIp));
            menu.IsOpen = true;
        }
    }
}
