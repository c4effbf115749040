/*
 * Shows the admin window's Alt accounts tab. It asks the server for groups of accounts that share
 * the ticked kinds of identifier and lists one row per account under a header for its group.
 * RefreshAltsAsync fetches the groups into _alts, and RenderAlts rebuilds the list and status line
 * from that stored copy, so the name filter never sends a request. Opening a profile from a row
 * records "alts" as the return tab. BackFromProfileAsync then sets _altsKeepOnce so that the next
 * refresh returns early and keeps the stored groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows
{
    // Alt accounts: accounts grouped by what they share, whether hardware, the discord link, the
    // install id or the network.
    public partial class AdminWindow
    {
        /// <summary>
        /// Fetches the groups for the ticked kinds and the staff box, stores them in _alts and
        /// renders them, unless a keep-once request is pending.
        /// </summary>
        private async Task RefreshAltsAsync()
        {
            // The flag is honoured only when there are stored groups to keep; otherwise the
            // refresh goes ahead.
            if (_altsKeepOnce && _alts != null)
            {
                _altsKeepOnce = false;
                return;
            }
            // Cleared on every path, so a keep request lasts for at most one refresh.
            _altsKeepOnce = false;

            // Snapshot of the ticked kinds, compared again after the await to drop answers to an
            // older selection.
            var by = AltsTicked();
            var staff = CBAltsStaff.IsChecked == true;
            // With nothing ticked there is no request; the stored groups and the list are cleared.
            if (by.Count == 0)
            {
                _alts = null;
                LVAlts.ItemsSource = null;
                TBAltsCount.Text = "";
                AltsStatus("Tick at least one thing to match on.", "AmberBright");
                return;
            }

            AltsStatus("Loading…", "Text3");

            AltGroups? r = null;
            // A failure is only logged, which leaves r null and reaches the error status below.
            try { r = await ApiHandler.AdminAltGroupsAsync(by, staff); }
            catch (Exception e) { Logger.Warn("Alt groups refresh failed", e); }

            // The ticked boxes may have moved while that was in flight.
            if (!AltsTicked().SequenceEqual(by) || CBAltsStaff.IsChecked == true != staff) return;

            // A thrown call and a null answer both end here, and the previous _alts and list stay
            // as they were.
            if (r == null)
            {
                AltsStatus("Couldn't load the groups. Is the auth server updated?", "RedBrush");
                return;
            }

            _alts = r;
            RenderAlts();
        }

        /// <summary>
        /// The brush is looked up by resource key through Res.
        /// </summary>
        private void AltsStatus(string text, string brush)
        {
            TBAltsStatus.Text = text;
            TBAltsStatus.Foreground = Res(brush);
        }

        /// <summary>
        /// Rebuild the groups list and the status line from the page's copy.
        /// </summary>
        private void RenderAlts()
        {
            // Before the first successful load there is nothing to render, so the list is left as
            // it is.
            if (_alts == null) return;

            var groups = _alts.Groups ?? new List<AltGroup>();
            var find = TBAltsFilter.Text?.Trim();
            // Whole groups are kept when any one account matches on family, login or discord
            // handle, so a match also shows its group mates.
            var shown = string.IsNullOrEmpty(find)
                ? groups
                : groups.Where(g => (g.Accounts ?? new List<AltAccount>())
                    .Any(a => AltHas(a.Family, find) || AltHas(a.Login, find) || AltHas(a.DiscordHandle, find)))
                    .ToList();

            // One row per ACCOUNT, grouped by its group's head, so the group block does not repeat on
            // every line.
            var flat = new List<AltRowView>();
            foreach (var g in shown)
            {
                // The head is built once per group, and every row of that group carries this same
                // object.
                var head = AltGroupHead(g);
                flat.AddRange((g.Accounts ?? new List<AltAccount>()).Select(a => AltRow(a, head, g)));
            }

            var view = new ListCollectionView(flat);
            // Rows are grouped by their Group property, which puts each group's accounts under one
            // header.
            view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(AltRowView.Group)));
            LVAlts.ItemsSource = view;

            var accounts = shown.Sum(g => g.Accounts?.Count ?? 0);
            // For example, one group of three accounts reads "1 group · 3 accounts". An empty
            // result leaves the text blank.
            TBAltsCount.Text = shown.Count == 0 ? "" : $"{shown.Count:N0} {(shown.Count == 1 ? "group" : "groups")} · {accounts:N0} accounts";

            var matchedOn = string.Join(", ", (_alts.By ?? new List<string>()).Select(AltKindLabel));
            var notes = new List<string>();
            // Only one of the three notes is chosen. "No two accounts share" applies when the
            // server returned no groups, and "no player called" applies when the filter hid every
            // group.
            if (groups.Count == 0)
                notes.Add("No two accounts share " + matchedOn + (_alts.Staff ? "." : ", staff left out."));
            else if (shown.Count == 0)
                notes.Add("No group has a player called \"" + find + "\".");
            else
                notes.Add("Double-click a player to open them.");

            // Zero counts are dropped. Key "ip" is worded as addresses and any other key as
            // adapters, so {"ip": 2, "hwid": 1} gives "2 addresses and 1 adapter".
            var leftOut = (_alts.LeftOut ?? new Dictionary<string, int>())
                .Where(kv => kv.Value > 0)
                .Select(kv => kv.Value + " " + (kv.Key == "ip"
                    ? (kv.Value == 1 ? "address" : "addresses")
                    : (kv.Value == 1 ? "adapter" : "adapters")))
                .ToList();
            // Left out when the filter hides every group, since the note would then not concern
            // the visible list.
            if (leftOut.Count > 0 && (groups.Count == 0 || shown.Count > 0))
                notes.Add(string.Join(" and ", leftOut) + " shared by 8 or more accounts left out (a VPN, a café).");

            // A dimmer brush is used when nothing is listed.
            AltsStatus(string.Join(" ", notes), groups.Count == 0 || shown.Count == 0 ? "Text4" : "Text3");
        }

        /// <summary>
        /// Case-insensitive substring test. A null or empty value never matches.
        /// </summary>
        private static bool AltHas(string? value, string find)
            => !string.IsNullOrEmpty(value) && value.IndexOf(find, StringComparison.OrdinalIgnoreCase) >= 0;

        private AltGroupView AltGroupHead(AltGroup g)
        {
            var accounts = g.Accounts ?? new List<AltAccount>();
            // Account ids are dictionary keys here, so each must appear once in a group, and
            // AltNames can only name ids from this group.
            var names = accounts.ToDictionary(a => a.AccountId, AltName);
            var links = g.Links ?? new List<AltLink>();

            string AltNames(IEnumerable<Guid> ids) => string.Join(", ", ids.Select(id => names[id]));

            // Labels follow the order of AltKinds rather than the link order, and each kind
            // appears once however many links it has.
            var ties = AltKinds.Where(k => links.Any(l => l.Kind == k.Kind)).Select(k => k.Label);

            // One badge per state, however many accounts are in it.
            var pills = new List<AltPill>();
            // With 2 of 3 accounts banned, the badge reads "2 BANNED" and its tip names both
            // lists. With 3 of 3 it reads "ALL BANNED".
            var banned = accounts.Where(a => a.Banned).ToList();
            if (banned.Count > 0)
            {
                pills.Add(new AltPill
                {
                    Text = banned.Count == accounts.Count ? "ALL BANNED" : $"{banned.Count} BANNED",
                    Tone = "red", Brush = Res("RedBrush"),
                    Tip = banned.Count == accounts.Count
                        ? "Every account in the group is banned."
                        : "Banned: " + AltNames(banned.Select(a => a.AccountId)) + ". Not banned: "
                          + AltNames(accounts.Where(a => !a.Banned).Select(a => a.AccountId)) + ".",
                });
            }

            // One green badge counts every account currently on a server, and its tip names each
            // one with its server.
            var ingame = accounts.Where(a => a.InGameServerNo is not null).ToList();
            if (ingame.Count > 0)
            {
                pills.Add(new AltPill
                {
                    Text = $"{ingame.Count} IN GAME", Tone = "green", Brush = Res("GreenBright"),
                    Tip = string.Join(", ", ingame.Select(a => $"{AltName(a)} on {GameNames.Server(a.InGameServerNo!.Value)}")),
                });
            }

            // Added once if any account is staff, and its tip names all of them.
            if (accounts.Any(a => a.IsAdmin))
            {
                pills.Add(new AltPill
                {
                    Text = "STAFF", Tone = "gold", Brush = Res("GoldBrush"),
                    Tip = "Staff: " + AltNames(accounts.Where(a => a.IsAdmin).Select(a => a.AccountId)) + ".",
                });
            }

            // TiesTip lists every link with its value, one per line, while Ties shows only the
            // kind labels.
            return new AltGroupView
            {
                Title = $"{accounts.Count} accounts",
                Ties = "share " + string.Join(" · ", ties),
                TiesTip = string.Join("\n", links.Select(l => AltKindLabel(l.Kind) + ": " + l.Value)),
                Pills = pills,
            };
        }

        /// <summary>
        /// Falls back to the login when the family is null, empty or whitespace.
        /// </summary>
        private static string AltName(AltAccount a)
            => !string.IsNullOrWhiteSpace(a.Family) ? a.Family! : a.Login;

        /// <summary>
        /// For a value containing "(#", the text from "#" is kept without its closing parenthesis,
        /// so "x (#3)" gives "#3". A hwid value also gets " (an earlier one)".
        /// </summary>
        private static string AltShort(string kind, string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            var i = value.IndexOf("(#", StringComparison.Ordinal);
            if (i >= 0) return value.Substring(i + 1).TrimEnd(')') + (kind == "hwid" ? " (an earlier one)" : "");
            // A 36-character hwid is cut to its first 8 characters and an ellipsis.
            if (kind == "hwid" && value.Length == 36) return value.Substring(0, 8) + "…";
            return value;
        }

        /// <summary>
        /// One account's row.
        /// </summary>
        private AltRowView AltRow(AltAccount a, AltGroupView head, AltGroup g)
        {
            var family = !string.IsNullOrWhiteSpace(a.Family);
            var discord = !string.IsNullOrWhiteSpace(a.DiscordId);

            // The kinds this account matched on, and the group's links that include it.
            var shares = a.Shares ?? new List<string>();
            // Only links whose account list contains this account feed the row's tooltip.
            var links = (g.Links ?? new List<AltLink>()).Where(l => l.Accounts != null && l.Accounts.Contains(a.AccountId)).ToList();

            // Sub reads, for example, "alice · joined 2021-03-04", or "no family yet · joined …"
            // when the family is blank. Here the title is the login.
            var row = new AltRowView
            {
                Group = head,
                AccountId = a.AccountId, Login = a.Login,
                Title = family ? a.Family! : a.Login,
                Sub = (family ? a.Login : "no family yet") + " · joined " + a.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd"),
                DiscordName = !discord ? "not linked" : string.IsNullOrWhiteSpace(a.DiscordHandle) ? "linked" : "@" + a.DiscordHandle,
                DiscordBrush = Res(discord ? "Text2" : "Text4"),
                Shares = string.Join(" · ", AltKinds.Where(k => shares.Contains(k.Kind)).Select(k => k.Label)),
                SharesTip = string.Join("\n", links.Select(l => AltKindLabel(l.Kind) + ": " + l.Value + (l.Current != null && l.Current.Contains(a.AccountId) ? " (theirs now)" : ""))),
                Played = a.PlayMinutes is { } m ? PlayedText(m) : "—",
                LastLogin = a.LastLoginAt is { } t ? Ago(t) : "never",
                LastLoginTip = a.LastLoginAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
            };

            // One state per account: banned, then in game, then launcher online, then staff.
            if (a.Banned) AltStatus(row, "BANNED", "red", "RedBrush", string.IsNullOrWhiteSpace(a.BanReason) ? "Banned" : "Banned: " + a.BanReason);
            else if (a.InGameServerNo is not null) AltStatus(row, "IN GAME", "green", "GreenBright", "In game on " + GameNames.Server(a.InGameServerNo.Value));
            else if (a.LauncherOnline) AltStatus(row, "ONLINE", "neutral", "SteelBrush", "Launcher open, not in game");
            else if (a.IsAdmin) AltStatus(row, "STAFF", "gold", "GoldBrush", "A staff account");
            else row.StatusVisibility = Visibility.Collapsed;

            return row;
        }

        /// <summary>
        /// Fills every status field and makes the badge visible. Rows with no state are collapsed
        /// instead.
        /// </summary>
        private void AltStatus(AltRowView row, string label, string tone, string brush, string tip)
        {
            row.StatusLabel = label;
            row.StatusTone = tone;
            row.StatusBrush = Res(brush);
            row.StatusTip = tip;
            row.StatusVisibility = Visibility.Visible;
        }

        /// <summary>
        /// Integer division rounds hours down, so 59 gives "59 m", 150 gives "2 h" and 90000 gives
        /// "1,500 h" shown with N0 separators.
        /// </summary>
        private static string PlayedText(long minutes)
            => minutes >= 60 ? $"{minutes / 60:N0} h" : $"{minutes} m";

        // Opens a profile from a list tab, remembered so the link back lands where they came from.
        private async Task OpenUserFromAsync(string tab, Guid accountId, string label)
        {
            // The return tab and back label are set once the profile has opened. Any tab other
            // than "alts" is labelled as HWID changes.
            await OpenUserAsync(accountId, label);
            _profileReturnTab = tab;
            TBProfileBack.Text = tab == "alts" ? "← Alt accounts" : "← HWID changes";
        }

        private async Task BackFromProfileAsync()
        {
            // A null return tab leaves the admin on the user list.
            var returnTo = _profileReturnTab;
            ShowUserList();
            if (returnTo == null) return;

            if (returnTo == "alts")
            {
                RBTabAlts.IsChecked = true;
                // Showing the tab again keeps the groups the admin left, rather than fetching new
                // ones.
                _altsKeepOnce = true;
            }
            else
            {
                RBTabHwidChanges.IsChecked = true;
                _hwidKeepOnce = true;
            }
            await ShowPanelAsync(returnTo);
        }

        // ----- events ------------------------------------------------------------------------

        private async void BtnAltsRefresh_Click(object sender, RoutedEventArgs e) => await RefreshAltsAsync();

        /// <summary>
        /// Ticking or unticking a match box reloads at once.
        /// </summary>
        private async void AltsMatch_Click(object sender, RoutedEventArgs e) => await RefreshAltsAsync();

        private void TBAltsFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder shows only while the box is empty.
            TBAltsFilterPh.Visibility = string.IsNullOrEmpty(TBAltsFilter.Text) ? Visibility.Visible : Visibility.Collapsed;
            // Filtering re-renders the stored groups and sends no request.
            RenderAlts();
        }

        private async void LVAlts_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Walks up from the clicked element to its list item. Clicks on a group header or on
            // empty space find no row and do nothing.
            if (Ancestor<ListViewItem>(e.OriginalSource as DependencyObject)?.DataContext is not AltRowView row) return;
            await OpenUserFromAsync("alts", row.AccountId, row.Title);
        }

        private async void LVAlts_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter opens the selected row, the keyboard twin of a double-click.
            if (e.Key != System.Windows.Input.Key.Enter || LVAlts.SelectedItem is not AltRowView row) return;
            e.Handled = true;
            await OpenUserFromAsync("alts", row.AccountId, row.Title);
        }

        private void LVAlts_PreviewMouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Right-clicks outside a row are ignored. Otherwise the row is selected first, so the
            // menu visibly refers to it.
            if (Ancestor<ListViewItem>(e.OriginalSource as DependencyObject)?.DataContext is not AltRowView row) return;
            e.Handled = true;
            LVAlts.SelectedItem = row;

            // The menu is built fresh for each right-click, and its actions capture this row.
            var menu = new ContextMenu { PlacementTarget = LVAlts };

            void AddItem(string header, Func<Task> action)
            {
                var item = new MenuItem { Header = header };
                // Each action is awaited inside the click handler, so menu items can run async
                // work like opening a profile.
                item.Click += async (s, args) => await action();
                menu.Items.Add(item);
            }

            AddItem("Open profile", async () => await OpenUserFromAsync("alts", row.AccountId, row.Title));
            menu.Items.Add(new Separator());
            // Copy actions are synchronous and return a finished task to fit the shared helper.
            AddItem("Copy login", () => { Clipboard.SetText(row.Login); return Task.CompletedTask; });
            AddItem("Copy account ID", () => { Clipboard.SetText(row.AccountId.ToString()); return Task.CompletedTask; });
            menu.IsOpen = true;
        }
    }
}
